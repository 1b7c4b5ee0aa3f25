/*
 * Builds the verb content-selection page in code: caption labels, start button, footer, and a
 * full-height info box added last, so it draws over the others.
 */
using Android.Webkit;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA_UserControl;

namespace VTA
{
	public sealed partial class VTA_Verben_ContentSelectionPage : CPageBaseGrid
	{
		private VTA_Verben_ContentSelectionPage VTA_Verben_ContentSelectionPagePage;
		private CMyLabel aLabelCardsCount;
		private CMyLabel aLabelCaption;
		private FooterControl aFooter;
		private ButtonStateControl aBtnStartTraining;
		private InfoBoxControl aInfoBoxControl;

		/// <summary>
		/// Side columns bind to MasterGridLeftRight and the middle one to MasterGridMiddle, so all
		/// content sits in column 1.
		/// </summary>
		private void InitializeComponent()
		{
			VTA_Verben_ContentSelectionPagePage = this;
			if (StyleId == null)
				StyleId = "VTA_Verben_ContentSelectionPagePage";

			ResourceDictionary resources = new ResourceDictionary();
			resources.Add("aDTList", new DataTemplate(LoadDataTemplate));
			Resources = resources;

			BackgroundColor = Color.Transparent;
			IsClippedToBounds = true;

			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			ColumnDefinition leftColumn = new ColumnDefinition();
			leftColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
			ColumnDefinitions.Add(leftColumn);

			ColumnDefinition middleColumn = new ColumnDefinition();
			middleColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridMiddle", BindingMode.OneWay, source: this));
			ColumnDefinitions.Add(middleColumn);

			ColumnDefinition rightColumn = new ColumnDefinition();
			rightColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
			ColumnDefinitions.Add(rightColumn);

			ResourceDictionary appResources = Application.Current.Resources;

			// Caption area
			CMyStackLayout captionArea = new CMyStackLayout();
			Grid.SetRow(captionArea, 0);
			Grid.SetColumn(captionArea, 1);
			captionArea.Orientation = StackOrientation.Vertical;
			captionArea.HeightRequest = (double)appResources["VTA_Verben_ContentSelectionPage_CaprionArea_HeightRequest"];
			captionArea.Margin = (Thickness)appResources["VTA_Verben_ContentSelectionPage_CaprionArea_Margin"];
			captionArea.Spacing = (double)appResources["VTA_Verben_ContentSelectionPage_CaprionArea_Spacing"];

			aLabelCardsCount = new CMyLabel();
			if (aLabelCardsCount.StyleId == null)
				aLabelCardsCount.StyleId = "aLabelCardsCount";
			aLabelCardsCount.MyFontStyle = (CMyLabelFontSizesStyles)appResources["VTA_Verben_ContentSelectionPage_CardsCount_FontStyle"];
			aLabelCardsCount.HorizontalTextAlignment = TextAlignment.Center;
			aLabelCardsCount.VerticalTextAlignment = TextAlignment.Center;
			aLabelCardsCount.IsEnabled = false;
			aLabelCardsCount.InputTransparent = true;
			aLabelCardsCount.SetValue(CMyLabel.TextProperty, "33");
			aLabelCardsCount.TextColor = (Color)appResources["VTA_Black"];
			aLabelCardsCount.LineBreakMode = LineBreakMode.TailTruncation;
			captionArea.Children.Add(aLabelCardsCount);

			aLabelCaption = new CMyLabel();
			if (aLabelCaption.StyleId == null)
				aLabelCaption.StyleId = "aLabelCaption";
			aLabelCaption.MyFontStyle = (CMyLabelFontSizesStyles)appResources["VTA_Verben_ContentSelectionPage_Caption_FontStyle"];
			aLabelCaption.HorizontalTextAlignment = TextAlignment.Center;
			aLabelCaption.VerticalTextAlignment = TextAlignment.Center;
			aLabelCaption.IsEnabled = false;
			aLabelCaption.InputTransparent = true;
			aLabelCaption.TextID = "VTA_Verben_ContentSelectionPage_Caption";
			aLabelCaption.TextColor = (Color)appResources["VTA_Black"];
			aLabelCaption.LineBreakMode = LineBreakMode.TailTruncation;
			captionArea.Children.Add(aLabelCaption);

			Children.Add(captionArea);

			// Footer
			aFooter = new FooterControl();
			if (aFooter.StyleId == null)
				aFooter.StyleId = "aFooter";
			Grid.SetRow(aFooter, 2);
			Grid.SetColumn(aFooter, 1);
			aFooter.ActiveIndex = 1;
			Children.Add(aFooter);

			// Start button
			aBtnStartTraining = new ButtonStateControl();
			if (aBtnStartTraining.StyleId == null)
				aBtnStartTraining.StyleId = "aBtnStartTraining";
			Grid.SetRow(aBtnStartTraining, 1);
			Grid.SetColumn(aBtnStartTraining, 1);
			aBtnStartTraining.OpacityDisabled = 1d;
			aBtnStartTraining.ButtonType = ButtonStateControl_ButtonTypes.Primary;
			aBtnStartTraining.HorizontalOptions = LayoutOptions.Center;
			aBtnStartTraining.VerticalOptions = LayoutOptions.End;
			aBtnStartTraining.Text = "VTA_ContentSelectionPage_BtnStart";
			aBtnStartTraining.Margin = (Thickness)appResources["VTA_Verben_ContentSelectionPage_aBtnStartTraining_Margin"];
			aBtnStartTraining.ButtonStateControlClicked += aBtnStartTraining_ButtonStateControlClicked;
			Children.Add(aBtnStartTraining);

			// Info box
			aInfoBoxControl = new InfoBoxControl();
			if (aInfoBoxControl.StyleId == null)
				aInfoBoxControl.StyleId = "aInfoBoxControl";
			Grid.SetRow(aInfoBoxControl, 0);
			Grid.SetRowSpan(aInfoBoxControl, 3);
			Grid.SetColumn(aInfoBoxControl, 1);
			aInfoBoxControl.Margin = (Thickness)appResources["VTA_Verben_ContentSelectionPage_aInfoBoxControl_Margin"];
			aInfoBoxControl.UserDataType = CUserDataGlobalAppDataPageIndexEnum.Verben_ContentSelectionPage;
			aInfoBoxControl.TextID = "VTA_Verben_ContentSelectionPage_HintText";
			Children.Add(aInfoBoxControl);
		}
	}
}
