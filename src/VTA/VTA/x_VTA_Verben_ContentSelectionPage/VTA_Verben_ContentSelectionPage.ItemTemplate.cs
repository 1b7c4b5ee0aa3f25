/*
 * Builds, in code, the view cell for one row of this page's content selection list. Every colour,
 * size, margin and icon is resolved through a lookup that tries the page's resources first and
 * then the application's. The row's root grid stacks an off-screen highlight layer, the content
 * grid and a bottom separator line in a single cell. The content grid has three columns: text on
 * the left, an initially transparent badge in the middle, and arrow buttons overlapping a toggle
 * switch on the right. Bindings to the item's DoUpdate and IsSelected values, plus taps, clicks,
 * toggles and size or property changes, are routed to the page's handler methods.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using VTA_UserControl;

namespace VTA
{
    public sealed partial class VTA_Verben_ContentSelectionPage : CPageBaseGrid
    {
        #region List item template

        /// <summary>
        /// Builds a complete row from scratch on each call and returns it typed as object. Nothing
        /// is cached, so every row owns its own controls, name scope and handler subscriptions,
        /// while the handler methods themselves are shared page members.
        /// </summary>
        private object LoadDataTemplate()
        {
            var cell = new CMyViewCellContentSelectionList();
            // A fresh name scope per cell keeps the name aGrid unique within each row. With one
            // shared scope, registering aGrid for a second row would throw on the duplicate name.
            INameScope nameScope = new NameScope();
            NameScope.SetNameScope(cell, nameScope);

            // Root grid of the list row
            var rootGrid = new CMyGrid();
            // These handlers sit on rootGrid, the cell's whole view, so binding-context changes,
            // size changes and property changes of each row all reach page methods with that row's
            // grid as sender.
            rootGrid.BindingContextChanged += StackLayout_BindingContextChanged;
            rootGrid.BackgroundColor = GetStaticResource<Color>("VTA_White");
            rootGrid.IsClippedToBounds = true;
            // IsTabStop is bound to the item's DoUpdate value. Whenever the binding changes
            // IsTabStop, rootGrid raises PropertyChanged, which reaches CMyGrid_PropertyChanged
            // subscribed two lines below.
            rootGrid.SetBinding(VisualElement.IsTabStopProperty, "DoUpdate");
            rootGrid.SizeChanged += CMyGrid_SizeChanged;
            rootGrid.PropertyChanged += CMyGrid_PropertyChanged;

            // The tap recognizer sits on rootGrid. The text column, single-line title and badge
            // are input-transparent, so touches on them fall through to it, while the arrow area
            // and switch keep their own input.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += TapGestureRecognizer_Tapped;
            rootGrid.GestureRecognizers.Add(tapGestureRecognizer);

            // Highlight background, moved out of sight
            var highlightGrid = new CMyGrid();
            highlightGrid.Opacity = 1d;
            // Shifted 3000 units left so it starts outside the row. Because rootGrid clips to its
            // bounds, the layer stays hidden until its TranslationX moves back toward 0. Added
            // first, it draws behind every later child.
            highlightGrid.TranslationX = -3000d;
            highlightGrid.BackgroundColor = GetStaticResource<Color>("VTA_Himmel_Light");
            rootGrid.Children.Add(highlightGrid);

            // Content grid
            var aGrid = new CMyGrid();
            // Registered as aGrid in the cell's own scope and also given the same StyleId, so it
            // can be found either way.
            nameScope.RegisterName("aGrid", aGrid);
            aGrid.StyleId = "aGrid";
            aGrid.HeightRequest = GetStaticResource<double>("VTA_Verben_ContentSelectionPage_ListRow_HeightRequest");
            aGrid.Margin = GetStaticResource<Thickness>("VTA_Verben_ContentSelectionPage_Default_Margin");
            // One row with three columns: column 0 takes the remaining width for text, column 1
            // sizes to the badge, and column 2 takes a width from resources for the arrows and
            // switch, which share that cell.
            aGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            aGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            aGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            aGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GetStaticResource<GridLength>("VTA_Verben_ContentSelectionPage_ItemTemplateGrid_WidthCol1") });

            // Text column
            var textStack = new CMyStackLayout();
            Grid.SetRow(textStack, 0);
            Grid.SetColumn(textStack, 0);
            // Disabled and input-transparent, so the text column never takes touches away from the
            // row's tap recognizer.
            textStack.IsEnabled = false;
            textStack.InputTransparent = true;
            textStack.SetValue(StackLayout.OrientationProperty, StackOrientation.Vertical);
            textStack.VerticalOptions = LayoutOptions.Center;

            var lblItemTitle = new CMyLabel();
            lblItemTitle.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_Verben_ContentSelectionPage_ItemLabel1_FontStyle");
            lblItemTitle.Margin = GetStaticResource<Thickness>("VTA_Verben_ContentSelectionPage_ItemLabel1_Margin");
            lblItemTitle.TextColor = GetStaticResource<Color>("VTA_Black");
            lblItemTitle.LineBreakMode = LineBreakMode.TailTruncation;
            textStack.Children.Add(lblItemTitle);

            // With no row or column definitions, the subtitle label and infoGrid land in the same
            // cell and overlap, with infoGrid drawn on top.
            var subtitleGrid = new CMyGrid();

            var lblItemSubtitle = new CMyLabel();
            lblItemSubtitle.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_Verben_ContentSelectionPage_ItemLabel2_FontStyle");
            lblItemSubtitle.Margin = GetStaticResource<Thickness>("VTA_Verben_ContentSelectionPage_ItemLabel2_Margin");
            lblItemSubtitle.TextColor = GetStaticResource<Color>("VTA_Himmel");
            lblItemSubtitle.LineBreakMode = LineBreakMode.TailTruncation;
            subtitleGrid.Children.Add(lblItemSubtitle);

            // Two auto columns put the info label and the dot side by side, each only as wide as
            // its content.
            var infoGrid = new CMyGrid();
            infoGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lblItemInfo = new CMyLabel();
            Grid.SetColumn(lblItemInfo, 0);
            lblItemInfo.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_Verben_ContentSelectionPage_ItemLabel2_FontStyle");
            lblItemInfo.Margin = GetStaticResource<Thickness>("VTA_Verben_ContentSelectionPage_ItemLabel2_Margin");
            lblItemInfo.TextColor = GetStaticResource<Color>("VTA_Grey_99");
            lblItemInfo.LineBreakMode = LineBreakMode.TailTruncation;
            infoGrid.Children.Add(lblItemInfo);

            var imgDot = new CMyImage();
            Grid.SetColumn(imgDot, 1);
            // The dot is 6 by 6 with 7 units of margin on each side, so infoGrid's second column
            // is 7 + 6 + 7 = 20 units wide.
            imgDot.WidthRequest = 6d;
            imgDot.HeightRequest = 6d;
            imgDot.VerticalOptions = LayoutOptions.Center;
            imgDot.HorizontalOptions = LayoutOptions.Start;
            imgDot.SetValue(CMyImage.AspectProperty, Aspect.AspectFit);
            imgDot.SetValue(CMyImage.InternalVerticalOptionsProperty, LayoutOptions.Start);
            imgDot.Margin = new Thickness(7d, 0d, 7d, 0d);
            imgDot.SetValue(CMyImage.CacheProperty, ImageCacheModeFlags.CacheGlobal);
            imgDot.MySource = GetStaticResource<string>("VTA_Main_FontDot");
            imgDot.TintColor = GetStaticResource<Color>("VTA_Grey_99");
            infoGrid.Children.Add(imgDot);

            subtitleGrid.Children.Add(infoGrid);
            textStack.Children.Add(subtitleGrid);
            aGrid.Children.Add(textStack);

            // Expand / collapse arrows
            var arrowGrid = new CMyGrid();
            Grid.SetRow(arrowGrid, 0);
            Grid.SetColumn(arrowGrid, 2);
            arrowGrid.VerticalOptions = LayoutOptions.Center;
            arrowGrid.HorizontalOptions = LayoutOptions.End;
            arrowGrid.WidthRequest = GetStaticResource<double>("VTA_Verben_ContentSelectionPage_Arrow_WidthRequest");
            arrowGrid.IsEnabled = true;
            arrowGrid.InputTransparent = false;

            var btnArrowDown = new ButtonStateControl();
            btnArrowDown.SourceImageUp = GetStaticResource<string>("VTA_Main_IconImageArrowDown");
            btnArrowDown.ButtonTypeUseDefaultColors = false;
            btnArrowDown.StretchMode = Aspect.AspectFit;
            btnArrowDown.HorizontalOptions = LayoutOptions.End;
            btnArrowDown.TintColor = GetStaticResource<Color>("VTA_Himmel");
            btnArrowDown.TintColorDown = GetStaticResource<Color>("VTA_Himmel_Light");
            btnArrowDown.TintColorOver = GetStaticResource<Color>("VTA_Himmel_Light");
            btnArrowDown.ButtonStateControlClicked += Arrow_ButtonStateControlClicked;
            arrowGrid.Children.Add(btnArrowDown);

            var btnArrowUp = new ButtonStateControl();
            btnArrowUp.SourceImageUp = GetStaticResource<string>("VTA_Main_IconImageArrowUp");
            btnArrowUp.ButtonTypeUseDefaultColors = false;
            btnArrowUp.StretchMode = Aspect.AspectFit;
            btnArrowUp.HorizontalOptions = LayoutOptions.End;
            btnArrowUp.TintColor = GetStaticResource<Color>("VTA_Himmel");
            btnArrowUp.TintColorDown = GetStaticResource<Color>("VTA_Himmel_Light");
            btnArrowUp.TintColorOver = GetStaticResource<Color>("VTA_Himmel_Light");
            btnArrowUp.ButtonStateControlClicked += Arrow_ButtonStateControlClicked;
            arrowGrid.Children.Add(btnArrowUp);

            aGrid.Children.Add(arrowGrid);

            // Single line title
            var lblTitle = new CMyLabel();
            Grid.SetRow(lblTitle, 0);
            Grid.SetColumn(lblTitle, 0);
            lblTitle.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_Verben_ContentSelectionPage_ItemLabel1_FontStyle");
            lblTitle.Margin = GetStaticResource<Thickness>("VTA_Verben_ContentSelectionPage_ItemLabel1_Margin");
            lblTitle.VerticalOptions = LayoutOptions.Center;
            lblTitle.IsEnabled = false;
            lblTitle.InputTransparent = true;
            lblTitle.TextColor = GetStaticResource<Color>("VTA_Black");
            lblTitle.LineBreakMode = LineBreakMode.TailTruncation;
            aGrid.Children.Add(lblTitle);

            // Selection switch
            var toggleSwitch = new ToggleSwitchControl();
            Grid.SetRow(toggleSwitch, 0);
            Grid.SetColumn(toggleSwitch, 2);
            toggleSwitch.VerticalOptions = LayoutOptions.Center;
            toggleSwitch.HorizontalOptions = LayoutOptions.End;
            // CMyGrid's MyTagProperty carries the item's IsSelected value on the switch. Its
            // changes arrive through PropertyChanged at ToggleSwitchControl_PropertyChanged,
            // separately from the Toggled event handled by
            // ToggleSwitchControl_ToggleSwitchControlToggled.
            toggleSwitch.SetBinding(CMyGrid.MyTagProperty, "IsSelected");
            toggleSwitch.HeightRequest = GetStaticResource<double>("ToggleSwitchControl_HeightRequest");
            toggleSwitch.WidthRequest = GetStaticResource<double>("ToggleSwitchControl_WidthRequest");
            toggleSwitch.ToggleSwitchControlToggled += ToggleSwitchControl_ToggleSwitchControlToggled;
            toggleSwitch.PropertyChanged += ToggleSwitchControl_PropertyChanged;
            aGrid.Children.Add(toggleSwitch);

            // Badge icon
            var badgeGrid = new CMyGrid();
            Grid.SetRow(badgeGrid, 0);
            Grid.SetColumn(badgeGrid, 1);
            badgeGrid.WidthRequest = GetStaticResource<double>("VTA_Verben_ContentSelectionPage_BadgeIcon_WidthRequest");
            badgeGrid.VerticalOptions = LayoutOptions.Center;
            // Fully transparent, disabled and input-transparent, so the badge reserves its column
            // width but shows nothing and ignores touches until its Opacity is raised.
            badgeGrid.Opacity = 0d;
            badgeGrid.IsEnabled = false;
            badgeGrid.InputTransparent = true;

            var imgBadge = new CMyImage();
            imgBadge.SetValue(CMyImage.AspectProperty, Aspect.AspectFit);
            imgBadge.HorizontalOptions = LayoutOptions.End;
            imgBadge.SetValue(CMyImage.CacheProperty, ImageCacheModeFlags.CacheGlobal);
            imgBadge.TintColor = GetStaticResource<Color>("VTA_Black");
            imgBadge.MySource = GetStaticResource<string>("VTA_Main_Icon_Battle");
            badgeGrid.Children.Add(imgBadge);

            aGrid.Children.Add(badgeGrid);
            rootGrid.Children.Add(aGrid);

            // Separator line
            var separator = new CMyStackLayout();
            separator.HeightRequest = 1d;
            separator.VerticalOptions = LayoutOptions.End;
            separator.BackgroundColor = GetStaticResource<Color>("VTA_Grey_D9");
            rootGrid.Children.Add(separator);

            // rootGrid becomes the cell's view, so the handlers subscribed on it cover the whole
            // row.
            cell.View = rootGrid;
            return cell;
        }

        /// <summary>
        /// Checks the page's own Resources first and falls back to the application's, so a page
        /// entry with the same key takes precedence.
        /// </summary>
        private T GetStaticResource<T>(string key)
        {
            // TryGetValue avoids an exception when the page lacks the key. The cast unboxes value
            // types, so the stored type must match T exactly: an int 44 read as double throws
            // InvalidCastException.
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return (T)value;

            // Unlike TryGetValue, this indexer throws KeyNotFoundException when the application
            // resources also lack the key. If Application.Current is null, it throws
            // NullReferenceException.
            return (T)Application.Current.Resources[key];
        }

        #endregion
    }
}
