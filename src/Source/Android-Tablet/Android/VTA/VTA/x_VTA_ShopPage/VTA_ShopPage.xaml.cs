/*
 * Runs a shop page that lists products in a recycled list view and shows a detail panel with one
 * vocabulary box and one verb box for a chosen product. The constructor sizes the grids from app
 * resources, builds the list view and the logic object, and adds the two boxes. OnAppearing
 * subscribes to data-provider, install and orientation events and arms a one-shot SizeChanged
 * handler, which triggers the first list build. CreateLists_Helper splits
 * ParamObject.sStartCommand on '#', asks m_Logic to build the product lists and binds
 * m_Logic.ProductList to aLV. Box clicks are dispatched by a string parameter to logic calls that
 * rebuild the lists; OnDisappearing unsubscribes the handlers and then calls CleanUp.
 */
namespace VTA
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    public sealed partial class VTA_ShopPage : CPageBaseGrid
    {
        /// <summary>
        /// Set to true near the end of OnAppearing, once the header, menu and size handler are set
        /// up.
        /// </summary>
        private bool                                m_bLoadingDone = false;
        /// <summary>
        /// Holds the product lists the page binds to; created in the constructor and set to null
        /// again in OnDisappearing and CleanUp.
        /// </summary>
        private CVTA_ShopPageLogic                  m_Logic;
        /// <summary>
        /// The product list view; CreateListView replaces it on each orientation change, and
        /// OnDisappearing sets it to null before CleanUp runs.
        /// </summary>
        private VTA_UserControl.MyProductsListView  aLV;
        /// <summary>
        /// Product name with the trainer wording stripped, kept so the detail panel can be redrawn
        /// after an install, a cancelled download or a list rebuild.
        /// </summary>
        private string                              m_sProductName;
        /// <summary>
        /// Set by the show-all button so that the next rebuild with bCreateNew scrolls to index 0
        /// instead of the list's default scroll target; that rebuild then resets it.
        /// </summary>
        private bool                                m_bAllPackagesClicked;
        /// <summary>
        /// Detail box for the ordinary vocabulary package; placed in row 2, column 1 of
        /// aProductSelectionGrid.
        /// </summary>
        private VTA_UserControl.ProductBoxControl  aBoxVocab;
        /// <summary>
        /// Detail box for the verb package; placed in row 5, column 1 of aProductSelectionGrid.
        /// </summary>
        private VTA_UserControl.ProductBoxControl  aBoxVerbs;

        /// <summary>
        /// Defaults to 4 star, but the constructor and the orientation handler overwrite it from
        /// the resource VTA_Main_Screen_GridColumn_LeftRight.
        /// </summary>
        public static readonly BindableProperty     MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_ShopPage), new GridLength(4, GridUnitType.Star));
        public GridLength                           MasterGridLeftRight
        {
            get { return (GridLength)GetValue(MasterGridLeftRightProperty); }
            set { SetValue(MasterGridLeftRightProperty, value); }
        }

        /// <summary>
        /// Defaults to 1 star, then is overwritten from VTA_Main_Screen_GridColumn_Middle in the
        /// same places as MasterGridLeftRight.
        /// </summary>
        public static readonly BindableProperty     MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_ShopPage), new GridLength(1, GridUnitType.Star));
        public GridLength                           MasterGridMiddle
        {
            get { return (GridLength)GetValue(MasterGridMiddleProperty); }
            set { SetValue(MasterGridMiddleProperty, value); }
        }


        /// <summary>
        /// Stays at -1 until CreateLists_Helper runs with bCreateNew and computes it from the list
        /// width.
        /// </summary>
        public static readonly BindableProperty     ProductBoxWidthProperty = BindableProperty.Create("ProductBoxWidth", typeof(double), typeof(VTA_ShopPage), -1.0);
        public double                               ProductBoxWidth
        {
            get { return (double)GetValue(ProductBoxWidthProperty); }
            set { SetValue(ProductBoxWidthProperty, value); }
        }

        /// <summary>
        /// Stays at -1 until CreateLists_Helper runs with bCreateNew; it is the left-column width
        /// plus a padding resource.
        /// </summary>
        public static readonly BindableProperty     SVLeftPaddingProperty = BindableProperty.Create("SVLeftPadding", typeof(double), typeof(VTA_ShopPage), -1.0);
        public double                               SVLeftPadding
        {
            get { return (double)GetValue(SVLeftPaddingProperty); }
            set { SetValue(SVLeftPaddingProperty, value); }
        }

        /// <summary>
        /// The getter ignores the stored bindable value and recomputes from m_Logic.ProductList on
        /// each read; the setter only writes the bindable property.
        /// </summary>
        public static readonly BindableProperty     IsListCountValidProperty = BindableProperty.Create("IsListCountValid", typeof(bool), typeof(VTA_ShopPage), false);
        public bool                                 IsListCountValid
        {
            // Example: a product list of 3 items gives true, while an empty list, a null list or a
            // null m_Logic gives false.
            get { return ((m_Logic != null) && (m_Logic.ProductList != null) && (m_Logic.ProductList.Count > 0)); }
            set { SetValue(IsListCountValidProperty, value); }
        }


        public VTA_ShopPage()
        {
            try
            {
                InitializeComponent();

                // Outer columns come from app resources; the image grid below splits 3:4:3 in
                // landscape (middle column 40%) and 2:6:2 in portrait (middle column 60%).
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                // Grid unbedingt am Stück in einer Zeile umstellen
                aImageGrid.ColumnDefinitions[0].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[1].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 6, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[2].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2, GridUnitType.Star);

                // The list view is created before m_Logic exists; its ItemsSource is bound only
                // later, in CreateLists_Helper.
                CreateListView();
                
                m_Logic = new CVTA_ShopPageLogic();

                // Both detail boxes share one click handler, which reads the package from the
                // sender's DataCtx rather than from the box field.
                aBoxVocab = new VTA_UserControl.ProductBoxControl();
                aBoxVocab.SetValue(Grid.RowProperty, 2);
                aBoxVocab.SetValue(Grid.ColumnProperty, 1);
                aBoxVocab.Margin = (Thickness)Application.Current.Resources["VTA_ShopPage_aBox_Margin"];
                aBoxVocab.ProductBoxControlClicked += new VTA_UserControl.ProductBoxControlClicked(ProductBoxControl_ProductBoxControlClicked);
                aProductSelectionGrid.Children.Add(aBoxVocab);

                aBoxVerbs = new VTA_UserControl.ProductBoxControl();
                aBoxVerbs.SetValue(Grid.RowProperty, 5);
                aBoxVerbs.SetValue(Grid.ColumnProperty, 1);
                aBoxVerbs.Margin = (Thickness)Application.Current.Resources["VTA_ShopPage_aBox_Margin"];
                aBoxVerbs.ProductBoxControlClicked += new VTA_UserControl.ProductBoxControlClicked(ProductBoxControl_ProductBoxControlClicked);
                aProductSelectionGrid.Children.Add(aBoxVerbs);
            }
            catch (Exception ex)
            {
                // Any exception is passed to App.HandleError and construction stops there, so
                // later steps, such as adding the boxes, may not have run.
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Last-resort cleanup; CleanUp returns at once when m_bCleanUpDone is already set, so
        /// running it again after OnDisappearing does nothing.
        /// </summary>
        ~VTA_ShopPage()
        {
            CleanUp();
        }

        /// <summary>
        /// Releases the children in dependency order: each box is cleaned before it is removed from
        /// the grid, and the list is unbound before its own CleanUp. aLV is null-checked because
        /// OnDisappearing already sets it to null.
        /// </summary>
        public override void CleanUp()
        {
            if (m_bCleanUpDone)
            {
                return;
            }

            aNoConnectControl.CleanUp();

            aBoxVocab.CleanUp();
            aBoxVerbs.CleanUp();
            aProductSelectionGrid.Children.Remove(aBoxVocab);
            aProductSelectionGrid.Children.Remove(aBoxVerbs);
            aProductSelectionGrid.CleanUp();
            aBoxVocab = null;
            aBoxVerbs = null;
            if (aLV != null)
            {
                aLV.ItemsSource = null;
                aLV.BindingContext = null;
                aLV.CleanUp();
            }
            aLV = null;
            // Clears every remaining child of the page before base.CleanUp runs.
            this.Children.Clear();

            m_Logic = null;

            base.CleanUp();
        }

        /// <summary>
        /// Rebuilds the list view from scratch. Any old list has its source and templates detached
        /// and is removed, then a forced, blocking full garbage collection runs before the new list
        /// is created.
        /// </summary>
        private void CreateListView()
        {
            try
            {
                if (aLV != null)
                {
                    aLV.ItemsSource = null;
                    aLV.CleanUp();
                    aLV.ItemTemplate = null;
                    aLV.FooterTemplate = null;
                    aLV.Footer = null;
                    this.Children.Remove(aLV);
                    aLV = null;
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
                }

                // RecycleElement reuses cells while scrolling. Inserting at index 0 puts the list
                // first among the page's children, so views added after it are drawn on top of it.
                aLV = new VTA_UserControl.MyProductsListView(ListViewCachingStrategy.RecycleElement);
                // Tags the list with the page's string form.
                aLV.ID = this.ToString();
                this.Children.Insert(0, aLV);
                aLV.Margin = (Thickness)Application.Current.Resources["VTA_ShopPage_aSV_Margin"];
                // Rows come from LoadDataTemplate. Header and footer each get an empty CMyGrid as
                // content so that their templates have something to render.
                aLV.ItemTemplate = new DataTemplate(LoadDataTemplate);
                aLV.FooterTemplate = ShopListFooterTemplate;
                aLV.Footer = new CMyGrid();
                aLV.HeaderTemplate = ShopListHeaderTemplate;
                aLV.Header = new CMyGrid();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Reacts only to the four event types listed; any other event is ignored.
        /// </summary>
        private void DataProvider_DataProviderEvent(object sender, DataProviderEventFlags EventType)
        {
            if ((EventType == DataProviderEventFlags.CatalogAvailable) ||
                (EventType == DataProviderEventFlags.StoreListAvailableChanged) ||
                (EventType == DataProviderEventFlags.StoreListPurchasedChanged)  ||
                (EventType == DataProviderEventFlags.ConnectivityChanged))
            {
                if (CheckConnectionState())
                {
                    // Rebuilds only while connected, and only if the available list is incomplete
                    // or has changed. For example, ConnectivityChanged with a complete list just
                    // updates the connection visuals inside CheckConnectionState.
                    if ((m_Logic.AvailableListComplete == false) || (EventType == DataProviderEventFlags.StoreListAvailableChanged))
                    {
                        CreateLists_Helper(true, "");
                    }
                }
            }
        }

        /// <summary>
        /// The list is not built here. The one-shot SizeChanged handler builds it, because
        /// CreateLists_Helper derives widths from aLV.Width.
        /// </summary>
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();

                // Clears the last-opened product in the saved app globals each time the shop is
                // shown.
                App.DataProvider.UserData.AppGlobalsData.sLastProduct = "";
                App.DataProvider.UserData.SaveAppGlobalsData();

                aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
                aParent.PageHeader.TextColor = App.GetResColor("VTA_Grey_33");
                aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");

                App.DataProvider.DataProviderProductInstalledHandler += new DataProviderProductInstalledHandler(DataProvider_DataProviderProductInstalledHandler);
                App.AddOrientationChangedHandler(VTA_ShopPage_OnOrientationChanged);
                App.NavigateCompleted(PageType.VTA_ShopPage);
                // The caption and the back text are passed together as one string joined by '#'.
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.Home | HeaderElementTypes.InvisibleMenu, App.GetResString("VTA_ShopPage_Caption_AvailProducts", true) + "#" + App.GetResString("VTA_ShopPage_BackText", true));
                aParent.Menu.SetMenuMode(VTA_UserControl.MenuModes.Startpage);
                this.SizeChanged += VTA_ShopPage_SizeChanged;
                
                m_bLoadingDone = true;

                // The data-provider subscription is made last, after the header and loading flag
                // are set up.
                App.DataProvider.DataProviderEvent += new DataProviderEvent(DataProvider_DataProviderEvent);

                App.Tracking.TrackEvent(TrackingFlags.Tracking_ShopFirstLevelPageVisited, "1");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Removes itself before rebuilding, so only the first size change builds the list;
        /// orientation changes rebuild through their own handler.
        /// </summary>
        private void VTA_ShopPage_SizeChanged(object sender, EventArgs e)
        {
            this.SizeChanged -= VTA_ShopPage_SizeChanged;
            CreateLists_Helper(true, "");
        }

        /// <summary>
        /// Unsubscribing with a new delegate works because delegates compare equal by target and
        /// method. Timer slots 0, 1 and 2 for this page are removed before the list is detached.
        /// </summary>
        protected override void OnDisappearing()
        {
            try
            {
                App.DataProvider.DataProviderEvent -= new DataProviderEvent(DataProvider_DataProviderEvent);
                App.RemoveOrientationChangedHandler(VTA_ShopPage_OnOrientationChanged);
                App.DataProvider.DataProviderProductInstalledHandler -= new DataProviderProductInstalledHandler(DataProvider_DataProviderProductInstalledHandler);
                App.TimerRemoveObject(this, 0);
                App.TimerRemoveObject(this, 1);
                App.TimerRemoveObject(this, 2);

                // aLV is set to null here, which is why CleanUp checks it for null. The page's own
                // CleanUp runs after base.OnDisappearing.
                aLV.ItemsSource = null;
                m_Logic = null;
                aLV.Effects.Clear();
                this.Children.Remove(aLV);
                aLV = null;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            base.OnDisappearing();

            CleanUp();
        }

        /// <summary>
        /// The back request is handled by the same logic as the header's Back button.
        /// </summary>
        protected override bool AParent_VTA_BasePage_BackActionEvent()
        {
            return BackAction();
        }

        /// <summary>
        /// With the detail panel hidden, back navigates to the filter page with the current
        /// ParamObject. Otherwise it only closes the panel and, in an "all" listing, restores the
        /// header with its Search element.
        /// </summary>
        private bool BackAction()
        {
            try
            {
                if (aProductSelection.IsVisible == false)
                {
                    App.Navigate(PageType.VTA_ShopFilterPage, aParent.ParamObject, false, false, false, true, true);
                }
                else
                {
                    // Zurück zur ListView - Anzeige         
                    aProductSelection.IsVisible = false;

                    if (aParent.ParamObject.sStartCommand.IndexOf("all") > -1)
                    {
                        aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.Search | HeaderElementTypes.Home | HeaderElementTypes.InvisibleMenu, App.GetResString("VTA_ShopPage_Caption_AvailProducts", true) + "#" + App.GetResString("VTA_ShopPage_BackText", true));
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            // Returns true in every case, including after an exception.
            return true;
        }

        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
            try
            {
                // Home only drops the install handler here; the other handlers are removed in
                // OnDisappearing.
                if (type == HeaderElementTypes.Home)
                {
                    App.DataProvider.DataProviderProductInstalledHandler -= new DataProviderProductInstalledHandler(DataProvider_DataProviderProductInstalledHandler);
                }
                else if (type == HeaderElementTypes.Back)
                {
                    BackAction();
                }
                else if (type == HeaderElementTypes.SearchText)
                {
                    // For SearchText, param carries the search string, which DoSearch casts to
                    // string.
                    DoSearch(param);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Called with bCreateNew false, CreateLists_Helper refreshes m_Logic without rebinding the
        /// list. An open detail panel is then redrawn for the remembered name without being
        /// awaited.
        /// </summary>
        private void DataProvider_DataProviderProductInstalledHandler(string sProductID)
        {
            try
            {
                CreateLists_Helper(false, "");
                if (aProductSelection.IsVisible == true)
                {
                    ShowProductDetails(m_sProductName, false);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Reapplies the orientation-dependent resources, replaces the list view, and rebuilds the
        /// lists with new widths. It uses the same image-grid ratios as the constructor.
        /// </summary>
        private void VTA_ShopPage_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                // Grid unbedingt am Stück in einer Zeile umstellen
                aImageGrid.ColumnDefinitions[0].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[1].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 6, GridUnitType.Star);
                aImageGrid.ColumnDefinitions[2].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2, GridUnitType.Star);
                aNoResultsGridLabel.Margin = (Thickness)Application.Current.Resources["VTA_ShopPage_aNoResultsGridLabel_Margin"];

                CreateListView();
                aLV.Margin = (Thickness)Application.Current.Resources["VTA_ShopPage_aSV_Margin"];
                CreateLists_Helper(true);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// When offline, the list is shifted 5000 units to the side instead of being hidden, and
        /// the no-results grid is shown. Returns false if the check throws.
        /// </summary>
        private bool CheckConnectionState()
        {
            try
            {
                bool bIsConnected = aNoConnectControl.CheckConnectionState();

                aLV.TranslationX = bIsConnected ? 0 : 5000;
                aNoResultsGrid.IsVisible = !bIsConnected;

                return bIsConnected;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return false;
        }

        /// <summary>
        /// The sender is either a list row (ProductBoxControl_Light) or a detail box
        /// (ProductBoxControl); both expose the package through DataCtx. aParam selects the action
        /// as a string.
        /// </summary>
        private async Task ProductBoxControl_ProductBoxControlClicked(object sender, object aParam)
        {
            bool        bDisableIsBusy = true;
            try
            {
                CVTA_ShopPageLogicListObjListView aPackage = null;

                aParent.IsBusy = true;

                aPackage = null;
                if (sender.GetType() == typeof(VTA_UserControl.ProductBoxControl_Light))
                {
                    aPackage = ((VTA_UserControl.ProductBoxControl_Light)sender).DataCtx;
                }
                else
                {
                    aPackage = ((VTA_UserControl.ProductBoxControl)sender).DataCtx;
                }

                aLV.SelectedItem = null;

                // If the full product is not installed, the "_demo" ID is tried instead. Example:
                // "abc" not installed gives "abc_demo", which open, replay and continue activate
                // if it is installed.
                string sPID = aPackage.aPackageMetaObj.sProductID;
                if (App.DataProvider.InstalledProducts.GetProductByID(sPID) == null)
                {
                    sPID = sPID + "_demo";
                }

                if (((string)aParam == "open") || ((string)aParam == "replay"))
                {
                    if (App.DataProvider.InstalledProducts.GetProductByID(sPID) != null)
                    {
                        // Once an installed package is found, the finally block leaves
                        // aParent.IsBusy set and the sender unchanged.
                        bDisableIsBusy = false;
                        // Activation runs on a thread-pool thread with portrait orientation.
                        await Task.Run(() =>
                        {
                            VTA_Package.ActivatePackage(sPID, (int)Orientation.DeviceOrientations.Portrait);
                        });
                    }
                }
                else if ((string)aParam == "continue")
                {
                    if (App.DataProvider.InstalledProducts.GetProductByID(sPID) != null)
                    {
                        bDisableIsBusy = false;
                        await Task.Run(() =>
                        {
                            // Continue passes Undefined as the second orientation and true as an
                            // extra flag to ActivatePackage.
                            VTA_Package.ActivatePackage(sPID, (int)Orientation.DeviceOrientations.Portrait, (int)Orientation.DeviceOrientations.Undefined, true);
                        });
                    }
                }
                else if ((string)aParam == "showdetails")
                {
                    // Reads the name from the row's BindingContext and strips the trainer wording.
                    // The name is kept in m_sProductName for later redraws of the detail panel.
                    m_sProductName = ((CVTA_ShopPageLogicListObjListView)((VTA_UserControl.ProductBoxControl_Light)sender).BindingContext).aPackageMetaObj.sProductName.Replace("Verbentrainer", "").Replace("(Verbentrainer)", "").Trim();
                    await ShowProductDetails(m_sProductName, true);
                }
                else if ((string)aParam == "demo")
                {
                    // Demo, buy, restore and update strip "_demo" so the logic receives the base
                    // ID. Each rebuild after success uses the defaults, so the list is not
                    // rebound.
                    bool bDone = await m_Logic.GetDemoProduct(sPID.Replace("_demo", ""));
                    if (bDone)
                    {
                        CreateLists_Helper();
                    }
                }
                else if ((string)aParam == "buy")
                {
                    bool bDone = await m_Logic.BuyProduct(sPID.Replace("_demo", ""));
                    if (bDone)
                    {
                        CreateLists_Helper();
                    }
                }
                else if ((string)aParam == "restore")
                {
                    bool bDone = await m_Logic.DoRestore(sPID.Replace("_demo", ""));
                    if (bDone)
                    {
                        CreateLists_Helper();
                    }
                }
                else if ((string)aParam == "update")
                {
                    bool bDone = await m_Logic.DoUpdate(sPID.Replace("_demo", ""));
                    if (bDone)
                    {
                        CreateLists_Helper();
                    }
                }
                else if ((string)aParam == "cancel")
                {
                    // Cancel passes sPID unchanged, possibly with its "_demo" suffix, and redraws
                    // an open detail panel after success.
                    bool bDone = await m_Logic.CancelDownload(sPID);
                    if (bDone)
                    {
                        CreateLists_Helper();
                        if (aProductSelection.IsVisible == true)
                        {
                            await ShowProductDetails(m_sProductName, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            finally
            {
                // In every case except a successful activation, this clears the busy state and
                // re-enables the sender so it accepts input again.
                if (bDisableIsBusy)
                {
                    aParent.IsBusy = false;
                    ((VisualElement)sender).IsEnabled = true;
                    ((VisualElement)sender).InputTransparent = false;
                }
            }
        }

        /// <param name="sProductName">Der "nackte" Produktname ohne evtl. Zusätze wie Vokabeltrainer, Verbentrainer "()"</param>
        private async Task ShowProductDetails(string sProductName, bool bFromButton = false)
        {
            try
            {
                // Example: "Spanish Verbentraining" becomes "Spanish" after the removals and Trim.
                sProductName = sProductName.Replace("Verbentraining", "").Replace("Verbentrainer", "").Trim();

                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.Home | HeaderElementTypes.InvisibleMenu, App.GetResString("VTA_ShopPage_Caption_AvailProducts", true) + "#" + App.GetResString("VTA_ShopPageDetails_BackText", true));

                aProductSelection.IsVisible = true;

                bool bShowVocab = false;
                bool bShowVerbs = false;

                // Each package with sIsVBTA equal to "1" goes to the verb box and every other
                // package goes to the vocabulary box. If two packages have the same kind, the
                // later one wins.
                List<CVTA_ShopPageLogicListObjListView> listShow = m_Logic.CreateProductList(sProductName);

                for (int i = 0; i < listShow.Count; i++)
                {
                    if ((listShow[i].aPackageMetaObj.sIsVBTA != null) && (listShow[i].aPackageMetaObj.sIsVBTA == "1"))
                    {
                        // Ist Verbentrainer
                        bShowVerbs = true;
                        aBoxVerbs.BindingContext = listShow[i];
                        aBoxVerbs.SetData();
                    }
                    else
                    {
                        // Ist "normaler" Vokabeltrainer
                        bShowVocab = true;
                        aBoxVocab.BindingContext = listShow[i];
                        aBoxVocab.SetData();
                    }
                }

                // A section with no package is hidden: for a list holding only a vocabulary
                // package, the verb caption, label and box are all hidden.
                aLabelVocabCaption.IsVisible = bShowVocab;
                aLabelVocab.IsVisible = bShowVocab;
                aBoxVocab.IsVisible = bShowVocab;

                aLabelVerbsCaption.IsVisible = bShowVerbs;
                aLabelVerbs.IsVisible = bShowVerbs;
                aBoxVerbs.IsVisible = bShowVerbs;

                // Only opens started by a button are tracked; redraws after installs or rebuilds
                // pass false.
                if (bFromButton)
                {
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_ShopVisited2ndlevel, sProductName);
                }

                // Await a minimal delay so the method finishes asynchronously.
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Always refreshes the connection state and m_Logic. Only with bCreateNew does it
        /// recompute widths, rebind the list, scroll, update the no-results state and set the row
        /// height. Returns false after an exception.
        /// </summary>
        private bool CreateLists_Helper(bool bCreateNew = false, string sSearch = "")
        {
            try
            {
                CheckConnectionState();

                // nTypeOfList is never changed from -1, so ProductBoxWidth always takes the branch
                // that subtracts iSmall.
                int nTypeOfList = -1;

                if (bCreateNew)
                {
                    int iSmall = 40;
                    GridLength aVal = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                    if (aVal.IsAbsolute)
                    {
                        // An absolute column width is used as is; a star value is treated as a
                        // percentage of the list width. Example: a width of 1000, a star value of
                        // 4 and a padding of 10 give 1000 × 0.04 + 10 = 50.
                        SVLeftPadding = aVal.Value + (double)Application.Current.Resources["VTA_ShopPage_aSV_LeftPadding"];
                    }
                    else
                    {
                        SVLeftPadding = aLV.Width * (aVal.Value / 100.0) + (double)Application.Current.Resources["VTA_ShopPage_aSV_LeftPadding"];
                    }

                    // The 40-unit reduction applies only on phones. Example: a width of 1000 and a
                    // middle value of 90 give 900 on a tablet and 860 on a phone.
                    if (Device.Idiom != TargetIdiom.Phone)
                    {
                        iSmall = 0;
                    }

                    aVal = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
                    double dTempVal = aVal.Value / 100.0;
                    ProductBoxWidth = (nTypeOfList == 1) ? (aLV.Width * dTempVal) : (aLV.Width * dTempVal) - iSmall;
                }

                // A missing start command is taken from the navigation helper's target parameter.
                if (aParent.ParamObject.sStartCommand == null)
                {
                    aParent.ParamObject.sStartCommand = App.NaviHelper.TargetParam.sStartCommand;
                }

                // A non-"all" command needs at least four '#' parts, which are passed as [0], [3],
                // [1], [2]. Example: "a#b#c#d" passes "a", "d", "b", "c"; fewer parts throw and
                // end in HandleError.
                string[] aHelper = aParent.ParamObject.sStartCommand.Split('#');
                bool bFromDetail = false;
                // Only the exact commands "all" and "####all" list every product and pass sSearch;
                // the other branch does not pass it.
                if ((aParent.ParamObject.sStartCommand == "all") || (aParent.ParamObject.sStartCommand == "####all"))
                {
                    aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.Search | HeaderElementTypes.Home | HeaderElementTypes.InvisibleMenu, App.GetResString("VTA_ShopPage_Caption_AvailProducts", true) + "#" + App.GetResString("VTA_ShopPage_BackText", true));
                    bFromDetail = m_Logic.CreateProductLineLists(nTypeOfList, "", "", "", "", true, bCreateNew, sSearch);
                }
                else
                {
                    if (aParent.ParamObject.sStartCommand.IndexOf("all") > -1)
                    {
                        aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.Search | HeaderElementTypes.Home | HeaderElementTypes.InvisibleMenu, App.GetResString("VTA_ShopPage_Caption_AvailProducts", true) + "#" + App.GetResString("VTA_ShopPage_BackText", true));
                    }

                    bFromDetail = m_Logic.CreateProductLineLists(nTypeOfList, aHelper[0], aHelper[3], aHelper[1], aHelper[2], false, bCreateNew);
                }

                if (bCreateNew)
                {
                    // The source is set to null first, so the list drops its old items before it
                    // is rebound to the new ProductList.
                    if (bFromDetail)
                    {
                        aLV.ItemsSource = null;
                        aLV.ItemsSource = m_Logic.ProductList;
                        if (m_bAllPackagesClicked == false)
                        {
                            aLV.DoScrollTo();
                        }
                        else
                        {
                            aLV.DoScrollTo(0);
                        }

                        IsListCountValid = (m_Logic.ProductList.Count > 0);
                    }

                    // The no-results grid and its image animation follow the list count even when
                    // the list was not rebound.
                    aNoResultsGrid.IsVisible = (m_Logic.ProductList.Count == 0);
                    DoImageAnimation(aNoResultsGrid.IsVisible);

                    if (aProductSelection.IsVisible)
                    {
                        // The detail panel is redrawn without being awaited.
                        ShowProductDetails(m_sProductName, false);
                    }

                    aLV.HasUnevenRows = false;
                    // Fixed row height: box height plus vertical margin plus 20 plus the
                    // Font_XL_Space resource. Example: 200 + 20 + 20 + 30 = 270.
                    aLV.RowHeight = (int)((double)Application.Current.Resources["ProductBoxControl_Light_Height"] +
                                          ((Thickness)Application.Current.Resources["ProductBoxControl_Light_Margin"]).VerticalThickness + 10 + 10 + (double)Application.Current.Resources["Font_XL_Space"]) ;

                    m_bAllPackagesClicked = false;
                }

                return true;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return false;
        }

        /// <summary>
        /// nID is ignored; this scrolls the list to its default target.
        /// </summary>
        private void DoUWPScrollLV(int nID)
        {
            aLV.DoScrollTo();
        }

        /// <summary>
        /// Plays the image animation while the no-results grid is shown and pauses it otherwise.
        /// </summary>
        public void DoImageAnimation(bool bPlay)
        {
            if (bPlay)
            {
                aImage.Play();
            }
            else
            {
                aImage.Pause();
            }
        }

        /// <summary>
        /// Clears the search text and switches to the "all" listing. The short delay gives the UI a
        /// moment after the busy state is set before the rebuild starts.
        /// </summary>
        private async void BtnShowAll_ButtonStateControlClicked(object sender)
        {
            try
            {
                aParent.IsBusy = true;
                await Task.Delay(10);

                aParent.PageHeader.ExternalSetSearchString("");

                aParent.ParamObject.sStartCommand = "all";
                // Makes the rebuild below scroll to the top.
                m_bAllPackagesClicked = true;

                CreateLists_Helper(true, "");

                aParent.IsBusy = false;

                App.Tracking.TrackEvent(TrackingFlags.Tracking_ShopVisited1stLevelAll, "1");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Searches within the current listing and always rebuilds the logic lists. Only the
        /// single-part command "all" takes the all-products branch; for example, "####all" splits
        /// into five parts and uses the second branch with four empty strings.
        /// </summary>
        private void DoSearch(object param)
        {
            try
            {
                bool bFromDetail = false;
                string sText = (string)param;

                string[] aHelper = aParent.ParamObject.sStartCommand.Split('#');
                if ((aHelper.Length == 1) && (aHelper[0] == "all"))
                {
                    bFromDetail = m_Logic.CreateProductLineLists(-1, "", "", "", "", true, true, sText);
                }
                else
                {
                    bFromDetail = m_Logic.CreateProductLineLists(-1, aHelper[0], aHelper[3], aHelper[1], aHelper[2], false, true, sText);
                }

                // The list is rebound and the no-results state refreshed only when the logic
                // returns true.
                if (bFromDetail)
                {
                    aLV.ItemsSource = null;
                    aLV.ItemsSource = m_Logic.ProductList;
                    IsListCountValid = (m_Logic.ProductList.Count > 0);
                    aNoResultsGrid.IsVisible = (m_Logic.ProductList.Count == 0);
                    DoImageAnimation(aNoResultsGrid.IsVisible);
                }

                // Each search is tracked with the page name and the search text joined by '#'.
                App.Tracking.TrackEvent(TrackingFlags.Tracking_SearchUsed, "ShopPage#" + sText);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void aFake_SizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Each product-line cell fills its data with argument 0 when it appears.
        /// </summary>
        private void CMyViewCellProductLinesList_Appearing(object sender, EventArgs e)
        {
            ((CMyViewCellProductLinesList)sender).SetData(0);
        }
    }
}
