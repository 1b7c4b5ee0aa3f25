/*
 * Builds, in code rather than XAML, the view cell for one row of the content selection list and
 * wires its controls to the page's event handlers. A white root grid holds three layers: a tinted
 * sliding background, a content grid and a bottom separator line. The content grid stacks two
 * alternative layouts in the same cells: title, subtitle and arrow buttons, or a single label with
 * a toggle switch. A hidden badge column sits between them. Bindings to the item's DoUpdate and
 * IsSelected values feed property-change handlers, and the content grid is registered by name so
 * it can be looked up from the cell.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using VTA_UserControl;
using SkiaSharp;

namespace VTA
{
    public sealed partial class VTA_ContentSelectionPage : CPageBaseGrid
    {
        /// <summary>
        /// Erzeugt die Zelle für eine Zeile der Inhaltsauswahl-Liste
        /// </summary>
        internal CMyViewCellContentSelectionList CreateContentSelectionListCell()
        {
            // The cell gets its own name scope and its root view at the end of this method; until
            // then it has no content.
            CMyViewCellContentSelectionList cell = new CMyViewCellContentSelectionList();

            // Root of the row. Clipping to bounds keeps the sliding background, which starts far
            // to the left, from drawing outside the row.
            CMyGrid rowGrid = new CMyGrid
            {
                BackgroundColor = (Color)Application.Current.Resources["VTA_White"],
                IsClippedToBounds = true
            };
            // Binding IsTabStop to the item's DoUpdate value makes a change of DoUpdate raise
            // PropertyChanged on this grid, where OnUnitGridPropertyChanged receives it.
            rowGrid.BindingContextChanged += StackLayout_BindingContextChanged;
            rowGrid.SetBinding(VisualElement.IsTabStopProperty, "DoUpdate");
            rowGrid.SizeChanged += CMyGrid_SizeChanged;
            rowGrid.PropertyChanged += OnUnitGridPropertyChanged;

            // The tap recognizer sits on the root grid, so a tap anywhere in the row reaches
            // TapGestureRecognizer_Tapped unless a child control takes the input first.
            TapGestureRecognizer tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += TapGestureRecognizer_Tapped;
            rowGrid.GestureRecognizers.Add(tapGesture);

            // Added first, so it is drawn beneath the content. A TranslationX of -3000 places it
            // out of view; the clipping above hides it until it is moved back.
            CMyGrid slideGrid = new CMyGrid
            {
                Opacity = 1,
                TranslationX = -3000,
                BackgroundColor = (Color)Application.Current.Resources["VTA_Himmel_Light"]
            };
            rowGrid.Children.Add(slideGrid);

            // One row and three columns: a star column for text, an auto column for the badge, and
            // a fixed width from resources for the arrows or toggle switch.
            CMyGrid aGrid = new CMyGrid
            {
                HeightRequest = (double)Application.Current.Resources["VTA_ContentSelectionPage_ListRow_HeightRequest"],
                Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_Default_Margin"],

                RowDefinitions =
                {
                    new RowDefinition {  Height = new GridLength(1, GridUnitType.Star)  },
                },

                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = (GridLength)Application.Current.Resources["VTA_ContentSelectionPage_ItemTemplateGrid_WidthCol1"]}
                }
            };

            // The title and subtitle labels truncate at the tail, so long texts never wrap and
            // change the fixed row height.
            CMyLabel titleLabel = new CMyLabel
            {
                MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel1_FontStyle"],
                Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel1_Margin"],
                TextColor = (Color)Application.Current.Resources["VTA_Black"],
                LineBreakMode = LineBreakMode.TailTruncation
            };

            CMyLabel subtitleLabel = new CMyLabel
            {
                MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel2_FontStyle"],
                Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel2_Margin"],
                TextColor = (Color)Application.Current.Resources["VTA_Himmel"],
                LineBreakMode = LineBreakMode.TailTruncation
            };

            CMyLabel detailLabel = new CMyLabel
            {
                MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel2_FontStyle"],
                Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel2_Margin"],
                TextColor = (Color)Application.Current.Resources["VTA_Grey_99"],
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Column 0 of the auto-sized detail grid below, so the dot image follows directly
            // after the text.
            Grid.SetColumn(detailLabel, 0);

            // A 6 by 6 dot, tinted in the same grey as the detail text, with 7 units of space on
            // each side.
            CMyImage dotImage = new CMyImage
            {
                WidthRequest = 6,
                HeightRequest = 6,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                InternalVerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(7, 0, 7, 0),
                Cache = ImageCacheModeFlags.CacheGlobal,
                MySource = (string)Application.Current.Resources["VTA_Main_FontDot"],
                TintColor = (Color)Application.Current.Resources["VTA_Grey_99"]
            };
            Grid.SetColumn(dotImage, 1);

            // Both columns are Auto, so the grid is only as wide as the detail text plus the dot.
            CMyGrid detailGrid = new CMyGrid
            {
                RowDefinitions =
                {
                    new RowDefinition {  Height = new GridLength(1, GridUnitType.Star)  },
                },

                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = GridLength.Auto}
                },

                Children =
                {
                    detailLabel,
                    dotImage
                }
            };

            // No row or column definitions, so the subtitle label and the detail grid overlap in
            // one cell.
            CMyGrid subtitleGrid = new CMyGrid
            {
                Children =
                {
                    subtitleLabel,
                    detailGrid
                }
            };

            // Disabled and input transparent, so taps on the text pass through to the root grid's
            // tap recognizer.
            CMyStackLayout titleStack = new CMyStackLayout
            {
                IsEnabled = false,
                InputTransparent = true,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    titleLabel,
                    subtitleGrid
                }
            };
            Grid.SetRow(titleStack, 0);
            Grid.SetColumn(titleStack, 0);
            aGrid.Children.Add(titleStack);

            // Both arrow buttons use the same click handler. They also share one cell in the arrow
            // grid, so each overlaps the other.
            ButtonStateControl arrowDown = new ButtonStateControl
            {
                SourceImageUp = (string)Application.Current.Resources["VTA_Main_IconImageArrowDown"],
                ButtonTypeUseDefaultColors = false,
                StretchMode = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
                TintColor = (Color)Application.Current.Resources["VTA_Himmel"],
                TintColorDown = (Color)Application.Current.Resources["VTA_Himmel_Light"],
                TintColorOver = (Color)Application.Current.Resources["VTA_Himmel_Light"]
            };
            arrowDown.ButtonStateControlClicked += Arrow_ButtonStateControlClicked;

            ButtonStateControl arrowUp = new ButtonStateControl
            {
                SourceImageUp = (string)Application.Current.Resources["VTA_Main_IconImageArrowUp"],
                ButtonTypeUseDefaultColors = false,
                StretchMode = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
                TintColor = (Color)Application.Current.Resources["VTA_Himmel"],
                TintColorDown = (Color)Application.Current.Resources["VTA_Himmel_Light"],
                TintColorOver = (Color)Application.Current.Resources["VTA_Himmel_Light"]
            };
            arrowUp.ButtonStateControlClicked += Arrow_ButtonStateControlClicked;

            // Unlike the text stacks, this grid stays enabled and takes input, so taps on the
            // arrows go to their click handler and not to the row tap.
            CMyGrid arrowStack = new CMyGrid
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = (double)Application.Current.Resources["VTA_ContentSelectionPage_Arrow_WidthRequest"],
                IsEnabled = true,
                InputTransparent = false,

                Children =
                {
                    arrowDown,
                    arrowUp
                }
            };
            Grid.SetRow(arrowStack, 0);
            // Column 2 is also used by the toggle switch below. The two controls overlap, and
            // nothing in this method hides either one.
            Grid.SetColumn(arrowStack, 2);
            aGrid.Children.Add(arrowStack);

            // This single label lies in column 0 on top of the title stack. Like that stack, it
            // lets taps fall through to the row.
            CMyLabel rowLabel = new CMyLabel
            {
                MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel1_FontStyle"],
                Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_ItemLabel1_Margin"],
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = false,
                InputTransparent = true,
                TextColor = (Color)Application.Current.Resources["VTA_Black"],
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Grid.SetRow(rowLabel, 0);
            Grid.SetColumn(rowLabel, 0);
            aGrid.Children.Add(rowLabel);

            ToggleSwitchControl toggleSwitch = new ToggleSwitchControl
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = (double)Application.Current.Resources["ToggleSwitchControl_HeightRequest"],
                WidthRequest = (double)Application.Current.Resources["ToggleSwitchControl_WidthRequest"]
            };
            Grid.SetRow(toggleSwitch, 0);
            Grid.SetColumn(toggleSwitch, 2);
            // The item's IsSelected value is bound into MyTag, so a change of selection reaches
            // ToggleSwitchControl_PropertyChanged. User toggles are reported through
            // ToggleSwitchControlToggled.
            toggleSwitch.SetBinding(CMyGrid.MyTagProperty, "IsSelected");
            toggleSwitch.ToggleSwitchControlToggled += ToggleSwitchControl_ToggleSwitchControlToggled;
            toggleSwitch.PropertyChanged += ToggleSwitchControl_PropertyChanged;
            aGrid.Children.Add(toggleSwitch);

            CMyImage badgeImage = new CMyImage
            {
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
                Cache = ImageCacheModeFlags.CacheGlobal,
                TintColor = (Color)Application.Current.Resources["VTA_Black"],
                MySource = (string)Application.Current.Resources["VTA_Main_Icon_Battle"]
            };

            // Opacity 0 hides the badge, but its width request still takes up space in the auto
            // column between the text and column 2.
            CMyGrid badgeGrid = new CMyGrid
            {
                WidthRequest = (double)Application.Current.Resources["VTA_ContentSelectionPage_BadgeIcon_WidthRequest"],
                VerticalOptions = LayoutOptions.Center,
                Opacity = 0,
                IsEnabled = false,
                InputTransparent = true,
                Children =
                {
                    badgeImage
                }
            };
            Grid.SetRow(badgeGrid, 0);
            Grid.SetColumn(badgeGrid, 1);
            aGrid.Children.Add(badgeGrid);

            // Added after the sliding background, so the content is drawn on top of it.
            rowGrid.Children.Add(aGrid);

            // Added last, so the one-unit grey line sits at the bottom edge above all other
            // layers.
            CMyStackLayout separator = new CMyStackLayout // Tremsstrich unten
            {
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = (Color)Application.Current.Resources["VTA_Grey_D9"]
            };
            rowGrid.Children.Add(separator);

            // A name scope on the cell lets aGrid be found by the name "aGrid" from the cell
            // later. StyleId is only filled in when nothing has set it yet.
            NameScope nameScope = new NameScope();
            NameScope.SetNameScope(cell, nameScope);
            ((INameScope)nameScope).RegisterName("aGrid", aGrid);
            if (aGrid.StyleId == null)
                aGrid.StyleId = "aGrid";

            // Assigning the root grid as the cell's view completes the cell, and the caller
            // receives it ready to use.
            cell.View = rowGrid;
            return cell;
        }
    }
}
