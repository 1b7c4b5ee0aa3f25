/*
 * Runs a service page for saving and restoring learning progress and own vocabulary and for
 * mailing the error log. Button clicks are routed by sender to a CVTA_ServicePageLogic instance;
 * restoring first fills a list, and tapping an entry in it loads that entry. The master grid
 * column widths are read from application resources at construction and again on each orientation
 * change while the page is visible. OnAppearing registers the orientation handler and sets which
 * buttons are enabled; OnDisappearing unregisters the handler and then runs CleanUp, which drops
 * the logic object.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace VTA
    {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class VTA_ServicePage : CPageBaseGrid
        {
        /// <summary>
        /// Two-way bindable width for the left and right master grid columns, assigned from the
        /// resource dictionary rather than computed.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create(nameof(MasterGridLeftRight), typeof(GridLength), typeof(VTA_ServicePage), defaultValue: default(GridLength), defaultBindingMode: BindingMode.TwoWay);
        public GridLength MasterGridLeftRight
            {
            get => (GridLength)GetValue(MasterGridLeftRightProperty);
            set => SetValue(MasterGridLeftRightProperty, value);
            }

        /// <summary>
        /// Two-way bindable width for the middle master grid column, filled the same way as the
        /// left and right width.
        /// </summary>
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create(nameof(MasterGridMiddle), typeof(GridLength), typeof(VTA_ServicePage), defaultValue: default(GridLength), defaultBindingMode: BindingMode.TwoWay);
        public GridLength MasterGridMiddle
            {
            get => (GridLength)GetValue(MasterGridMiddleProperty);
            set => SetValue(MasterGridMiddleProperty, value);
            }

        private CVTA_ServicePageLogic m_Logic;
        public VTA_ServicePage()
            {
            try
                {
                InitializeComponent();
                // The cast throws if the key is missing or the resource is not a GridLength; the
                // catch below passes that to App.HandleError.
                MasterGridLeftRight = (GridLength)Application.Current.Resources[@"VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources[@"VTA_Main_Screen_GridColumn_Middle"];
                m_Logic = new CVTA_ServicePageLogic();
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            }

        /// <summary>
        /// The finalizer runs CleanUp as well, so the early-return check in CleanUp keeps a second
        /// pass from repeating work once the done flag is set.
        /// </summary>
        ~VTA_ServicePage()
            {
            CleanUp();
            }

        public override void CleanUp()
            {
            // The flag is not set here, so whether repeated calls stop depends on the base
            // CleanUp.
            if(m_bCleanUpDone)
                return;
            m_Logic = null;
            base.CleanUp();
            }

        protected override void OnAppearing()
            {
            try
                {
                base.OnAppearing();
                App.AddOrientationChangedHandler(VTA_ServicePage_OnOrientationChanged);
                App.NavigateCompleted(VTA.PageType.VTA_ServicePage);
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Menu | HeaderElementTypes.BackHome, App.GetAppName());
                // Saving progress needs at least one installed product, saving vocabulary needs a
                // product whose version string is "0.7", and sending the log needs errorlog.txt in
                // isolated storage. The two restore buttons are not changed here.
                aBtnSaveUserData.IsEnabled = App.DataProvider.InstalledProducts.ProductsList.Count > 0;
                aBtnSaveUserVocabulary.IsEnabled = App.DataProvider.InstalledProducts.ProductsList.FirstOrDefault(x => x.aMetaObj.sProductVersion == "0.7") != null;
                aBtnSendErrorLog.IsEnabled = App.DPFF.ExistsIsolatedStorageFile("errorlog.txt");
                App.Tracking.TrackEvent(TrackingFlags.Tracking_ServicePage_Visited, "1");
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            }

        protected override void OnDisappearing()
            {
            try
                {
                App.RemoveOrientationChangedHandler(VTA_ServicePage_OnOrientationChanged);
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            base.OnDisappearing();
            CleanUp();
            }

        protected override bool AParent_VTA_BasePage_BackActionEvent()
            {
            // Returns the result of BackAction, which is always true whether or not navigation
            // threw.
            return BackAction();
            }

        private bool BackAction()
            {
            try
                {
                // Goes forward to the products page and passes along the parent's ParamObject,
                // without clearing or replacing the navigation stack.
                App.Navigate(VTA.PageType.VTA_MyProductsPage, aParent.ParamObject, bForceNew: false, bClearStack: false, bIsReplacement: false, bForward: true, bShowInfoBox: true);
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            return true;
            }

        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
            {
            try
                {
                // Header actions other than Back are ignored on this page.
                if(type == HeaderElementTypes.Back)
                    BackAction();
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            }

        private void VTA_ServicePage_OnOrientationChanged(object sender, EventArgs e)
            {
            try
                {
                MasterGridLeftRight = (GridLength)Application.Current.Resources[@"VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources[@"VTA_Main_Screen_GridColumn_Middle"];
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            }

        /// <summary>
        /// Buttons are matched by reference against sender. Because the method is async void, the
        /// try block is the only place exceptions from the awaited logic calls are handled.
        /// </summary>
        private async void AButtonStateControlClicked(object sender)
            {
            try
                {
                if(sender == aBtnSaveUserData)
                    {
                    await m_Logic.DoSaveUserData();
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_SaveLearningProgress, "1");
                    }
                else if(sender == aBtnRestoreUserData)
                    {
                    // LoadMode 1 means progress and 2 means vocabulary. It is set before the
                    // empty-name DoLoadData call and stays set for the later list tap.
                    m_Logic.LoadMode = 1;
                    await m_Logic.DoLoadData(string.Empty, aListView, aInfoBoxControl);
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_RestoreLearningProgress, "1");
                    // After a progress restore, the menu's product ID is reset, but only when both
                    // the parent and its menu exist.
                    if(aParent != null && aParent.Menu != null)
                        aParent.Menu.ResetProductID();
                    }
                else if(sender == aBtnSaveUserVocabulary)
                    {
                    await m_Logic.DoSaveOwnVocabulary();
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_SaveMyWords, "1");
                    }
                else if(sender == aBtnRestoreUserVocabulary)
                    {
                    m_Logic.LoadMode = 2;
                    await m_Logic.DoLoadData(string.Empty, aListView, aInfoBoxControl);
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_RestoreMyWords, "1");
                    }
                else if(sender == aBtnSendErrorLog)
                    {
                    App.DPFF.SendLogFileAsMail();
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_SendErrorLog, "1");
                    }
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            }

        private void aListView_ItemTapped(object sender, ItemTappedEventArgs e)
            {
            try
                {
                // The tapped item is cast to string and passed as the name to load, with no list
                // or info box. The call is not awaited, so the info box is shown and the list
                // hidden right away, using the LoadMode from the last restore button pressed.
                m_Logic.DoLoadData((string)e.Item, null, null);
                aInfoBoxControl.IsVisible = true;
                aListView.IsVisible = false;
                }
            catch(Exception ex)
                {
                App.HandleError(ex);
                }
            }
        }
    }
