/*
 * Leads the user through up to three shop filter steps (pupil or adult, then language, then state
 * and class) and then opens the shop page with a '#'-joined start command built from the choices.
 * Only one of the three panels is visible at a time. Each Show method clears the logic fields for
 * its own step and later steps, switches panel visibility and sends a tracking event. Initialize
 * runs on appearing and on some data-provider events, and picks the first panel from the start
 * command the parent page passes in. The back action steps through the panels in reverse order.
 * OnAppearing subscribes to orientation and data-provider events, and OnDisappearing removes them
 * and then cleans the page up.
 */
namespace VTA
{
    using System;

    using Android.Content;
    using Android.Content.PM;
    using Android.Graphics;
    using Android.OS;
    using Android.Runtime;
    using Android.Util;
    using Android.Views;
    using Android.Views.InputMethods;
    using Android.Widget;
    using Android.App;

    using Xamarin.Forms;

    using VTA_UserControl;

    using System.Threading.Tasks;

    using Xamarin.Essentials;
    using Plugin.SimpleAudioPlayer;

    public sealed partial class VTA_ShopFilterPage : CPageBaseGrid
    {
        /// <summary>
        /// Holds the current choices (PupilAdult, State, Class, Language) and the lists offered for
        /// them. It is created in the constructor and set to null by CleanUp, and the picker
        /// selection handlers check it for null before using it.
        /// </summary>
        private CVTA_ShopFilterPageLogic m_Logic;

        /// <summary>
        /// Width of the outer grid's left and right columns. It is read from the resource
        /// VTA_Main_Screen_GridColumn_LeftRight in the constructor and read again on every
        /// orientation change.
        /// </summary>
        public GridLength MasterGridLeftRight
        {
            get { return (GridLength)GetValue(MasterGridLeftRightProperty); }
            set { SetValue(MasterGridLeftRightProperty, value); }
        }

        /// <summary>
        /// Width of the outer grid's middle column, refreshed from the resources at the same two
        /// points as MasterGridLeftRight.
        /// </summary>
        public GridLength MasterGridMiddle
        {
            get { return (GridLength)GetValue(MasterGridMiddleProperty); }
            set { SetValue(MasterGridMiddleProperty, value); }
        }

