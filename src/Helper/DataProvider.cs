/*
 * Manages the app's product data: reading and refreshing the catalog, a list of requested package
 * downloads kept encrypted in storage, unpacking installed packages into per-product folders,
 * loading a package's language data, audio playback and a shared bitmap cache. The constructor
 * only stores the storage root, so InitializeDataProvider must run before any other member. It
 * creates the lists, subscribes to download completion, reads the catalog, and restores pending
 * downloads and installed products. Finished downloads arrive in aDL_DownloadCompleted, which
 * hands packages to UpdateInstalledProducts to copy, unpack and, if the package is the loaded one,
 * reload it. LoadPackage opens a package and fills parallel per-language lists, and the
 * ProductData, ProductMetaData, ProductItems and DataPool getters read the entry at LangIdx.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using VTA;
using SkiaSharp;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VTA
{


    /// <summary>
    /// Deriving from BindableObject lets this object take part in Xamarin.Forms binding. Code in
    /// this class also reaches its own instance through App.DataProvider.
    /// </summary>
    public class CDataProvider : BindableObject
    {
        // strings
        public string URL_BASE = "https://packages.example/VTDLSRV/PackageDownloadService.svc/";
        /// <summary>
        /// Address that ReadCatalogData passes to DownloadUncrypted. The result is written to
        /// _catalog.json and swapped into catalog.json by the download completion handler.
        /// </summary>
        public string URL_CATALOG = "https://packages.example/VTDLSRV/PackageDownloadService.svc/catalog?r=3";
        /// <summary>
        /// Base address for package downloads in DownloadProductByID. For server audio, PlayAudio
        /// appends a slash, the package's audio path and the file name to it.
        /// </summary>
        public string URL_PACKAGE = "https://packages.example/VTDLSRV/PackageDownloadService.svc";
        public string URL_TOC = "https://packages.example/VTDLSRV/PackageDownloadService.svc/catalogPackageTOC/";

        /// <summary>
        /// Replaced by the VTA_Himmel resource colour whenever LoadPackage reaches its
        /// catalog-available branch.
        /// </summary>
        private Color m_ProductColor = Color.FromUint(1);
        /// <summary>
        /// Starts as the root passed to the constructor. LoadPackage overwrites it with the loaded
        /// product's ID, so UserRootPath and DataRootPath point inside that product afterwards.
        /// </summary>
        private string m_sAssetsFile;
        /// <summary>
        /// Empty when nothing is loaded and "-1" after a package zip failed to open. Otherwise it
        /// holds the loaded product ID, which LoadPackage compares against to skip reloading.
        /// </summary>
        private string m_CurrentProductID = "";
        private string m_CurrentLangSourceID = "";
        private string m_CurrentLangTargetID = "";

        private CVMAAvailableProducts m_InstalledProducts;
        private CPackageMeta m_PackageMetaData;
        private CCatalogData m_CatalogData;
        private CUserData m_UserData;
        /// <summary>
        /// Per-language reader, in the same order as m_ProductLangList.LangList. The index into
        /// this list is the language index used throughout the class.
        /// </summary>
        private List<CXMLProductReader> m_ProductData;
        private VTA_DictionaryPageLogic m_DictLogicData;
        private CProductLangList m_ProductLangList;
        /// <summary>
        /// File names such as "&lt;productID&gt;.pkg" for downloads that were requested but not yet
        /// installed. The list is persisted to requesteddownloads.json after every change so it
        /// survives a restart.
        /// </summary>
        private List<string> m_RequestedDownloads;
        private AppSettings m_AppSettings;
        public Boolean ExtentedExecMode = false;
        /// <summary>
        /// Set from the package's sIsVBTA flag in LoadPackage. It selects the VBTA loading branch
        /// there and the server-audio path in PlayAudio.
        /// </summary>
        private Boolean m_bIsVBTA = false;
        /// <summary>
        /// Cleared at the start of LoadPackage and by UnloadProduct, and set only once LoadPackage
        /// has filled the language data.
        /// </summary>
        public Boolean PackageLoaded = false;

        /// <summary>
        /// Shared index into all per-language lists. The ProductMetaData and ProductItems getters
        /// use it without a bounds check.
        /// </summary>
        private int m_nLangIdx = 0;
        /// <summary>
        /// The entries of this list and the next two line up with m_ProductData by language index.
        /// Placeholders are added for every language before any slot is assigned.
        /// </summary>
        private List<CProductMetadata> m_ProductMetaData;
        private List<ObservableCollection<CProductItemsListObj>> m_ProductItems;
        private List<List<CProductDatapoolItem>> m_DataPool;
        /// <summary>
        /// Accessed only between m_MRE.WaitOne and m_MRE.Set in the ImageCacheList_ methods, so
        /// add, lookup and removal do not overlap.
        /// </summary>
        private List<ImageCacheObj> m_ImageCacheList;

        /// <summary>
        /// Single player shared by both PlayAudio overloads. Each new playback stops it before
        /// loading the next stream.
        /// </summary>
        private Plugin.SimpleAudioPlayer.ISimpleAudioPlayer m_AudioPlayer = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;
        /// <summary>
        /// The file that HandleIncomingOwnProduct_MsgBoxCallback either passes on for import or
        /// deletes, depending on the answer.
        /// </summary>
        private string m_incomingFileName = "";
        private VTA_UserWordsImportOld m_VTA_UserWordsImportOld;
        /// <summary>
        /// Environment.TickCount of the last catalog read, with 0 meaning none yet. ReadCatalogData
        /// uses it to allow at most one read per hour.
        /// </summary>
        private long m_LastCatalogTime = 0;
        /// <summary>
        /// The requested server audio file name, not the local target. While it matches a new
        /// request, no second download is started.
        /// </summary>
        private String m_sCurrentDownloadingAudio = "";
        /// <summary>
        /// Set by the completion handler when the audio download has finished. PlayAudio then plays
        /// the downloaded file instead of starting another download.
        /// </summary>
        private Boolean m_bAudioDownloadReady = false;
        /// <summary>
        /// Set when a different file is requested while a download is running, so the completion
        /// handler does not play the now outdated download.
        /// </summary>
        private Boolean m_bAudioDownloadCancelled = false;
        /// <summary>
        /// TickCount when the current audio download started, reset to 0 on completion. A nonzero
        /// value younger than 10 seconds blocks PlayAudio.
        /// </summary>
        private int m_nInDownload = 0;
        private Boolean m_bServerAudioMessageSeen = false;

        /// <summary>
        /// Used as a lock: it starts signalled, so the first WaitOne passes and resets it, and Set
        /// releases the next waiter.
        /// </summary>
        AutoResetEvent m_MRE = new AutoResetEvent(true);


        // event handling
        public event DataProviderCompletedHandler OperationCompleted;
        public event DataProviderProductInstalledHandler DataProviderProductInstalledHandler;
        public event DataProviderPackageupdatedHandler DataProviderPackageupdatedHandler;
        public event DataProviderEvent DataProviderEvent;
        /// <summary>
        /// Public so other code can raise DataProviderEvent with this provider's subscribers, as
        /// the catalog handler does with CatalogAvailable.
        /// </summary>
        public void InvokeDataProviderEvent(Object sender, DataProviderEventFlags EventType)
        {
            DataProviderEvent?.Invoke(sender, EventType);
        }
        public event DataProviderNewPackageLoaded DataProviderNewPackageLoaded;

        /// <summary>
        /// Assigned values are ignored. With m_sAssetsFile "p1" the getter returns "p1/userdata/".
        /// </summary>
        public string UserRootPath
        {
            set { }
            get { return m_sAssetsFile + "/userdata/"; }
        }
        /// <summary>
        /// Same pattern as UserRootPath: "p1" gives "p1/productdata/".
        /// </summary>
        public string DataRootPath
        {
            set { }
            get { return m_sAssetsFile + "/productdata/"; }
        }

        public CVMAAvailableProducts InstalledProducts
        {
            get { return m_InstalledProducts; }
        }
        public CPackageMeta PackageMetaData
        {
            get { return m_PackageMetaData; }
        }
        public Color ProductColor
        {
            get { return m_ProductColor; }
        }
        public CCatalogData CatalogData
        {
            get { return m_CatalogData; }
        }
        public CUserData UserData
        {
            get { return m_UserData; }
        }
        /// <summary>
        /// Returns null when LangIdx is outside the loaded list, including before any package is
        /// loaded.
        /// </summary>
        public CXMLProductReader ProductData
        {
            get
            {
                if ((m_nLangIdx > -1) && (m_nLangIdx < m_ProductData.Count))
                {
                    return m_ProductData[m_nLangIdx];
                }
                return null;
            }
        }
        /// <summary>
        /// Same bounds check as ProductData, but for any language index, for example to reach
        /// languages other than the selected one.
        /// </summary>
        public CXMLProductReader GetProductData(int LangIdx)
        {
            if ((LangIdx > -1) && (LangIdx < m_ProductData.Count))
            {
                return m_ProductData[LangIdx];
            }
            return null;
        }
        public VTA_DictionaryPageLogic DictLogicData
        {
            get { return m_DictLogicData; }
        }
        public CProductLangList ProductLangList
        {
            get { return m_ProductLangList; }
        }
        public string CurrentProductID
        {
            get { return m_CurrentProductID; }
        }
        public string CurrentLangSourceID
        {
            get { return m_CurrentLangSourceID; }
        }
        public string CurrentLangTargetID
        {
            get { return m_CurrentLangTargetID; }
        }
        public List<string> RequestedDownloads
        {
            get { return m_RequestedDownloads; }
        }
        public AppSettings AppSettings
        {
            get { return m_AppSettings; }
        }
        public Boolean IsProductive
        {
            get;
            set;
        }
        public Boolean IsVBTA
        {
            get { return m_bIsVBTA; }
        }
        /// <summary>
        /// Only moves the index. ToggleProductLanguage also updates the current source and target
        /// language IDs.
        /// </summary>
        public int LangIdx
        {
            get { return m_nLangIdx; }
            set { m_nLangIdx = value; }
        }
        /// <summary>
        /// Unlike ProductData there is no range check, so reading this with an empty list or an
        /// out-of-range LangIdx throws.
        /// </summary>
        public CProductMetadata ProductMetaData
        {
            get { return m_ProductMetaData[m_nLangIdx]; }
        }
        public ObservableCollection<CProductItemsListObj> ProductItems
        {
            get { return m_ProductItems[m_nLangIdx]; }
        }
        /// <summary>
        /// Only the upper bound is checked, so a count of 2 and LangIdx 2 gives null.
        /// </summary>
        public List<CProductDatapoolItem> DataPool
        {
            get
            {
                if (m_DataPool.Count > m_nLangIdx)
                {
                    return m_DataPool[m_nLangIdx];
                }
                return null;
            }
        }
        /// <summary>
        /// Same check as DataPool for an explicit index. A negative index is not caught and throws.
        /// </summary>
        public List<CProductDatapoolItem> DataPoolByLang(int nLangIdx)
        {
            if (m_DataPool.Count > nLangIdx)
            {
                return m_DataPool[nLangIdx];
            }
            return null;
        }
        public List<ImageCacheObj> ImageCacheList
        {
            get { return m_ImageCacheList; }
            private set { m_ImageCacheList = value; }
        }

        // member functions/methods
        public CDataProvider(string sAssetsFile)
        {
            try
            {
                m_RequestedDownloads = new List<string>();
                m_sAssetsFile = sAssetsFile;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }


        /// <summary>
        /// Runs on the finalizer thread. It unhooks the download handler, drops the timer
        /// registered with ID 1 and empties the collections.
        /// </summary>
        ~CDataProvider()
        {
            if (App.DownloadProvider != null) App.DownloadProvider.DownloadCompleted -= new DownloadCompletedHandler(aDL_DownloadCompleted);
            App.TimerRemoveObject(this, 1);
            m_CatalogData = null;
            m_UserData = null;
            if (m_ProductData != null) m_ProductData.Clear();
            m_ProductData = null;
            if (m_ProductMetaData != null) m_ProductMetaData.Clear();
            m_ProductMetaData = null;
            if (m_ProductItems != null) m_ProductItems.Clear();
            m_ProductItems = null;
            if (m_DataPool != null) m_DataPool.Clear();
            m_DataPool = null;
            m_DictLogicData = null;
            m_ProductLangList = null;
            m_InstalledProducts = null;
            m_PackageMetaData = null;
            if (m_RequestedDownloads != null) m_RequestedDownloads.Clear();
            m_RequestedDownloads = null;
            m_AppSettings = null;
            if(m_ImageCacheList != null) m_ImageCacheList.Clear();
            m_ImageCacheList = null;
            m_AudioPlayer = null;
            m_VTA_UserWordsImportOld = null;
        }
        /// <summary>
        /// Must be called once before other members. The order matters: the lists and the download
        /// subscription exist before the catalog read, and the catalog read comes before the
        /// installed-product loop, which may start downloads that look the product up in the
        /// catalog.
        /// </summary>
        public  void InitializeDataProvider()
        {
            try
            {
                IsProductive = true;
                m_ImageCacheList = new List<ImageCacheObj>();
                m_CatalogData = new CCatalogData();
                m_UserData = new CUserData();
                m_ProductData = new List<CXMLProductReader>();
                m_ProductMetaData = new List<CProductMetadata>();
                m_ProductItems = new List<ObservableCollection<CProductItemsListObj>>();
                m_DataPool = new List<List<CProductDatapoolItem>>();
                m_DictLogicData = new VTA_DictionaryPageLogic();
                m_VTA_UserWordsImportOld = new VTA_UserWordsImportOld();
                App.DownloadProvider.DownloadCompleted += new DownloadCompletedHandler(aDL_DownloadCompleted);

                // Catalog Data
                this.ReadCatalogData();

                // downloads
                String sStr = null;
                // The pending-download list is stored encrypted, so it is decrypted before being
                // read as JSON.
                MemoryStream aMS = App.DPFF.ReadIsolatedStorageStream("requesteddownloads.json", true);
                if (aMS != null)
                {
                    Stream aStream = App.DPFF.EncryptDecrypt(false, aMS);
                    aMS.Dispose();
                    aMS = null;
                    using (StreamReader sr = new StreamReader(aStream))
                    {
                        sStr = sr.ReadToEnd();
                        if (sStr != null)
                        {
                            m_RequestedDownloads = null;
                            m_RequestedDownloads = JsonConvert.DeserializeObject<List<string>>(sStr);
                            if (m_RequestedDownloads.Count > 0)
                            {
                                // Pending entries are checked later by OnTimerTick under timer ID
                                // 1, which removes itself after one pass.
                                App.TimerAddObject(this, new MyTimerEvent(this.OnTimerTick), 10, true, 1);
                            }
                        }
                    }
                }

                // Installed products
                m_InstalledProducts = new CVMAAvailableProducts();
                m_InstalledProducts.ReadFile("packages.json");
                // Settings fall back to a fresh AppSettings when nothing was stored.
                m_AppSettings = m_UserData.LoadFreeTypeUserData<AppSettings>("app_settings.json", "00000");
                if (m_AppSettings == null)
                {
                    m_AppSettings = new AppSettings();
                }

                // A product whose package file still lies at the storage root has been downloaded
                // but not yet moved. If it opens as a zip it is installed now; otherwise it is
                // requested again unless a download for it is already running.
                for (int i = 0; i < m_InstalledProducts.ProductsList.Count; i++)
                {
                    // unpack packages
                    if (App.DPFF.ExistsIsolatedStorageFile(m_InstalledProducts.ProductsList[i].sFile))
                    {
                        CZipReader aZR = new CZipReader();
                        String sFile = m_InstalledProducts.ProductsList[i].sFile;
                        if (!aZR.OpenPermanentZipFile(sFile, ZipArchiveMode.Read))
                        {
                          if (!App.DownloadProvider.FindDownloadByPID(m_InstalledProducts.ProductsList[i].sProductID))
                            {
                                this.DownloadProductByID(m_InstalledProducts.ProductsList[i].sProductID);
                            }
                        }
                        else
                        {
                            aZR = null;
                            // The package is moved into "<productID>\productdata" and unpacked
                            // from that new location, and the copy at the root is deleted.
                            App.DPFF.CopyIsolatedStorageFile(sFile, m_InstalledProducts.ProductsList[i].sProductID + "\\productdata");
                            App.DPFF.DeleteIsolatedStorageFile(sFile);
                            DoHandleNewDownloadedPackge(m_InstalledProducts.ProductsList[i].sProductID + "\\productdata" + "\\" + sFile);
                        }
                    }
                }
                // A device UUID is generated only once and saved immediately, so later starts
                // reuse it.
                if (String.IsNullOrEmpty(this.m_UserData.AppGlobalsData.sUUID))
                {
                    this.m_UserData.AppGlobalsData.sUUID = Guid.NewGuid().ToString();
                    this.m_UserData.SaveAppGlobalsData();
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }
        /// <summary>
        /// Opens a stored package in update mode and makes sure its package.meta is stored
        /// encrypted. It then reads the metadata and extracts the product image to
        /// "&lt;pid&gt;/&lt;pid&gt;.png" and each language pair's vbta.sqlite to
        /// "&lt;pid&gt;/productdata/&lt;source&gt;_&lt;target&gt;/". Errors go to App.HandleError.
        /// </summary>
        private void DoHandleNewDownloadedPackge(String sFile)
        {
            try
            {
                CZipReader aZR = new CZipReader();
                if (aZR.OpenPermanentZipFile(sFile, ZipArchiveMode.Update))
                {
                    Stream aStream = aZR.ReadStreamFromZip("package.meta");
                    if (aStream != null)
                    {
                        CPackageMeta aPackageMetaRead = new CPackageMeta();
                        if (aPackageMetaRead != null)
                        {
                            // A plain package.meta is replaced inside the zip by its encrypted
                            // form, so later reads through ReadFile find it encrypted.
                            if (!App.DPFF.IsEncrypted(aStream))
                            {
                                Stream aStreamE = App.DPFF.EncryptDecrypt(true, aStream);
                                aZR.UpdateStreamInZip("package.meta", aStreamE);
                                aStreamE.Dispose();
                                aStreamE = null;
                            }
                            // Rewound so that ReadStream parses from the first byte after the
                            // encryption check has read the stream.
                            aStream.Position = 0;
                            aPackageMetaRead.ReadStream(aStream);

                            aStream = aZR.ReadStreamFromZip(aPackageMetaRead.PackageMetaData.sProductImage);
                            if (aStream != null)
                            {
                                App.DPFF.WriteIsolatedStorageStream(System.IO.Path.Combine(aPackageMetaRead.PackageMetaData.sProductID, aPackageMetaRead.PackageMetaData.sProductID + ".png"), aStream, true);
                                // The stream is emptied after writing because the variable is
                                // reused for the next entry.
                                aStream.SetLength(0);
                            }
                           
                            for (int i = 0; i < aPackageMetaRead.ProductsList.Count; i++)
                            {
                                // For source "de" and target "en" the entry read is
                                // "de_en/vbta.sqlite", and it is written to
                                // "<pid>/productdata/de_en/vbta.sqlite".
                                string sName = aPackageMetaRead.ProductsList[i].sLangSourceID + @"_" + aPackageMetaRead.ProductsList[i].sLangTargetID;
                                aStream = aZR.ReadStreamFromZip(Path.Combine(sName, "vbta.sqlite"));
                                if (aStream != null)
                                {
                                    // The language folder is created before writing into it.
                                    App.DPFF.CheckIsolatedStorageDir(Path.Combine(aPackageMetaRead.PackageMetaData.sProductID, "productdata", sName));
                                    App.DPFF.WriteIsolatedStorageStream(Path.Combine(aPackageMetaRead.PackageMetaData.sProductID, "productdata", sName, "vbta.sqlite"), aStream, true);
                                    aStream.SetLength(0);
                                }
                            }
                        }
                        aZR.Close();

                    }
                    if (aStream != null)
                    {
                        aStream.Dispose();
                    }
                    aStream = null;
                    aZR = null;
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }
        /// <summary>
        /// The new object is visible through DictLogicData at once, while Initialize runs on a pool
        /// thread. Callers may therefore see it before initialization has finished.
        /// </summary>
        public void ResetDictLogic()
        {
            m_DictLogicData = new VTA_DictionaryPageLogic();
            Task.Run(async () =>
            {
                m_DictLogicData.Initialize();
                await Task.Delay(0);
            });
        }
        /// <summary>
        /// Clears the readers, metadata and language list and forgets the product ID.
        /// m_ProductItems, m_DataPool and LangIdx are left as they are. A null language list throws
        /// into the catch.
        /// </summary>
        public void UnloadProduct()
        {
            try
            {
                m_ProductData.Clear();
                m_ProductMetaData.Clear();
                m_ProductLangList.LangList.Clear();
                m_PackageMetaData = null;
                this.PackageLoaded = false;
                m_CurrentProductID = "";
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }
        /// <summary>
        /// Loads the package with the given ID and returns true on success. Asking again for the
        /// loaded ID without bForceReload only records it as the last product.
        /// </summary>
        public Boolean LoadPackage(string sID, Boolean bForceReload = false)
        {
            try
            {
                if (!bForceReload && sID == m_CurrentProductID)
                {
                    m_UserData.AppGlobalsData.sLastProduct = m_CurrentProductID;
                    m_UserData.SaveAppGlobalsData();
                    return true;
                }
                // create package metadata
                m_PackageMetaData = new CPackageMeta();

                // search product in installed product list
                int nIdx = m_InstalledProducts.GetProductIdxByID(sID);
                // An ID that is not in the installed list skips everything and returns false.
                if (nIdx > -1)
                {
                    this.PackageLoaded = false;
                    m_CurrentProductID = sID;
                    // The assets root becomes the product ID. ID "p1" opens
                    // "p1/productdata/p1.pkg".
                    m_sAssetsFile = m_InstalledProducts.ProductsList[nIdx].sProductID;
                    if (!App.DPFF.OpenZip(m_InstalledProducts.ProductsList[nIdx].sProductID + "/productdata/" + m_sAssetsFile + ".pkg"))
                    {
                        // Setting "-1" prevents a later call with the same ID from taking the
                        // early return at the top.
                        m_CurrentProductID = "-1";
                        return false;
                    }
                    // Both reading package.meta and having catalog data are required. If either
                    // fails the method ends with false.
                    if (m_PackageMetaData.ReadFile("package.meta"))
                    {
                        if(CatalogData.CatalogDataAvailable)
                        {
                            // Writing exercises stay on only when the package's flag is exactly
                            // "0".
                            this.IsProductive = m_PackageMetaData.PackageMetaData.sWritingExercisesOff == "0";
                            CPackageMetaObj aCatData = CatalogData.GetCatalogProductByID(CurrentProductID);
                            // get constants
                            m_ProductColor = App.GetResColor("VTA_Himmel");
                            // get flag
                            m_bIsVBTA = (m_PackageMetaData.PackageMetaData.sIsVBTA != null && m_PackageMetaData.PackageMetaData.sIsVBTA == "1");
                            // read out available languages
                            // and fill prodcutlanglist
                            m_ProductLangList = new CProductLangList();
                            // One entry per language product, in metadata order. This order
                            // defines the language index used by every parallel list.
                            for (int i = 0; i < m_PackageMetaData.ProductsList.Count; i++)
                            {
                                m_ProductLangList.LangList.Add(new CProductLangListObj { Filename = m_PackageMetaData.ProductsList[i].sContentFile, LangID_Source = m_PackageMetaData.ProductsList[i].sLangSourceID, LangID_Target = m_PackageMetaData.ProductsList[i].sLangTargetID, Image_Source = "", Image_Target = "" });
                            }

                            // check if new_flagged dataset exists
                            App.DPFF.RenameIsolatedStorageFile(string.Format("{0}/userdata/newunitlistflat.json", CurrentProductID), string.Format("{0}/userdata/0_newunitlistflat.json", CurrentProductID));

                            // load product specific data lengguagewise...
                            m_ProductData.Clear();
                            m_ProductMetaData.Clear();
                            m_ProductItems.Clear();
                            m_DataPool.Clear();
                            UserData.LoadProductSettingsData();
                            // Non-VBTA packages always take the saved index. VBTA packages keep
                            // the current index unless it is past the end. A negative saved value
                            // falls back to the package's primary language.
                            if (!IsVBTA || m_nLangIdx >= m_ProductLangList.LangList.Count)
                            {
                                m_nLangIdx = UserData.ProductSettingsData.nLangIdx;
                                if (m_nLangIdx < 0)
                                {
                                    m_nLangIdx = m_PackageMetaData.GetPrimaryLanguageIndex();
                                }
                            }
                            // An index still out of range throws here, and the catch turns the
                            // load into false.
                            m_CurrentLangSourceID = m_ProductLangList.LangList[m_nLangIdx].LangID_Source;
                            m_CurrentLangTargetID = m_ProductLangList.LangList[m_nLangIdx].LangID_Target;

                            if (!IsVBTA)
                            {
                                // The selected language is loaded synchronously so the UI has data
                                // on return. The other languages load afterwards on a pool thread,
                                // and their slots hold empty placeholders until then.
                                this.LoadProductData(m_nLangIdx);
                                Task.Run(async () =>
                                {
                                    for (int i = 0; i < m_ProductLangList.LangList.Count; i++)
                                    {
                                        if (i != m_nLangIdx)
                                        {
                                            this.LoadProductData(i);
                                        }
                                    }
                                    await Task.Delay(0);
                                });
                                this.ResetDictLogic();
                            }
                            else
                            {
                                // VBTA packages get empty readers with user-data lists. Only each
                                // language's metadata.json is read from the zip.
                                if (m_ProductData.Count == 0)
                                {
                                    for (int i = 0; i < m_ProductLangList.LangList.Count; i++)
                                    {
                                        {
                                            m_ProductData.Add(new CXMLProductReader());
                                            m_ProductMetaData.Add(new CProductMetadata());
                                            m_ProductItems.Add(new ObservableCollection<CProductItemsListObj>());
                                            m_DataPool.Add(new List<CProductDatapoolItem>());
                                            m_ProductData[i].CreateUserDataList(i);

                                        }
                                    }
                                }
                                for (int i = 0; i < m_ProductLangList.LangList.Count; i++)
                                {
                                    // The folder name is lower-cased, so IDs "DE" and "EN" give
                                    // "de_en/metadata.json".
                                    String sName = Path.Combine(m_ProductLangList.LangList[i].LangID_Source.ToLower() + "_" + m_ProductLangList.LangList[i].LangID_Target.ToLower(), "metadata.json");
                                    String sMD = App.DPFF.ReadZipFile(sName);
                                    // A missing or empty metadata file leaves that language's
                                    // placeholder metadata in place.
                                    if (!String.IsNullOrEmpty(sMD))
                                    {
                                        App.DataProvider.m_ProductData[i].BuildMetaData(JsonConvert.DeserializeObject<CProductMetadata>(sMD));
                                        this.m_ProductMetaData[i] = m_ProductData[i].MetaData;
                                    }
                                }
                                this.ResetDictLogic();
                                this.m_UserData.LoadProductSettingsData();
                                this.m_UserData.LoadOverviewData();
                                this.m_UserData.AppGlobalsData.sLastProduct = CurrentProductID;
                                this.m_UserData.SaveAppGlobalsData();
                                // VBTA content is loaded by App.VBTA after the user data and
                                // last-product record have been saved.
                                App.VBTA.LoadProduct();
                            }
                            // Reached by both branches. Listeners of DataProviderNewPackageLoaded
                            // run only after PackageLoaded is true and the list positions and TTS
                            // voices have been reset.
                            this.PackageLoaded = true;
                            App.ListPosData.ResetOnProductLoad();
                            App.TTS.CreateVoicesListByLangID(m_PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower());
                            DataProviderNewPackageLoaded?.Invoke(sID);

                            return true;
                        }
                    }
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            return false;
        }
        /// <summary>
        /// Loads one language of the open package into its slot in the parallel lists. It first
        /// tries JSONDeSerializeAll and otherwise parses the language file from the package zip.
        /// Nothing happens before a package's metadata exists.
        /// </summary>
        public void LoadProductData(int nLangIdx, Boolean bComplete = true)
        {
            try
            {
                if (PackageMetaData != null)
                {
                    // The first call after lists were cleared creates placeholders for every
                    // language, so the indexed assignments below have a slot to fill.
                    if (m_ProductData.Count == 0)
                    {
                        for (int i = 0; i < m_ProductLangList.LangList.Count; i++)
                        {
                            m_ProductData.Add(new CXMLProductReader());
                            m_ProductMetaData.Add(new CProductMetadata());
                            m_ProductItems.Add(new ObservableCollection<CProductItemsListObj>());
                            m_DataPool.Add(new List<CProductDatapoolItem>());
                        }
                    }
                    CXMLProductReader aPR = new CXMLProductReader();
                    if (!aPR.JSONDeSerializeAll(nLangIdx))
                    {
                        CProductLangListObj aLLO = m_ProductLangList.LangList[nLangIdx];
                        Stream aZipStream = App.DPFF.ReadZipStream(aLLO.Filename, true);
                        Stream aDStream = null;
                        // Language files may be stored encrypted or plain. Only encrypted ones are
                        // decrypted, and the raw stream is disposed.
                        if (App.DPFF.IsEncrypted(aZipStream))
                        {
                            aDStream = App.DPFF.EncryptDecrypt(false, aZipStream);
                            aZipStream.Dispose();
                            aZipStream = null;
                        }
                        else
                        {
                            aDStream = aZipStream;
                        }
                        using (StreamReader sr = new StreamReader(aDStream, Encoding.UTF8))
                        {
                            aPR.DataToParse = sr.ReadToEnd();
                        }
                        // With bComplete false only the data pool, metadata and item data are
                        // parsed, not everything ParseAll covers.
                        if (bComplete)
                        {
                            aPR.ParseAll(nLangIdx);
                        }
                        else
                        {
                            aPR.ParseDataPool();
                            aPR.ParseMetaData();
                            aPR.ParseItemData();
                        }
                    }
                    // Runs on every language load, so loading several languages saves the app
                    // globals several times.
                    m_UserData.LoadProductSettingsData();
                    m_UserData.LoadOverviewData();
                    m_UserData.AppGlobalsData.sLastProduct = CurrentProductID;
                    m_UserData.SaveAppGlobalsData();
                    // The slot is filled from the reader's results, and the reader itself is
                    // stored last after its unit and user-data lists are built.
                    m_ProductMetaData[nLangIdx] = aPR.MetaData;
                    m_ProductItems[nLangIdx] = aPR.ProductItems.m_ItemList;
                    m_DataPool[nLangIdx] = aPR.DataPool.m_DataPool;
                    aPR.BuildNewUnitList(nLangIdx);
                    aPR.CreateUserDataList(nLangIdx);
                    aPR.CreateUserDataListSelected(true, nLangIdx);
                    m_ProductData[nLangIdx] = aPR;
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }
        /// <summary>
        /// Stores results loaded elsewhere into an existing slot. The index must already exist, or
        /// the assignment throws into the catch.
        /// </summary>
        public void SetLoadedData(CProductMetadata aMeta, List<CProductDatapoolItem> aDP, ObservableCollection<CProductItemsListObj> aItems, int nLangIdx)
        {
            try
            {
                m_ProductMetaData[nLangIdx] = aMeta;
                m_ProductItems[nLangIdx] = aItems;
                m_DataPool[nLangIdx] = aDP;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }


        /// <summary>
        /// Switches language without loading anything. The data at that index must already have
        /// been loaded by LoadPackage or LoadProductData.
        /// </summary>
        public void ToggleProductLanguage(int nLangIdx)
        {
            try
            {
                m_nLangIdx = nLangIdx;
                m_CurrentLangSourceID = m_ProductLangList.LangList[nLangIdx].LangID_Source;
                m_CurrentLangTargetID = m_ProductLangList.LangList[nLangIdx].LangID_Target;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }

        /// <summary>
        /// Deletes stored files of a product and updates packages.json. Mode 0 removes the whole
        /// folder and the list entry. Mode 1 removes the package data but keeps the entry marked
        /// inactive. Mode 2 removes the package data and the entry. Mode 3 removes only user data.
        /// An ID missing from the list throws into the catch.
        /// </summary>
        public void DeleteProduct(string sPID, int nMode = 0)
        {
            try
            {
                if (InstalledProducts.ProductsList.Count > 0)
                {
                    // 0 = delete entire directory
                    // 1 = delete reactivateable
                    // 2 = delete package
                    // 3 = delete userdata
                    if (nMode == 0)
                    {
                        App.DPFF.DeleteIsolatedStorageDir(sPID);
                    }
                    else if (nMode == 1)
                    {
                        App.DPFF.DeleteIsolatedStorageDir(sPID + "\\productdata");
                    }
                    else if (nMode == 2)
                    {
                        App.DPFF.DeleteIsolatedStorageDir(sPID + "\\productdata");
                    }
                    else if (nMode == 3)
                    {
                        App.DPFF.DeleteIsolatedStorageDir(sPID + "\\userdata");
                    }
                    CVMAAvailableProduct aP = InstalledProducts.GetProductByID(sPID);
                    // The VBTA flag is sent to tracking as a number, so "1" gives 1 and a missing
                    // flag gives 0.
                    int nIsVBTA = (aP.aMetaObj.sIsVBTA != null ? Convert.ToInt32(aP.aMetaObj.sIsVBTA) : 0);
                    if (nMode == 0)
                    {
                        InstalledProducts.ProductsList.RemoveAt(InstalledProducts.GetProductIdxByID(sPID));
                    }
                    else if (nMode == 1)
                    {
                        InstalledProducts.ProductsList[InstalledProducts.GetProductIdxByID(sPID)].bIsActive = false;
                    }
                    else if (nMode == 2)
                    {
                        InstalledProducts.ProductsList.RemoveAt(InstalledProducts.GetProductIdxByID(sPID));
                    }
                    else
                    {

                    }
                    InstalledProducts.WriteFile("packages.json");
                    if (CurrentProductID == sPID)
                    {
                        // Deleting the loaded product also unloads it, so no stale data stays
                        // visible.
                        this.UnloadProduct();
                    }
                    App.Tracking.TrackPackageDeleted(sPID, nIsVBTA);
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }



        // do download requests time controlled
        public void OnTimerTick(int nID)
        {
            try
            {
                if (m_RequestedDownloads != null)
                {
                    Boolean bChange = m_InstalledProducts.FromIso;
                    string sBase, sFile;
                    String sProdName = null;
                    // Starts at -1000 and is set only from catalog data, so without a catalog no
                    // file size matches and nothing counts as complete.
                    double lLength = -1000;
                    List<int> rm = new List<int>();
                    for (int i = 0; i < m_RequestedDownloads.Count; i++)
                    {
                        sFile = m_RequestedDownloads[i];
                        sBase = System.IO.Path.GetFileNameWithoutExtension(sFile);
                        if (!String.IsNullOrEmpty(sBase))
                        {
                            sProdName = null;
                            if(CatalogData.CatalogDataAvailable)
                            {
                                // The product name is quoted for the completion message.
                                sProdName = "\"" + CatalogData.GetCatalogProductByID(sBase).sProductName + "\"";
                                lLength = System.Convert.ToDouble(CatalogData.GetCatalogProductByID(sBase).sSizeInBytes);
                            }
                            if (App.DPFF.GetIsolatedStorageFileSize(sFile) == lLength)
                            {
                                rm.Add(i);
                                if (this.UpdateInstalledProducts(sBase, sFile))
                                {
                                    if (!String.IsNullOrEmpty(sProdName))
                                    {
                                        App.DownloadProvider.ShowPackageDownloadCompletedMessageBox(sProdName);
                                    }
                                }
                            }
                            else
                            {
                                if (m_InstalledProducts.GetProductIdxByID(sBase) < 0)
                                {
                                    this.DownloadProductByID(sBase);
                                    // Restarted entries stay in the list so the next check can
                                    // find them complete.
                                    continue;
                                }
                                CVMAAvailableProduct aAvailableProduct = m_InstalledProducts.GetProductByID(sBase);
                                if ((aAvailableProduct != null) && (aAvailableProduct.bIsInDownload))
                                {
                                    this.DownloadProductByID(sBase);
                                    continue;
                                }
                                else
                                {
                                    rm.Add(i);
                                }
                            }
                        }
                    }
                    try
                    {
                        // Removing from the highest index down keeps the lower indices valid. With
                        // rm [0, 2], index 2 is removed before index 0. The bounds check skips
                        // indices the list no longer has.
                        for (int i = rm.Count - 1; i >= 0; i--)
                        {
                            if (rm[i] < m_RequestedDownloads.Count)
                            {
                                m_RequestedDownloads.RemoveAt(rm[i]);
                                this.WriteRequestedDownloadsList();
                            }
                        }
                    }
                    catch
                    { }
                    rm.Clear();
                    rm = null;
                    // The timer is removed after one pass, so this check runs once per
                    // registration.
                    App.TimerRemoveObject(this, nID);
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }
        /// <summary>
        /// Serialises the pending list to JSON, encrypts it and overwrites requesteddownloads.json,
        /// the same file InitializeDataProvider reads.
        /// </summary>
        private void WriteRequestedDownloadsList()
        {
            try
            {
                string sStr = null;
                sStr = JsonConvert.SerializeObject(this.m_RequestedDownloads);
                MemoryStream aMS = new MemoryStream(Encoding.UTF8.GetBytes(sStr));
                Stream aStream = App.DPFF.EncryptDecrypt(true, aMS);
                aMS.Dispose();
                aMS = null;
                App.DPFF.WriteIsolatedStorageStream("requesteddownloads.json", aStream, true);
                aStream.Dispose();
                aStream = null;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }
        /// <summary>
        /// Removes the first matching entry and saves only when something changed.
        /// </summary>
        public void RemoveDownloadedProduct(string sFile)
        {
            try
            {
                if (m_RequestedDownloads != null)
                {
                    if (m_RequestedDownloads.IndexOf(sFile) > -1)
                    {
                        m_RequestedDownloads.RemoveAt(m_RequestedDownloads.IndexOf(sFile));
                        WriteRequestedDownloadsList();
                    }
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }

        /// <summary>
        /// Ignores names already present, so a file is never listed twice.
        /// </summary>
        public void AddDownloadedProduct(string sFile)
        {
            try
            {
                if (m_RequestedDownloads != null)
                {
                    if (m_RequestedDownloads.IndexOf(sFile) < 0)
                    {
                        m_RequestedDownloads.Add(sFile);
                        WriteRequestedDownloadsList();
                    }
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }

        /// <summary>
        /// Installs a downloaded package. It clears cached per-language JSON for indices 0 and 1,
        /// records the product in packages.json, moves the file into "&lt;pid&gt;\productdata",
        /// unpacks it, drops it from the pending list, and raises the update and install events. It
        /// returns false if the zip cannot be opened or copying fails.
        /// </summary>
        public Boolean UpdateInstalledProducts(string sProductID, string sFile, Boolean bReturnToStartIfNeeded=true, CPackageMetaObj aPackageMetaObj=null)
        {
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    UserData.DeleteFreeTypeUserData($"{i}_metadata.json", sProductID);
                    UserData.DeleteFreeTypeUserData($"{i}_datapool.json", sProductID);
                    UserData.DeleteFreeTypeUserData($"{i}_productitems.json", sProductID);
                }
                // The filter list deleted here belongs to the product loaded right now, not to
                // sProductID.
                App.DataProvider.UserData.DeleteFreeTypeUserData("filterlist.json", App.DataProvider.CurrentProductID);

                // integrate new package
                int nIdx = -1;
                // Metadata passed in takes precedence. Otherwise the catalog entry for the ID is
                // used.
                if (aPackageMetaObj != null)
                {
                    nIdx = m_InstalledProducts.AddProduct(aPackageMetaObj, sFile);
                }
                else
                {
                    nIdx = m_InstalledProducts.AddProduct(CatalogData.GetCatalogProductByID(sProductID), sFile);
                }
                m_InstalledProducts.WriteFile("packages.json");

                // test package to exists and unzip it
                CZipReader aZR = new CZipReader();
                if (aZR != null)
                {
                    try
                    {
                        if (!aZR.OpenPermanentZipFile(sFile, ZipArchiveMode.Read))
                        {
                            return false;
                        }
                        else
                        {
                            aZR = null;
                            // if this product just is loaded and replaced by a new one, first close it, because of changed data
                            Boolean bReopen = (m_CurrentProductID == sProductID);
                            if (bReopen)
                            {
                                App.DPFF.CloseZip();
                            }
                            App.DPFF.CopyIsolatedStorageFile(sFile, sProductID + "\\productdata");
                            App.DPFF.DeleteIsolatedStorageFile(sFile);
                            DoHandleNewDownloadedPackge(sProductID + "\\productdata" + "\\" + sFile);
                            App.DataProvider.RemoveDownloadedProduct(sFile);
                            if (bReopen)
                            {
                                this.LoadPackage(sProductID, true);
                            }
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                // Makes sure package.meta at the new location is stored encrypted.
                App.DPFF.EncryptFileIfNeeded(sProductID + "\\productdata" + "\\" + "package.meta");
                DataProviderPackageupdatedHandler?.Invoke(sProductID);
                DataProviderProductInstalledHandler?.Invoke(sProductID);
                return true;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            return false;
        }

        /// <summary>
        /// Starts a package download only for products in the catalog that are not already
        /// downloading. The "&lt;id&gt;.pkg" entry is saved before the download starts, so an
        /// interrupted download is picked up again by the timer check after the next start.
        /// </summary>
        public async Task DownloadProductByID(string sProductID)
        {
            try
            {
                CPackageMetaObj aPackageMetaObj = null;
                aPackageMetaObj = this.CatalogData.GetCatalogProductByID(sProductID);
                if ((aPackageMetaObj != null)&&(!App.DownloadProvider.FindDownloadByPID(sProductID)))
                {
                    long lTotalBytes = (long)Convert.ToUInt64(aPackageMetaObj.sSizeInBytes);
                    this.AddDownloadedProduct(sProductID + ".pkg");

                    await App.DownloadProvider.Download(this.URL_PACKAGE, aPackageMetaObj.sProductID, "", DownloadType.DLT_Package);
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }


        /// <summary>
        /// Retry handler for timer ID 9, which is registered when the catalog swap fails or the
        /// catalog download failed while online. It runs once and removes itself.
        /// </summary>
        public void OnTimerTickCatalogDL(int nID)
        {
            try
            {
                if (nID == 9)
                {
                    App.TimerRemoveObject(this, nID);
                    m_LastCatalogTime = 0; // Wiederholung nach Fehlschlag: nicht an die Stundensperre binden
                    this.ReadCatalogData();
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }

        /// <summary>
        /// Dispatches finished downloads by type: catalog, package, table of contents and audio. It
        /// is async void, so exceptions after an await are handled only by the catch below.
        /// </summary>
        private async void aDL_DownloadCompleted(object sender, string sProductID, DownloadType aDLType, Boolean bSuccess)
        {
            try
            {
                {
                    if (aDLType == DownloadType.DLT_Catalog)
                    {
                        {
                            bool bEqual = false;
                            // The new catalog is downloaded unencrypted to _catalog.json and
                            // compared as text with the decrypted current catalog.json. The flag
                            // records whether anything changed before the file is swapped in.
                            if (bSuccess && App.DPFF.GetIsolatedStorageFileSize("_catalog.json") > 0)
                            {
                                string sStrOld = App.DPFF.EncryptDecrypt(false, App.DPFF.ReadIsolatedStorageFile("catalog.json"));
                                string sStrNew = App.DPFF.ReadIsolatedStorageFile("_catalog.json");
                                bEqual = (sStrOld == sStrNew);
                                try
                                {
                                    App.DPFF.DeleteIsolatedStorageFile("catalog.json");
                                    App.DPFF.RenameIsolatedStorageFile("_catalog.json", "catalog.json");
                                }
                                catch
                                {
                                    // If the swap fails it is retried one timer interval later
                                    // under ID 9.
                                    App.TimerAddObject(this, new MyTimerEvent(OnTimerTickCatalogDL), 1000, true, 9);
                                }

                            }
                            else
                            {
                                // A failed or empty download is retried only when internet access
                                // is reported.
                                if (App.CheckInternet.HasInternetAccess)
                                {
                                    App.TimerAddObject(this, new MyTimerEvent(OnTimerTickCatalogDL), 1000, true, 9);
                                }
                            }
                            // The catalog is parsed again in every case. Shop lists are refreshed
                            // and CatalogAvailable is raised only when the content differs.
                            Boolean bRet = await ReadCatalogDataHelper();
                            if (bRet)
                            {
                                OperationCompleted?.Invoke(sProductID, aDLType);
                                if (!bEqual)
                                {
                                    await App.Shop.GetProductLists();
                                    InvokeDataProviderEvent(this, DataProviderEventFlags.CatalogAvailable);
                                }
                            }
                        }
                    }
                    else if (aDLType == DownloadType.DLT_Package)
                    {
                        if (bSuccess)
                        {
                            {
                                double dSize = App.DPFF.GetIsolatedStorageFileSize(sProductID + ".pkg");
                                // An empty package file means the download produced nothing
                                // usable, so it is requested again instead of being installed.
                                if (dSize == 0)
                                {
                                    DownloadProductByID(sProductID);
                                    return;
                                }
                                UpdateInstalledProducts(sProductID, sProductID + ".pkg");
                                OperationCompleted?.Invoke(sProductID, aDLType);
                            }
                        }
                        else
                        {
                            // A failed download clears the in-download mark and deactivates the
                            // product unless it was an update, then tells the user.
                            CVMAAvailableProduct aP = InstalledProducts.GetProductByID(sProductID);
                            if (aP != null)
                            {
                                aP.bIsInDownload = false;
                                if (!aP.bIsInUpdate)
                                {
                                    aP.bIsActive = false;
                                }
                                App.ShowMessage(String.Format(App.GetResString("VTA_ShopPage_ProductWidget_Message_DownloadAborted"), aP.sProductName));
                            }
                        }
                    }
                    else if (aDLType == DownloadType.DLT_Toc)
                    {
                        if (bSuccess)
                        {
                            OperationCompleted?.Invoke(sProductID, aDLType);
                        }
                    }
                    else if (aDLType == DownloadType.DLT_Audio)
                    {
                        // Clearing m_nInDownload lets PlayAudio run again. The downloaded file is
                        // played only if no other file was requested in the meantime.
                        m_bAudioDownloadReady = true;
                        m_nInDownload = 0;
                        if (!m_bAudioDownloadCancelled)
                        {
                            PlayAudio(Path.Combine(App.DataProvider.PackageMetaData.PackageMetaData.sProductID, "productdata", "vbtaaudio.mp3"), DataProviderPlayAudioFlags.FromServer);
                        }
                    }
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }

        /// <summary>
        /// Encrypts catalog.json if it is still plain, decrypts it into memory and parses it into
        /// m_CatalogData. It returns whether catalog data is available. Any exception is swallowed
        /// and gives false.
        /// </summary>
        public async Task<Boolean> ReadCatalogDataHelper()
        {
            Boolean bRet = false;
            try
            {
                String sFilename = "catalog.json";
                App.DPFF.EncryptFileIfNeeded(sFilename);
                Stream aMS = App.DPFF.ReadIsolatedStorageStream(sFilename, false);
                if (aMS != null)
                {
                    aMS.Position = 0; 
                    Stream aFileStream = App.DPFF.EncryptDecrypt(false, aMS);
                    aMS.Dispose();
                    aMS = null;

                    aFileStream.Position = 0;
                    using (StreamReader sr = new StreamReader(aFileStream, Encoding.UTF8))
                    {
                        m_CatalogData.DataToParse = sr.ReadToEnd();
                        m_CatalogData.ParseProductData();
                        bRet = m_CatalogData.CatalogDataAvailable;
                    }
                    aFileStream = null;
                }
            }
            catch
            {
            }
            await Task.Delay(1);
            return bRet;
        }

        /// <summary>
        /// Reads the local catalog and requests a fresh one from the server, at most once per hour.
        /// The download completion handler swaps the new file in and parses it again.
        /// </summary>
        public async Task ReadCatalogData()
        {
            try
            {
                int lNow = System.Environment.TickCount;
                if(m_LastCatalogTime > 0)
                {
                    // 3600000 ms is one hour. Last read at 5,000,000 and now 6,000,000 gives
                    // 1,000,000, which is below the limit, so the call returns.
                    if(lNow - m_LastCatalogTime < 3600000)
                    {
                        return;
                    }
                }
                m_LastCatalogTime = lNow;
                Boolean bRet = await ReadCatalogDataHelper();
                if (App.DownloadProvider != null) App.DownloadProvider.DownloadUncrypted(this.URL_CATALOG, "_catalog.json", DownloadType.DLT_Catalog);
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }


        /// <summary>
        /// Returns the catalog size for the product as an int, or 0 when there is no catalog, the
        /// product is unknown or the conversion fails.
        /// </summary>
        public int GetDLTotalBytesFromCatalog(string sProductID)
        {
            try
            {
                if(CatalogData.CatalogDataAvailable)
                {
                    CPackageMetaObj aPackageMetaObj = this.CatalogData.GetCatalogProductByID(sProductID);
                    if (aPackageMetaObj != null)
                    {
                        return Convert.ToInt32(aPackageMetaObj.sSizeInBytes);
                    }
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            return 0;
        }


        public String GetAssetFile()
        {
            return m_sAssetsFile;
        }
        public void SetNewAssetFile(String sAssetsFile)
        {
            m_sAssetsFile = sAssetsFile;
        }

        /// <summary>
        /// On Yes the stored incoming file is handed to HandleIncomingOwnProduct. Any other answer
        /// deletes it from storage.
        /// </summary>
        private void HandleIncomingOwnProduct_MsgBoxCallback(MyMsgBoxResults aResult)
        {
            try
            {
                if (aResult == MyMsgBoxResults.Yes)
                {
                    HandleIncomingOwnProduct(m_incomingFileName);
                }
                else
                {
                    App.DPFF.DeleteIsolatedStorageFile(m_incomingFileName);
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }

        public void HandleIncomingOwnProductWithQuestion(String incomingFileName)
        {
        }

        public Boolean HandleIncomingOwnProduct(String incomingFileName)
        {
            return false;
        }

        public int GetOwnProductsCount()
        {
            return 0;
        }

        public Boolean IsOwnProductAlreadyHere(String sID)
        {
            return false;
        }
        /// <summary>
        /// Accepts exactly the ten strings "0.0" to "0.9". "1.0" or "0.10" are rejected.
        /// </summary>
        public Boolean IsOwnProductVersionLegal(String sVer)
        {
            return ((sVer == "0.0") || (sVer == "0.1") || (sVer == "0.2") || (sVer == "0.3") || (sVer == "0.4") || (sVer == "0.5") || (sVer == "0.6") || (sVer == "0.7") || (sVer == "0.8") || (sVer == "0.9"));
        }

        /// <summary>
        /// Replaces each of the characters \ / ? * : | &lt; &gt; and double quote with an
        /// underscore. "a/b:c" gives "a_b_c".
        /// </summary>
        private String MakeFilenameCompatible(String sString)
        {
            String sRet = sString;
            sRet = sRet.Replace(@"\", @"_");
            sRet = sRet.Replace(@"/", @"_");
            sRet = sRet.Replace(@"?", @"_");
            sRet = sRet.Replace(@"*", @"_");
            sRet = sRet.Replace(@":", @"_");
            sRet = sRet.Replace(@"|", @"_");
            sRet = sRet.Replace(@"<", @"_");
            sRet = sRet.Replace(@">", @"_");
            sRet = sRet.Replace("\"", @"_");
            return sRet;
        }


        /// <summary>
        /// Plays a sound from the source chosen by Flags. For VBTA packages with server audio,
        /// files are first downloaded to "&lt;pid&gt;/productdata/vbtaaudio.mp3", and the
        /// completion handler calls back here with FromServer. Offline, it shows a one-time notice
        /// and speaks sTextToSpeak through TTS if the saved voice exists.
        /// </summary>
        public void PlayAudio(String sFile, DataProviderPlayAudioFlags Flags, String sTextToSpeak=null)
        {
            try
            {
                // While a server audio download is younger than 10 seconds every request returns.
                // A request for a different file also marks the running download as cancelled so
                // it is not played.
                if (m_nInDownload > 0)
                {
                    if (System.Environment.TickCount - m_nInDownload < 10000)
                    {
                        if (m_sCurrentDownloadingAudio != sFile)
                        {
                            m_bAudioDownloadCancelled = true;
                        }
                        return;
                    }
                }
                if (!String.IsNullOrEmpty(sFile))
                {
                    if (App.DataProvider.IsVBTA)
                    {
                        if (App.VBTA.ServerAudio)
                        {
                            if (Flags != DataProviderPlayAudioFlags.FromServer)
                            {
                                if (!App.HasInternet)
                                {
                                    if (!m_bServerAudioMessageSeen)
                                    {
                                        m_bServerAudioMessageSeen = true;
                                        App.ShowMessage(App.GetResString("VTA_Verben_Audio_Dialog_NotConnected_Message"), App.GetResString("VTA_Verben_Audio_Dialog_NotConnected_Title"));
                                    }
                                    if (App.TTS.IsTTSAvailable())
                                    {
                                        if (App.TTS.ListVoices.IndexOf(App.DataProvider.UserData.ProductSettingsData.TTSVoice) > -1)
                                        {
                                            App.TTS.Speak(sTextToSpeak, App.DataProvider.UserData.ProductSettingsData.TTSVoice);
                                        }
                                    }
                                    return; 
                                }
                                else
                                {
                                    // The downloaded file itself is not requested again. Any other
                                    // name starts a download or waits for one.
                                    if (Path.GetFileName(sFile).ToLower() != "vbtaaudio.mp3")
                                    {
                                        // download must be started
                                        if (m_sCurrentDownloadingAudio != sFile) 
                                        {
                                            m_sCurrentDownloadingAudio = sFile;
                                            m_bAudioDownloadReady = false;
                                            if (App.DownloadProvider != null)
                                            {
                                                m_AudioPlayer.Stop();
                                                App.DownloadProvider.DownloadUncrypted(App.DataProvider.URL_PACKAGE + "/" + App.DataProvider.PackageMetaData.PackageMetaData.sAudioPath + sFile, Path.Combine(App.DataProvider.PackageMetaData.PackageMetaData.sProductID, "productdata", "vbtaaudio.mp3"), DownloadType.DLT_Audio);
                                                m_nInDownload = System.Environment.TickCount;
                                                m_bAudioDownloadCancelled = false;
                                            }
                                            // The first request only starts the download and
                                            // returns. Playback happens when the completion
                                            // handler calls back.
                                            return;
                                        }
                                        // download is running
                                        if (m_sCurrentDownloadingAudio == sFile)
                                        {
                                            // Repeated requests for the same file return silently
                                            // until the download is ready.
                                            if (!m_bAudioDownloadReady)
                                            {
                                                return;
                                            }
                                        }
                                        // dowload ready handle it
                                        if (m_sCurrentDownloadingAudio == sFile)
                                        {
                                            if (m_bAudioDownloadReady)
                                            {
                                                // Once ready, the request is redirected to the local
                                                // downloaded copy.
                                                Flags = DataProviderPlayAudioFlags.FromServer;
                                                sFile = Path.Combine(App.DataProvider.PackageMetaData.PackageMetaData.sProductID, "productdata", "vbtaaudio.mp3");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    Stream aMS = null;
                    // Resource files are read by plain name. Storage and zip reads prefix the
                    // current sound path. Server audio uses the path as given.
                    if (Flags == DataProviderPlayAudioFlags.FromResource)
                    {
                        aMS = App.DPFF.ReadFile(sFile);
                    }
                    else if (Flags == DataProviderPlayAudioFlags.FromIso)
                    {
                        aMS = App.DPFF.ReadIsolatedStorageStream(App.DPFF.GetCurrentSoundPath() + sFile, true);
                    }
                    else if (Flags == DataProviderPlayAudioFlags.FromZip)
                    {
                        aMS = App.DPFF.ReadZipStream(App.DPFF.GetCurrentSoundPath() + sFile, true);
                    }
                    else if (Flags == DataProviderPlayAudioFlags.FromServer)
                    {
                        aMS = App.DPFF.ReadIsolatedStorageStream(sFile, true);
                    }
                    if (aMS != null)
                    {
                        // Any running sound stops even when the new stream is empty. Only a
                        // non-empty stream is loaded and played.
                        m_AudioPlayer.Stop();
                        if (aMS.Length > 0)
                        {
                            m_AudioPlayer.Load(aMS);
                            m_AudioPlayer.Play();
                        }
                    }
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }
        /// <summary>
        /// Plays a random right or wrong feedback sound. sResName is checked only for being
        /// non-empty. The resource name template has its "x" replaced by a number from 1 to the
        /// count.
        /// </summary>
        public void PlayAudio(String sResName, Boolean bCorrect, DataProviderPlayAudioFlags Flags)
        {
            try
            {
                if (!String.IsNullOrEmpty(sResName))
                {
                    String sSnd = null;
                    int nCnt = 0;
                    if (bCorrect)
                    {
                        sSnd = (String)Application.Current.Resources["VTA_Main_Audio_Yes"];
                        // The count is stored as a double resource and cast to int. A count of 3
                        // lets Next(3) return 0 to 2, which gives file numbers 1 to 3.
                        nCnt = (int)((double)Application.Current.Resources["VTA_Main_Audio_Yes_Count"]);
                    }
                    else
                    {
                        sSnd = (String)Application.Current.Resources["VTA_Main_Audio_No"];
                        nCnt = (int)((double)Application.Current.Resources["VTA_Main_Audio_No_Count"]);
                    }
                    sSnd = sSnd.Replace("x", (App.Random.Next(nCnt) + 1).ToString());
                    PlayAudio(sSnd, Flags);
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
        }

        public Boolean IsAudioPlaying()
        {
            try
            {
                return m_AudioPlayer.IsPlaying;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            return false;
        }
        public void StopAudio()
        {
            m_AudioPlayer.Stop();
        }

        /// <summary>
        /// Buys a product through the shop and returns the shop's result. On success it turns an
        /// installed demo into the full product, re-registers it, downloads the package and tracks
        /// either a demo conversion or a purchase.
        /// </summary>
        public async Task<Boolean> BuyProduct(String sPID)
        {
            try
            {
                Boolean bRet = await App.Shop.Buy(sPID);
                if (bRet)
                {
                    Boolean bIsConversion = false;
                    if (CurrentProductID == sPID + "_demo")
                    {
                        this.UnloadProduct();
                    }
                    // An existing "<pid>_demo" folder replaces the product folder. Renaming keeps
                    // the demo's user data under the full product ID.
                    if(App.DPFF.ExistsIsolatedStorageDir(sPID + "_demo"))
                    {
                        bIsConversion = true;
                        App.DPFF.DeleteIsolatedStorageDir(sPID);
                        App.DPFF.RenameIsolatedStorageDir(sPID + "_demo", sPID);
                    }
                    InstalledProducts.RemoveProduct(sPID + "_demo");
                    // The demo entry is removed and the catalog entry is added with the package
                    // file name "<pid>.pkg" before the download starts.
                    InstalledProducts.AddProduct(CatalogData.GetCatalogProductByID(sPID), sPID+".pkg", true);
                    await DownloadProductByID(sPID);
                    CPackageMetaObj aPMO = App.DataProvider.CatalogData.GetCatalogProductByID(sPID);
                    int nIsVBTA = (aPMO.sIsVBTA != null ? Convert.ToInt32(aPMO.sIsVBTA) : 0);
                    if(bIsConversion)
                    {
                        App.Tracking.TrackDemoConversion(sPID, nIsVBTA, App.Shop.GetPriceByProductID(sPID));
                    }
                    else
                    {
                        App.Tracking.TrackPurchase(sPID, nIsVBTA, App.Shop.GetPriceByProductID(sPID));
                    }

                }
                return bRet;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            return false;
        }

        /// <summary>
        /// Caches a bitmap under a name. Entries with a null bitmap or cache mode None are ignored.
        /// Names are not de-duplicated.
        /// </summary>
        public void ImageCacheList_Add(String sName, SKBitmap aBmp, SKSize aSize, ImageCacheModeFlags aCacheMode, long lFileSize)
        {
            m_MRE.WaitOne();
            try
            {
                if ((aBmp != null) && (aCacheMode != ImageCacheModeFlags.None))
                {
                    m_ImageCacheList.Add(new ImageCacheObj { aBmp = aBmp, aSize = aSize, sName = sName, aCacheMode = aCacheMode, lFileSize = lFileSize });
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            // Released after the catch as well, so a failing add does not leave the lock held.
            m_MRE.Set();
        }
        /// <summary>
        /// Returns the first entry with a matching name, or null. Because adds do not de-duplicate,
        /// the oldest entry wins.
        /// </summary>
        public ImageCacheObj ImageCacheList_Get(String sName)
        {
            m_MRE.WaitOne();
            try
            {
                ImageCacheObj aRet = m_ImageCacheList.FirstOrDefault(x => x.sName == sName);
                // The lock is released before returning inside try. The later Set runs only after
                // an exception.
                m_MRE.Set();
                return aRet;
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            m_MRE.Set();
            return null;
        }

        /// <summary>
        /// Disposes every bitmap of the given cache mode and then removes those entries. Other
        /// modes stay cached.
        /// </summary>
        public  void ImageCacheList_RemoveCached(ImageCacheModeFlags aValue)
        {
            m_MRE.WaitOne();
            try
            {
                List<ImageCacheObj> aRet = m_ImageCacheList.Where(x => x.aCacheMode == aValue).ToList();
                if (aRet != null)
                {
                    for (int i = 0; i < aRet.Count; i++)
                    {
                        // Each bitmap is reset and disposed, and its name cleared, so holders of
                        // the entry object no longer find a usable image.
                        aRet[i].aBmp.IsVolatile = true;
                        aRet[i].aBmp.Reset();
                        aRet[i].aBmp.Dispose();
                        aRet[i].aBmp = null;
                        aRet[i].sName = null;
                    }
                    m_ImageCacheList.RemoveAll(x => x.aCacheMode == aValue);
                    // A full collection is forced right after the removal to return the bitmap
                    // memory.
                    System.GC.Collect();
                }
            }
            catch (Exception aException)
            {
                App.HandleError(aException);
            }
            m_MRE.Set();
        }

    }
}
