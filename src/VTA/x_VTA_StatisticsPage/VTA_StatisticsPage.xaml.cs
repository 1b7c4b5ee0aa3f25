/*
 * Shows the user's learning progress on the selected cards as two progress bars, training and
 * battle, and picks the label and visibility of the two buttons from those counts. The constructor
 * builds the selected card list first, then reads it for both bars and the button state.
 * OnAppearing sets up the header, the menu, the orientation handler and the animation timer.
 * OnDisappearing removes the handler and cleans up. Button clicks, back actions and orientation
 * changes lead to navigation or layout updates through the shared App.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class VTA_StatisticsPage : CPageBaseGrid
    {
        /// <summary>
        /// Column widths of the master grid, taken from application resources so they can follow
        /// the device orientation; the XAML can bind to them two-way.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_StatisticsPage), default(GridLength), BindingMode.TwoWay);
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_StatisticsPage), default(GridLength), BindingMode.TwoWay);
        public GridLength MasterGridLeftRight
        {
            get { return (GridLength)GetValue(MasterGridLeftRightProperty); }
            set { SetValue(MasterGridLeftRightProperty, value); }
        }
        public GridLength MasterGridMiddle
        {
            get { return (GridLength)GetValue(MasterGridMiddleProperty); }
            set { SetValue(MasterGridMiddleProperty, value); }
        }
        /// <summary>
        /// Created in the constructor and released in CleanUp; nothing else here reads it.
        /// </summary>
        private CVTA_StatisticsPageLogic m_Logic;

        public VTA_StatisticsPage()
        {
            try
            {
                InitializeComponent();
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
                // The image columns use star ratios of 3:4:3 in landscape and 1:8:1 in portrait,
                // so the middle column gets 4/10 of the width in landscape and 8/10 in portrait.
                // The same three lines run again on orientation change.
                aImageGrid.ColumnDefinitions[0].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);
                aImageGrid.ColumnDefinitions[1].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8), GridUnitType.Star);
                aImageGrid.ColumnDefinitions[2].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);
                m_Logic = new CVTA_StatisticsPageLogic();

                // The selected list must be rebuilt before the counts below read it.
                App.DataProvider.ProductData.CreateUserDataListSelected(true, App.DataProvider.LangIdx);
                int count = App.DataProvider.ProductData.UserDataListSelected.Count;
                aPBTraining.CardsMax = count;
                aPBTraining.CardsDone = App.DataProvider.ProductData.UserDataListSelected.FindAll(x => x.sState[1] == "2").Count;
                aPBTraining.UpdateProgress(true);
                aPBBattle.CardsMax = count;
                aPBBattle.CardsDone = App.DataProvider.ProductData.UserDataListSelected.FindAll(x => x.sState[2] == "2").Count;
                aPBBattle.UpdateProgress(true);

                // By default content selection is hidden and the resource row spacing is used; the
                // branches below change both as needed.
                aBtnSelectContent.IsVisible = false;
                aBtnGrid.RowSpacing = (double)Application.Current.Resources["VTA_StatisticsPage_Grid2_RowSpacing"];
                // With no selected cards the action button is hidden, and content selection
                // becomes the only button, shown as primary with no row spacing.
                if (count == 0)
                {
                    aBtnAction.IsVisible = false;
                    aBtnSelectContent.ButtonType = ButtonStateControl_ButtonTypes.Primary;
                    aBtnSelectContent.IsVisible = true;
                    aBtnGrid.RowSpacing = 0;
                }
                else
                {
                    // Nothing done in either mode gives a Start label.
                    if (aPBTraining.CardsDone == 0 && aPBBattle.CardsDone == 0)
                    {
                        aBtnAction.Text = "VTA_StatisticsPage_BtnStart";
                    }
                    else if (aPBTraining.CardsMax == aPBTraining.CardsDone && aPBBattle.CardsMax == aPBBattle.CardsMax)
                    {
                        aBtnAction.Text = "VTA_StatisticsPage_BtnRepeat";
                        aBtnSelectContent.IsVisible = true;
                    }
                    else if (aPBTraining.CardsDone == count && aPBBattle.CardsDone < count || aPBTraining.CardsDone <= count && aPBBattle.CardsDone == count)
                    {
                        aBtnAction.Text = "VTA_StatisticsPage_BtnRepeat";
                        aBtnSelectContent.IsVisible = true;
                    }
                    else if (aPBTraining.CardsMax != 0 || aPBBattle.CardsMax != 0)
                    {
                        aBtnAction.Text = "VTA_StatisticsPage_BtnContinue";
                    }
                }

                // In this product variant the battle bar is hidden, and the content button gets a
                // different label.
                if (App.DataProvider.IsVBTA)
                {
                    aBtnSelectContent.Text = "VTA_Verben_StatisticsPage_BtnContentSelection";
                    aGridBattle.IsVisible = false;
                }
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
        }
        /// <summary>
        /// The finalizer and OnDisappearing both call CleanUp, and the flag check there makes any
        /// later call return early.
        /// </summary>
        ~VTA_StatisticsPage()
        {
            CleanUp();
        }

        public override void CleanUp()
        {
            if (m_bCleanUpDone)
                return;
            m_Logic = null;
            base.CleanUp();
        }

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                // The header colours and elements are set on each appearance, because the header
                // belongs to the parent and may have been changed by other pages.
                aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
                aParent.PageHeader.TextColor = App.GetResColor("VTA_Grey_33");
                aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.HideMenu | HeaderElementTypes.BackHome, App.DataProvider.ProductData.MetaData.sProductName);
                aParent.Menu.SetMenuMode(VTA_UserControl.MenuModes.Startpage);
                // Added here and removed in OnDisappearing, so layout updates only run while the
                // page is visible.
                App.AddOrientationChangedHandler(VTA_StatisticsPage_OnOrientationChanged);
                App.NavigateCompleted(PageType.VTA_StatisticsPage);
                // Registers OnAnimTimer with the app timer, which starts the image animation.
                App.TimerAddObject(this, OnAnimTimer, 100.0, true, 1);
                App.Tracking.TrackEvent(TrackingFlags.Tracking_StatisticsPage_Visited, "1");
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
                App.RemoveOrientationChangedHandler(VTA_StatisticsPage_OnOrientationChanged);
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
            // Runs outside the try, so base handling and cleanup still happen if removing the
            // handler throws.
            base.OnDisappearing();
            CleanUp();
        }

        /// <summary>
        /// Routes the parent's back event to the same navigation as the header Back button.
        /// </summary>
        protected override bool AParent_VTA_BasePage_BackActionEvent() { return BackAction(); }

        private bool BackAction()
        {
            try
            {
                App.Navigate(PageType.VTA_MyProductsPage, aParent.ParamObject, false, false, false, true, true);
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
            // Returns true even when navigation fails, so the back event counts as handled.
            return true;
        }

        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
            try
            {
                if (type == HeaderElementTypes.Back)
                {
                    BackAction();
                }
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
        }

        private void VTA_StatisticsPage_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                // Reloads the resource widths, which may now hold values for the new orientation,
                // and recomputes the image column ratios as in the constructor.
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
                aImageGrid.ColumnDefinitions[0].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);
                aImageGrid.ColumnDefinitions[1].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8), GridUnitType.Star);
                aImageGrid.ColumnDefinitions[2].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1), GridUnitType.Star);
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
        }

        private void AButtonStateControlClicked(object sender)
        {
            try
            {
                if (sender == aBtnSelectContent)
                {
                    if (!App.DataProvider.IsVBTA)
                        App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj());
                    else
                        App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj());
                }
                else if (sender == aBtnAction)
                {
                    // The choice depends on the label set in the constructor. Repeat sets the
                    // state of every selected card to "0" in the slot of the last used mode, saves
                    // the list, and sends the user to choose a mode again.
                    if (aBtnAction.Text == "VTA_StatisticsPage_BtnRepeat")
                    {
                        App.DataProvider.ProductData.UserDataListSelected.ForEach(x => x.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] = "0");
                        App.DataProvider.ProductData.SaveUserDataSelected();
                        App.Navigate(PageType.VTA_ExecTypeSelectionPage, new CNaviParamsObj());
                    }
                    else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.None)
                    {
                        App.Navigate(PageType.VTA_ExecTypeSelectionPage, new CNaviParamsObj());
                    }
                    else
                    {
                        App.Navigate(PageType.VTA_ExecPage, new CNaviParamsObj());
                    }
                }
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
        }
    }
}
