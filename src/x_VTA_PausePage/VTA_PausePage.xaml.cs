/*
 * Pause screen for a Xamarin.Forms app. It sizes its layout columns from app resources and the
 * current device orientation, and sizes them again whenever the orientation changes. On appearing
 * it recolours the parent's header, registers the orientation handler, reports that navigation has
 * finished and adds itself to the app timer so that the animated image is played. Back and Abort
 * navigate to a content selection page, picked by App.DataProvider.IsVBTA. Continue only hides the
 * page. On disappearing the orientation handler is removed before CleanUp runs.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
	public sealed partial class VTA_PausePage : CPageBaseGrid
	{
		private CVTA_PausePageLogic m_Logic;

		/// <summary>
		/// Two-way bindable column widths. They start as a default GridLength and are overwritten
		/// from resources in the constructor and on each orientation change.
		/// </summary>
		public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create(propertyName: "MasterGridLeftRight", returnType: typeof(GridLength), declaringType: typeof(VTA_PausePage), defaultValue: new GridLength(), defaultBindingMode: BindingMode.TwoWay); // 2
		public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create(propertyName: "MasterGridMiddle", returnType: typeof(GridLength), declaringType: typeof(VTA_PausePage), defaultValue: new GridLength(), defaultBindingMode: BindingMode.TwoWay); // 2
		public GridLength MasterGridLeftRight { get => (GridLength)GetValue(MasterGridLeftRightProperty); set => SetValue(MasterGridLeftRightProperty, value); }
		public GridLength MasterGridMiddle { get => (GridLength)GetValue(MasterGridMiddleProperty); set => SetValue(MasterGridMiddleProperty, value); }

		public VTA_PausePage()
		{
			try
			{
            InitializeComponent();

				// binding
				MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
				MasterGridMiddle = (GridLength)     Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
				//
				aImageGrid.ColumnDefinitions[0].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);
				// Star widths split the image grid 3:4:3 in landscape, giving the middle column
				// 40% of the width, and 1:8:1 in portrait, giving it 80%.
				aImageGrid.ColumnDefinitions[1].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8), GridUnitType.Star);
				aImageGrid.ColumnDefinitions[2].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);

				// Created last, so if any earlier step throws, m_Logic stays null and the
				// exception goes only to App.HandleError.
				m_Logic = new CVTA_PausePageLogic();
			}
			catch (Exception exception)
			{
				App.HandleError(exception);
			}
		}

		/// <summary>
		/// The finalizer and OnDisappearing both call CleanUp.
		/// </summary>
		~VTA_PausePage()
		{
			CleanUp();
		}

		public override void CleanUp()
		{
			// Returns early when m_bCleanUpDone is already set, so a second call, such as from the
			// finalizer after OnDisappearing, skips the work.
			if (m_bCleanUpDone) return;

			m_Logic = null;

			//
			base.CleanUp();
		}

		protected override void OnAppearing()
		{
			try
			{
				base.OnAppearing();

				// Header bearbeiten
				if (aParent != null)
				{
					aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_Himmel");
					aParent.PageHeader.TextColor       = App.GetResColor("VTA_White");
					aParent.PageHeader.TintColor       = App.GetResColor("VTA_White");
				}

				// Registered here and removed in OnDisappearing, so the handler is attached only
				// while the page is visible.
				App.AddOrientationChangedHandler(VTA_PausePage_OnOrientationChanged);

				App.NavigateCompleted(PageType.VTA_PausePage);

				// Registers OnAnimTimer with the app timer, so the image animation starts once the
				// page has appeared and not during construction.
				App.TimerAddObject(this, OnAnimTimer, 100, true, 1);
			}
			catch (Exception exception)
			{
				App.HandleError(exception);
			}
		}

		private void OnAnimTimer(int nID)
		{
			aImage.Play();
		}

		protected override void OnDisappearing()
		{
			try
			{
				App.RemoveOrientationChangedHandler(VTA_PausePage_OnOrientationChanged);
			}
			catch (Exception exception)
			{
				App.HandleError(exception);
			}
			//
			// Falls überschrieben, sollte dies gemacht werden, bevor irgendwas anderes gemacht wird!
			//
			base.OnDisappearing();
			//
			CleanUp();
		}

		/// <summary>
		/// Always reports the back event as handled, because BackAction returns true even when
		/// navigation throws.
		/// </summary>
		protected override bool AParent_VTA_BasePage_BackActionEvent()
		{
			return BackAction();
		}


		// Back-Aktion am Gerät oder in der UI behandeln
		private bool BackAction()
		{
			try
			{
				// zurück zur Basis
				if (!App.DataProvider.IsVBTA)
				{
					// Passes the parent's existing ParamObject along. A null aParent ends up in
					// the catch block, and true is still returned.
					App.Navigate(PageType.VTA_ContentSelectionPage,
					             aParent.ParamObject,
					             false, false, false, true, true);
				}
				else
				{
					App.Navigate(PageType.VTA_Verben_ContentSelectionPage,
					             aParent.ParamObject,
					             false, false, false, true, true);
				}
			}
			catch (Exception exception)
			{
				App.HandleError(exception);
			}
			//
			return(true);
		}

		protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
		{
			try
			{
				// die Back-Aktion im Header wurde geklickt
				if (type == HeaderElementTypes.Back)
				{
					// The header Back button takes the same route as the device back action. Other
					// header element types are ignored.
					BackAction();
				}
			}
			catch (Exception exception)
			{
				App.HandleError(exception);
			}
		}

		/// <summary>
		/// Repeats the constructor's layout steps so that the resource widths and star ratios
		/// follow the new App.Orientation.
		/// </summary>
		private void VTA_PausePage_OnOrientationChanged(object sender, EventArgs e)
		{
			try
			{
				// binding
				MasterGridLeftRight =   (GridLength) Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
				MasterGridMiddle =      (GridLength) Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
				//
				aImageGrid.ColumnDefinitions[0].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);
				aImageGrid.ColumnDefinitions[1].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8), GridUnitType.Star);
				aImageGrid.ColumnDefinitions[2].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);
			}
			catch (Exception exception)
			{
				App.HandleError(exception);
			}
		}

		// ############################################################################
		// ## Event-Handler für Elemente
		// ############################################################################

		//  Buttons  ---------------------------------------------------------------------------------------------------------------------------------------------
		private void AButtonStateControlClicked(object sender)
		{
			// sender is compared by reference with the two buttons. Any other sender does nothing.
			try
			{
				// Button
				if (sender == aBtnAbort)
				{
					// zurück zur Basis
					if (!App.DataProvider.IsVBTA)
					{
						// Unlike BackAction, Abort navigates with a fresh CNaviParamsObj instead
						// of the parent's ParamObject.
						App.Navigate(PageType.VTA_ContentSelectionPage,
						             new CNaviParamsObj(),
						             false, false, false, true, true);
					}
					else
					{
						App.Navigate(PageType.VTA_Verben_ContentSelectionPage,
						             new CNaviParamsObj(),
						             false, false, false, true, true);
					}
				}
				// Button
				else if (sender == aBtnContinue)
				{
					// Continue does not navigate. It only hides this page, so its handlers and
					// timer registration stay in place.
					IsVisible = false;
				}
			}
			catch (Exception exception)
			{
				App.HandleError(exception);
			}
		}
	}
}
