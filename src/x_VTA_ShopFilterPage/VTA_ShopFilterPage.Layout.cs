/*
 * Builds the shop filter page in code as a three-column grid: the outer column widths bind to
 * MasterGridLeftRight and the middle one to MasterGridMiddle. Three hidden panels (pupil/adult
 * buttons, language grid, state/class pickers) all occupy row 0 of the middle column, so they
 * overlap if more than one is shown. A disabled no-connection overlay spans every cell and is
 * added last, so it draws on top.
 */
using Plugin.InAppBilling;
using System.Net.Http;
using VTA_UserControl;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    public sealed partial class VTA_ShopFilterPage : CPageBaseGrid
    {
        private VTA_ShopFilterPage VTA_ShopFilterPagePage;
        private CMyStackLayout aViewPupilAdult;
        private CMyLabel aViewPupilAdult_Label_Caption;
        private ButtonStateControl aViewPupilAdult_BtnPupil;
        private ButtonStateControl aViewPupilAdult_BtnAdult;
        private CMyGrid aViewLanguageSelect;
        private CMyLabel aViewLanguageSelect_Label_Caption;
        /// <summary>
        /// Starts empty, with two equal star columns and one auto row, inside a ScrollView.
        /// </summary>
        private CMyGrid aViewLanguageSelectGrid;
        private CMyGrid aViewStateClassSelect;
        private CMyLabel aViewClassSelect_Label_Caption;
        private PickerControl aViewStateClass_PickerState;
        private PickerControl aViewStateClass_PickerClass;
        private ButtonStateControl BtnFilterPackages;
        private ButtonStateControl BtnShowAll;
        private NoConnectionControl aNoConnectControl;

        /// <summary>
        /// Checks the page's own resources first, then falls back to the application's. A key
        /// missing from both throws, as does a stored value that isn't a T.
        /// </summary>
        private T GetStaticResource<T>(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return (T)value;
            return (T)Application.Current.Resources[key];
        }

        private void InitializeComponent()
        {
            VTA_ShopFilterPagePage = this;

            BackgroundColor = GetStaticResource<Color>("VTA_Grey_F5");
            IsClippedToBounds = true;

            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var leftColumn = new ColumnDefinition();
            leftColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            ColumnDefinitions.Add(leftColumn);
            var middleColumn = new ColumnDefinition();
            middleColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridMiddle", BindingMode.OneWay, source: this));
            ColumnDefinitions.Add(middleColumn);
            var rightColumn = new ColumnDefinition();
            rightColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            ColumnDefinitions.Add(rightColumn);

            // Pupil / adult selection
            aViewPupilAdult = new CMyStackLayout();
            Grid.SetRow(aViewPupilAdult, 0);
            Grid.SetColumn(aViewPupilAdult, 1);
            aViewPupilAdult.IsVisible = false;

            aViewPupilAdult_Label_Caption = new CMyLabel();
            aViewPupilAdult_Label_Caption.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewPupilAdult_Label_Caption_Margin");
            aViewPupilAdult_Label_Caption.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_ShopFilterPage_aViewPupilAdult_Label_Caption_FontStyle");
            aViewPupilAdult_Label_Caption.HorizontalTextAlignment = TextAlignment.Center;
            aViewPupilAdult_Label_Caption.TextColor = GetStaticResource<Color>("VTA_Black");
            aViewPupilAdult_Label_Caption.TextID = "VTA_ShopFilterPage_PupilAdult_Caption";
            aViewPupilAdult_Label_Caption.LineBreakMode = LineBreakMode.WordWrap;
            aViewPupilAdult.Children.Add(aViewPupilAdult_Label_Caption);

            aViewPupilAdult_BtnPupil = new ButtonStateControl();
            aViewPupilAdult_BtnPupil.HorizontalOptions = LayoutOptions.Fill;
            aViewPupilAdult_BtnPupil.ButtonType = ButtonStateControl_ButtonTypes.PlainSelection;
            aViewPupilAdult_BtnPupil.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewPupilAdult_BtnPupil_Margin");
            aViewPupilAdult_BtnPupil.TextFromID = true;
            aViewPupilAdult_BtnPupil.Text = "VTA_ShopFilterPage_PupilAdult_Pupil";
            aViewPupilAdult_BtnPupil.ButtonStateControlClicked += AViewPupilAdult_BtnPupilAdult_ButtonStateControlClicked;
            aViewPupilAdult.Children.Add(aViewPupilAdult_BtnPupil);

            aViewPupilAdult_BtnAdult = new ButtonStateControl();
            aViewPupilAdult_BtnAdult.HorizontalOptions = LayoutOptions.Fill;
            aViewPupilAdult_BtnAdult.ButtonType = ButtonStateControl_ButtonTypes.PlainSelection;
            aViewPupilAdult_BtnAdult.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewPupilAdult_BtnAdult_Margin");
            aViewPupilAdult_BtnAdult.TextFromID = true;
            aViewPupilAdult_BtnAdult.Text = "VTA_ShopFilterPage_PupilAdult_Adult";
            aViewPupilAdult_BtnAdult.ButtonStateControlClicked += AViewPupilAdult_BtnPupilAdult_ButtonStateControlClicked;
            aViewPupilAdult.Children.Add(aViewPupilAdult_BtnAdult);

            Children.Add(aViewPupilAdult);

            // Language selection
            aViewLanguageSelect = new CMyGrid();
            Grid.SetRow(aViewLanguageSelect, 0);
            Grid.SetColumn(aViewLanguageSelect, 1);
            aViewLanguageSelect.IsVisible = false;
            aViewLanguageSelect.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewLanguageSelect_aViewLanguageSelectGrid_Margin");
            aViewLanguageSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aViewLanguageSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aViewLanguageSelect.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            aViewLanguageSelect_Label_Caption = new CMyLabel();
            Grid.SetRow(aViewLanguageSelect_Label_Caption, 0);
            aViewLanguageSelect_Label_Caption.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewLanguageSelect_Label_Caption_Margin");
            aViewLanguageSelect_Label_Caption.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_ShopFilterPage_aViewLanguageSelect_Label_Caption_FontStyle");
            aViewLanguageSelect_Label_Caption.HorizontalTextAlignment = TextAlignment.Center;
            aViewLanguageSelect_Label_Caption.TextColor = GetStaticResource<Color>("VTA_Black");
            aViewLanguageSelect_Label_Caption.TextID = "VTA_ShopFilterPage_LanguageSelection_Caption";
            aViewLanguageSelect_Label_Caption.LineBreakMode = LineBreakMode.WordWrap;
            aViewLanguageSelect.Children.Add(aViewLanguageSelect_Label_Caption);

            var languageScrollView = new ScrollView();
            Grid.SetRow(languageScrollView, 1);
            aViewLanguageSelectGrid = new CMyGrid();
            aViewLanguageSelectGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aViewLanguageSelectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            aViewLanguageSelectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            languageScrollView.Content = aViewLanguageSelectGrid;
            aViewLanguageSelect.Children.Add(languageScrollView);

            Children.Add(aViewLanguageSelect);

            // State / class selection
            aViewStateClassSelect = new CMyGrid();
            Grid.SetRow(aViewStateClassSelect, 0);
            Grid.SetColumn(aViewStateClassSelect, 1);
            aViewStateClassSelect.IsVisible = false;
            aViewStateClassSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aViewStateClassSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aViewStateClassSelect.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            aViewStateClassSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aViewStateClassSelect.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            aViewStateClassSelect.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            aViewClassSelect_Label_Caption = new CMyLabel();
            Grid.SetRow(aViewClassSelect_Label_Caption, 0);
            aViewClassSelect_Label_Caption.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewStateClass_Label_Caption_Margin");
            aViewClassSelect_Label_Caption.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_ShopFilterPage_aViewStateClass_Label_Caption_FontStyle");
            aViewClassSelect_Label_Caption.HorizontalTextAlignment = TextAlignment.Center;
            aViewClassSelect_Label_Caption.TextColor = GetStaticResource<Color>("VTA_Black");
            aViewClassSelect_Label_Caption.TextID = "VTA_ShopFilterPage_StateClass_Caption";
            aViewClassSelect_Label_Caption.LineBreakMode = LineBreakMode.WordWrap;
            aViewStateClassSelect.Children.Add(aViewClassSelect_Label_Caption);

            aViewStateClass_PickerState = new PickerControl();
            Grid.SetRow(aViewStateClass_PickerState, 1);
            aViewStateClass_PickerState.HorizontalOptions = LayoutOptions.Fill;
            aViewStateClass_PickerState.TitleID = "VTA_ShopFilterPage_StateClass_State";
            aViewStateClass_PickerState.FontStyleTitle = GetStaticResource<CMyLabelFontSizesStyles>("PickerControl_Caption_FontStyle");
            aViewStateClass_PickerState.TextColorTitle = GetStaticResource<Color>("VTA_White");
            aViewStateClass_PickerState.FontStyleItems = GetStaticResource<CMyLabelFontSizesStyles>("PickerControl_Items_FontStyle");
            aViewStateClass_PickerState.TextColorItems = GetStaticResource<Color>("VTA_White");
            aViewStateClass_PickerState.IconTintColor = GetStaticResource<Color>("VTA_White");
            aViewStateClass_PickerState.BackgroundColor = GetStaticResource<Color>("VTA_Himmel");
            aViewStateClass_PickerState.BorderColor = GetStaticResource<Color>("VTA_Himmel");
            aViewStateClass_PickerState.Icon = GetStaticResource<string>("VTA_Main_IconImageArrowDown");
            aViewStateClass_PickerState.ListHeight = GetStaticResource<double>("PickerControl_ListHeightRequest");
            aViewStateClass_PickerState.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewStateClass_PickerState_Margin");
            aViewStateClass_PickerState.HeightRequest = GetStaticResource<double>("VTA_ShopFilterPage_aViewStateClass_PickerState_HeightRequest");
            aViewStateClass_PickerState.PickerControlSelectionChanged += AViewStateClass_PickerState_PickerControlSelectionChanged;
            aViewStateClass_PickerState.PickerControlStateChanged += AViewStateClass_PickerState_PickerControlStateChanged;
            aViewStateClassSelect.Children.Add(aViewStateClass_PickerState);

            aViewStateClass_PickerClass = new PickerControl();
            Grid.SetRow(aViewStateClass_PickerClass, 3);
            aViewStateClass_PickerClass.HorizontalOptions = LayoutOptions.Fill;
            aViewStateClass_PickerClass.TitleID = "VTA_ShopFilterPage_StateClass_Class";
            aViewStateClass_PickerClass.FontStyleTitle = GetStaticResource<CMyLabelFontSizesStyles>("PickerControl_Caption_FontStyle");
            aViewStateClass_PickerClass.TextColorTitle = GetStaticResource<Color>("VTA_White");
            aViewStateClass_PickerClass.FontStyleItems = GetStaticResource<CMyLabelFontSizesStyles>("PickerControl_Items_FontStyle");
            aViewStateClass_PickerClass.TextColorItems = GetStaticResource<Color>("VTA_White");
            aViewStateClass_PickerClass.IconTintColor = GetStaticResource<Color>("VTA_White");
            aViewStateClass_PickerClass.BackgroundColor = GetStaticResource<Color>("VTA_Himmel");
            aViewStateClass_PickerClass.BorderColor = GetStaticResource<Color>("VTA_Himmel");
            aViewStateClass_PickerClass.Icon = GetStaticResource<string>("VTA_Main_IconImageArrowDown");
            aViewStateClass_PickerClass.ListHeight = GetStaticResource<double>("PickerControl_ListHeightRequest");
            aViewStateClass_PickerClass.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_aViewStateClass_PickerState_Margin");
            aViewStateClass_PickerClass.HeightRequest = GetStaticResource<double>("VTA_ShopFilterPage_aViewStateClass_PickerState_HeightRequest");
            aViewStateClass_PickerClass.PickerControlSelectionChanged += AViewStateClass_PickerClass_PickerControlSelectionChanged;
            aViewStateClass_PickerClass.PickerControlStateChanged += AViewStateClass_PickerClass_PickerControlStateChanged;
            aViewStateClassSelect.Children.Add(aViewStateClass_PickerClass);

            BtnFilterPackages = new ButtonStateControl();
            Grid.SetRow(BtnFilterPackages, 4);
            BtnFilterPackages.ButtonType = ButtonStateControl_ButtonTypes.Primary;
            BtnFilterPackages.HorizontalOptions = LayoutOptions.Center;
            BtnFilterPackages.VerticalOptions = LayoutOptions.End;
            BtnFilterPackages.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_BtnFilterPackages_Margin");
            BtnFilterPackages.Text = "VTA_ShopFilterPage_Btn_FilterPackages";
            BtnFilterPackages.ForegroundColor = GetStaticResource<Color>("VTA_White");
            BtnFilterPackages.FrameBackground = GetStaticResource<Color>("VTA_Himmel");
            BtnFilterPackages.FrameColor = GetStaticResource<Color>("VTA_Himmel");
            BtnFilterPackages.IsEnabled = false;
            BtnFilterPackages.IsVisible = false;
            BtnFilterPackages.ButtonStateControlClicked += BtnFilterPackages_ButtonStateControlClicked;
            aViewStateClassSelect.Children.Add(BtnFilterPackages);

            Children.Add(aViewStateClassSelect);

            // Show all packages
            BtnShowAll = new ButtonStateControl();
            Grid.SetRow(BtnShowAll, 1);
            Grid.SetColumn(BtnShowAll, 1);
            BtnShowAll.ButtonType = ButtonStateControl_ButtonTypes.Secondary;
            BtnShowAll.HorizontalOptions = LayoutOptions.Center;
            BtnShowAll.TextFromID = true;
            BtnShowAll.Text = "VTA_ShopFilterPage_Btn_ShowAllPackages";
            BtnShowAll.Margin = GetStaticResource<Thickness>("VTA_ShopFilterPage_BtnShowAll_Margin");
            BtnShowAll.ButtonStateControlClicked += BtnShowAll_ButtonStateControlClicked;
            Children.Add(BtnShowAll);

            // No connection overlay
            aNoConnectControl = new NoConnectionControl();
            Grid.SetRow(aNoConnectControl, 0);
            Grid.SetRowSpan(aNoConnectControl, 2);
            Grid.SetColumn(aNoConnectControl, 0);
            Grid.SetColumnSpan(aNoConnectControl, 3);
            aNoConnectControl.BackgroundColor = GetStaticResource<Color>("VTA_Grey_F5");
            aNoConnectControl.IsEnabled = false;
            Children.Add(aNoConnectControl);
        }
    }
}
