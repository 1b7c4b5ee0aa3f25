/*
 * Shows a tip button that slides an info panel in from the right edge and back out again. The
 * button's icon and colors mark whether the panel is open or whether a stored per-page tip-button
 * flag equals "1". That flag and a first-time-seen flag both live in app-global user data indexed
 * by UserDataType, and they are saved after each change. Touch releases, ExternalCloseBox and
 * CheckMustOpen all go through one toggle method, and CheckMustOpen opens the panel only on a
 * page's first visit.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TouchTracking;

namespace VTA_UserControl
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InfoBoxControl : VTA.CPageBaseGrid
	{
		VTA.CUserDataGlobalAppDataPageIndexEnum m_UserDataType;

		public VTA.CUserDataGlobalAppDataPageIndexEnum UserDataType
		{
			get { return m_UserDataType; }
			set
			{
				m_UserDataType = value;
			}
		}

		String m_Text = "";
		public string Text
		{
			get { return m_Text; }
			set
			{
				m_Text = value;
				aLabelInfo.Text = value;
			}
		}

		String m_TextID = "";
		public string TextID
		{
			get { return m_TextID; }
			set
			{
				m_TextID = value;
				aLabelInfo.TextID = value;
				// The tip button is visible only when a non-empty TextID is set.
				aBtnTip.IsVisible = !string.IsNullOrEmpty(value);
			}
		}

		public VTA.CMyLabelFontSizesStyles FontStyle
		{
			get
			{
				return aLabelInfo.MyFontStyle;
			}
			set
			{
				aLabelInfo.MyFontStyle = value;
			}
		}

		/// <summary>
		/// These are the default background and foreground colors read by SetIconBtn; OnAppearing
		/// swaps them when IsInverted is true.
		/// </summary>
		Color m_ColorBk = VTA.App.GetResColor("VTA_Himmel");
		Color m_ColorVG = VTA.App.GetResColor("VTA_White");
		
		private bool m_IsInverted = false;

		public bool IsInverted
		{
			get { return m_IsInverted; }
			set
			{
				m_IsInverted = value;
			}
		}

		public InfoBoxControl()
		{
			try
			{
				InitializeComponent();
				// On non-phone idioms the panel aligns to the end instead of using the layout's
				// default options.
				if(Device.Idiom != TargetIdiom.Phone)
				{
					aInfoBox.HorizontalOptions = LayoutOptions.End;
				}
				// The handler is registered with the App here and removed only when the finalizer
				// runs.
				VTA.App.AddOrientationChangedHandler(InfoBoxControl_OnOrientationChanged);
				Opacity = 1;
			}
			catch (Exception ex)
			{
				VTA.App.HandleError(ex);
			}
		}

		~InfoBoxControl()
		{
			VTA.App.RemoveOrientationChangedHandler(InfoBoxControl_OnOrientationChanged);
		}

		private void InfoBoxControl_OnOrientationChanged(object sender, EventArgs e)
		{
			try
			{
				// The width is re-read from the resource dictionary on every orientation change; a
				// missing key or a non-double value throws and goes to HandleError.
				aInfoBox.WidthRequest = (double)Application.Current.Resources["VTA_InfoBoxControl_aInfoBox_WidthRequest"];
			}
			catch (Exception ex)
			{
				VTA.App.HandleError(ex);
			}
		}

		protected override void OnAppearing()
		{
			try
			{
				base.OnAppearing();
				// IsInverted is read only here, so it must be set before the control appears for
				// the swapped colors to apply.
				if (IsInverted)
				{
					m_ColorBk = VTA.App.GetResColor("VTA_White");
					m_ColorVG = VTA.App.GetResColor("VTA_Himmel");
					aFrame.BackgroundColor = VTA.App.GetResColor("VTA_White");
					aLabelInfo.TextColor = VTA.App.GetResColor("VTA_Black");
					aLabelInfo.MyFontStyle = VTA.CMyLabelFontSizesStyles.XMR;
				}
				SetIconBtn();
			}
			catch (Exception ex)
			{
				VTA.App.HandleError(ex);
			}
		}

		public void SetButtonToDefaultState()
		{
			// Storing "0" and then redrawing gives the outlined icon with a shadow, unless the
			// panel is still visible.
			VTA.App.DataProvider.UserData.AppGlobalsData.SetTipBtnDefState((int)UserDataType, "0");
			VTA.App.DataProvider.UserData.SaveAppGlobalsData();
			SetIconBtn();
		}

		private void SetIconBtn()
		{
			try
			{
				// The filled style is used when the stored flag is "1" or the panel is open; for
				// example, flag "0" with the panel hidden falls to the else branch.
				if (VTA.App.DataProvider.UserData.AppGlobalsData.GetTipBtnDefState((int)UserDataType) == "1" || aInfoBox.IsVisible)
				{
					aBtnTip.SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_TipFilled"];
					aBtnTip.SourceImageDown = (string)Application.Current.Resources["VTA_Main_Icon_Tip"];
					aBtnTip.SourceImageOver = (string)Application.Current.Resources["VTA_Main_Icon_Tip"];
					aBtnTip.TintColor = m_ColorVG;
					aBtnTip.FrameColor = m_ColorBk;
					aBtnTip.FrameBackground = m_ColorBk;
					aBtnTip.FrameHasShadow = false;
				}
				else
				{
					aBtnTip.SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_Tip"];
					aBtnTip.SourceImageDown = (string)Application.Current.Resources["VTA_Main_Icon_TipFilled"];
					aBtnTip.SourceImageOver = (string)Application.Current.Resources["VTA_Main_Icon_TipFilled"];
					aBtnTip.TintColor = IsInverted ? m_ColorVG : m_ColorBk;
					aBtnTip.FrameColor = IsInverted ? m_ColorBk: VTA.App.GetResColor("VTA_Grey_F5");
					aBtnTip.FrameBackground = IsInverted ? m_ColorBk : m_ColorVG;
					aBtnTip.FrameHasShadow = true;
				}
				ForceLayout();
			}
			catch (Exception ex)
			{
				VTA.App.HandleError(ex);
			}
		}
		void CPageBaseGrid_TouchActionEventHandler(object sender, TouchActionEventArgs args, TouchActionButtonType button)
		{
			// Touches on the blocker overlay are ignored; only other senders toggle the panel.
			if (sender == aBlocker)
			{
				return;
			}

			switch (args.Type)
			{
				case TouchActionType.Pressed:
					break;
				case TouchActionType.Moved:
					break;
				case TouchActionType.Released:
					// Only a release toggles the panel, so a press that is then cancelled does
					// nothing.
					ABtnTip_ButtonStateControlClicked(aBtnTip);
					break;
				case TouchActionType.Cancelled:
					break;
				default:
					break;
			}
		}
		private async void ABtnTip_ButtonStateControlClicked(object sender)
		{
			try
			{
				if (aInfoBox.IsVisible)
				{
					aBtnTip.FrameHasShadow = true;
					// The blocker is pushed 5000 units off-screen and the panel is made
					// input-transparent before the slide, so taps during the 250 ms animation pass
					// through.
					aBlocker.TranslationX = 5000;
					aInfoBox.InputTransparent = true;
					await aInfoBox.TranslateTo(this.Width, 0, 250, Easing.SinInOut);
					aInfoBox.IsVisible = false;
					VerticalOptions = LayoutOptions.StartAndExpand;
					// With the none page type, the stored flag is left untouched and only the icon
					// is redrawn.
					if (m_UserDataType != VTA.CUserDataGlobalAppDataPageIndexEnum.none)
					{
						SetButtonToDefaultState();
					}
					else
					{
						SetIconBtn();
					}
				}
				else
				{
					aBtnTip.FrameHasShadow = false;
					aInfoBox.InputTransparent = false;
					aInfoBox.IsVisible = true;
					VerticalOptions = LayoutOptions.Fill;
					SetIconBtn();

					// The panel starts one control-width to the right, just off-screen, and slides
					// to 0.
					aInfoBox.TranslationX = this.Width;
					await aInfoBox.TranslateTo(0, 0, 250, Easing.SinInOut);
					// A null sender marks an automatic open from CheckMustOpen, and that open is
					// not tracked.
					if (sender != null)
						VTA.App.Tracking.TrackEvent(VTA.TrackingFlags.Tracking_InfoRequested, Enum.GetName(typeof(VTA.CUserDataGlobalAppDataPageIndexEnum), m_UserDataType));
				}
			}
			catch (Exception ex)
			{
				VTA.App.HandleError(ex);
			}
		}

		public void ExternalCloseBox()
		{
			if (aInfoBox.IsVisible)
			{
				// The toggle is async void and not awaited, so this returns before the closing
				// animation ends.
				ABtnTip_ButtonStateControlClicked(aBtnTip);
			}
		}

		public void CheckMustOpen()
		{
			try
			{
				var defState = VTA.App.DataProvider.UserData.AppGlobalsData.GetTipBtnDefState((int)UserDataType);
				if (VTA.App.DataProvider.UserData.AppGlobalsData.sPageFirstTimeSeen[(int)UserDataType] == "1"
					&& !string.IsNullOrEmpty(m_TextID))
				{
					ABtnTip_ButtonStateControlClicked(null);
				}
				else
				{
					ExternalCloseBox();
					SetIconBtn();
				}
				// The first-time flag is cleared in both branches and saved, so the automatic open
				// happens at most once per page type.
				VTA.App.DataProvider.UserData.AppGlobalsData.sPageFirstTimeSeen[(int)UserDataType] = "0";
				VTA.App.DataProvider.UserData.SaveAppGlobalsData();
			}
			catch (Exception ex)
			{
				VTA.App.HandleError(ex);
			}
		}
	}
}
