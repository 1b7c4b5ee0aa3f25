/*
 * Turns the catalog and shop data into view objects for a shop page and runs the shop actions
 * behind its buttons. CreateProductLineLists filters catalog entries. It then either rebuilds
 * ProductList as groups or fixed-width rows of CVTA_ShopPageLogicListObjListView tiles, or it
 * swaps fresh metadata into the tiles already shown and triggers their host controls through the
 * Updated property. CreateProductList builds a flat list of tiles for one product name, with
 * FillNewObject_Helper deriving install, demo, legality and download flags from App.DataProvider
 * and App.Shop. The buy, demo, restore and update actions first pass CheckDataVolume and then hand
 * off to App.DataProvider, while CancelDownload undoes a download's bookkeeping. Each method
 * catches its own errors and passes them to App.HandleError.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using VTA.RES;
using VTA_UserControl;

using Color = Xamarin.Forms.Color;

namespace VTA
{
    /// <summary>
    /// View model for one product tile: the catalog metadata, the flags that FillNewObject_Helper,
    /// CreateProductList and CreateProductLineLists set, and a reference to the control that
    /// currently displays it.
    /// </summary>
    public class CVTA_ShopPageLogicListObjListView : BindableObject, IComparable<CVTA_ShopPageLogicListObjListView>, INotifyPropertyChanged
    {
        #region Bindable Properties

        /// <summary>
        /// Registered under the name "aPackageMetaObj", so bindings use that name, not the field
        /// name. CompareTo and the row-merging code in CreateProductLineLists read sProductID and
        /// sProductName through this value, so it must be set before either runs.
        /// </summary>
        public static readonly BindableProperty m_PackageMetaObj = BindableProperty.Create("aPackageMetaObj", typeof(CPackageMetaObj), typeof(CVTA_ShopPageLogicListObjListView), default(CPackageMetaObj));
        public CPackageMetaObj aPackageMetaObj
        {
            get { return (CPackageMetaObj)GetValue(m_PackageMetaObj); }
            set { SetValue(m_PackageMetaObj, value); }
        }

        /// <summary>
        /// Works as a refresh trigger for the host control rather than as a data flag.
        /// CreateProductLineLists sets it to false and then true after swapping in new metadata, so
        /// the stored value really changes each time.
        /// </summary>
        public static readonly BindableProperty UpdatedProperty = BindableProperty.Create("Updated", typeof(bool), typeof(CVTA_ShopPageLogicListObjListView), false);
        public bool Updated
        {
            get { return (bool)GetValue(UpdatedProperty); }
            set 
            { 
                SetValue(UpdatedProperty, value);
                // Raised explicitly as well, so listeners hear of it even when the value did not
                // change and SetValue therefore stays silent.
                OnPropertyChanged("Updated");
                // Only a true value with a known host causes a redraw; setting false just stores
                // the value and notifies.
                if (value == true && aHostObj != null)
                {
                    // Matched with GetType, so only these two exact control types are refreshed; a
                    // control class derived from either would not match.
                    if (aHostObj.GetType() == typeof(VTA_UserControl.ProductBoxControl))
                    {
                        // SetData is called only while the host's DataCtx is this object, so a
                        // host that has since been given another item is left alone.
                        if (((VTA_UserControl.ProductBoxControl)aHostObj).DataCtx == this)
                        {
                            ((VTA_UserControl.ProductBoxControl)aHostObj).SetData();
                        }
                    }
                    else
                        if (aHostObj.GetType() == typeof(VTA_UserControl.ProductBoxControl_Light))
                        {
                            if (((VTA_UserControl.ProductBoxControl_Light)aHostObj).DataCtx == this)
                            {
                                ((VTA_UserControl.ProductBoxControl_Light)aHostObj).SetData();
                            }
                        }
                }
            }
        }

        #endregion Bindable Properties

        #region Data Properties

        /// <summary>
        /// Both colours start as Color.FromUint(0), which is fully transparent, until a caller
        /// assigns them.
        /// </summary>
        public Color aColor = Color.FromUint(0);
        public Color aColorActive = Color.FromUint(0);
        /// <summary>
        /// Placeholder text; FillNewObject_Helper replaces it with the price App.Shop returns for
        /// the product ID.
        /// </summary>
        public string aProductPrice = "9.999,00 €";
        public bool aCalledFromShop = false;
        public bool aIsInstalled = false;
        /// <summary>
        /// aHasDemo means the catalog offers a demo for the product. aIsDemo means the tile stands
        /// for an installed demo, as set by FillNewObject_Helper or CreateProductList.
        /// </summary>
        public bool aIsDemo = false;
        public bool aHasDemo = false;
        public bool aHasUpdate = false;
        /// <summary>
        /// Set by CreateProductList when the shop reports the product as active but no installed
        /// copy is found. FillNewObject_Helper ORs in an inactive download record and never clears
        /// it.
        /// </summary>
        public bool aMustRestore = false;
        /// <summary>
        /// Starts true and is lowered only by FillNewObject_Helper, and only for installed items.
        /// </summary>
        public bool aIsLegal = true;
        /// <summary>
        /// Sum of the package kinds merged into this tile by CreateProductLineLists: 1 for an entry
        /// whose sIsVBTA is null or "0", 2 for any other. A name with one of each gives 1 + 2 = 3.
        /// The value is only ever added to, so repeats of a kind keep raising it.
        /// </summary>
        public int aPackageTypes = 0;
        public bool aIsDLActive = false;
        /// <summary>
        /// The control displaying this tile; Updated reads it to decide which control to refresh.
        /// </summary>
        public object aHostObj { get; set; }

        #endregion Data Properties

        #region Implementation of IComparable<T>

        /// <summary>
        /// Orders by sProductID with the culture-aware string.CompareTo. A null other counts as
        /// smaller and so sorts first. Both objects need a non-null aPackageMetaObj, or the call
        /// throws.
        /// </summary>
        public int CompareTo(CVTA_ShopPageLogicListObjListView other)
        {
            if (other == null)
                return 1;

            return aPackageMetaObj.sProductID.CompareTo(other.aPackageMetaObj.sProductID);
        }

        #endregion

        #region Implementation of INotifyPropertyChanged

        /// <summary>
        /// Hides BindableObject.PropertyChanged. The override below raises only this event and does
        /// not call the base method, so handlers attached to the base event get no notifications
        /// from this class.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        protected override void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion Implementation of INotifyPropertyChanged


        //destructor
        ~CVTA_ShopPageLogicListObjListView()
        {
            // Runs on the finalizer thread; it detaches bindings and drops the metadata and event
            // references the object holds.
            UnapplyBindings();
            aPackageMetaObj = null;
            PropertyChanged = null;
        }
    }

    /// <summary>
    /// Holds the tiles of one row or group. CreateProductLineLists gives each
    /// CVTA_ShopPageLogicProductLines it creates exactly one of these and reaches it as element
    /// [0].
    /// </summary>
    public class CVTA_ShopPageLogicProductLinesListObj : BindableObject, INotifyPropertyChanged
    {
        public List<CVTA_ShopPageLogicListObjListView> ProductList { get; set; }

        //constructor
        public CVTA_ShopPageLogicProductLinesListObj()
        {
            // Starts empty so tiles can be added without a null check.
            ProductList = new List<CVTA_ShopPageLogicListObjListView>();
        }

        //destructor
        ~CVTA_ShopPageLogicProductLinesListObj()
        {
            UnapplyBindings();
            if (ProductList != null)
            {
                ProductList.Clear();
            }
            ProductList = null;
        }

        public delegate string GetKeyDelegate(CVTA_ShopPageLogicProductLinesListObj item);
    }

    /// <summary>
    /// One display entry of the shop list. With Caption equal to Group and IsExpandable true it is
    /// a group header. With Caption set to Group + "_Fake" it is a row of tiles. Its tiles live in
    /// the single list object at index [0].
    /// </summary>
    public class CVTA_ShopPageLogicProductLines : List<CVTA_ShopPageLogicProductLinesListObj>, INotifyPropertyChanged
    {
        private bool m_IsExpanded = true;
        private bool m_IsVisible = true;

        private bool m_IsExpandable;

        public string Caption { get; set; }
        public string Group { get; set; }
        public bool IsExpanded { get { return m_IsExpanded; } set { m_IsExpanded = value; } }
        public bool IsExpandable { get { return m_IsExpandable; } set { m_IsExpandable = value; } }
        /// <summary>
        /// Only IsVisible raises PropertyChanged; changes to IsExpanded, IsExpandable, Caption or
        /// Group are not announced.
        /// </summary>
        public bool IsVisible { get { return m_IsVisible; } set { m_IsVisible = value; OnPropertyChanged("IsVisible"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        //destructor
        ~CVTA_ShopPageLogicProductLines()
        {
            // Empties the list on the finalizer thread and drops event subscribers.
            Clear();
            PropertyChanged = null;
        }

        public delegate string GetKeyDelegate(CVTA_ShopPageLogicListObjListView item);
    }

    /// <summary>
    /// Owns the shop list shown by the page and the shop actions. ProductList is filled by
    /// CreateProductLineLists. The action methods work through App.DataProvider and
    /// App.DownloadProvider and report package completion through DownloadCompleted.
    /// </summary>
    public class CVTA_ShopPageLogic : BindableObject, INotifyPropertyChanged
    {
        #region Bindable Properties

        /// <summary>
        /// A BindableProperty default value is one object shared by every instance that has not set
        /// its own. The constructor therefore assigns a new list so each instance has its own.
        /// </summary>
        public static readonly BindableProperty m_ProductList = BindableProperty.Create("ProductList", typeof(List<CVTA_ShopPageLogicProductLines>), typeof(CVTA_ShopPageLogic), new List<CVTA_ShopPageLogicProductLines>());
        public List<CVTA_ShopPageLogicProductLines> ProductList
        {
            get { return (List<CVTA_ShopPageLogicProductLines>)GetValue(m_ProductList); }
            set { SetValue(m_ProductList, value); }
        }

        /// <summary>
        /// Raised from DataProvider_OperationCompleted for package downloads only, once BuyProduct
        /// has subscribed that handler.
        /// </summary>
        public event CVTA_ShopPageDLCompletedHandler DownloadCompleted;
        
        /// <summary>
        /// False while CreateProductLineLists runs and after it fails or finds nothing. It becomes
        /// true only when that method ends with at least one entry in ProductList.
        /// </summary>
        public bool AvailableListComplete { get; private set; }

        #endregion Bindable Properties
        
        //constructor
        public CVTA_ShopPageLogic()
        {
            ProductList = new List<CVTA_ShopPageLogicProductLines>();
        }

        //destructor
        ~CVTA_ShopPageLogic()
        {
            // An exception escaping a finalizer ends the process, so cleanup errors are dropped
            // here instead of going to App.HandleError.
            try
            {
                UnapplyBindings();
                ClearList();
                ProductList = null;
            }
            catch
            {
            }
        }

        #region ProductList operations

        private void ClearList()
        {
            try
            {
                if (ProductList != null)
                {
                    ProductList.Clear();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Derives a tile's state flags from App.Shop and the installed-products list, and does
        /// nothing unless both of the first two arguments are non-null. Demo lookups normalise the
        /// ID by stripping and re-appending "_demo", so "abc" and "abc_demo" both look up
        /// "abc_demo". When aAvailObj is given, the update, download and restore flags are also
        /// set. Without it those keep their values, except aIsDLActive, which is reset to false
        /// first.
        /// </summary>
        public void FillNewObject_Helper(CPackageMetaObj aMetaObj, CVTA_ShopPageLogicListObjListView aObj, CVMAAvailableProduct aAvailObj = null)
        {
            try
            {
                if (aObj != null && aMetaObj != null)
                {
                    aObj.aIsDLActive = false;
                    aObj.aProductPrice = App.Shop.GetPriceByProductID(aMetaObj.sProductID);

                    // demo
                    aObj.aHasDemo = (App.DataProvider.CatalogData.GetCatalogProductByID(aMetaObj.sProductID.Replace("_demo", "") + "_demo") != null);
                    CVMAAvailableProduct InstalledDemoProduct = App.DataProvider.InstalledProducts.GetProductByID(aMetaObj.sProductID.Replace("_demo", "") + "_demo");
                    // Needs both an installed demo record and metadata marked as demo; a full
                    // product whose demo is installed gets false here.
                    aObj.aIsDemo = (InstalledDemoProduct != null && aMetaObj.bDemo);

                    // installed
                    CVMAAvailableProduct InstalledProduct = InstalledDemoProduct;
                    if (InstalledDemoProduct == null)
                    {
                        InstalledProduct = App.DataProvider.InstalledProducts.GetProductByID(aMetaObj.sProductID);
                    }

                    // aIsDemo implies InstalledDemoProduct is non-null, so whenever this is true
                    // InstalledProduct is non-null and the bIsLegal read below has a record.
                    aObj.aIsInstalled = (InstalledProduct != null || aObj.aIsDemo);

                    if (aObj.aIsInstalled)
                    {
                        aObj.aIsLegal = InstalledProduct.bIsLegal;
                        if (!aObj.aIsDemo)
                        {
                            // A non-demo tile is treated as not legal while a purchase for its
                            // base ID is still pending.
                            aObj.aIsLegal &= !App.Shop.IsPurchasePending(aMetaObj.sProductID.Replace("_demo", ""));  
                        }
                    }

                    // available
                    if (aAvailObj != null)
                    {
                        // Installed
                        if (aObj.aIsInstalled)
                        {
                            // Plain string inequality, so any difference in the version text,
                            // older or newer, counts as an update.
                            aObj.aHasUpdate = (aMetaObj.sProductVersion != aAvailObj.sProductVersion);
                        }

                        aObj.aIsDLActive = aAvailObj.bIsInDownload;

                        // ORed, so an earlier true is never cleared by an active record.
                        aObj.aMustRestore |= !aAvailObj.bIsActive;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        #region create product list

        /// <summary>
        /// Builds or refreshes ProductList from the catalog. It returns false only when there is no
        /// internet. It also returns true when catalog or shop data is missing or an exception was
        /// caught, so callers need AvailableListComplete to know whether a usable list exists.
        /// bCreateNew true rebuilds the list, while false keeps the shown tiles and only swaps in
        /// fresh metadata. An nCols of -1 groups tiles under expandable headers, and a positive
        /// nCols packs that many tiles per row.
        /// </summary>
        public bool CreateProductLineLists(int nCols, string sPupilAdult, string sLanguage, string sState, string sClass, bool bAll = false, bool bCreateNew = false, string sSearch = "")
        {
            try
            {
                AvailableListComplete = false;
                if (!App.HasInternet)
                {
                    return false;
                }

                var outLines = new List<CVTA_ShopPageLogicProductLines>();

                CCatalogData catalogData = App.DataProvider.CatalogData;
                CShop shop = App.Shop;
                if (catalogData != null && catalogData.CatalogDataAvailable && shop != null && shop.ShopDataAvailable)
                {
                    //base list is avail
                    if (ProductList == null)
                    {
                        ProductList = new List<CVTA_ShopPageLogicProductLines>();
                    }
                    else
                    {
                        // When rebuilding, the old entries are cleared before filtering, so a
                        // rebuild that throws afterwards leaves the list empty.
                        if (bCreateNew == true)
                        {
                            ClearList();
                        }
                    }

                    IEnumerable<CPackageMetaObj> aProductList = null;
                    // Both queries drop demo entries and keep only those whose sIsVBTA is null,
                    // "0" or "1", sorted by product name. The language variant compares
                    // sPrimaryTargetLocale with sLanguage case-insensitively through ToLower.
                    if (bAll || string.IsNullOrEmpty(sLanguage))
                    {
                        // NO LANGUAGE FILTER
                        aProductList = from x in catalogData.ProductsList where !x.bDemo && (x.sIsVBTA == null || (x.sIsVBTA != null && (x.sIsVBTA == "0" || x.sIsVBTA == "1"))) orderby x.sProductName select x;
                    }
                    else
                    {
                        aProductList = from x in catalogData.ProductsList where !x.bDemo
                                                                            && x.sPrimaryTargetLocale.ToLower() == sLanguage.ToLower() 
                                                                            && (x.sIsVBTA == null || (x.sIsVBTA != null && (x.sIsVBTA == "0" || x.sIsVBTA == "1")))
                                       orderby x.sProductName
                                       select x;
                    }

                    if (aProductList != null)
                    {
                        List<CPackageMetaObj> productList = aProductList.ToList();

                        //filter the list by demand ... award is not the best for this but there are not to many restrictions to apply
                        if (!bAll)
                        {
                            // These filters apply only when bAll is false; "adult" keeps just the
                            // entries whose productClass is exactly "-1".
                            if (sPupilAdult == "adult")
                            {
                                productList = productList.Where(x => x.m_NewMetaData.productClass == "-1").ToList();
                            }
                            else
                            {
                                // The localised "all" entry means no restriction, so state and
                                // class are compared with it rather than with an empty string.
                                string lAllString = App.GetResString("VTA_ShopFilterPage_ListEntry_All", true);
                                if (sState != lAllString || sClass != lAllString)
                                {
                                    if (sState == lAllString)
                                    {
                                        // Substring match: a productClass string containing "10"
                                        // also passes a class filter of "1".
                                        productList = productList.Where(x => x.m_NewMetaData.productClass.IndexOf(sClass) > -1).ToList();
                                    }
                                    else if (sClass == lAllString)
                                    {
                                        productList = productList.Where(x => x.m_NewMetaData.productStates != null &&
                                                                         x.m_NewMetaData.productStates.IndexOf(sState, StringComparison.Ordinal) > -1).ToList();
                                    }
                                    else
                                    {
                                        productList = productList.Where(x => x.m_NewMetaData.productStates != null &&
                                                                         x.m_NewMetaData.productStates.IndexOf(sState, StringComparison.Ordinal) > -1 &&
                                                                         x.m_NewMetaData.productClass.IndexOf(sClass) > -1).ToList();
                                    }
                                }
                            }

                            // Search matches the group name, the product name or the language
                            // description, ignoring case; the bAll branch below repeats the same
                            // filter.
                            if (!string.IsNullOrEmpty(sSearch))
                            {
                                productList = productList.Where(x => x.sGroupName.IndexOf(sSearch, StringComparison.OrdinalIgnoreCase) > -1
                                                                          || x.sProductName.IndexOf(sSearch, StringComparison.OrdinalIgnoreCase) > -1
                                                                          || x.sLanguageDescription.IndexOf(sSearch, StringComparison.OrdinalIgnoreCase) > -1).ToList();
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(sSearch))
                            {
                                productList = productList.Where(x => x.sGroupName.IndexOf(sSearch, StringComparison.OrdinalIgnoreCase) > -1
                                                                          || x.sProductName.IndexOf(sSearch, StringComparison.OrdinalIgnoreCase) > -1
                                                                          || x.sLanguageDescription.IndexOf(sSearch, StringComparison.OrdinalIgnoreCase) > -1).ToList();
                            }
                        }

                        CVTA_ShopPageLogicProductLines LineList = null;
                        CVTA_ShopPageLogicListObjListView LineItem = null;
                        int nProductIdx = 0;
                        for (int i = 0; i < productList.Count; i++)
                        {
                            CPackageMetaObj aMetaObj = productList[i];

                            // Only entries the shop lists as available or active, and that have a
                            // price, become tiles.
                            if (App.Shop.IsProductIDAvailable(aMetaObj.sProductID) || App.Shop.IsProductIDActive(aMetaObj.sProductID))
                            {
                                var price = shop.GetPriceByProductID(aMetaObj.sProductID);
                                if (price != null)
                                {
                                    if (aMetaObj.m_NewMetaData == null)
                                    {
                                        // Metadata without m_NewMetaData is given one built from
                                        // its locale before it is stored in a tile.
                                        aMetaObj.m_NewMetaData = new CNewMetaData(aMetaObj.sPrimaryTargetLocale);
                                    }

                                    if (bCreateNew == false)
                                    {
                                        // Refresh mode searches only the first list object of each
                                        // existing entry, matching the same ID or its "_demo"
                                        // form.
                                        for (int j = 0; j < ProductList.Count; j++)
                                        {
                                            if (ProductList[j].Count > 0)
                                            {
                                                LineItem = ProductList[j][0].ProductList.FirstOrDefault(y => y.aPackageMetaObj.sProductID == aMetaObj.sProductID || y.aPackageMetaObj.sProductID == (aMetaObj.sProductID + "_demo"));
                                                if (LineItem != null)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LineItem = new CVTA_ShopPageLogicListObjListView();
                                    }

                                    if (LineItem != null)
                                    {
                                        LineItem.aPackageMetaObj = aMetaObj;
                                        // Refresh only: the tile keeps its flags but gets the new
                                        // metadata, and the Updated toggle asks its host control
                                        // to redraw.
                                        if (bCreateNew == false)
                                        {
                                            LineItem.Updated = false;
                                            LineItem.Updated = true;
                                        }

                                        if (bCreateNew == true)
                                        {
                                            // Names are compared with the literal "Verbentrainer"
                                            // removed and the result trimmed, so entries differing
                                            // only by that word share a header or row.
                                            string aGroupName = aMetaObj.sGroupName.Replace("Verbentrainer", "").Replace("Verbentrainer", "").Trim();
                                            string aProductName = aMetaObj.sProductName.Replace("Verbentrainer", "").Replace("Verbentrainer", "").Trim();

                                            // Grouped mode creates one expandable header per group
                                            // name the first time it is seen, with an empty list
                                            // object. Tiles are attached to it later, during
                                            // packing.
                                            if (nCols == -1)
                                            {
                                                //search for group entry
                                                LineList = outLines.FirstOrDefault(x => x.Caption == aGroupName);
                                                if (LineList == null)
                                                {
                                                    //group entry does not exists -> create here
                                                    LineList = new CVTA_ShopPageLogicProductLines();
                                                    LineList.Group = aGroupName;
                                                    LineList.Caption = aGroupName;
                                                    LineList.IsExpandable = true;
                                                    LineList.Add(new CVTA_ShopPageLogicProductLinesListObj());
                                                    outLines.Add(LineList);
                                                }
                                            }

                                            // Looks for an existing row whose first tile has the
                                            // same cleaned product name, across all groups. Header
                                            // entries are skipped because their lists are still
                                            // empty at this point.
                                            LineList = outLines.FirstOrDefault(x => ((x[0].ProductList.Count > 0) && (x[0].ProductList[0].aPackageMetaObj.sProductName.Replace("Verbentrainer", "").Replace("Verbentrainer", "").Trim() == aProductName)));

                                            // First product with this name: a new row holding this
                                            // tile, with the tile's own kind added to
                                            // aPackageTypes.
                                            if (LineList == null)
                                            {
                                                LineList = new CVTA_ShopPageLogicProductLines();
                                                LineList.Group = aGroupName;
                                                LineList.Caption = aGroupName + "_Fake";
                                                LineList.Add(new CVTA_ShopPageLogicProductLinesListObj());
                                                if (LineItem.aPackageMetaObj.sIsVBTA == null || (LineItem.aPackageMetaObj.sIsVBTA != null && LineItem.aPackageMetaObj.sIsVBTA == "0"))
                                                {
                                                    LineItem.aPackageTypes = LineItem.aPackageTypes + 1;
                                                }
                                                else
                                                {
                                                    LineItem.aPackageTypes = LineItem.aPackageTypes + 2;
                                                }
                                                LineList[0].ProductList.Add(LineItem);
                                                outLines.Add(LineList);
                                            }
                                            else
                                            {
                                                // Same name seen before: no new tile is created, and
                                                // the existing first tile gains this entry's kind.
                                                // Example: "X" with sIsVBTA "0" followed by "X" with
                                                // "1" leaves one tile with aPackageTypes 1 + 2 = 3.
                                                if (LineItem.aPackageMetaObj.sIsVBTA == null || (LineItem.aPackageMetaObj.sIsVBTA != null && LineItem.aPackageMetaObj.sIsVBTA == "0"))
                                                {
                                                    LineList[0].ProductList[0].aPackageTypes = LineList[0].ProductList[0].aPackageTypes + 1;
                                                }
                                                else
                                                {
                                                    LineList[0].ProductList[0].aPackageTypes = LineList[0].ProductList[0].aPackageTypes + 2;
                                                }
                                            }
                                            nProductIdx++;
                                        }
                                    }
                                }
                            }
                        }

                        if (bCreateNew == true && outLines.Count > 0)
                        {
                            // The sort key puts each header just before its rows. A header keys as
                            // Group + " " + Caption and a row as Group + Caption, so "French
                            // French" sorts before "FrenchFrench_Fake" because the space sorts
                            // ahead of letters.
                            outLines = outLines.OrderBy(x => x.Group != x.Caption ? x.Group + x.Caption : x.Group + " " + x.Caption ).ToList();

                            nProductIdx = 0;
                            // Packing: a header, or a row whose index in outLines is a multiple of
                            // nCols, starts a new entry in ProductList. Every other row hands its
                            // single tile to the entry started last. Example with nCols 3 and
                            // seven rows: indices 0, 3 and 6 start entries holding 3, 3 and 1
                            // tiles. With nCols -1 only headers start entries, so each header
                            // collects the rows that follow it.
                            for (int i = 0; i < outLines.Count; i++)
                            {
                                if (outLines[i].IsExpandable || (nCols > 0 && (i % nCols) == 0))
                                {
                                    LineList = outLines[i];
                                    ProductList.Add(LineList);
                                    if (outLines[i].IsExpandable == false)
                                    {
                                        nProductIdx++;
                                    }
                                    else
                                    {
                                        nProductIdx = 0;
                                    }
                                }
                                else
                                {
                                    if (outLines[i].IsExpandable == false)
                                    {
                                        LineList[0].ProductList.Add(outLines[i][0].ProductList[0]);
                                        nProductIdx++;
                                    }
                                }
                            }
                        }

                        outLines.Clear();
                        outLines = null;
                    }
                }
                AvailableListComplete = (ProductList != null && ProductList.Count > 0);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return true;
        }

        /// <summary>
        /// Returns fresh tiles for each shop-listed, priced, non-demo entry that matches
        /// sProductName. Entries with sIsVBTA null or "0" need the exact name ignoring case, and
        /// "1" needs it as a substring; other sIsVBTA values never match. It returns null when
        /// offline, when catalog or shop data is missing, or after an exception, and otherwise a
        /// list that may be empty. ProductList is not touched.
        /// </summary>
        public List<CVTA_ShopPageLogicListObjListView> CreateProductList(string sProductName)
        {
            try
            {
                if (!App.HasInternet)
                {
                    return null;
                }

                var outLines = new List<CVTA_ShopPageLogicListObjListView>();

                CCatalogData catalogData = App.DataProvider.CatalogData;
                CShop shop = App.Shop;
                if (catalogData != null && catalogData.CatalogDataAvailable && shop != null && shop.ShopDataAvailable)
                {
                    IEnumerable<CPackageMetaObj> aProductList = null;
                    aProductList = from x in catalogData.ProductsList
                                   where !x.bDemo && (
                                        (x.sIsVBTA == null && string.Compare(x.sProductName, sProductName, StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (x.sIsVBTA != null &&
                                                        (
                                                            (x.sIsVBTA == "0" && string.Compare(x.sProductName, sProductName, StringComparison.OrdinalIgnoreCase) == 0) ||
                                                            (x.sIsVBTA == "1" && x.sProductName.IndexOf(sProductName, StringComparison.OrdinalIgnoreCase) > -1)
                                                        )
                                        )
                                    )
                                   select x;

                    if (aProductList != null)
                    {
                        List<CPackageMetaObj> productList = aProductList.ToList();

                        CVTA_ShopPageLogicListObjListView LineItem = null;
                        for (int i = 0; i < productList.Count; i++)
                        {
                            CPackageMetaObj aMetaObj = productList[i];

                            if (App.Shop.IsProductIDAvailable(aMetaObj.sProductID) || App.Shop.IsProductIDActive(aMetaObj.sProductID))
                            {
                                var price = shop.GetPriceByProductID(aMetaObj.sProductID);
                                if (price != null)
                                {
                                    if (aMetaObj.m_NewMetaData == null)
                                    {
                                        aMetaObj.m_NewMetaData = new CNewMetaData(aMetaObj.sPrimaryTargetLocale);
                                    }

                                    LineItem = new CVTA_ShopPageLogicListObjListView();
                                    LineItem.aPackageMetaObj = aMetaObj;
                                    LineItem.aCalledFromShop = true;

                                    // Called without an available-products record, so aHasUpdate
                                    // stays false. The flags set below override the helper's
                                    // install and restore results.
                                    FillNewObject_Helper(aMetaObj, LineItem);

                                    // Active in the shop: a running download counts as installed.
                                    // Otherwise an installed copy found by root ID counts as
                                    // installed, and without one the product must be restored.
                                    if (App.Shop.IsProductIDActive(aMetaObj.sProductID))
                                    {
                                        //check if it's updating
                                        if (App.DownloadProvider.FindDownloadByPID(aMetaObj.sProductID) == true)
                                        {
                                            LineItem.aIsDLActive = true;
                                            LineItem.aMustRestore = false;
                                            LineItem.aIsInstalled = true;
                                        }
                                        else
                                        {
                                            if (App.DataProvider.InstalledProducts.GetProductByRootID(aMetaObj.sProductID) != null)
                                            {
                                                LineItem.aMustRestore = false;
                                                LineItem.aIsInstalled = true;
                                            }
                                            else
                                            {
                                                LineItem.aMustRestore = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Not active: a copy found by root ID counts as installed,
                                        // or else an installed "_demo" entry marks an installed
                                        // demo. Otherwise the helper's flags stand.
                                        if (App.DataProvider.InstalledProducts.GetProductByRootID(aMetaObj.sProductID) != null)
                                        {
                                            LineItem.aIsInstalled = true;
                                        }
                                        else
                                        {
                                            if (App.DataProvider.InstalledProducts.GetProductByID(aMetaObj.sProductID + "_demo") != null)
                                            {
                                                LineItem.aIsInstalled = true;
                                                LineItem.aIsDemo = true;
                                            }
                                        }
                                    }
                                    outLines.Add(LineItem);
                                }
                            }
                        }
                        productList.Clear();
                        productList = null;
                        return outLines;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return null;
        }

        #endregion create product list

        #endregion ProductList operations

        #region DataProvider operations

        private void DataProvider_OperationCompleted(string sProductID, DownloadType aDLT)
        {
            try
            {
                // Only package downloads are handled: DownloadCompleted is raised first, then
                // BuyProductCompleted is called with the same ID.
                if (aDLT == DownloadType.DLT_Package)
                {
                    if (DownloadCompleted != null)
                    {
                        DownloadCompleted(sProductID, aDLT);
                    }
                    BuyProductCompleted(sProductID);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void BuyProductCompleted(string sProductID)
        {
        }


        /// <summary>
        /// Asks before a large download without WLAN. The size is whole megabytes by integer
        /// division: 15,000,000 bytes / 1,048,576 gives 14, so the user is asked, while 11,000,000
        /// bytes gives 10, which does not exceed 10, so there is no prompt. The method returns the
        /// user's choice when asked and true otherwise. An exception, such as a missing catalog
        /// entry or a size beyond int range, is reported and also yields true.
        /// </summary>
        private async Task<bool> CheckDataVolume(string sPID)
        {
            try
            {
                if (!App.CheckInternet.HasWLAN())
                {
                    int sizeInMegaBytes = Convert.ToInt32(App.DataProvider.CatalogData.GetCatalogProductByID(sPID).sSizeInBytes) / (1024 * 1024);
                    if (sizeInMegaBytes > 10)
                    {
                        bool anAnswer = await App.RootFrame.DisplayAlert(App.GetResString("VTA_ShopPage_ProductWidget_Dialog_DataVolumeCaption", true),
                                                         String.Format(App.GetResString("VTA_ShopPage_ProductWidget_Dialog_DataVolumeText", true),
                                                         sizeInMegaBytes), App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerLoad", true),
                                                         App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerCancel", true));
                        return anAnswer;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return true;
        }

        public async Task<bool> BuyProduct(string sPID)
        {
            try
            {
                bool anAnswer = await CheckDataVolume(sPID);
                if (anAnswer)
                {
                    // Removing before adding keeps exactly one subscription of this handler,
                    // however often BuyProduct is called.
                    App.DataProvider.OperationCompleted -= DataProvider_OperationCompleted;
                    App.DataProvider.OperationCompleted += DataProvider_OperationCompleted;
                    // Returns the provider's result; false comes back when the user declines the
                    // data-volume prompt or an exception occurs.
                    return await App.DataProvider.BuyProduct(sPID);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        public async Task<bool> GetDemoProduct(string sPID)
        {
            try
            {
                // sPID arrives without the suffix; from here on every call uses the demo ID.
                sPID = sPID + "_demo";
                bool anAnswer = await CheckDataVolume(sPID);
                if (anAnswer)
                {
                    // The demo is registered as installed, with file name ID + ".pkg", before the
                    // download is awaited; unlike DoRestore, packages.json is not written here.
                    App.DataProvider.InstalledProducts.AddProduct(App.DataProvider.CatalogData.GetCatalogProductByID(sPID), sPID + ".pkg", true);
                    await App.DataProvider.DownloadProductByID(sPID);

                    var aDemoStarted = App.DataProvider.CatalogData.GetCatalogProductByID(sPID);
                    // Tracking gets the base ID and the numeric package kind from sIsVBTA, or 0
                    // when it is null.
                    var aProductType = aDemoStarted.sIsVBTA != null ? Convert.ToInt32(aDemoStarted.sIsVBTA) : 0;
                    App.Tracking.TrackDemoDownload(sPID.Replace("_demo", ""), aProductType);

                    return true;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        public async Task<bool> DoRestore(string sPID)
        {
            try
            {
                bool anAnswer = await CheckDataVolume(sPID);
                if (anAnswer)
                {
                    // The installed record is added and saved to packages.json before the download
                    // is awaited.
                    App.DataProvider.InstalledProducts.AddProduct(App.DataProvider.CatalogData.GetCatalogProductByID(sPID), sPID + ".pkg", true);
                    App.DataProvider.InstalledProducts.WriteFile("packages.json", true);
                    await App.DataProvider.DownloadProductByID(sPID);
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        public async Task<bool> DoUpdate(string sPID)
        {
            try
            {
                bool anAnswer = await CheckDataVolume(sPID);
                if (anAnswer)
                {
                    // bIsInUpdate is set and saved first, because CancelDownload reads it to
                    // decide whether to keep the installed record. Without an installed record the
                    // download still starts.
                    CVMAAvailableProduct aPackage = App.DataProvider.InstalledProducts.GetProductByID(sPID);
                    if (aPackage != null)
                    {
                        aPackage.bIsInUpdate = true;
                        App.DataProvider.InstalledProducts.WriteFile("packages.json", true);
                    }
                    await App.DataProvider.DownloadProductByID(sPID);
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        public async Task<bool> CancelDownload(string sPID)
        {
            try
            {
                // Returns true only when the user confirms and AbortDownload succeeds; declining
                // or a failed abort returns false.
                bool anAnswer = await App.RootFrame.DisplayAlert(App.GetResString("VTA_ShopPage_ProductWidget_Dialog_CancelDownloadCaption", true),
                                                                 App.GetResString("VTA_ShopPage_ProductWidget_Dialog_CancelDownloadText", true),
                                                                 App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerYes", true),
                                                                 App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerNo", true));
                if (anAnswer)
                {
                    bool b = await App.DownloadProvider.AbortDownload(sPID);
                    if (b)
                    {
                        CVMAAvailableProduct p = App.DataProvider.InstalledProducts.GetProductByID(sPID);
                        // An aborted update keeps the installed record and only clears the flag.
                        // Any other aborted download, such as a demo or a restore, removes the
                        // record. Both paths delete ID + ".pkg".
                        if (p != null && p.bIsInUpdate)
                        {
                            p.bIsInUpdate = false;
                            App.DataProvider.InstalledProducts.WriteFile("packages.json", true);
                            App.DataProvider.RemoveDownloadedProduct(sPID + ".pkg");
                            return true;
                        }
                        else
                        {
                            App.DataProvider.InstalledProducts.RemoveProduct(sPID);
                            App.DataProvider.RemoveDownloadedProduct(sPID + ".pkg");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }
        #endregion DataProvider operations
    }
}
