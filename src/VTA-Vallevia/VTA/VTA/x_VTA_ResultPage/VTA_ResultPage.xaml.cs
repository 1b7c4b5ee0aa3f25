/*
 * Shows the result screen after an exercise run and offers the next step. The constructor and the
 * orientation handler size the image grid for portrait or landscape. The constructor also sets the
 * action button's text and icon from the saved last execution mode. OnAppearing styles the header,
 * registers the orientation handler and starts the image animation through the app timer. Repeat
 * resets the selected items' state and restarts the enclosing VTA_ExecPage, while Action either
 * opens statistics or saves the next mode and restarts. Back navigation goes to one of two content
 * selection pages depending on IsVBTA.
 */
using System;
using Xamarin.Forms;
using System.Linq; // Zugriff auf Collection

namespace VTA
{
    public sealed partial class VTA_ResultPage : CPageBaseGrid
    {
        /// <summary>
        /// Created as the constructor's last step and set back to null by CleanUp.
        /// </summary>
        private CVTA_ResultPageLogic m_Logic = null;
        /// <summary>
        /// Two-way bindable column width, filled from the application resource in the constructor
        /// and again on every orientation change.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_ResultPage), default(GridLength), BindingMode.TwoWay);
        public GridLength MasterGridLeftRight
        {
            get => (GridLength)GetValue(MasterGridLeftRightProperty);
            set => SetValue(MasterGridLeftRightProperty, value);
        }
        /// <summary>
        /// Same pattern as MasterGridLeftRight, but for the middle column width resource.
        /// </summary>
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_ResultPage), default(GridLength), BindingMode.TwoWay);
        public GridLength MasterGridMiddle
        {
            get => (GridLength)GetValue(MasterGridMiddleProperty);
            set => SetValue(MasterGridMiddleProperty, value);
        }
        public VTA_ResultPage()
        {
            try
            {
                InitializeComponent();

                // Records a visit each time the page is constructed, before any layout work.
                App.Tracking.TrackEvent(TrackingFlags.Tracking_ResultPage_Visited, "1");

                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                // The three star widths give the image the middle share: landscape 3:4:3 puts it
                // in 4 of 10 parts (40%), portrait 1:8:1 in 8 of 10 parts (80%).
                aImageGrid.ColumnDefinitions[0].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[1].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[2].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);

                // WarmUp offers Training next. Training offers Battle, or HighFive when IsVBTA.
                // Battle offers HighFive. Any other mode keeps the button's existing text and
                // icon.
                if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.WarmUp)
                {
                    aBtnAction.Text = "VTA_ResultPage_BtnTraining";
                    aBtnAction.IconImage = (string)Application.Current.Resources["VTA_Main_Icon_Training"];
                }
                else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training)
                {
                    if (!App.DataProvider.IsVBTA)
                    {
                        aBtnAction.Text = "VTA_ResultPage_BtnBattle";
                        aBtnAction.IconImage = (string)Application.Current.Resources["VTA_Main_Icon_Battle"];
                    }
                    else
                    {
                        aBtnAction.Text = "VTA_ResultPage_BtnHighFive";
                        aBtnAction.IconImage = (string)Application.Current.Resources["VTA_Main_Icon_HighFive"];
                    }
                }
                else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Battle)
                {
                    aBtnAction.Text = "VTA_ResultPage_BtnHighFive";
                    aBtnAction.IconImage = (string)Application.Current.Resources["VTA_Main_Icon_HighFive"];
                    // After Battle there is nothing to repeat, so the repeat button is both hidden
                    // and disabled.
                    aBtnRepeat.IsVisible = false;
                    aBtnRepeat.IsEnabled = false;
                }

                m_Logic = new CVTA_ResultPageLogic();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        /// <summary>
        /// The finalizer also runs CleanUp, so cleanup can be reached from here as well as from
        /// OnDisappearing.
        /// </summary>
        ~VTA_ResultPage()
        {
            CleanUp();
        }
        public override void CleanUp()
        {
            // The m_bCleanUpDone check keeps a second call from repeating the work.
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

                // aParent may be absent, in which case the header colours are left alone.
                if (aParent != null)
                {
                    aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_Himmel");
                    aParent.PageHeader.TextColor = App.GetResColor("VTA_White");
                    aParent.PageHeader.TintColor = App.GetResColor("VTA_White");
                }
                
                // Paired with the removal in OnDisappearing, so the handler is registered only
                // while the page is shown.
                App.AddOrientationChangedHandler(VTA_ResultPage_OnOrientationChanged);
                App.NavigateCompleted(PageType.VTA_ResultPage);

                // The animation is started from the OnAnimTimer callback rather than directly in
                // this method.
                App.TimerAddObject(this, OnAnimTimer, 100, true, 1);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        /// <summary>
        /// The timer ID is ignored; each callback simply plays the image.
        /// </summary>
        private void OnAnimTimer(int nID)
        {
            aImage.Play();
        }
        /// <summary>
        /// The handler is removed before base.OnDisappearing runs, and CleanUp comes last, after
        /// which m_Logic is null.
        /// </summary>
        protected override void OnDisappearing()
        {
            try
            {
                App.RemoveOrientationChangedHandler(VTA_ResultPage_OnOrientationChanged);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            base.OnDisappearing();

            CleanUp();
        }
        protected override bool AParent_VTA_BasePage_BackActionEvent()
        {
            return BackAction();
        }
        /// <summary>
        /// Sends the user back to content selection with the parent's ParamObject: the general page
        /// unless IsVBTA, the Verben page otherwise. It returns true even when navigation throws.
        /// </summary>
        private bool BackAction()
        {
            try
            {
                if (App.DataProvider.IsVBTA == false)
                    App.Navigate(PageType.VTA_ContentSelectionPage, aParent.ParamObject, false, false, false, true, true);
                else
                    App.Navigate(PageType.VTA_Verben_ContentSelectionPage, aParent.ParamObject, false, false, false, true, true);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return true;
        }
        /// <summary>
        /// Only the Back header element is acted on; other element types are ignored.
        /// </summary>
        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
            try
            {
                if (type == HeaderElementTypes.Back)
                {
                    BackAction();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        #region Private Events
        /// <summary>
        /// Repeats the constructor's layout steps, re-reading both resource widths and recomputing
        /// the 3:4:3 or 1:8:1 image columns.
        /// </summary>
        private void VTA_ResultPage_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                aImageGrid.ColumnDefinitions[0].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[1].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[2].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Public switch for the image animation: true plays it, false pauses it.
        /// </summary>
        public void DoAnimation(bool bPlay)
        {
            if (bPlay == true)
            {
                aImage.Play();
            }
            else
            {
                aImage.Pause();
            }
        }
        #endregion
        /// <summary>
        /// Shared click handler for the Repeat and Action buttons, told apart by comparing the
        /// sender.
        /// </summary>
        private void AButtonStateControlClicked(object sender)
        {
            try
            {
                int nType = -1;

                // Climbs the visual parent chain until it reaches the VTA_ExecPage that hosts this
                // result page, because both branches call Restart on it.
                Element aControl = Parent;
                while ((aControl != null) && (aControl.GetType() != typeof(VTA_ExecPage)))
                    aControl = aControl.Parent;

                // Repeat maps the last mode to an index: WarmUp to 0, Training to 1, Battle to 2.
                // It then sets entry nType of sState to "0" for each selected item and saves the
                // list. Example: after Training, every selected item gets sState[1] = "0".
                if (sender == aBtnRepeat)
                {
                    if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.WarmUp)
                        nType = 0;
                    else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training)
                        nType = 1;
                    else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Battle)
                        nType = 2;

                    App.DataProvider.ProductData.UserDataListSelected.ForEach(x => x.sState[nType] = "0");
                    App.DataProvider.ProductData.SaveUserDataSelected();

                    // Movement of the page to the right
                    this.TranslationX = 5000;

                    (aControl as VTA_ExecPage).Restart();
                }
                else if (sender == aBtnAction)
                {
                    // Reaches the statistics page at the final stage of each flavour: Battle when
                    // not IsVBTA, Training when IsVBTA. This matches the HighFive label set in the
                    // constructor. It returns before any mode change or restart.
                    if ((App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Battle) && (App.DataProvider.IsVBTA == false) ||
                        (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training) && (App.DataProvider.IsVBTA == true))
                    {
                        App.Navigate(PageType.VTA_StatisticsPage, new CNaviParamsObj(), false, false, false, false, true);
                        return;
                    }

                    // WarmUp advances to 1 and Training to 2. The value is written to
                    // nLastExecMode and saved before Restart is called on the exec page.
                    int nNewMode = -1;

                    if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.WarmUp)
                    {
                        nType = 1;
                        nNewMode = 1;
                    }
                    else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training)
                    {
                        nType = 2;
                        nNewMode = 2;
                    }
                
                    App.DataProvider.UserData.ProductSettingsData.nLastExecMode = nNewMode;
                    App.DataProvider.UserData.SaveProductSettingsData();

                    // Movement of the page to the right
                    this.TranslationX = 5000;

                    (aControl as VTA_ExecPage).Restart();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }                 
        }
    }
}
