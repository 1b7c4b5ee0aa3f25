/*
 * Shows the user's installed products as a list, or, when there are none, an empty-state layout
 * with an animation and buttons to add or restore products. The list view is rebuilt from scratch
 * by CreateListView, and CheckInstalledListAppearing fills it by having CreateLists_Helper size
 * the product boxes from the list's current width and then asking m_Logic for the installed lists.
 * The first rebuild runs on the first SizeChanged after OnAppearing. Later rebuilds come from
 * data-provider events, product-installed notifications, orientation changes, timers and the box
 * commands handled in ProductBoxControl_ProductBoxControlClicked. Handlers added in OnAppearing
 * are removed in OnDisappearing, which then releases the list view and logic through CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
  public sealed partial class VTA_MyProductsPage : CPageBaseGrid
  {
    /// <summary>
    /// Builds and holds the installed-product lists that become the list view's ItemsSource;
    /// CleanUp sets it to null.
    /// </summary>
    private CVTA_MyProductsPageLogic m_Logic = null;
    /// <summary>
    /// The current list view; CreateListView replaces it with a new instance instead of reusing it.
    /// </summary>
    private VTA_UserControl.MyProductsListView aLV = null;
    /// <summary>
    /// Re-entrancy guard for CheckInstalledListAppearing, because a rebuild can be requested again
    /// by events or timers while one is still running.
    /// </summary>
    private bool bInIt = false;
    private int nIdx;

    public GridLength MasterGridLeftRight { get => (GridLength)GetValue(MasterGridLeftRightProperty); set => SetValue(MasterGridLeftRightProperty, value); }
    public GridLength MasterGridMiddle { get => (GridLength)GetValue(MasterGridMiddleProperty); set => SetValue(MasterGridMiddleProperty, value); }
    /// <summary>
    /// Width given to each product box, set in CreateLists_Helper from the list width and the
    /// middle column resource.
    /// </summary>
    public double ProductBoxWidth { get => (double)GetValue(ProductBoxWidthProperty); set => SetValue(ProductBoxWidthProperty, value); }
    /// <summary>
    /// Left padding for list content, set in CreateLists_Helper from the left/right column resource
    /// plus the padding resource.
    /// </summary>
    public double SVLeftPadding { get => (double)GetValue(SVLeftPaddingProperty); set => SetValue(SVLeftPaddingProperty, value); }

    //******************************************************************
    public VTA_MyProductsPage()
    {
      try
      {
        InitializeComponent();

        MasterGridLeftRight = (GridLength)App.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
        MasterGridMiddle = (GridLength)App.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
        // Star widths give the image columns a 3:4:3 split (30%/40%/30%) in landscape and
        // 2.5:5:2.5 (25%/50%/25%) in portrait.
        aImageGrid.ColumnDefinitions[0].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2.5), GridUnitType.Star);
        aImageGrid.ColumnDefinitions[1].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 5), GridUnitType.Star);
        aImageGrid.ColumnDefinitions[2].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2.5), GridUnitType.Star);
        aLayoutOwnedListEmpty.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);
        // The list view has to exist before the first SizeChanged, because
        // CheckInstalledListAppearing reads its ItemsSource and Width.
        CreateListView();
        m_Logic = new CVTA_MyProductsPageLogic();
      } catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    ~VTA_MyProductsPage()
    {
      CleanUp();
    }
    //******************************************************************
    public override void CleanUp()
    {
      try
      {
        // Returns early when the flag is already set, so only the first of the calls from
        // OnDisappearing and the finalizer does the teardown.
        if (m_bCleanUpDone)
        { 
          return;
        }
        if (aLV != null)
        {
          // Detaches the items and effects before the control's own CleanUp, so it releases
          // nothing that is still bound.
          aLV.ItemsSource = null;
          aLV.Effects.Clear();
          aLV.CleanUp();
        }
        aLV = null;
        m_Logic = null;
        Children.Clear();

        base.CleanUp();
        App.DebugOut(this, "Destruction...");
      }
      catch { }
    }
    //******************************************************************
    private void CreateListView()
    {
      try
      {
        // Tears down any previous list view completely and removes it from the page before a
        // forced, blocking full collection, so two list views never exist side by side.
        if (aLV != null)
        {
          aLV.ItemsSource = null;
          aLV.CleanUp();
          aLV.ItemTemplate = null;
          aLV.FooterTemplate = null;
          aLV.Footer = null;
          Children.Remove(aLV);
          aLV = null;
          GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
        }

        // RecycleElement makes the list reuse row cells rather than creating a cell per item.
        aLV = new VTA_UserControl.MyProductsListView(ListViewCachingStrategy.RecycleElement);
        aLV.ID = this.ToString();
        aLV.Margin = (Thickness)App.Current.Resources["VTA_MyProductsPage_aSV_Margin"];
        aLV.ItemTemplate = (DataTemplate)Resources["OwnedProdList"];
        aLV.FooterTemplate = (DataTemplate)Resources["FooterTemplate"];
        aLV.Footer = new CMyGrid() { };
        // Inserting at index 0 puts the list first among the page's children, below the elements
        // declared after it.
        Children.Insert(0, aLV);
        // Gives the new control bounds right away so that its Width is already set when
        // CreateLists_Helper computes box sizes, before the next layout pass.
        aLV.Layout(this.Bounds);
      } catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    private void DataProvider_DataProviderEvent(object sender, DataProviderEventFlags EventType)
    {
      if (
        (EventType == DataProviderEventFlags.CatalogAvailable) ||
        (EventType == DataProviderEventFlags.StoreListAvailableChanged) ||
        (EventType == DataProviderEventFlags.StoreListPurchasedChanged) ||
        (EventType == DataProviderEventFlags.DownloadListChanged) ||
        (EventType == DataProviderEventFlags.ConnectivityChanged)
      )
      {
        // The list is rebuilt only on StoreListPurchasedChanged and only when the catalog, shop
        // data, purchase list and internet access are all available. The other accepted events
        // cause no rebuild here.
        if (App.DataProvider.CatalogData.CatalogDataAvailable && App.Shop.ShopDataAvailable && App.Shop.PurchaseListLoaded && App.CheckInternet.HasInternetAccess)
        {
          if (EventType == DataProviderEventFlags.StoreListPurchasedChanged)
          {
            CheckInstalledListAppearing();
          }
        }
        // Connectivity changes trigger a new internet check whether or not the other data is
        // ready.
        if (EventType == DataProviderEventFlags.ConnectivityChanged)
        {
          App.CheckInternet.CheckAccess();
        }
      }
    }
    //******************************************************************
    private void OnTimerDataProviderEvent(int nID)
    {
      // The timer entry is removed before the rebuild, so this callback runs once for that
      // registration.
      App.TimerRemoveObject(this, 98765);
      CheckInstalledListAppearing();
    }
    //******************************************************************
    protected override void OnAppearing()
    {
      try
      {
        base.OnAppearing();

        // Clears the stored last product and saves it right away, so the blank value is persisted
        // once this page is shown.
        App.DataProvider.UserData.AppGlobalsData.sLastProduct = "";
        App.DataProvider.UserData.SaveAppGlobalsData();

        aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
        aParent.PageHeader.TextColor = App.GetResColor("VTA_Grey_33");
        aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");
        App.DataProvider.DataProviderProductInstalledHandler += DataProvider_DataProviderProductInstalledHandler;

        App.AddOrientationChangedHandler(VTA_MyProductsPage_OnOrientationChanged);
        App.NavigateCompleted(PageType.VTA_MyProductsPage);


        aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Menu, App.GetAppName(), (string)App.Current.Resources["VTA_Main_ValleviaLogo"], null);
        aParent.Menu.SetMenuMode(VTA_UserControl.MenuModes.Startpage);
        aParent.ForceLayout();

        // One-shot subscription: the handler removes itself, so only the first size change after
        // appearing, when the page has real bounds, builds the list.
        SizeChanged += VTA_MyProductsPage_SizeChanged;

        App.DataProvider.DataProviderEvent += DataProvider_DataProviderEvent;

        App.Tracking.TrackEvent(TrackingFlags.Tracking_StartPageVisited, "1");

        App.DoCheckLegalProducts();
      }
      catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    private void VTA_MyProductsPage_SizeChanged(object sender, EventArgs e)
    {
      try
      {
        // Unsubscribing first means later size changes do not trigger more full rebuilds.
        SizeChanged -= VTA_MyProductsPage_SizeChanged;
        CheckInstalledListAppearing();
      }
      catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    private void CheckInstalledListAppearing()
    {
      if (bInIt)
      {
        return;
      }
      bInIt = true;

      try
      {
        // A list that is already bound is never refilled in place; a fresh list view is created
        // and bound again below.
        if (aLV.ItemsSource != null)
        {
          CreateListView();
        }

        CreateLists_Helper(true);
        // An empty installed list shows the empty-state layout and plays its animation. The
        // restore button appears in the layout and in the menu only when the shop reports at least
        // one owned product.
        if (m_Logic.InstalledList.Count == 0)
        {
          aLV.IsVisible = false;
          aLayoutOwnedListEmpty.IsVisible = true;
          if (App.Shop.GetOwnedProductCount() > 0)
          {
            aBtnRestore.IsVisible = true;
            aParent.Menu.AddRemoveMenuRestoreButton(true, ABtnRestore_ButtonStateControlClicked);
          }
          aImage.Play();
        }
        else
        {
          aImage.Pause();
          aLV.IsVisible = true;
          aLayoutOwnedListEmpty.IsVisible = false;
          aLV.ItemsSource = m_Logic.InstalledList;
          // The menu restore button is added when the shop reports more owned products than are
          // installed as active bought products. For example, 5 owned and 3 installed adds it, and
          // 3 and 3 does not.
          if (App.Shop.GetOwnedProductCount() > App.DataProvider.InstalledProducts.GetActiveBoughtProductCount())
          {
            aParent.Menu.AddRemoveMenuRestoreButton(true, ABtnRestore_ButtonStateControlClicked);
          }

          aLV.DoScrollTo();
        }
      }
      catch (Exception ee) { App.HandleError(ee); }

      // Reset after the try/catch, so an exception during the rebuild does not leave the guard set
      // and block later rebuilds.
      bInIt = false;
    }
    //***************************************************************************
    private void OnIOSTimer(int nID)
    {
      try
      {
        // Setting RowHeight to -1 together with HasUnevenRows lets each row take the height its
        // content measures. The list is made fully opaque only after it has scrolled.
        aLV.RowHeight = -1;
        aLV.HasUnevenRows = true;

        aLV.DoScrollTo();
        aLV.Opacity = 1;
      }
      catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    protected override void OnDisappearing()
    {
      try
      {
        // Removes both timer registrations before the handlers, so no timer callback can rebuild
        // the list after the page has gone.
        App.TimerRemoveObject(this, 56789);
        App.TimerRemoveObject(this, 98765);

        App.DataProvider.DataProviderEvent -= DataProvider_DataProviderEvent;
        App.RemoveOrientationChangedHandler(VTA_MyProductsPage_OnOrientationChanged);
        App.DataProvider.DataProviderProductInstalledHandler -= DataProvider_DataProviderProductInstalledHandler;

        // The menu is shared with the parent, so the restore entry added by
        // CheckInstalledListAppearing must be removed here.
        aParent.Menu.AddRemoveMenuRestoreButton(false, ABtnRestore_ButtonStateControlClicked);
      }
      catch (Exception ee) { App.HandleError(ee); }
      base.OnDisappearing();
      // After this call m_Logic and aLV are null, because CleanUp releases them along with the
      // page's children.
      CleanUp();
    }
    //******************************************************************
    protected override bool AParent_VTA_BasePage_BackActionEvent()
    {
      // Every back action reports true.
      return BackAction();
    }
    //******************************************************************
    private bool BackAction()
    {
      return true;
    }
    //******************************************************************
    protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
    {
      try
      {
        if (type == HeaderElementTypes.Back)
        {
          BackAction();
        }
      }
      catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    private void DataProvider_DataProviderProductInstalledHandler(string sProductID)
    {
      try
      {
        // A null or empty ID means a full rebuild with a new list view. A specific ID only
        // recomputes the lists in place through HandlePackageDownload(false).
        if (string.IsNullOrEmpty(sProductID))
        {
          CheckInstalledListAppearing();
        }
        else
        {
          HandlePackageDownload(false);
        }
      }
      catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    private void OnTimer(int nID)
    {
      // Only timer ID 77 is handled, and it triggers the full-rebuild path by passing an empty
      // product ID.
      if (nID == 77)  
      {
        DataProvider_DataProviderProductInstalledHandler("");
      }
    }
    //******************************************************************
    private void VTA_MyProductsPage_OnOrientationChanged(object sender, EventArgs e)
    {
      try
      {
        // Re-reads the column resources because their values can differ between orientations, then
        // reapplies the same star splits as the constructor.
        MasterGridLeftRight = (GridLength)App.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
        MasterGridMiddle = (GridLength)App.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

        aImageGrid.ColumnDefinitions[0].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2.5), GridUnitType.Star);
        aImageGrid.ColumnDefinitions[1].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 5), GridUnitType.Star);
        aImageGrid.ColumnDefinitions[2].Width = new GridLength((App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 2.5), GridUnitType.Star);

        aLayoutOwnedListEmpty.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);

        aLayoutOwnedListEmpty.RowDefinitions[0].Height = (GridLength)App.Current.Resources["VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_1"];
        aLayoutOwnedListEmpty.RowDefinitions[2].Height = (GridLength)App.Current.Resources["VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_2"];
        aLayoutOwnedListEmpty.RowDefinitions[4].Height = (GridLength)App.Current.Resources["VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_3"];
        aLayoutOwnedListEmpty.RowDefinitions[6].Height = (GridLength)App.Current.Resources["VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_6"];

        aLayoutOwnedListEmptyaGridInner.RowDefinitions[1].Height = (GridLength)App.Current.Resources["VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_4"];
        aLayoutOwnedListEmptyaGridInner.RowDefinitions[3].Height = (GridLength)App.Current.Resources["VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_5"];

        aFake_SizeChanged(null, null);

        // The new list view has no ItemsSource, so the rebuild started by the empty-ID call below
        // fills it directly without creating yet another one.
        CreateListView();
        aLV.Margin = (Thickness)App.Current.Resources["VTA_MyProductsPage_aSV_Margin"];
        
        DataProvider_DataProviderProductInstalledHandler("");
      }
      catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    private void m_Logic_DownloadCompleted(string sProductType, DownloadType aDLType)
    {
    }
    //******************************************************************
    private void HandlePackageDownload(bool bCreateNew)
    {
      if (bCreateNew == false)
      {
        // Keeps the current list view and recomputes the lists: it passes 1 line when the list has
        // a single row or fewer than 3 entries (for example 2 entries gives 1) and -1 otherwise. A
        // true argument runs a full rebuild instead.
        m_Logic.CreateInstalledLists(((m_Logic.GetMaxRowCountOfList() == 1) || (m_Logic.GetCountOfList() < 3)) ? 1 : -1, bCreateNew);      
      }
      else
      {
        CheckInstalledListAppearing();
      }
    }
    //******************************************************************
    private async Task ProductBoxControl_ProductBoxControlClicked(object sender, object aParam)
    {
      // Stays true unless navigation starts. In that case the finally block leaves the busy
      // indicator on and does not re-enable the sender.
      bool bDisableIsBusy = true;
      try
      {
        aParent.IsBusy = true;
        CVTA_ShopPageLogicListObjListView aDataCtx = null;
        // A sender that is not exactly a ProductBoxControl is cast to ProductBoxControl_Light;
        // both controls supply the item's data context.
        if (sender.GetType() == typeof(VTA_UserControl.ProductBoxControl))
        {
          aDataCtx = ((VTA_UserControl.ProductBoxControl)sender).DataCtx;
        }
        else
        {
          aDataCtx = ((VTA_UserControl.ProductBoxControl_Light)sender).DataCtx;
        }

        // "open", "replay" and "continue" do the same work: load the package off the UI thread,
        // record a tracking event, then go to the matching content selection page. Nothing happens
        // for a product that is not installed, and the finally block clears the busy state.
        if (((string)aParam == "open") || ((string)aParam == "replay"))
        {
          if (App.DataProvider.InstalledProducts.GetProductByID(aDataCtx.aPackageMetaObj.sProductID) != null)
          {
            bDisableIsBusy = false;
            await Task.Run(() =>
            {
              App.DataProvider.LoadPackage(aDataCtx.aPackageMetaObj.sProductID);

              // When the package version string equals "0.7", the card count is tracked instead of
              // the product ID.
              if (aDataCtx.aPackageMetaObj.sProductVersion == "0.7")
              {
                App.Tracking.TrackEvent(TrackingFlags.Tracking_MyWordsDone, aDataCtx.aPackageMetaObj.sCardsCount.ToString());
              }
              else
              {
                App.Tracking.TrackEvent(TrackingFlags.Tracking_PackageSelectedForLearning, aDataCtx.aPackageMetaObj.sProductID);
              }
              if (App.DataProvider.IsVBTA == false)
                App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj() { sItemID = aDataCtx.aPackageMetaObj.sProductID });
              else
                App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj() { sItemID = aDataCtx.aPackageMetaObj.sProductID });
            });
          }
        }
        else if ((string)aParam == "continue")
        {
          if (App.DataProvider.InstalledProducts.GetProductByID(aDataCtx.aPackageMetaObj.sProductID) != null)
          {
            bDisableIsBusy = false;
            await Task.Run(() =>
            {
              App.DataProvider.LoadPackage(aDataCtx.aPackageMetaObj.sProductID);

              if (aDataCtx.aPackageMetaObj.sProductVersion == "0.7")
              {
                App.Tracking.TrackEvent(TrackingFlags.Tracking_MyWordsDone, aDataCtx.aPackageMetaObj.sCardsCount.ToString());
              }
              else
              {
                App.Tracking.TrackEvent(TrackingFlags.Tracking_PackageSelectedForLearning, aDataCtx.aPackageMetaObj.sProductID);
              }
              if (App.DataProvider.IsVBTA == false)
                App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj() { sItemID = aDataCtx.aPackageMetaObj.sProductID });
              else
                App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj() { sItemID = aDataCtx.aPackageMetaObj.sProductID });
            });
          }
        }
        else if ((string)aParam == "edit")
        {
          if (App.DataProvider.InstalledProducts.GetProductByID(aDataCtx.aPackageMetaObj.sProductID) != null)
          {
            bDisableIsBusy = false;
            await Task.Run(() =>
            {              
              App.Navigate(PageType.VTA_UserWordsPage, new CNaviParamsObj() { sStartCommand = "edit", sItemID = aDataCtx.aPackageMetaObj.sProductID});                            
            });
          }
        }
        else if ((string)aParam == "buy")
        {
          // Every "_demo" in the ID is removed before buying, so "abc_demo" is bought as "abc". On
          // success the lists are recomputed in place.
          bool bOk = await m_Logic.BuyProduct(aDataCtx.aPackageMetaObj.sProductID.Replace("_demo", ""));
          if (bOk)
          {
            HandlePackageDownload(false);
          }
        }
        else if ((string)aParam == "delete")
        {
          bool bOk = await m_Logic.DeleteProduct(aDataCtx.aPackageMetaObj.sProductID);
          if (bOk)
          {
            // A deletion removes an entry, so the list view is rebuilt completely rather than
            // recomputed in place.
            HandlePackageDownload(true);
          }
        }
        else if ((string)aParam == "restore")
        {
          bool bOk = await m_Logic.DoRestore(aDataCtx.aPackageMetaObj.sProductID);
          if (bOk)
          {
            HandlePackageDownload(false);
          }
        }
        else if ((string)aParam == "update")
        {
          bool bOk = await m_Logic.DoUpdate(aDataCtx.aPackageMetaObj.sProductID);
          if (bOk)
          {
            HandlePackageDownload(false);
          }
        }
        else if ((string)aParam == "cancel")
        {
          bool bOk = await m_Logic.CancelDownload(aDataCtx.aPackageMetaObj.sProductID);
          if (bOk)
          {
            // A cancelled download of an update recomputes in place, because the product stays
            // installed. Any other cancel rebuilds the list view completely.
            HandlePackageDownload(!aDataCtx.aHasUpdate);
          }
        }
      }
      catch (Exception e) { App.HandleError(e); }
      finally
      {
        // Re-enables the control that raised the command; the finally block runs after any of the
        // branches, including failed ones.
        if (bDisableIsBusy)
        {
          aParent.IsBusy = false;
          ((VisualElement)sender).IsEnabled = true;
          ((VisualElement)sender).InputTransparent = false;
        }
      }
    }
    //******************************************************************
    private bool CreateLists_Helper(bool bCreateNew)
    {
      try
      {
        // Starts at -1, so the first box width always subtracts the idiom offset; it changes to 1
        // only for the single-line case below.
        int nLinesVertical = -1;

        int nTablettOffset = (Device.Idiom == TargetIdiom.Phone) ? 40 : 0;

        GridLength aGridCollumn_LeftRight = (GridLength)App.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
  
        // An absolute column width is used in device units; otherwise the resource value counts as
        // a percentage of the list width. For example, a width of 400 and a value of 10 give 40,
        // plus the padding resource's Left.
        if (aGridCollumn_LeftRight.IsAbsolute)
        {
          SVLeftPadding = (aGridCollumn_LeftRight.Value + ((Thickness)App.Current.Resources["VTA_MyProductsPage_aSV_LeftPadding"]).Left);
        }
        else
        {
          SVLeftPadding = aLV.Width * (aGridCollumn_LeftRight.Value / 100.0d)  + ((Thickness)App.Current.Resources["VTA_MyProductsPage_aSV_LeftPadding"]).Left;
        }

        GridLength aGridCollumn_Middle = (GridLength)App.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
        // With a middle value of 80 and a list width of 400, the box is 320 wide, minus 40 on
        // phones (280) in the first pass.
        double dMiddlePrecentage = aGridCollumn_Middle.Value / 100.0d;

        ProductBoxWidth = (nLinesVertical == 1) ? (aLV.Width * dMiddlePrecentage) : (aLV.Width * dMiddlePrecentage - nTablettOffset);

        m_Logic.CreateInstalledLists(nLinesVertical, bCreateNew);
        // A single row, or fewer than 3 entries, switches to one line per row. The lists are then
        // built again with a smaller phone offset of 10, which makes the example 310.
        if ((m_Logic.GetMaxRowCountOfList() == 1) || (m_Logic.GetCountOfList() < 3))
        {
          if (Device.Idiom == TargetIdiom.Phone)
          {
            nTablettOffset = 10;
          }

          nLinesVertical = 1;
          ProductBoxWidth = aLV.Width * dMiddlePrecentage - nTablettOffset;

          m_Logic.CreateInstalledLists(nLinesVertical, bCreateNew);
        }
        return true;
      }
      catch (Exception e) { App.HandleError(e); }
      return false;
    }
    //******************************************************************
    //******************************************************************
    private void aBtnAddProduct_ButtonStateControlClicked(object sender)
    {
      App.Navigate(PageType.VTA_ShopFilterPage, new CNaviParamsObj() { ReturnPage = PageType.VTA_MyProductsPage});
    }
    //******************************************************************
    public async void ABtnRestore_ButtonStateControlClicked(object sender)
    {
      try
      {
        // The menu is hidden first so that the busy indicator is shown over the page.
        await aParent.Menu.MenuSowHide(false);
        aParent.IsBusy = true;

        await m_Logic.RestoreAll();

        // Waits in one-second steps until the download list is empty, so the page reloads only
        // after every restored download has finished.
        while (App.DownloadProvider.GetDownloadList().Count > 0)
        {
          await Task.Delay(1000);
        }
        aParent.IsBusy = false;
        App.NavigateReload();
      }
      catch (Exception e) { App.HandleError(e); }
    }
    //******************************************************************
    private void aFake_SizeChanged(object sender, EventArgs e)
    {
      try
      {
        // Acts only on size changes of aLabel with a positive width. Other senders, including a
        // null sender, do nothing.
        if (sender == aLabel)
        {
          if (aLabel.Width > 0)
          {
            // Measures with at least 50 units of width and a height limit of 500. HeightRequest is
            // only ever raised to the measured height, never lowered.
            SizeRequest aSize = aLabel.Measure(Math.Max(50, aLabel.Width), 500);
            if (aLabel.Height < aSize.Request.Height)
            {
              aLabel.HeightRequest = aSize.Request.Height;
            }
          }
        }
      }
      catch (Exception ee) { App.HandleError(ee); }
    }
    //******************************************************************
    private async void ABtnAddUserWords_ButtonStateControlClicked(object sender)
    {
      // When the button is enabled, the alert must be dismissed before the user-words page opens
      // with the "new" command.
      if (aBtnAddUserWords.IsEnabled)
      {
        await App.RootFrame.DisplayAlert(App.GetResString("VTA_MyWords_MsgBox_Caption", true), 
          App.GetResString("VTA_MyWords_MsgBox_Text", true), 
          App.GetResString("VTA_MyWords_MsgBox_Btn",true)
        );
        App.Navigate(PageType.VTA_UserWordsPage, new CNaviParamsObj() { sStartCommand = "new" });
      }
    }
    //*******************************************************************************
  }
}