        /// <summary>
        /// The filter button starts disabled because it only makes sense once both a state and a
        /// class are chosen (see the picker handlers). An exception before the last line goes to
        /// App.HandleError and leaves m_Logic null.
        /// </summary>
        public VTA_ShopFilterPage()
        {
            try
            {
                InitializeComponent();
                MasterGridLeftRight = (GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
                BtnFilterPackages.IsEnabled = false;
                m_Logic = new CVTA_ShopFilterPageLogic();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// The finalizer repeats the cleanup that OnDisappearing already runs. The guard at the top
        /// of CleanUp makes the second call return at once.
        /// </summary>
        ~VTA_ShopFilterPage()
        {
            CleanUp();
        }

        public override void CleanUp()
        {
            // A repeated call returns here once m_bCleanUpDone is set, so controls that are
            // already cleared are not touched again.
            if (m_bCleanUpDone)
                return;

            aNoConnectControl.CleanUp();
            Children.Clear();
            m_Logic = null;
            base.CleanUp();
        }

        /// <summary>
        /// Chooses the first panel from the start command. An empty command shows the pupil/adult
        /// choice, or goes straight to languages as a pupil when no adult offer exists. "all" shows
        /// the first selection step. Any other value is read as "pupilAdult#state#class#language".
        /// For example, "pupil#S#C#en" or "pupil#S#C#en#all" opens state/class with S and C
        /// preselected, and any fifth part is ignored. A command with fewer than four parts throws
        /// on commandParts[3], and the exception goes to App.HandleError.
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Fills HasAdult, which every branch below reads.
                m_Logic.CheckForAdultsAvailable();

                string startCommand = aParent.ParamObject.sStartCommand;
                if (string.IsNullOrEmpty(startCommand))
                {
                    // Shows the pupil/adult panel directly, without the field reset that
                    // ShowPupilAdultSelect performs.
                    if (m_Logic.HasAdult)
                    {
                        aViewPupilAdult.IsVisible = true;
                        App.Tracking.TrackEvent(TrackingFlags.Tracking_Shop_UserSelectPage_Visited, "1");
                    }
                    else
                    {
                        m_Logic.PupilAdult = "pupil";
                        ShowLanguageSelection();
                    }
                }
                else if (startCommand == "all")
                {
                    if (m_Logic.HasAdult)
                        ShowPupilAdultSelect();
                    else
                        ShowStateClassSelection();
                }
                else
                {
                    string[] commandParts = startCommand.Split('#');
                    m_Logic.PupilAdult = commandParts[0];
                    // For "adult###de" this sets Language to "de", but ShowLanguageSelection below
                    // clears Language again, so the adult still picks a language.
                    m_Logic.Language = commandParts[3];

                    if (m_Logic.PupilAdult == "")
                    {
                        ShowPupilAdultSelect();
                    }
                    else if (m_Logic.HasAdult && m_Logic.PupilAdult == "adult")
                    {
                        ShowLanguageSelection();
                    }
                    else
                    {
                        // The panel switch must come first. ShowStateClassSelection clears State
                        // and Class and rebinds the pickers, so the presets are applied after it
                        // and are not wiped.
                        ShowStateClassSelection();
                        if (commandParts[1] != "")
                            aViewStateClass_PickerState.SetItem(commandParts[1]);
                        if (commandParts[2] != "")
                            aViewStateClass_PickerClass.SetItem(commandParts[2]);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// The first step, so all four choices are reset, including PupilAdult.
        /// </summary>
        private void ShowPupilAdultSelect()
        {
            try
            {
                m_Logic.PupilAdult = "";
                m_Logic.State = "";
                m_Logic.Class = "";
                m_Logic.Language = "";

                aViewLanguageSelect.IsVisible = false;
                aViewPupilAdult.IsVisible = true;
                aViewStateClassSelect.IsVisible = false;

                App.Tracking.TrackEvent(TrackingFlags.Tracking_Shop_UserSelectPage_Visited, "1");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Keeps PupilAdult and clears the later choices. The language buttons are rebuilt only
        /// when GetLanguages returns true; otherwise the buttons already in the grid stay as they
        /// are.
        /// </summary>
        private void ShowLanguageSelection()
        {
            try
            {
                m_Logic.State = "";
                m_Logic.Class = "";
                m_Logic.Language = "";

                aViewPupilAdult.IsVisible = false;
                aViewStateClassSelect.IsVisible = false;
                aViewLanguageSelect.IsVisible = true;

                App.Tracking.TrackEvent(TrackingFlags.Tracking_Shop_LanguageSelectPage_Visited, "1");

                if (m_Logic.GetLanguages())
                {
                    // Empties the grid's children and rows one by one from index 0 before
                    // rebuilding it.
                    while (aViewLanguageSelectGrid.Children.Count > 0)
                        aViewLanguageSelectGrid.Children.RemoveAt(0);

                    while (aViewLanguageSelectGrid.RowDefinitions.Count > 0)
                        aViewLanguageSelectGrid.RowDefinitions.RemoveAt(0);

                    // Places the buttons two to a row. A row definition is added on each even
                    // index, and button i goes to row i / 2 + 1, column i % 2. For three
                    // languages: i = 0 goes to row 1, column 0; i = 1 to row 1, column 1; i = 2 to
                    // row 2, column 0.
                    for (int i = 0; i < m_Logic.Languages.Length; i++)
                    {
                        if (i % 2 == 0)
                            aViewLanguageSelectGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                        // Each language entry is "code#caption". The caption becomes the button
                        // text and the code is stored in MyTag for the click handler.
                        string[] languageParts = m_Logic.Languages[i].Split('#');

                        ButtonStateControl languageButton = new ButtonStateControl();
                        languageButton.HorizontalOptions = LayoutOptions.Fill;
                        languageButton.ButtonType = ButtonStateControl_ButtonTypes.PlainSelection;
                        languageButton.HeightRequest = (double)Xamarin.Forms.Application.Current.Resources["VTA_ButtonPlainSelection_HeightRequest_Small"];
                        languageButton.Margin = (Thickness)Xamarin.Forms.Application.Current.Resources["VTA_ShopFilterPage_aViewLanguageSelect_Items_Caption_Margin"];
                        languageButton.TextFromID = false;
                        languageButton.Text = languageParts[1];
                        languageButton.MyTag = languageParts[0];
                        languageButton.ButtonStateControlClicked += AObj_ButtonStateControlClicked;

                        Grid.SetRow(languageButton, i / 2 + 1);
                        Grid.SetColumn(languageButton, i % 2);
                        aViewLanguageSelectGrid.Children.Add(languageButton);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Stores the clicked button's code as Language. Pupils continue to state and class. Any
        /// other PupilAdult value opens the filtered shop at once with State and Class empty, for
        /// example "adult###en".
        /// </summary>
        private void AObj_ButtonStateControlClicked(object sender)
        {
            m_Logic.Language = (string)((ButtonStateControl)sender).MyTag;

            if (m_Logic.PupilAdult == "pupil")
            {
                ShowStateClassSelection();
                return;
            }

            BtnFilterPackages_ButtonStateControlClicked(BtnFilterPackages);
        }

        /// <summary>
        /// Keeps PupilAdult and Language, clears State and Class, and binds the two pickers to the
        /// lists in m_Logic.
        /// </summary>
        private void ShowStateClassSelection()
        {
            try
            {
                m_Logic.Class = "";
                m_Logic.State = "";

                aViewLanguageSelect.IsVisible = false;
                aViewPupilAdult.IsVisible = false;
                aViewStateClassSelect.IsVisible = true;

                aViewStateClass_PickerState.IsVisible = true;
                aViewStateClass_PickerState.BindingContext = m_Logic.States;
                aViewStateClass_PickerClass.IsVisible = true;
                aViewStateClass_PickerClass.BindingContext = m_Logic.Classes;

                App.Tracking.TrackEvent(TrackingFlags.Tracking_Shop_CountryClassSelectPage_Visited, "1");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Reacts only to the four catalog, store-list and connectivity events, and only when the
        /// connection check passes. It then re-runs Initialize if the logic is not yet initialized
        /// or the purchased list changed, which sends the user back to the first step picked from
        /// the start command.
        /// </summary>
        private void DataProvider_DataProviderEvent(object sender, DataProviderEventFlags EventType)
        {
            if (EventType == DataProviderEventFlags.CatalogAvailable
                || EventType == DataProviderEventFlags.StoreListAvailableChanged
                || EventType == DataProviderEventFlags.StoreListPurchasedChanged
                || EventType == DataProviderEventFlags.ConnectivityChanged)
            {
                if (CheckConnectionState())
                {
                    if (!m_Logic.Initialized || EventType == DataProviderEventFlags.StoreListPurchasedChanged)
                        Initialize();
                }
            }
        }

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                CheckConnectionState();

                // Clears the stored last product and saves the globals right away.
                App.DataProvider.UserData.AppGlobalsData.sLastProduct = "";
                App.DataProvider.UserData.SaveAppGlobalsData();

                aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
                aParent.PageHeader.TextColor = App.GetResColor("VTA_Grey_33");
                aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");

                // The data-provider event is added again on every appearance and removed in
                // OnDisappearing, so appearance and disappearance must stay paired.
                App.AddOrientationChangedHandler(new EventHandler(VTA_ShopFilterPage_OnOrientationChanged));
                App.NavigateCompleted(PageType.VTA_ShopFilterPage);

                // The caption is two resource strings joined with '#'.
                aParent.PageHeader.SetHeaderElements(
                    HeaderElementTypes.Back | HeaderElementTypes.Home | HeaderElementTypes.InvisibleMenu,
                    App.GetResString("VTA_ShopPage_Caption_AvailProducts", true) + "#" + App.GetResString("VTA_ShopFilterPage_BackText", true),
                    null,
                    null);
                aParent.Menu.SetMenuMode(MenuModes.Startpage);

                App.DataProvider.DataProviderEvent += new DataProviderEvent(DataProvider_DataProviderEvent);
                Initialize();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        protected override void OnDisappearing()
        {
            try
            {
                App.RemoveOrientationChangedHandler(new EventHandler(VTA_ShopFilterPage_OnOrientationChanged));
                // A new delegate over the same method and the same page compares equal, so this
                // removes the one added in OnAppearing.
                App.DataProvider.DataProviderEvent -= new DataProviderEvent(DataProvider_DataProviderEvent);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            base.OnDisappearing();
            // After this call the page has no children and no logic object.
            CleanUp();
        }

        /// <summary>
        /// Reads the same resource keys as the constructor again, plus the picker list height, so
        /// the layout follows whatever values the resources hold after the change.
        /// </summary>
        private void VTA_ShopFilterPage_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                MasterGridLeftRight = (GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
                aViewStateClass_PickerState.ListHeight = (double)Xamarin.Forms.Application.Current.Resources["PickerControl_ListHeightRequest"];
                aViewStateClass_PickerClass.ListHeight = (double)Xamarin.Forms.Application.Current.Resources["PickerControl_ListHeightRequest"];
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        protected override bool AParent_VTA_BasePage_BackActionEvent()
        {
            return BackAction();
        }

        /// <summary>
        /// Steps back one panel at a time. From the pupil/adult panel, or from the language panel
        /// when no adult choice exists, it leaves for the products page. From languages it returns
        /// to pupil/adult, and from state/class it returns to languages with PupilAdult kept. It
        /// returns true in every case, even after an error.
        /// </summary>
        private bool BackAction()
        {
            try
            {
                if (aViewPupilAdult.IsVisible || (aViewLanguageSelect.IsVisible && !m_Logic.HasAdult))
                    App.Navigate(PageType.VTA_MyProductsPage, null, false, false, false, true, true);
                else if (aViewLanguageSelect.IsVisible)
                    ShowPupilAdultSelect();
                else if (aViewStateClassSelect.IsVisible)
                    ShowLanguageSelection();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return true;
        }

        /// <summary>
        /// Only the Back header action is handled here; other header element types are ignored.
        /// </summary>
        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
            try
            {
                if (type == HeaderElementTypes.Back)
                    BackAction();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Returns false when the check throws, so callers treat an error as no connection.
        /// </summary>
        private bool CheckConnectionState()
        {
            try
            {
                return aNoConnectControl.CheckConnectionState();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return false;
        }

        /// <summary>
        /// Any sender other than the adult button is counted as pupil.
        /// </summary>
        private void AViewPupilAdult_BtnPupilAdult_ButtonStateControlClicked(object sender)
        {
            m_Logic.PupilAdult = sender == aViewPupilAdult_BtnAdult ? "adult" : "pupil";
            ShowLanguageSelection();
        }

        /// <summary>
        /// An index of -1 means nothing is selected yet, and the picker is drawn white on
        /// VTA_Himmel. After a selection it switches to black on white with a VTA_Himmel icon.
        /// </summary>
        private void HandlePickerControlColorSetup(PickerControl aPicker)
        {
            try
            {
                if (aPicker.GetItemIndex() == -1)
                {
                    aPicker.TextColorTitle = App.GetResColor("VTA_White");
                    aPicker.TextColorItems = App.GetResColor("VTA_White");
                    aPicker.IconTintColor = App.GetResColor("VTA_White");
                    aPicker.BackgroundColor = App.GetResColor("VTA_Himmel");
                    aPicker.BorderColor = App.GetResColor("VTA_Himmel");
                }
                else
                {
                    aPicker.TextColorTitle = App.GetResColor("VTA_Black");
                    aPicker.TextColorItems = App.GetResColor("VTA_Black");
                    aPicker.IconTintColor = App.GetResColor("VTA_Himmel");
                    aPicker.BackgroundColor = App.GetResColor("VTA_White");
                    aPicker.BorderColor = App.GetResColor("VTA_White");
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Opening one picker's list closes the other one's, so the two lists never stay open at
        /// the same time.
        /// </summary>
        private void AViewStateClass_PickerState_PickerControlStateChanged(object sender, bool bIsOpen)
        {
            if (bIsOpen)
                aViewStateClass_PickerClass.CloseListView();
        }

        /// <summary>
        /// The filter and show-all buttons swap: filter is enabled and visible only when both State
        /// and Class are non-empty, and show-all is visible otherwise. For example, with a state
        /// chosen and Class still empty, only show-all is visible. A null item is ignored, so the
        /// choice stays unchanged.
        /// </summary>
        private void AViewStateClass_PickerState_PickerControlSelectionChanged(object sender, object aItem)
        {
            try
            {
                if (m_Logic != null && sender != null && aItem != null)
                {
                    m_Logic.State = (string)aItem;
                    BtnFilterPackages.IsEnabled = !string.IsNullOrEmpty(m_Logic.State) && !string.IsNullOrEmpty(m_Logic.Class);
                    BtnFilterPackages.IsVisible = BtnFilterPackages.IsEnabled;
                    BtnShowAll.IsVisible = !BtnFilterPackages.IsVisible;
                    HandlePickerControlColorSetup((PickerControl)sender);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Mirrors the state picker's handler: opening the class list closes the state list.
        /// </summary>
        private void AViewStateClass_PickerClass_PickerControlStateChanged(object sender, bool bIsOpen)
        {
            try
            {
                if (bIsOpen)
                    aViewStateClass_PickerState.CloseListView();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Same rule as the state picker: the filter button appears only when both choices are set.
        /// </summary>
        private void AViewStateClass_PickerClass_PickerControlSelectionChanged(object sender, object aItem)
        {
            try
            {
                if (m_Logic != null && sender != null && aItem != null)
                {
                    m_Logic.Class = (string)aItem;
                    BtnFilterPackages.IsEnabled = !string.IsNullOrEmpty(m_Logic.State) && !string.IsNullOrEmpty(m_Logic.Class);
                    BtnFilterPackages.IsVisible = BtnFilterPackages.IsEnabled;
                    BtnShowAll.IsVisible = !BtnFilterPackages.IsVisible;
                    HandlePickerControlColorSetup((PickerControl)sender);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Sets the parent busy and yields for 10 ms before navigating. It also clears the header
        /// search string, which the filtered path does not do. The command gets a fifth part "all";
        /// with no state or class chosen this gives, for example, "pupil###en#all".
        /// </summary>
        private async void BtnShowAll_ButtonStateControlClicked(object sender)
        {
            try
            {
                aParent.IsBusy = true;
                await Task.Delay(10);
                aParent.PageHeader.ExternalSetSearchString("");

                CNaviParamsObj naviParams = new CNaviParamsObj();
                naviParams.ReturnPage = PageType.VTA_ShopFilterPage;
                naviParams.sStartCommand = m_Logic.PupilAdult + "#" + m_Logic.State + "#" + m_Logic.Class + "#" + m_Logic.Language + "#all";

                App.Navigate(PageType.VTA_ShopPage, naviParams, false, false, false, false, true);
                App.Tracking.TrackEvent(TrackingFlags.Tracking_ShopVisited1stLevelAll, "1");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Builds the four-part command from the current choices and opens the shop with this page
        /// as the return page. It also runs directly from the language handler for non-pupil users,
        /// in which case the sender is BtnFilterPackages.
        /// </summary>
        private async void BtnFilterPackages_ButtonStateControlClicked(object sender)
        {
            try
            {
                aParent.IsBusy = true;
                await Task.Delay(10);

                CNaviParamsObj naviParams = new CNaviParamsObj();
                naviParams.ReturnPage = PageType.VTA_ShopFilterPage;
                naviParams.sStartCommand = m_Logic.PupilAdult + "#" + m_Logic.State + "#" + m_Logic.Class + "#" + m_Logic.Language;

                App.Navigate(PageType.VTA_ShopPage, naviParams, false, false, false, false, true);
                App.Tracking.TrackEvent(TrackingFlags.Tracking_ShopVisited1stLevelFiltered, "1");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
    }
}
