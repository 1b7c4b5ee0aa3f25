/*
 * Builds this page's layout in code: a three-row grid whose side column widths bind to page
 * properties, with every control in the middle column and the hint box spanning all rows.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using VTA_UserControl;
using SQLite;

namespace VTA
{
    public sealed partial class VTA_ContentSelectionPage : VTA.CPageBaseGrid
    {
        private VTA_ContentSelectionPage VTA_ContentSelectionPagePage;
        private CMyLabel aLabelCardsCount;
        private CMyLabel aLabelCaption;
        private CMyStackLayout aSeperator;
        private FooterControl aFooter;
        private ButtonStateControl aBtnStartTraining;
        private InfoBoxControl aInfoBoxControl;

        private void InitializeComponent()
        {
            VTA_ContentSelectionPagePage = this;

            Resources = new ResourceDictionary();
            Resources.Add("aDTList", new DataTemplate(CreateContentSelectionListCell));
            BackgroundColor = Color.Transparent;
            IsClippedToBounds = true;

            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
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

            // Caption area
            var captionArea = new CMyStackLayout();
            Grid.SetRow(captionArea, 0);
            Grid.SetColumn(captionArea, 1);
            captionArea.Orientation = StackOrientation.Vertical;
            captionArea.HeightRequest = (double)Application.Current.Resources["VTA_ContentSelectionPage_CaprionArea_HeightRequest"];
            captionArea.Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_CaprionArea_Margin"];
            captionArea.Spacing = (double)Application.Current.Resources["VTA_ContentSelectionPage_CaprionArea_Spacing"];

            aLabelCardsCount = new CMyLabel();
            aLabelCardsCount.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ContentSelectionPage_CardsCount_FontStyle"];
            aLabelCardsCount.HorizontalTextAlignment = TextAlignment.Center;
            aLabelCardsCount.VerticalTextAlignment = TextAlignment.Center;
            aLabelCardsCount.IsEnabled = false;
            aLabelCardsCount.InputTransparent = true;
            aLabelCardsCount.SetValue(CMyLabel.TextProperty, "33");
            aLabelCardsCount.TextColor = (Color)Application.Current.Resources["VTA_Black"];
            aLabelCardsCount.LineBreakMode = LineBreakMode.TailTruncation;
            captionArea.Children.Add(aLabelCardsCount);

            aLabelCaption = new CMyLabel();
            aLabelCaption.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ContentSelectionPage_Caption_FontStyle"];
            aLabelCaption.HorizontalTextAlignment = TextAlignment.Center;
            aLabelCaption.VerticalTextAlignment = TextAlignment.Center;
            aLabelCaption.IsEnabled = false;
            aLabelCaption.InputTransparent = true;
            aLabelCaption.TextID = "VTA_ContentSelectionPage_Caption";
            aLabelCaption.TextColor = (Color)Application.Current.Resources["VTA_Black"];
            aLabelCaption.LineBreakMode = LineBreakMode.TailTruncation;
            captionArea.Children.Add(aLabelCaption);

            Children.Add(captionArea);

            // Separator below the caption
            aSeperator = new CMyStackLayout();
            Grid.SetRow(aSeperator, 1);
            Grid.SetColumn(aSeperator, 1);
            Grid.SetColumnSpan(aSeperator, 1);
            aSeperator.HeightRequest = 1d;
            aSeperator.VerticalOptions = LayoutOptions.Start;
            aSeperator.Margin = (Thickness)Application.Current.Resources["VTA_HeaderShadowLine_Margin"];
            aSeperator.BackgroundColor = (Color)Application.Current.Resources["VTA_Grey_D9"];
            Children.Add(aSeperator);

            // Footer
            aFooter = new VTA_UserControl.FooterControl();
            Grid.SetRow(aFooter, 2);
            Grid.SetColumn(aFooter, 1);
            aFooter.ActiveIndex = 1;
            Children.Add(aFooter);

            // Start button
            aBtnStartTraining = new VTA_UserControl.ButtonStateControl();
            Grid.SetRow(aBtnStartTraining, 1);
            Grid.SetColumn(aBtnStartTraining, 1);
            aBtnStartTraining.OpacityDisabled = 1d;
            aBtnStartTraining.ButtonType = ButtonStateControl_ButtonTypes.Primary;
            aBtnStartTraining.HorizontalOptions = LayoutOptions.Center;
            aBtnStartTraining.VerticalOptions = LayoutOptions.End;
            aBtnStartTraining.Text = "VTA_ContentSelectionPage_BtnStart";
            aBtnStartTraining.Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_aBtnStartTraining_Margin"];
            aBtnStartTraining.ButtonStateControlClicked += aBtnStartTraining_ButtonStateControlClicked;
            Children.Add(aBtnStartTraining);

            // Hint box
            aInfoBoxControl = new VTA_UserControl.InfoBoxControl();
            Grid.SetRow(aInfoBoxControl, 0);
            Grid.SetRowSpan(aInfoBoxControl, 3);
            Grid.SetColumn(aInfoBoxControl, 1);
            aInfoBoxControl.Margin = (Thickness)Application.Current.Resources["VTA_ContentSelectionPage_aInfoBoxControl_Margin"];
            aInfoBoxControl.UserDataType = CUserDataGlobalAppDataPageIndexEnum.ContentSelectionPage;
            aInfoBoxControl.TextID = "VTA_ContentSelectionPage_HintText";
            Children.Add(aInfoBoxControl);
        }
    }
}
