/*
 * Shows a product's units as a flat list of rows with toggle switches, lets the user pick which
 * ones to train, and keeps the selected card count and the start button in step with those picks.
 * The list view is built in code when the page is constructed and is filled on the first size
 * change after the page appears. Each toggle updates the related root, fake and child rows, then
 * recounts, saves and refreshes the footer. Selections are saved again on language change, on back
 * navigation and on start. The start button leads to the type selection page or straight to the
 * exec page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VTA_UserControl;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public sealed partial class VTA_ContentSelectionPage : CPageBaseGrid
	{
         #region Declarations
        /// <summary>
        /// Set by any switch toggle and never reset here; when true, the start button sends the
        /// user to the exec type selection page even if an exec mode was stored before.
        /// </summary>
        private bool m_bSelectionChanged;
        /// <summary>
        /// Created in the constructor and set to null on disappearing and in CleanUp.
        /// </summary>
        private CVTA_ContentSelectionPageLogic m_Logic;
        /// <summary>
        /// Built in CreateListView and inserted into Children; on disappearing it is detached and
        /// set to null, so members that use it expect the page to be visible.
        /// </summary>
        private MyProductsListView aLV;
        #endregion Declarations

        /// <summary>
        /// Column width for the outer grid columns, set in the constructor and on every orientation
        /// change.
        /// </summary>
        public GridLength MasterGridLeftRight
        {
            get { return (GridLength)GetValue(MasterGridLeftRightProperty); }
            set { SetValue(MasterGridLeftRightProperty, value); }
        }

        /// <summary>
        /// Column width for the middle grid column, set together with MasterGridLeftRight.
        /// </summary>
        public GridLength MasterGridMiddle
        {
            get { return (GridLength)GetValue(MasterGridMiddleProperty); }
            set { SetValue(MasterGridMiddleProperty, value); }
        }

        public VTA_ContentSelectionPage ()
		{
			try
			{
                InitializeComponent ();
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                // The start button stays disabled until SetSelectedCardsCount finds at least one
                // selected card.
                EnableStartButton(false);
                CreateListView();
                m_Logic = new CVTA_ContentSelectionPageLogic();
            }
            catch (Exception exc)
			{
				App.HandleError(exc);
			}
		}
        ~VTA_ContentSelectionPage ()
        {
            CleanUp ();
        }

        public override void CleanUp()
        {
            // Returns early when m_bCleanUpDone is set, so calls from OnDisappearing and the
            // finalizer do not clear the logic twice.
            if (m_bCleanUpDone)
                return;

            m_Logic = null;
            base.CleanUp();
        }
        private void EnableStartButton(bool bEnable)
        {
            try
            {
                // The frame colour is set along with IsEnabled: the lighter colour marks the
                // disabled state.
                aBtnStartTraining.IsEnabled = bEnable;
                if (bEnable)
                {
                    aBtnStartTraining.FrameBackground = App.GetResColor("VTA_Himmel");
                    aBtnStartTraining.FrameColor = App.GetResColor("VTA_Himmel");
                }
                else
                {
                    aBtnStartTraining.FrameBackground = App.GetResColor("VTA_Himmel_Light");
                    aBtnStartTraining.FrameColor = App.GetResColor("VTA_Himmel_Light");
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }

        // fill the list with given itemsource
        void SetLVItemsSource(ObservableRangeCollection<CUnit> aItems, bool bSetNull)
        {
            try
            {
                // With bSetNull the source is cleared before it is reassigned, so passing null
                // with bSetNull true empties the list and passing null with false leaves it
                // unchanged.
                if (bSetNull)
                    aLV.ItemsSource = null;
                if (aItems != null)
                    aLV.ItemsSource = aItems;
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }

        // create  ListView
        private void CreateListView ()
        {
            try
            {
                // RecycleElement reuses row cells for new items, so row state must come from
                // bindings; see ToggleSwitchControl_PropertyChanged.
                aLV = new MyProductsListView(ListViewCachingStrategy.RecycleElement);
                aLV.ID = this.ToString();
                aLV.SetValue(Grid.ColumnProperty, 1 );
                aLV.ItemTemplate = (DataTemplate)this.Resources["aDTList"];

                // The footer is an empty grid as tall as a primary button, leaving that much blank
                // space below the last row.
                aLV.Footer = new CMyGrid ()
                { 
                    HeightRequest = (double)Application.Current.Resources["VTA_ButtonPrimary_HeightRequest"] 
                };

                aLV.HasUnevenRows = false;
                aLV.IsGroupingEnabled = false;
                // Rows have a fixed height of the resource value plus one, e.g. a resource of 48.0
                // gives RowHeight 49, since HasUnevenRows is false.
                aLV.RowHeight = (int)(double)Application.Current.Resources["VTA_ContentSelectionPage_ListRow_HeightRequest"] + 1;
                aLV.SetValue(Grid.RowProperty,1);
                // Inserted at child index 1 and placed in grid row 1, column 1 of the page grid.
                this.Children.Insert(1, aLV);

            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }
        #region LifeCycle
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();  // <= muss hier zuerst aufgerufen werden!

                // These handlers are removed again in OnDisappearing, so each appearance
                // subscribes exactly once.
                aParent.Menu.MenuControlLanguageToggled += Menu_MenuControlLanguageToggled;
                aParent.Menu.MenuControlOrderToggled += Menu_MenuControlOrderToggled;

                // headers
                aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
                aParent.PageHeader.TextColor = App.GetResColor("VTA_Grey_33");
                aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");
                App.AddOrientationChangedHandler(VTA_ContentSelectionPage_OnOrientationChanged);
                App.NavigateCompleted(PageType.VTA_ContentSelectionPage);
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.BackHome | HeaderElementTypes.MenuWheel, App.DataProvider.ProductData.MetaData.sProductName, null, null);     // z.B. Kraftfahrer

                aParent.Menu.SetMenuMode(MenuModes.SelectContent);
                // Stores the current selections before the user data list is rebuilt for the
                // current language; DoSaveData reloads them later.
                App.DataProvider.ProductData.CreateUserDataListSelected(true, App.DataProvider.LangIdx); // Selektionen speichern
                App.DataProvider.ProductData.CreateUserDataList(App.DataProvider.LangIdx);
                App.DataProvider.UserData.OverviewData.SetLastLearningMode(UserDataSaveMode.ContentSelectionMode, UserDataSaveMode.ContentSelectionMode);
                // The overview data is saved right away so the last learning mode is kept as
                // content selection.
                App.DataProvider.UserData.SaveOverviewData(); // WICHTIG
                aFooter.UpdateButtons();

                // The list is not filled here but on the first size change, when the page has its
                // layout; the handler unsubscribes itself.
                SizeChanged += VTA_ContentSelectionPage_SizeChanged;
                aInfoBoxControl.CheckMustOpen();
                
                App.Tracking.TrackEvent(TrackingFlags.Tracking_ContentSelectionPage_Visited, "1");
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }
        private void VTA_ContentSelectionPage_SizeChanged(object sender, EventArgs e)
        {
            // Removing itself first makes this run once per appearance, because OnAppearing
            // subscribes it again each time.
            SizeChanged -= VTA_ContentSelectionPage_SizeChanged;
            // A negative stored language index is clamped to 0, e.g. -1 selects language 0, before
            // the list is built for that language.
            App.DataProvider.ToggleProductLanguage(Math.Max(0, App.DataProvider.UserData.ProductSettingsData.nLangIdx));
            CreateList_Helper();
        }

        protected override void OnDisappearing()
        {
            try
            {
                // Timer removal and handler removal mirror the subscriptions made in OnAppearing.
                App.TimerRemoveObject(this,200);

                aParent.Menu.MenuControlLanguageToggled -= Menu_MenuControlLanguageToggled;
                aParent.Menu.MenuControlOrderToggled -= Menu_MenuControlOrderToggled;
                App.RemoveOrientationChangedHandler(VTA_ContentSelectionPage_OnOrientationChanged);
                SetLVItemsSource(null, true);
                m_Logic = null;

                // The list view is cleared, detached and dropped here, so it is rebuilt only by
                // constructing a new page.
                aLV.Effects.Clear();
                Children.Remove(aLV);
                aLV = null;
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }

            // Base teardown and CleanUp sit outside the try block and run even when the steps
            // above throw.
            base.OnDisappearing();
            CleanUp ();
        }

        /// <summary>
        /// Writes the current unit list, then reloads the saved selections with
        /// CreateUserDataListSelected(false), undoing what the back jump to this page overwrote.
        /// </summary>
        private void DoSaveData()
        {
            App.DataProvider.ProductData.SerializeNewUnitList(true, App.DataProvider.LangIdx);
            App.DataProvider.ProductData.CreateUserDataListSelected(false, App.DataProvider.LangIdx); // Selektionen laden (wurde durch den Rückgabe-Sprung auf dieser Seite überschreiben)
        }

        private void Menu_MenuControlOrderToggled(object sender)
        {

        }

        /// <summary>
        /// After a language switch the selections are saved and the list is refilled from the new
        /// flat unit list.
        /// </summary>
        private void Menu_MenuControlLanguageToggled(object sender)
        {
            DoSaveData();
            CreateList_Helper();
        }

        protected override bool AParent_VTA_BasePage_BackActionEvent()
        {
            return BackAction();
        }
        /// <summary>
        /// Always returns true, including after an error, so the base page treats the back action
        /// as handled.
        /// </summary>
        private bool BackAction()
        {
            try
            {
                DoSaveData();
                // go MyProductsPage
                App.Navigate(PageType.VTA_MyProductsPage, aParent.ParamObject, false, false, false, true, true);
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
            return true;
        }

        protected override void Header_OnActionDone (object sender, HeaderElementTypes type, object param)
        {
            try
            {
                // Only the Back header element is acted on; other header types are ignored.
                switch (type)
                {
                    case HeaderElementTypes.Back:
                        BackAction();
                        break;
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }
        void VTA_ContentSelectionPage_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                // irgendwas State/Size hat sich verändert
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }

        }
        #endregion LifeCycle
        #region Private
        // fill List and propagate cardcounters
        private bool CreateList_Helper()
        {
           try
            {
                SetLVItemsSource(App.DataProvider.ProductData.NewUnitListFlat, true);

                aLV.DoScrollTo();

                SetSelectedCardsCount();

                return true;
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
            return false;
        }

        /// <summary>
        /// Sums SelectedCardsCount over the hierarchical NewUnitList, not the flat list, so each
        /// unit counts once; e.g. counts 3, 0 and 5 show 8 and enable the start button, while a
        /// total of 0 disables it.
        /// </summary>
        private void SetSelectedCardsCount()
        {
            try
            {
                int nCount = 0;
                for (int i=0; i<App.DataProvider.ProductData.NewUnitList.Count; i++ )
                {
                    nCount += App.DataProvider.ProductData.NewUnitList[i].SelectedCardsCount;
                }

                aLabelCardsCount.Text = nCount.ToString();
                // Every recount also saves the data and refreshes the footer, so each toggle is
                // persisted right away.
                DoSaveData();
                aFooter.UpdateButtons();
                EnableStartButton(nCount > 0);
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }
        #endregion Private
        #region EventHandling
        private void StackLayout_BindingContextChanged(object sender, EventArgs e)
        {

        }

        private void TapGestureRecognizer_Tapped (object sender, EventArgs e)
        {
            try
            {
                // The tapped grid's binding context is the row's unit; only root rows react,
                // flipping their expanded state.
                CUnit aItem = (CUnit)((CMyGrid)sender).BindingContext;
                if (aItem != null)
                {
                    if (aItem.IsRoot)
                    {
                        aItem.IsExpanded = !aItem.IsExpanded;

                        ObservableRangeCollection<CUnit> aItemsNew = App.DataProvider.ProductData.NewUnitListFlat;
                    }
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }

        private void Arrow_ButtonStateControlClicked(object sender)
        {
            try
            {
                // The arrow sits three levels below the row grid, so climbing three parents
                // reaches the grid whose context the tap handler reads.
                TapGestureRecognizer_Tapped(((ButtonStateControl)sender).Parent.Parent.Parent, null);
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }

        /// <summary>
        /// The flat list is laid out as a root row, then its fake row right after it, then child
        /// rows until the next root; toggling a fake row sets the whole group, while toggling a
        /// child updates the group header.
        /// </summary>
        private void ToggleSwitchControl_ToggleSwitchControlToggled(object sender, bool bOn)
        {
            try
            {
                CMyGrid aView = (CMyGrid)sender;
                // When the product has no second level, the sSecondLevel value compares equal to
                // "none" after lowering case.
                bool bFirstLevelOnly = (App.DataProvider.ProductMetaData.sSecondLevel.ToLower() == "none");
                CUnit aCtx = (CUnit)(aView.BindingContext);

                int nNth = 0;
                ObservableRangeCollection<CUnit> aItems = App.DataProvider.ProductData.NewUnitListFlat;
                if (aCtx != null)
                {
                    aCtx.IsSelected = bOn;          // sich selber togglen
                    if (aCtx.IsFake)
                    {
                        // nNth starts one past the fake row, so nNth - 2 is the root just before
                        // it; the loop then sets every child up to the next root or the end of the
                        // list.
                        nNth = aItems.IndexOf(aCtx) + 1;
                        aItems[nNth - 2].IsSelected = bOn;  // fake same as root

                        while ((nNth < aItems.Count) && (!(aItems[nNth].IsRoot)))
                        {
                            aItems[nNth].IsSelected = bOn;
                            nNth++;
                        }

                        if (bFirstLevelOnly)
                        {
                            // In first-level-only products the matching unit in NewUnitList is
                            // found by ID and its first item gets the same selection.
                            CUnit aHoleKartei = App.DataProvider.ProductData.NewUnitList.FirstOrDefault(x => x.ID == aCtx.ID);
                            if (aHoleKartei != null)
                            {
                                ((CUnit)aHoleKartei.Items[0]).IsSelected = bOn;
                            }
                        }
                    }
                    else
                    {
                        // For a child, walk back to the group's fake row, then AND the selection
                        // of all rows from there to the next root. Example: in [R0, F1, C2, C3,
                        // R4] switching C3 off gives nNth 1, checks C2 and C3, and sets R0 and F1
                        // to false.
                        nNth = aItems.IndexOf(aCtx) - 1;

                        if (nNth > -1)
                        {
                            while (!aItems[nNth].IsFake && nNth > 0)
                                nNth--;
                            int nStart = nNth + 1;
                            bool bCheck = true;
                            while ((nStart < aItems.Count) && (!(aItems[nStart].IsRoot)))
                            {
                                bCheck = bCheck && aItems[nStart].IsSelected;
                                nStart++;
                            }

                            aItems[nNth - 1].IsSelected = bCheck;
                            aItems[nNth].IsSelected = bCheck;
                        }
                    }
                    SetSelectedCardsCount();

                    aInfoBoxControl.SetButtonToDefaultState();

                    // find predecessor
                    nNth = aItems.IndexOf(aCtx) - 1;
                    if (nNth > -1)
                    {
                        while (!aItems[nNth].IsRoot && nNth > 0)
                            nNth--;
                        aItems[nNth].DoUpdate = true;
                    }

                    m_bSelectionChanged = true;
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }

        }

        /// <summary>
        /// Reacts only to MyTag changes and copies the bound unit's IsSelected into the switch, so
        /// a recycled row shows the state of its current unit.
        /// </summary>
        private void ToggleSwitchControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "MyTag")
                {
                    ToggleSwitchControl aTSC = (ToggleSwitchControl)sender;

                    if (aTSC.BindingContext != null)
                    {
                        aTSC.IsOn = ((CUnit)aTSC.BindingContext).IsSelected;
                    }
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }

        private void CMyGrid_SizeChanged(object sender, EventArgs e)
        {
            // The first child is shifted by the row width times its MyTag factor, e.g. width 300
            // and MyTag 0.5 give TranslationX 150; a null MyTag leaves it in place.
            CMyGrid aArrow = (CMyGrid)((CMyGrid)sender).Children[0];
            if (aArrow.MyTag != null)
                aArrow.TranslationX = ((CMyGrid)sender).Width * (double)aArrow.MyTag;
        }

        private void aBtnStartTraining_ButtonStateControlClicked (object sender)
        {
            try
            {                
                DoSaveData();
                // With no stored exec mode, or after the selection changed on this page, the user
                // must choose an exec type; otherwise the stored mode is resumed on the exec page.
                if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.None || m_bSelectionChanged)
                {
                    App.Navigate(PageType.VTA_ExecTypeSelectionPage, new CNaviParamsObj(), false, false, false, false, true);
                }
                else
                {
                    App.Navigate(PageType.VTA_ExecPage, new CNaviParamsObj(), false, false, false, false, true);
                }
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }

        private async void CMyGrid_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }

        }
        #endregion EventHandling
    }
}
