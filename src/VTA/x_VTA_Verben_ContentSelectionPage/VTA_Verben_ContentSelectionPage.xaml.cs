/*
 * Lets the user pick which verb content units go into a training session. On appearing, the page
 * hooks menu, orientation and size events and records content selection as the last learning mode.
 * On the first size change it fills a list view built in code from App.VBTA.Logic.FilterListFlat
 * and starts a timer that refreshes the selected-card count. Row toggle switches write IsSelected
 * into that flat list, keep related rows consistent and save the filter selection. Back and start
 * both save and build the user data list before navigating, and OnDisappearing undoes the hooks
 * and removes the list view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using VTA_UserControl;

namespace VTA
{
    public sealed partial class VTA_Verben_ContentSelectionPage : CPageBaseGrid
    {
        //..............................................................................................
        bool m_bSelectionChanged = false;
        /// <summary>
        /// Only created in the constructor and set to null in CleanUp and OnDisappearing; nothing
        /// on this page calls into it.
        /// </summary>
        CVTA_Verben_ContentSelectionPageLogic m_Logic;
        /// <summary>
        /// Built in CreateListView instead of markup, and removed and set to null in
        /// OnDisappearing, so any use after the page disappears would hit null.
        /// </summary>
        VTA_UserControl.MyProductsListView aLV;
        //..............................................................................................




        //***########################################################################
        //***###########+++++ Dieser Seitenabschnitt: Public +++++################
        //***########################################################################
        //##############################################
        public GridLength MasterGridLeftRight {
            // Backs the outer grid column width; its value comes from application resources in the
            // constructor and again after each orientation change.
            get { return (GridLength)GetValue (MasterGridLeftRightProperty); }
            set { SetValue            (MasterGridLeftRightProperty, value); }
        }

        //##############################################
        public GridLength MasterGridMiddle {
            get { return (GridLength)GetValue (MasterGridMiddleProperty); }
            set { SetValue (MasterGridMiddleProperty, value); }
        }

        //##############################################
        public VTA_Verben_ContentSelectionPage ()
        {
            // Errors here are passed to App.HandleError, so a failure leaves the page partly built
            // instead of throwing to the navigator.
            try {
                //..........................................................
                InitializeComponent();
                MasterGridLeftRight   = (GridLength)Application.Current.Resources ["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle      = (GridLength)Application.Current.Resources ["VTA_Main_Screen_GridColumn_Middle"   ];
                //..........................................................
                EnableStartButton (false);
                // The list view starts with no items; it is only filled once the first SizeChanged
                // arrives after OnAppearing.
                CreateListView ();
                //..........................................................
                m_Logic = new CVTA_Verben_ContentSelectionPageLogic();
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        ~VTA_Verben_ContentSelectionPage ()
        {
            // Runs the same guarded CleanUp as OnDisappearing, so a page that already disappeared
            // is not cleaned twice once m_bCleanUpDone is set.
            CleanUp ();
        }

        //##############################################
        public override void CleanUp()
        {
            try {
                // Returns at once when cleanup has already been marked done, which keeps repeated
                // calls from the finalizer and OnDisappearing harmless.
                if (m_bCleanUpDone) return;
                //..........................................................
                m_Logic = null;
                //..........................................................
                base.CleanUp();
            } catch { }
        }

        //##############################################
        void EnableStartButton (bool bEnable)
        {
            try {
                // Disabled and enabled states differ only in the light or full sky colour, so the
                // frame colour is the visible cue that no cards are selected.
                aBtnStartTraining.IsEnabled = bEnable;
                if (bEnable) {
                    aBtnStartTraining.FrameBackground = App.GetResColor ("VTA_Himmel"      );
                    aBtnStartTraining.FrameColor      = App.GetResColor ("VTA_Himmel"      );
                } else {
                    aBtnStartTraining.FrameBackground = App.GetResColor ("VTA_Himmel_Light");
                    aBtnStartTraining.FrameColor      = App.GetResColor ("VTA_Himmel_Light");
                }
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        void SetLVItemsSource (ObservableRangeCollection<CUnit> aItems, bool bSetNull)
        {
            try {
                // Assigning the same collection instance again would not count as a property
                // change, so clearing first forces the list to rebind and redraw every row.
                if (bSetNull) aLV.ItemsSource = null;
                // A null collection with bSetNull true just empties the list, which is how
                // OnDisappearing releases the items.
                if (aItems != null) aLV.ItemsSource = aItems;
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        void CreateListView ()
        {
            try {
                aLV = new VTA_UserControl.MyProductsListView ();
                aLV.ID = ToString();
                aLV.SetValue (Grid.ColumnProperty, 1);
                // Rows use the page's "aDTList" template, whose switches and grids raise the
                // toggle, tap and size handlers below.
                aLV.ItemTemplate = (DataTemplate)Resources ["aDTList"];
                // An empty footer the height of a primary button adds blank space after the last
                // row.
                aLV.Footer = new CMyGrid (){ HeightRequest = (double)Application.Current.Resources ["VTA_ButtonPrimary_HeightRequest"]};
                aLV.HasUnevenRows = false;
                aLV.IsGroupingEnabled = false;
                // The resource holds a double; it is truncated to int and one is added, e.g. 56.0
                // gives a row height of 57.
                aLV.RowHeight = (int)(double)Application.Current.Resources ["VTA_Verben_ContentSelectionPage_ListRow_HeightRequest"] + 1;
                aLV.BackgroundColor = App.GetResColor ("VTA_Grey_F5");
                aLV.SetValue (Grid.RowProperty, 1);
                // Inserted at child index 1 and placed in grid row 1, column 1, among the children
                // declared in markup.
                Children.Insert(1, aLV);
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        protected override void OnAppearing ()
        {
            try {
                //..........................................................
                base.OnAppearing ();
                // Both menu handlers are removed again in OnDisappearing, so they fire only while
                // the page is shown.
                aParent.Menu.MenuControlLanguageToggled += Menu_MenuControlLanguageToggled;
                aParent.Menu.MenuControlOrderToggled    += Menu_MenuControlOrderToggled;
                //..........................................................
                aParent.PageHeader.BackgroundColor = App.GetResColor ("VTA_White");
                aParent.PageHeader.TextColor       = App.GetResColor ("VTA_Grey_33");
                aParent.PageHeader.TintColor       = App.GetResColor ("VTA_Grey_99");
                App.AddOrientationChangedHandler(VTA_Verben_ContentSelectionPage_OnOrientationChanged);
                //..........................................................
                App.NavigateCompleted (PageType.VTA_Verben_ContentSelectionPage);
                // Shows the menu wheel and home-back header elements, with the current product
                // name as title.
                aParent.PageHeader.SetHeaderElements (HeaderElementTypes.MenuWheel | HeaderElementTypes.BackHome, App.DataProvider.ProductData.MetaData.sProductName, null, null);
                aParent.Menu.SetMenuMode (MenuModes.SelectContent);
                //..........................................................
                App.DataProvider.UserData.OverviewData.SetLastLearningMode (UserDataSaveMode.ContentSelectionMode, UserDataSaveMode.ContentSelectionMode);
                App.DataProvider.UserData.SaveOverviewData ();
                aFooter.UpdateButtons();
                // One-shot hook: the handler removes itself, so the list fills once per appearance
                // after layout has given the page a size.
                SizeChanged += VTA_Verben_ContentSelectionPage_SizeChanged;
                aInfoBoxControl.CheckMustOpen();
            }
            catch (Exception ex) { App.HandleError (ex); }
        }
        /// <summary>
        /// Timer callback; nID is ignored and the count and start button state are simply
        /// recomputed.
        /// </summary>
        void TimerUpdate (int nID)
        {
            SetSelectedCardsCount();
        }

       //##############################################
       void VTA_Verben_ContentSelectionPage_SizeChanged (object sender, EventArgs e)
       {
            // Unsubscribing first keeps later size changes, such as rotation, from rebuilding the
            // list and adding more timers.
            SizeChanged -= VTA_Verben_ContentSelectionPage_SizeChanged;
            CreateList_Helper ();
            // Registers TimerUpdate against this page; OnDisappearing removes the page's timer
            // entry.
            App.TimerAddObject (this, TimerUpdate, 100, true, 1);
        }
        
        //##############################################
        protected override void OnDisappearing () {
            try {
                // Teardown runs before base.OnDisappearing and CleanUp; a failure in any step
                // skips the rest of the try but still reaches CleanUp.
                App.TimerRemoveObject (this, 200);
                aParent.Menu.MenuControlLanguageToggled -= Menu_MenuControlLanguageToggled;
                aParent.Menu.MenuControlOrderToggled    -= Menu_MenuControlOrderToggled;
                App.RemoveOrientationChangedHandler (VTA_Verben_ContentSelectionPage_OnOrientationChanged);
                SetLVItemsSource (null, true);
                m_Logic = null;
                aLV.Effects.Clear();
                Children.Remove (aLV);
                aLV = null;
            }
            catch (Exception ex) { App.HandleError (ex); }
            //..........................................................
            base.OnDisappearing (); 
            CleanUp();
        }

        //##############################################
        void DoSaveData (bool bCreateUserDataList) {
            //..........................................................
            App.VBTA.Logic.SaveFilterSelection();
            // Only leaving the page or starting training needs the selected user data list, built
            // from SelectedList in the current language.
            if (bCreateUserDataList) {
                App.DataProvider.ProductData.CreateUserDataListSelected (App.VBTA.Logic.SelectedList, App.DataProvider.LangIdx);
            }
        }

        //##############################################
        void Menu_MenuControlOrderToggled (object sender) {
            // A change of order only needs the filter selection stored; the list content itself is
            // not rebuilt.
            DoSaveData (false);
        }
        //##############################################
        void Menu_MenuControlLanguageToggled (object sender) {
            DoSaveData (false);
            // A language change rebinds the list so rows are rebuilt from FilterListFlat after the
            // selection is saved.
            CreateList_Helper ();
        }

        //##############################################
        protected override bool AParent_VTA_BasePage_BackActionEvent () {
            // Returning true reports the back action as handled, even when saving or navigating
            // raised an error.
            return BackAction();
        }

        //##############################################
        bool BackAction() {
            try {

                // Saving must come before Navigate so the products page sees the current
                // selection.
                DoSaveData (true);
                //..........................................................
                App.Navigate (PageType.VTA_MyProductsPage, aParent.ParamObject, false, false, false, true, true);
            }
            catch (Exception ex) { App.HandleError (ex); }
            //..............................................................
            return true;
        }
        
        //##############################################
        protected override void Header_OnActionDone (object sender, HeaderElementTypes type, object param)
        {
            try {
                if (type == HeaderElementTypes.Back) {
                    // Only the Back header element is handled; other element types are ignored
                    // here.
                    BackAction();
                }
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        void VTA_Verben_ContentSelectionPage_OnOrientationChanged (object sender, EventArgs e) {
            try {
                // Re-reads the same resources as the constructor so the columns follow whatever
                // values the resources hold after the change.
                MasterGridLeftRight   = (GridLength)Application.Current.Resources ["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle      = (GridLength)Application.Current.Resources ["VTA_Main_Screen_GridColumn_Middle"   ];
            }
            catch (Exception ex) { App.HandleError (ex); }
        }


        //##############################################
        bool CreateList_Helper ()
        {
            try {
                // Rebinds the list to FilterListFlat, scrolls and refreshes the count; false means
                // an error was passed to App.HandleError.
                SetLVItemsSource (App.VBTA.Logic.FilterListFlat, true);
                aLV.DoScrollTo();
                SetSelectedCardsCount();
                return true;
            }
            catch (Exception ex) { App.HandleError (ex); }
            return false;
        }

        //##############################################
        void SetSelectedCardsCount () {
            try {
                // Zero selected cards disables the start button, any positive count enables it.
                int nCardsCount = App.VBTA.Logic.SelectedList.Count;
                aLabelCardsCount.Text = nCardsCount.ToString ();
                aFooter.UpdateButtons();
                EnableStartButton (nCardsCount > 0);
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        void StackLayout_BindingContextChanged (object sender, EventArgs e)
        {
        }

        // Open or close Root Node Item
        //==============================================
        void TapGestureRecognizer_Tapped (object sender, EventArgs e)
        {
            try {
                // The sender must be a CMyGrid bound to a CUnit; other senders throw and are
                // passed to App.HandleError.
                CUnit aCtx = (CUnit)((CMyGrid)sender).BindingContext;
                //..........................................................
                if (aCtx != null && aCtx.IsRoot) {
                    // Only root rows expand or collapse; taps on other rows do nothing.
                    aCtx.IsExpanded = !aCtx.IsExpanded;
                    ObservableRangeCollection<CUnit> aFilterList = App.VBTA.Logic.FilterListFlat;
                }
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        void Arrow_ButtonStateControlClicked (object sender)
        {
            try {
                // The arrow sits three levels below the row grid, so climbing Parent three times
                // reaches the CMyGrid that the tap handler expects.
                TapGestureRecognizer_Tapped (((ButtonStateControl)sender).Parent.Parent.Parent, null);
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        void ToggleSwitchControl_ToggleSwitchControlToggled (object sender, bool bOn)
        {
            try {
                CUnit aCtx = (CUnit)((CMyGrid)sender).BindingContext;
                int nOffSet = 0;
                ObservableRangeCollection<CUnit> aFilterList = App.VBTA.Logic.FilterListFlat;
                //..................................................
                if (aCtx != null) {
                    aCtx.IsSelected = bOn;
                    // A fake row stands for its whole group: its parent root and every row whose
                    // ParentID equals that root's ID take the new value.
                    if (aCtx.IsFake) {
                        // Suche den Root
                        CUnit aRoot = aFilterList.First(x => x.ID == aCtx.ParentID);
                        aRoot.IsSelected = bOn;
                        // Suche die Unterpunkte und setze sie
                        for (int nIdx = 0; nIdx < aFilterList.Count; nIdx++) {
                            if (aFilterList[nIdx].ParentID == aRoot.ID) {
                                aFilterList[nIdx].IsSelected = bOn;
                            }
                        }
                    }
                    else {
                        // For a normal row, the code walks back to the nearest fake row, then ANDs
                        // IsSelected of all rows after it up to the next root or the list end.
                        nOffSet = aFilterList.IndexOf (aCtx) - 1;
                        //..............................................
                        if (nOffSet > -1) {
                            for (; !aFilterList[nOffSet].IsFake && nOffSet > 0; nOffSet--) { }
                            // ext. Item
                            int nTmpOffSet = nOffSet + 1;
                            bool bHasChildSelected = true;
                            for (; nTmpOffSet < aFilterList.Count && !aFilterList[nTmpOffSet].IsRoot; nTmpOffSet++) {
                                bHasChildSelected = bHasChildSelected & aFilterList[nTmpOffSet].IsSelected;
                            }
                            // Example: [root 0, fake 1, child 2, child 3, root 4], toggling 3
                            // walks back to 1, ANDs rows 2 and 3, and sets rows 0 and 1 to that
                            // result.
                            aFilterList[nOffSet - 1].IsSelected = bHasChildSelected;
                            // centr- Item
                            aFilterList[nOffSet].IsSelected = bHasChildSelected;
                        }
                    }
                    //................................................................
                    // fake Item in den DoUpdate Status versetzen, da der Text ausgewertet werden soll
                    nOffSet = aFilterList.IndexOf(aCtx) - 1;
                    // The walk goes back from the row before the toggled one to the nearest root,
                    // or index 0, and flags that row for DoUpdate; a toggled first row has no
                    // predecessor and is skipped.
                    if (nOffSet > -1) {
                        for (; !aFilterList[nOffSet].IsRoot && nOffSet > 0; nOffSet--) { }
                        aFilterList[nOffSet].DoUpdate = true;
                    }
                    //................................................................
                    App.VBTA.Logic.SaveFilterSelection ();
                    SetSelectedCardsCount ();
                    aInfoBoxControl.SetButtonToDefaultState ();
                    // Makes the start button go through exec type selection instead of resuming
                    // the last exec mode.
                    m_bSelectionChanged = true;
                }
            }
            catch (Exception ex) { App.HandleError (ex); }
        }

        //##############################################
        void ToggleSwitchControl_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // When the switch's MyTag changes, its state is re-read from the bound CUnit so it
            // shows the stored IsSelected and not a previous value.
            try {if (e.PropertyName == "MyTag") {
                    VTA_UserControl.ToggleSwitchControl aSender = ((VTA_UserControl.ToggleSwitchControl)sender);
                    if (aSender.BindingContext != null) {
                        aSender.IsOn = ((CUnit)aSender.BindingContext).IsSelected;
                    }
                }
            }
            catch (Exception ex) { App.HandleError (ex); }
        }
        //##############################################
        void CMyGrid_SizeChanged (object sender, EventArgs e)
        {
            CMyGrid aGrid = (CMyGrid)((CMyGrid)sender).Children [0];
            // MyTag must hold a boxed double; as a fraction of the row width it shifts the inner
            // grid, e.g. 0.5 on a 300-wide row gives TranslationX 150.
            if (aGrid.MyTag != null) aGrid.TranslationX = ((CMyGrid)sender).Width * (double)aGrid.MyTag;
        }
        async void CMyGrid_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }
        //##############################################
        void aBtnStartTraining_ButtonStateControlClicked (object sender)
        {
            try {
                CNaviParamsObj aParamObject = new CNaviParamsObj();
                DoSaveData (true);
                // Without a stored exec mode, or after any toggle on this page, the user picks the
                // exec type again; otherwise training opens straight on the exec page.
                if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.None || m_bSelectionChanged) {
                    App.Navigate (PageType.VTA_ExecTypeSelectionPage, aParamObject, false, false, false, false, true);
                }
                else {
                    App.Navigate (PageType.VTA_ExecPage, aParamObject, false, false, false, false, true);
                }
            }
            catch (Exception ex) { App.HandleError (ex); }
        }
    }
}
