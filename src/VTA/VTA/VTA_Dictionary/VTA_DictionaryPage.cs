/*
 * Shows a dictionary word list held by a shared logic object and lets the user switch between unit
 * and alphabetical order, switch language, search, expand root rows, open a second list level
 * (VBTA mode only) and show a card for one entry. The list view is built in code in the
 * constructor, but it is only filled on the first SizeChanged after the page appears. Which list
 * is shown depends on three things: m_nListLevel, the search flag and whether the card grid is
 * visible. Together these decide what taps and the back action do. On disappearing, the scroll
 * position is written back to the logic object, and then the list view and the logic reference are
 * released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA_UserControl;

namespace VTA
{
    public sealed partial class VTA_DictionaryPage : CPageBaseGrid
    {
        /// <summary>
        /// Taken from App.DataProvider.DictLogicData, so the list, its scroll position and the
        /// detail-list state outlive this page instance. It is set to null in OnDisappearing and
        /// CleanUp.
        /// </summary>
        private VTA_DictionaryPageLogic m_Logic;
        /// <summary>
        /// Created in CreateListView rather than declared in XAML, and removed from Children again
        /// in OnDisappearing.
        /// </summary>
        private MyProductsListView aLV;

        /// <summary>
        /// 1 means the main list and 2 means the detail list opened from a non-root row in VBTA
        /// mode. OnAppearing restores it from m_Logic.m_IsDetailList.
        /// </summary>
        private int m_nListLevel = 1;

        /// <summary>
        /// Both column widths bind two-way, are read from application resources and are read again
        /// on every orientation change.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_DictionaryPage), default(GridLength), BindingMode.TwoWay);
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_DictionaryPage), default(GridLength), BindingMode.TwoWay);
        public GridLength MasterGridLeftRight
        {
            get => (GridLength)GetValue(MasterGridLeftRightProperty);
            set => SetValue(MasterGridLeftRightProperty, value);
        }

        public GridLength MasterGridMiddle
        {
            get => (GridLength)GetValue(MasterGridMiddleProperty);
            set => SetValue(MasterGridMiddleProperty, value);
        }

        /// <summary>
        /// True only while search results are bound. SetLVItemsSource clears it on every call, so
        /// DoSearch sets it after binding.
        /// </summary>
        private bool m_bIsSearchListActive;
        /// <summary>
        /// Holds the WordPlain of the row that opened the detail list, or of the tapped search row.
        /// It becomes the first segment of the card caption in VBTA mode.
        /// </summary>
        private string m_sVBTALocation = "";

        public VTA_DictionaryPage()
        {
            try
            {
                InitializeComponent();

                // On tablets and desktops the card header spans all three grid columns instead of
                // only one.
                if (Device.Idiom != TargetIdiom.Phone)
                {
                    aGridDictCardHeader.SetValue(Grid.ColumnProperty, 0);
                    aGridDictCardHeader.SetValue(Grid.ColumnSpanProperty, 3);
                    aGridDictCardHeader.Margin = new Thickness(20, 0);
                }

                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                CreateListView();

                m_Logic = App.DataProvider.DictLogicData;
                aBtnLang.Text = m_Logic.LangText;
                // The language toggle is shown only when the product has more than one language.
                aBtnLang.IsVisible = (App.DataProvider.ProductLangList.LangList.Count > 1);
                aBtnABC.Text = m_Logic.GetBtnText();

                if (App.DataProvider.IsVBTA == true)
                {
                    aInfoBoxControl.TextID = "VTA_Verben_DictionaryPage_HintText";
                    // In VBTA mode the unit/alphabet toggle is hidden when no units exist for the
                    // current BID.
                    if (!App.VBTA.HasUnits(App.DataProvider.ProductMetaData, App.VBTA.BID))
                        aBtnABC.IsVisible = false;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// The finalizer reuses CleanUp, which returns early once m_bCleanUpDone is true.
        /// </summary>
        ~VTA_DictionaryPage()
        {
            CleanUp();
        }

        public override void CleanUp()
        {
            if (m_bCleanUpDone == true)
            {
                return;
            }
            m_Logic = null;
            base.CleanUp();
        }

        /// <summary>
        /// Every call clears the search flag. With bSetNull the list view is detached first, even
        /// when the same collection is passed again. A null aItems with bSetNull just empties the
        /// list.
        /// </summary>
        private void SetLVItemsSource(ObservableRangeCollection<CDictListObj> aItems, bool bSetNull)
        {
            try
            {
                m_bIsSearchListActive = false;
                if (bSetNull == true)
                {
                    aLV.ItemsSource = null;
                }
                if (aItems != null)
                {
                    aLV.ItemsSource = aItems;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void CreateListView()
        {
            try
            {
			    // The ID is set to this page's ToString().
			    aLV = new MyProductsListView(ListViewCachingStrategy.RecycleElement)
				{
					ID = this.ToString()
				};
                // On phones the list and both separators span columns 0 to 2. Otherwise the list
                // sits in the middle column only.
                if (Device.Idiom == TargetIdiom.Phone)
                {
                    aLV.SetValue(Grid.ColumnProperty, 0);
                    aLV.SetValue(Grid.ColumnSpanProperty, 3);
                    aSeperatorTop.SetValue(Grid.ColumnProperty, 0);
                    aSeperatorTop.SetValue(Grid.ColumnSpanProperty, 3);
                    aSeperatorBottom.SetValue(Grid.ColumnProperty, 0);
                    aSeperatorBottom.SetValue(Grid.ColumnSpanProperty, 3);
                }
                else
                {
                    aLV.SetValue(Grid.ColumnProperty, 1);
                }
                aLV.ItemTemplate = (DataTemplate)Resources["aDTList"];
                // The footer is an empty grid as tall as a primary button, so the last rows are
                // not flush with the bottom edge.
                aLV.Footer = new CMyGrid { HeightRequest = (double)Application.Current.Resources["VTA_ButtonPrimary_HeightRequest"] };
                aLV.HasUnevenRows = false;
                aLV.IsGroupingEnabled = false;
                // The resource is a boxed double, so it must be unboxed to double before the cast
                // to int. Unboxing a boxed double straight to int throws.
                aLV.RowHeight = (int)(double)Application.Current.Resources["VTA_DictionaryPage_ListRow_HeightRequest"];
                aLV.SetValue(Grid.RowProperty, 3);
                // Inserted at child index 1 rather than appended.
                Children.Insert(1, aLV);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Sets up the header, menu and footer, saves the learning mode and restores the list
        /// level. The list itself is filled later by the SizeChanged handler.
        /// </summary>
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();

                aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");

                aParent.PageHeader.TextColor = App.GetResColor("VTA_Grey_33");
                aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");

                App.AddOrientationChangedHandler(VTA_DictionaryPage_OnOrientationChanged);

                App.NavigateCompleted(PageType.VTA_DictionaryPage);

                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Search | HeaderElementTypes.HideMenu | HeaderElementTypes.BackHome, App.DataProvider.ProductData.MetaData.sProductName);
                aParent.PageHeader.ExternalSetSearchString("");
                aParent.PageHeader.SetSearchTextDefault("VTA_DictionaryPage_SearchDefault", true);

                aParent.Menu.SetMenuMode(MenuModes.SelectContent);

                // Records content selection as the last learning mode and persists it at once.
                App.DataProvider.UserData.OverviewData.SetLastLearningMode(UserDataSaveMode.ContentSelectionMode, UserDataSaveMode.ContentSelectionMode);
                App.DataProvider.UserData.SaveOverviewData();

                aFooter.UpdateButtons();

                // The handler unsubscribes itself, so the list is filled once per appearance,
                // after the page has a size.
                SizeChanged += VTA_DictionaryPage_SizeChanged;

                aInfoBoxControl.CheckMustOpen();

                m_nListLevel = (m_Logic.m_IsDetailList == true) ? 2 : 1;

                App.Tracking.TrackEvent(TrackingFlags.Tracking_DictPage_Visited, "1");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        void VTA_DictionaryPage_SizeChanged(object sender, EventArgs e)
        {
            SizeChanged -= VTA_DictionaryPage_SizeChanged;

            CreateList_Helper();
        }

        /// <summary>
        /// The scroll position is read while the list is still bound, before the source is cleared
        /// and the list view removed. base.OnDisappearing and CleanUp run even when an exception is
        /// handled.
        /// </summary>
        protected override void OnDisappearing()
        {
            try
            {
                // Resets the logic object to the main list before the page goes away.
                m_Logic.ToggleDetailList(null);

                App.RemoveOrientationChangedHandler(VTA_DictionaryPage_OnOrientationChanged);

                m_Logic.DictListPos = aLV.GetLastScrollPos();

                SetLVItemsSource(null, true);
                m_Logic = null;
                aLV.Effects.Clear();
                Children.Remove(aLV);
                aLV = null;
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
        /// Always returns true. If the detail list is showing and no card is open, it returns to
        /// level 1 and restores the buttons, header and main list. In every other case it navigates
        /// to the products page.
        /// </summary>
        private bool BackAction()
        {
            try
            {
                if (m_nListLevel == 2 && aCardGrid.IsVisible == false)
                {
                    m_nListLevel = 1;

                    m_Logic.ToggleDetailList(null);
                    aBtnABC.IsVisible = true;
                    aBtnLang.IsVisible = true;
                    aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Search | HeaderElementTypes.HideMenu | HeaderElementTypes.BackHome, App.DataProvider.ProductData.MetaData.sProductName);
                    SetLVItemsSource(m_Logic.DictList, true);

                    return true;
                }
                else
                {
                    App.Navigate(PageType.VTA_MyProductsPage, aParent.ParamObject, false, false, false, true, true);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return true;
        }

        /// <summary>
        /// SearchText only stores the typed text, except that empty text restores the full list at
        /// once. SearchPressed runs the search on the stored text.
        /// </summary>
        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
            try
            {
                if (type == HeaderElementTypes.Back)
                {
                    BackAction();
                }
                else if (type == HeaderElementTypes.SearchText)
                {
                    sTextToSearch = (string)param;
                    if (String.IsNullOrEmpty(sTextToSearch) == true)
                    {
                        DoSearch("");
                    }
                }
                else if (type == HeaderElementTypes.SearchPressed)
                {
                    DoSearch(sTextToSearch);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Search state: the last typed text, a re-entrancy flag and the newest text waiting while
        /// a search runs.
        /// </summary>
        String sTextToSearch;
        bool bInSearch = false;
        String sNextText = null;
        /// <summary>
        /// While a search is running, a new request only overwrites sNextText, so only the newest
        /// one runs next. For example, pressing search for "a", then "ab", then "abc" during the
        /// first search leaves sNextText as "abc", so "ab" is dropped and "abc" starts after "a"
        /// finishes. Empty text drops any pending request, rebinds DictList and scrolls back to its
        /// saved position.
        /// </summary>
        async void DoSearch(object param)
        {
            if (bInSearch == true)
            {
                sNextText = (String)param;
                return;
            }
            bInSearch = true;
            aParent.IsBusy = true;
            try
            {
                String s = (String)param;
                if (String.IsNullOrEmpty(s) == false)
                {
                    await m_Logic.SearchItem(s);
                    // SetLVItemsSource clears m_bIsSearchListActive, so the flag is set after it.
                    SetLVItemsSource(m_Logic.SearchList, false);
                    m_bIsSearchListActive = true;

                    // Cleared before the pending search starts, so that call is not queued again
                    // behind this one.
                    bInSearch = false;
                    aParent.IsBusy = false;
                    if (sNextText != null)
                    {
                        String sNext = sNextText;
                        sNextText = null;
                        DoSearch(sNext);
                    }
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_SearchUsed, "DictPage#" + s);
                }
                else
                {
                    sNextText = null;
                    SetLVItemsSource(m_Logic.DictList, false);
                    aLV.DoScrollTo(m_Logic.DictListPos);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            bInSearch = false;
            aParent.IsBusy = false;
        }

        /// <summary>
        /// Re-reads the column widths from resources, which may differ per orientation.
        /// </summary>
        void VTA_DictionaryPage_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }


        /// <summary>
        /// Binds DictList with a reset and scrolls to the saved position. Returns false only when
        /// an exception was handled.
        /// </summary>
        private bool CreateList_Helper()
        {
            try
            {
                SetLVItemsSource(m_Logic.DictList, true);
                aLV.DoScrollTo(m_Logic.DictListPos);
                return true;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;

        }

        private void StackLayout_BindingContextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The sender is the row grid whose BindingContext is the row. A root row toggles its
        /// expansion, except in search results. In VBTA mode, a non-root row on level 1 outside
        /// search opens the detail list. Any other row opens the card.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            try
            {
                CDictListObj aCtx = (CDictListObj)((CMyGrid)sender).BindingContext;
                if (aCtx != null)
                {
                    if (aCtx.IsRoot == true)
                    {
                        if (m_bIsSearchListActive == true)
                        {
                            return;
                        }
                        aCtx.IsExpanded = !aCtx.IsExpanded;
                        // Lets the logic rebuild the visible rows after the expansion change.
                        m_Logic.ListChanged(m_bIsSearchListActive);
                    }
                    else if (App.DataProvider.IsVBTA == true && m_nListLevel == 1 && m_bIsSearchListActive == false)
                    {
                        m_nListLevel = 2;
                        aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.Search | HeaderElementTypes.HideMenu, App.DataProvider.ProductData.MetaData.sProductName);
                        m_Logic.ToggleDetailList(aCtx.ID);
                        SetLVItemsSource(m_Logic.DictList, true);
                        aBtnABC.IsVisible = false;
                        aBtnLang.IsVisible = false;
                        m_sVBTALocation = aCtx.WordPlain;
                    }
                    else
                    {
                        // Search results skip the detail level, so the location comes from the
                        // tapped row itself.
                        if (m_bIsSearchListActive == true)
                        {
                            m_sVBTALocation = aCtx.WordPlain;
                        }
                        aParent.PageHeader.SetHeaderElements(HeaderElementTypes.HideMenu | HeaderElementTypes.BackHome, App.DataProvider.ProductData.MetaData.sProductName);
                        aCardGrid.IsVisible = true;
                        aCard.IsDict = true;
                        aCard.Initialize(aCtx.ID);

                        if (App.DataProvider.IsVBTA == false)
                        {
                            aCardCaption.Text = aCard.LocationString;
                        }
                        else
                        {
                            aCardCaption.Text = aCard.LocationString;

                            // Walks back from the tapped row to the nearest root row above it. For
                            // rows [RootA, x, y] with y tapped at index 2, nPos goes 2, 1, 0 and
                            // stops at 0, with nItemsBetweenRoot = 2. The walk also stops at index
                            // 0 even if that row is not a root. If the row is not in DictList,
                            // IndexOf gives -1 and the loop does not run.
                            int nItemsBetweenRoot = 0;
                            int nPos = m_Logic.DictList.IndexOf(aCtx);

                            while (nPos > 0 && m_Logic.DictList[nPos].IsRoot == false)
                            {
                                nItemsBetweenRoot++;
                                nPos--;
                            }

                            // Loads the filters of the AbrufKlasse group whose BID is at most the
                            // current BID. Those whose ID matches the tapped row supply the FID
                            // used to look up display text in the product metadata of the current
                            // language.
                            var aAllFilters = App.VBTA.DBQueryFilter(string.Format("select * from Filter where (BID <= {0} and GID = {1})", App.VBTA.BID, (int)EGroupType.AbrufKlasse), App.VBTA.DBPath());

                            if (aAllFilters != null)
                            {
                                var aFilter = aAllFilters.Where(x => x.ID == aCtx.ID).ToList();

                                // ToList never returns null, so only the count decides.
                                if (aFilter != null && aFilter.Count() > 0)
                                {
                                    CFilter aFilterFromPMD = App.VBTA.GetFilterFromProductMetaData(App.DataProvider.GetProductData(m_Logic.LangIndex).MetaData, App.VBTA.BID, (int)EGroupType.AbrufKlasse, aFilter[0].FID);
                                    // With nPos at -1 the root caption segment is left out, giving
                                    // "location / filter".
                                    if (nPos > -1)
                                    {
                                        aCardCaption.Text = m_sVBTALocation + " / " + m_Logic.DictList[nPos].Caption + " / " + aFilterFromPMD.sDisplay;
                                    }
                                    else
                                    {
                                        aCardCaption.Text = m_sVBTALocation + " / " + aFilterFromPMD.sDisplay;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// The arrow button sits three levels below the row grid. It walks up to that grid and
        /// reuses the tap logic.
        /// </summary>
        private void Arrow_ButtonStateControlClicked(object sender)
        {
            try
            {
                TapGestureRecognizer_Tapped(((ButtonStateControl)sender).Parent.Parent.Parent, null);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// The scroll position is saved and the list detached before the switch, then the rebuilt
        /// DictList is bound and scrolled back to the saved position.
        /// </summary>
        private void ABtn_ButtonStateControlClicked(object sender)
        {
            try
            {
                m_Logic.DictListPos = aLV.GetLastScrollPos();

                SetLVItemsSource(null, true);
                if (sender == aBtnABC)
                {
                    m_Logic.UnitAlphabetSwitch();
                    aBtnABC.Text = m_Logic.GetBtnText();
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_ListtypeToggled, m_Logic.IsUnitList == true ? "Units" : "Alphabetical");
                }
                else if (sender == aBtnLang)
                {
                    // Passes the next index. Any wrap-around is left to ToggleLanguage.
                    m_Logic.ToggleLanguage(m_Logic.LangIndex + 1);
                    aBtnLang.Text = m_Logic.LangText;
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_ListtypeToggled, m_Logic.LangText);
                }
                SetLVItemsSource(m_Logic.DictList, false);
                aLV.DoScrollTo(m_Logic.DictListPos);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Closing the card restores the header of the list level underneath: Back and Search on
        /// level 2, and Search with BackHome on level 1.
        /// </summary>
        private void aBtnCloseCard_ButtonStateControlClicked(object sender)
        {
            aCard.ExternalCloseExtentedInfo();
            aCardGrid.IsVisible = false;
            if (m_nListLevel == 2)
            {
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.Search | HeaderElementTypes.HideMenu, App.DataProvider.ProductData.MetaData.sProductName);
            }
            else
            {
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Search | HeaderElementTypes.HideMenu | HeaderElementTypes.BackHome, App.DataProvider.ProductData.MetaData.sProductName);
            }
        }
    }
}
