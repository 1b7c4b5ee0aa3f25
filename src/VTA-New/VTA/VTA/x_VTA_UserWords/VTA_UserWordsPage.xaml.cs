/*
 * Builds in code the list cell that shows one user word: a white outer grid holds an inner
 * three-column grid and a one-unit grey separator. The inner grid overlays, in one row, a
 * two-label text column, an edit button, a pair of arrow buttons and an add-word strip spanning
 * all columns. Colours, sizes, margins, fonts and image names come from a lookup that tries the
 * page's resources before the application's. Taps, clicks, touches, binding-context changes and
 * property changes on the parts are routed to handlers on the page. The inner grid and the edit
 * button are registered by name in a scope attached to each cell.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using TouchTracking;

namespace VTA
{
    public sealed partial class VTA_UserWordsPage : CPageBaseGrid
    {
        /// <summary>
        /// Returns the page's value when the page has a resource dictionary holding the key;
        /// otherwise it indexes the application dictionary, whose indexer throws when the key is
        /// absent there too. Callers cast the result directly, so a resource of another type (for
        /// example an int where a double is unboxed) throws at the cast.
        /// </summary>
        private object GetUserWordsResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Each call builds a fresh cell. Its own name scope lets every cell register the same
        /// names "aGrid" and "aBtnEdit" without clashing.
        /// </summary>
        private CMyViewCellUserWordsList CreateUserWordsViewCell()
        {
            var viewCell = new CMyViewCellUserWordsList();
            var nameScope = new NameScope();
            NameScope.SetNameScope(viewCell, nameScope);

            var cellGrid = new CMyGrid();
            var aGrid = new CMyGrid();
            ((INameScope)nameScope).RegisterName("aGrid", aGrid);
            if (aGrid.StyleId == null)
            {
                aGrid.StyleId = "aGrid";
            }

            // The handler receives the outer cell grid as sender whenever the row's item is
            // assigned or replaced.
            cellGrid.BindingContextChanged += StackLayout_BindingContextChanged;
            cellGrid.BackgroundColor = (Color)GetUserWordsResource("VTA_White");
            cellGrid.IsClippedToBounds = false;
            // IsTabStop is bound to the item's DoUpdate value, so a change of that value raises
            // PropertyChanged on this grid and reaches CMyGrid_PropertyChanged registered on the
            // next line.
            cellGrid.SetBinding(VisualElement.IsTabStopProperty, new Binding("DoUpdate"));
            cellGrid.PropertyChanged += CMyGrid_PropertyChanged;

            aGrid.HeightRequest = (double)GetUserWordsResource("VTA_ContentSelectionPage_ListRow_HeightRequest");
            aGrid.Margin = (Thickness)GetUserWordsResource("VTA_ContentSelectionPage_Default_Margin");
            // Column 0 takes the remaining width for the labels; columns 1 and 2 size to the edit
            // button and arrow grids.
            aGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            aGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            aGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            aGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Word labels
            var labelsStack = new CMyStackLayout();
            Grid.SetRow(labelsStack, 0);
            Grid.SetColumn(labelsStack, 0);
            labelsStack.Orientation = StackOrientation.Vertical;
            labelsStack.VerticalOptions = LayoutOptions.Center;
            // The tap is caught on the whole label stack rather than on each label.
            var labelsTap = new TapGestureRecognizer();
            labelsTap.Tapped += TapGestureRecognizer_Tapped;
            labelsStack.GestureRecognizers.Add(labelsTap);

            var label1 = new CMyLabel();
            label1.MyFontStyle = (CMyLabelFontSizesStyles)GetUserWordsResource("VTA_ContentSelectionPage_ItemLabel1_FontStyle");
            label1.Margin = (Thickness)GetUserWordsResource("VTA_ContentSelectionPage_ItemLabel1_Margin");
            label1.TextColor = (Color)GetUserWordsResource("VTA_Black");
            // Disabled, input-transparent labels let touches pass through to the stack's tap
            // recognizer.
            label1.IsEnabled = false;
            label1.InputTransparent = true;
            label1.LineBreakMode = LineBreakMode.TailTruncation;
            labelsStack.Children.Add(label1);

            var label2 = new CMyLabel();
            label2.MyFontStyle = (CMyLabelFontSizesStyles)GetUserWordsResource("VTA_ContentSelectionPage_ItemLabel2_FontStyle");
            label2.Margin = (Thickness)GetUserWordsResource("VTA_ContentSelectionPage_ItemLabel2_Margin");
            label2.TextColor = (Color)GetUserWordsResource("VTA_Himmel");
            label2.IsEnabled = false;
            label2.InputTransparent = true;
            label2.LineBreakMode = LineBreakMode.TailTruncation;
            labelsStack.Children.Add(label2);

            aGrid.Children.Add(labelsStack);

            // Expand / collapse arrows
            var arrowGrid = new CMyGrid();
            Grid.SetRow(arrowGrid, 0);
            // Column 2 holds the arrows, at the right edge after the edit column.
            Grid.SetColumn(arrowGrid, 2);
            arrowGrid.VerticalOptions = LayoutOptions.Center;
            arrowGrid.HorizontalOptions = LayoutOptions.End;
            arrowGrid.Margin = (Thickness)GetUserWordsResource("VTA_UserWordsPage_ListViewAddVocab_BtnEdit_Margin");
            arrowGrid.WidthRequest = (double)GetUserWordsResource("VTA_ContentSelectionPage_Arrow_WidthRequest");
            arrowGrid.IsEnabled = true;
            arrowGrid.InputTransparent = false;

            // Both arrows are added to the same single-cell grid, so they occupy the same spot,
            // and both report to one shared click handler.
            var arrowDown = new VTA_UserControl.ButtonStateControl();
            arrowDown.SourceImageUp = (string)GetUserWordsResource("VTA_Main_IconImageArrowDown");
            arrowDown.ButtonTypeUseDefaultColors = false;
            arrowDown.StretchMode = Aspect.AspectFit;
            arrowDown.HorizontalOptions = LayoutOptions.End;
            arrowDown.TintColor = (Color)GetUserWordsResource("VTA_Himmel");
            arrowDown.TintColorDown = (Color)GetUserWordsResource("VTA_Himmel_Light");
            arrowDown.TintColorOver = (Color)GetUserWordsResource("VTA_Himmel_Light");
            arrowDown.ButtonStateControlClicked += Arrow_ButtonStateControlClicked;
            arrowGrid.Children.Add(arrowDown);

            var arrowUp = new VTA_UserControl.ButtonStateControl();
            arrowUp.SourceImageUp = (string)GetUserWordsResource("VTA_Main_IconImageArrowUp");
            arrowUp.ButtonTypeUseDefaultColors = false;
            arrowUp.StretchMode = Aspect.AspectFit;
            arrowUp.HorizontalOptions = LayoutOptions.End;
            arrowUp.TintColor = (Color)GetUserWordsResource("VTA_Himmel");
            arrowUp.TintColorDown = (Color)GetUserWordsResource("VTA_Himmel_Light");
            arrowUp.TintColorOver = (Color)GetUserWordsResource("VTA_Himmel_Light");
            arrowUp.ButtonStateControlClicked += Arrow_ButtonStateControlClicked;
            arrowGrid.Children.Add(arrowUp);

            aGrid.Children.Add(arrowGrid);

            // Add word row
            var addVocabGrid = new CMyGrid();
            // The add strip covers row 0 across all three columns, so it lies over the labels and
            // arrows added before it; later children are drawn above earlier ones.
            Grid.SetRow(addVocabGrid, 0);
            Grid.SetColumn(addVocabGrid, 0);
            Grid.SetColumnSpan(addVocabGrid, 3);
            addVocabGrid.Margin = (Thickness)GetUserWordsResource("VTA_UserWordsPage_ListViewAddVocab_Grid_Margin");
            addVocabGrid.BackgroundColor = (Color)GetUserWordsResource("VTA_Himmel_Light");
            // Input for this strip comes through TouchActionEventHandler, not a tap recognizer;
            // the inner stack and its children are disabled and input-transparent so touches reach
            // this grid.
            addVocabGrid.TouchActionEventHandler += ListViewAddVocab_TouchActionEventHandler;

            var addVocabStack = new CMyStackLayout();
            addVocabStack.Orientation = StackOrientation.Horizontal;
            addVocabStack.HorizontalOptions = LayoutOptions.Center;
            addVocabStack.IsEnabled = false;
            addVocabStack.InputTransparent = true;

            var addImage = new CMyImage();
            // The image's aspect, vertical placement and cache mode are set through their bindable
            // properties with SetValue.
            addImage.SetValue(CMyImage.AspectProperty, Aspect.AspectFit);
            addImage.SetValue(CMyImage.InternalVerticalOptionsProperty, LayoutOptions.Center);
            addImage.SetValue(CMyImage.CacheProperty, ImageCacheModeFlags.CacheGlobal);
            addImage.TintColor = (Color)GetUserWordsResource("VTA_Himmel");
            addImage.MySource = (string)GetUserWordsResource("VTA_Main_UserWords_Add");
            addImage.IsEnabled = false;
            addImage.InputTransparent = true;
            addVocabStack.Children.Add(addImage);

            var addLabel = new CMyLabel();
            addLabel.MyFontStyle = (CMyLabelFontSizesStyles)GetUserWordsResource("VTA_ContentSelectionPage_ItemLabel1_FontStyle");
            addLabel.VerticalOptions = LayoutOptions.Center;
            addLabel.IsEnabled = false;
            addLabel.InputTransparent = true;
            addLabel.TextID = "VTA_UserWordsPage_LabelAddWord";
            addLabel.TextColor = (Color)GetUserWordsResource("VTA_Himmel");
            addLabel.LineBreakMode = LineBreakMode.TailTruncation;
            addVocabStack.Children.Add(addLabel);

            addVocabGrid.Children.Add(addVocabStack);
            aGrid.Children.Add(addVocabGrid);

            // Edit button
            var editGrid = new CMyGrid();
            // The edit button sits in column 1, between the labels and the arrows, and is added
            // after the add strip, so it is drawn above that strip.
            Grid.SetRow(editGrid, 0);
            Grid.SetColumn(editGrid, 1);
            editGrid.VerticalOptions = LayoutOptions.Center;
            editGrid.HorizontalOptions = LayoutOptions.End;
            editGrid.Margin = (Thickness)GetUserWordsResource("VTA_UserWordsPage_ListViewAddVocab_BtnEdit_Margin");
            editGrid.WidthRequest = (double)GetUserWordsResource("VTA_ContentSelectionPage_Arrow_WidthRequest");
            editGrid.IsEnabled = true;
            editGrid.InputTransparent = false;

            var editButton = new VTA_UserControl.ButtonStateControl();
            ((INameScope)nameScope).RegisterName("aBtnEdit", editButton);
            editButton.SourceImageUp = (string)GetUserWordsResource("VTA_Main_UserWords_Edit");
            editButton.ButtonTypeUseDefaultColors = false;
            editButton.StretchMode = Aspect.AspectFit;
            editButton.HorizontalOptions = LayoutOptions.End;
            editButton.TintColor = (Color)GetUserWordsResource("VTA_Himmel");
            editButton.TintColorDown = (Color)GetUserWordsResource("VTA_Himmel_Light");
            editButton.TintColorOver = (Color)GetUserWordsResource("VTA_Himmel_Light");
            editButton.ButtonStateControlClicked += Edit_ButtonStateControlClicked;
            editGrid.Children.Add(editButton);

            aGrid.Children.Add(editGrid);
            cellGrid.Children.Add(aGrid);

            // Separator line
            var separator = new CMyStackLayout();
            // The outer grid has no row or column definitions, so the separator shares the single
            // cell with the inner grid; End alignment and a height of 1 place it as a line along
            // the bottom.
            separator.HeightRequest = 1d;
            separator.VerticalOptions = LayoutOptions.End;
            separator.BackgroundColor = (Color)GetUserWordsResource("VTA_Grey_D9");
            cellGrid.Children.Add(separator);

            // The outer grid, with the inner grid and the separator, becomes the cell's content.
            viewCell.View = cellGrid;
            return viewCell;
        }
    }
}
