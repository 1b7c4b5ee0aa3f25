/*
 * Holds the app's global services as static properties, built one after another in the
 * constructor. Each step has its own try block, so a service that fails stays null while the rest
 * still start, and callers therefore reach services through null checks. The constructor also
 * merges resource dictionaries chosen by device type and orientation. Size changes of the root
 * page swap those dictionaries and then notify weakly held orientation handlers. Lifecycle
 * callbacks open and close tracked sessions, and static wrappers forward navigation, timer,
 * message and resource calls, most of them routing exceptions to HandleError, which logs through
 * DPFF.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using Xamarin.Forms;

namespace VTA
{
    public partial class App : Application
    {
        #region TYPES

        // Zähler für erzeugte/zerstörte Controls (Diagnose, landet im errorlog.txt)
        public enum AppObjects
        {
            /// <summary>
            /// Each name indexes one slot of m_AppObjects through its int value, so the members
            /// must stay numbered from 0 upward without gaps.
            /// </summary>
            SV,
            LV,
            Frames,
            Images,
            PBC,
            PBCL,
            Labels,
            BSC,
            Grids,
            Stacks
        }

        #endregion

        #region MEMBERS

        /// <summary>
        /// Null if its construction failed, in which case the timer wrappers do nothing.
        /// </summary>
        private static CMyTimer m_Timer;
        private static CMyMsgBox m_MsgBox;
        // schwach gehalten: Controls melden sich erst in ihrem Finalizer ab, die Liste darf sie nicht am Leben halten
        private static readonly List<KeyValuePair<WeakReference, MethodInfo>> m_OrientationChanged = new List<KeyValuePair<WeakReference, MethodInfo>>();
        /// <summary>
        /// Guards m_OrientationChanged; raising copies the list under this lock and invokes the
        /// handlers outside it.
        /// </summary>
        private static readonly object m_OrientationLock = new object();
        /// <summary>
        /// Serialises writes to the log file across threads.
        /// </summary>
        private static readonly object m_LogLock = new object();
        /// <summary>
        /// One counter per AppObjects member, sized from the enum, changed only through
        /// Interlocked.
        /// </summary>
        private static readonly int[] m_AppObjects = new int[Enum.GetValues(typeof(AppObjects)).Length];
        /// <summary>
        /// Per-thread guard: an error raised while an error is being logged on the same thread is
        /// dropped instead of recursing, while other threads can still log at the same time.
        /// </summary>
        [ThreadStatic]
        private static bool m_bInHandleError;

        /// <summary>
        /// The page and controls dictionaries currently merged into Resources, kept so SetResDicts
        /// can remove exactly these before adding their replacements.
        /// </summary>
        private ResourceDictionary m_PageResDict;
        private ResourceDictionary m_ControlsResDict;

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Each service is set once in the constructor and stays null if its step threw, which is
        /// why callers use null-conditional access.
        /// </summary>
        public static CDataProvider DataProvider { get; private set; }
        public static CDataProviderFileFuncs DPFF { get; private set; }
        public static CDownloadProvider DownloadProvider { get; private set; }
        public static CEncrypter Encrypter { get; private set; }
        public static CResManager ResManager { get; private set; }
        public static CCheckInternet CheckInternet { get; private set; }
        public static CListPosData ListPosData { get; private set; }
        public static CTTSWrapper TTS { get; private set; }
        public static CVBTABase VBTA { get; private set; }
        public static CTrackingSetting TrackingSettings { get; private set; }
        public static CTracking Tracking { get; private set; }
        public static CImpressum Impressum { get; private set; }
        public static CShop Shop { get; private set; }
        public static CNaviHelper NaviHelper { get; private set; }
        public static VTA_BasePage RootFrame { get; private set; }
        public static Random Random { get; private set; }

        /// <summary>
        /// Stays Undefined only if the constructor's resource step fails before SetResDicts stores
        /// the start orientation.
        /// </summary>
        public static global::Orientation.DeviceOrientations Orientation { get; private set; } = global::Orientation.DeviceOrientations.Undefined;

        // erste Seite nach dem Start (None = VTA_MyProductsPage)
        public static PageType StartPage { get; set; } = PageType.None;
        public static CNaviParamsObj StartParams { get; set; }

        // Dauer der Kartenanimationen in ms
        public static uint AnimationTime { get; } = 250;

        public static bool HasInternet
        {
            // False while CheckInternet is missing, so a failed constructor step reads as offline.
            get { return CheckInternet != null && CheckInternet.HasInternetAccess; }
        }

        #endregion

        #region CTOR

        /// <summary>
        /// Every step is wrapped separately: an exception is logged and the next service is still
        /// built. Failures before DPFF exists reach only the debug output, because HandleError
        /// needs DPFF to write the log file.
        /// </summary>
        public App()
        {
            // Ressourcen zuerst: die Controls lesen Application.Current.Resources schon im Konstruktor
            try
            {
                Resources = new ResourceDictionary();
                Resources.MergedDictionaries.Add(new GlobalResDict());
                SetResDicts(GetStartOrientation());
            }
            catch (Exception ex) { HandleError(ex); }

            try { Random = new Random(); } catch (Exception ex) { HandleError(ex); }
            try { m_Timer = new CMyTimer(); } catch (Exception ex) { HandleError(ex); }
            try { ResManager = new CResManager(); } catch (Exception ex) { HandleError(ex); }
            try { m_MsgBox = new CMyMsgBox(); } catch (Exception ex) { HandleError(ex); }
            try { Encrypter = new CEncrypter(); } catch (Exception ex) { HandleError(ex); }
            try { DPFF = new CDataProviderFileFuncs(); } catch (Exception ex) { HandleError(ex); }
            try { DownloadProvider = new CDownloadProvider(); } catch (Exception ex) { HandleError(ex); }
            // NaviHelper vor InitializeDataProvider: VTA_UserWordsImportOld fragt dort schon NaviHelper.CurPageType ab
            try { NaviHelper = new CNaviHelper(this); } catch (Exception ex) { HandleError(ex); }
            try
            {
                // The server override is applied right after construction, so the URLs are already
                // rewritten when InitializeDataProvider runs.
                DataProvider = new CDataProvider("");
                SetServerAddress(Environment.GetEnvironmentVariable("VTA_SERVER"));
            }
            catch (Exception ex) { HandleError(ex); }
            try { CheckInternet = new CCheckInternet(); } catch (Exception ex) { HandleError(ex); }
            // Skipped through ?. if the DataProvider step threw.
            try { DataProvider?.InitializeDataProvider(); } catch (Exception ex) { HandleError(ex); }
            try { ListPosData = new CListPosData(); } catch (Exception ex) { HandleError(ex); }
            try { TTS = new CTTSWrapper(); } catch (Exception ex) { HandleError(ex); }
            try { VBTA = new CVBTABase(); } catch (Exception ex) { HandleError(ex); }
            try { TrackingSettings = new CTrackingSetting(); } catch (Exception ex) { HandleError(ex); }
            try { Tracking = new CTracking(); } catch (Exception ex) { HandleError(ex); }
            try { Impressum = new CImpressum(); } catch (Exception ex) { HandleError(ex); }
            try
            {
                // Initialize runs after the assignment, so Shop stays set even when Initialize
                // throws.
                Shop = new CShop();
                Shop.Initialize();
            }
            catch (Exception ex) { HandleError(ex); }
            try
            {
                // The size handler is attached before the page becomes MainPage, so the first
                // layout pass can already switch dictionaries if its proportions differ from the
                // start guess.
                RootFrame = new VTA_BasePage(new CNaviParamsObj());
                RootFrame.SizeChanged += RootFrame_SizeChanged;
                MainPage = RootFrame;
            }
            catch (Exception ex) { HandleError(ex); }
        }

        #endregion

        #region LIFECYCLE

        protected override void OnStart()
        {
            try
            {
                // OnResume reuses this method, so each resume opens a new session that the next
                // OnSleep closes.
                Tracking?.TrackSessionStart();
                RootFrame?.SessionStarted();
            }
            catch (Exception ex) { HandleError(ex); }
        }

        protected override void OnResume()
        {
            OnStart();
        }

        protected override void OnSleep()
        {
            try
            {
                // The page is told first, then tracking ends the session, and the globals are
                // saved last; an exception skips the remaining steps.
                RootFrame?.SessionEnded();
                Tracking?.TrackSessionEnd();
                DataProvider?.UserData?.SaveAppGlobalsData();
            }
            catch (Exception ex) { HandleError(ex); }
        }

        #endregion

        #region SERVER

        //════════════════════════════════════════
        // VTA_SERVER (z.B. "http://127.0.0.1:5080") ersetzt Schema, Host und Port der Paketserver-URLs
        //════════════════════════════════════════
        private static void SetServerAddress(string sServer)
        {
            // Without the variable, the package URLs keep the values CDataProvider gave them.
            if (string.IsNullOrEmpty(sServer) || DataProvider == null)
                return;
            // Trimmed because the kept remainder of each URL begins with its path, including the
            // leading slash.
            sServer = sServer.TrimEnd('/');
            // A URL that is not absolute makes Uri throw; the remaining assignments are then
            // skipped and the constructor logs the error.
            DataProvider.URL_BASE = ReplaceServer(DataProvider.URL_BASE, sServer);
            DataProvider.URL_CATALOG = ReplaceServer(DataProvider.URL_CATALOG, sServer);
            DataProvider.URL_PACKAGE = ReplaceServer(DataProvider.URL_PACKAGE, sServer);
            DataProvider.URL_TOC = ReplaceServer(DataProvider.URL_TOC, sServer);
        }

        private static string ReplaceServer(string sURL, string sServer)
        {
            // Only the length of the scheme-host-port prefix is used. If that prefix is 21
            // characters long, the first 21 characters of sURL are replaced by sServer, and path
            // and query stay unchanged.
            string sAuthority = new Uri(sURL).GetLeftPart(UriPartial.Authority);
            return sServer + sURL.Substring(sAuthority.Length);
        }

        #endregion

        #region ORIENTATION

        private static global::Orientation.DeviceOrientations GetStartOrientation()
        {
            try
            {
                // Zero sizes and exceptions fall back to Portrait. A square display also counts as
                // Portrait, because only Width > Height selects Landscape.
                var aInfo = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
                if (aInfo.Width > 0 && aInfo.Height > 0)
                    return aInfo.Width > aInfo.Height ? global::Orientation.DeviceOrientations.Landscape : global::Orientation.DeviceOrientations.Portrait;
            }
            catch (Exception ex) { HandleError(ex); }
            return global::Orientation.DeviceOrientations.Portrait;
        }

        //════════════════════════════════════════
        // eine Seiten- und eine Controls-Ressource passend zu Gerät und Ausrichtung
        //════════════════════════════════════════
        private void SetResDicts(global::Orientation.DeviceOrientations aOrientation)
        {
            // Stored before the phone early return, so on phones Orientation still follows the
            // device although the dictionaries stay the same.
            Orientation = aOrientation;
            bool bLandscape = aOrientation == global::Orientation.DeviceOrientations.Landscape;

            ResourceDictionary aPageDict;
            ResourceDictionary aControlsDict;
            // Tablets get separate landscape and portrait dictionaries, built fresh on every
            // switch.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                aPageDict = bLandscape ? (ResourceDictionary)new TabletResDict_L() : new TabletResDict_P();
                aControlsDict = bLandscape ? (ResourceDictionary)new ControlsResDict_Tablet_L() : new ControlsResDict_Tablet_P();
            }
            else
            {
                // Phone: ein Satz für beide Ausrichtungen
                if (m_PageResDict != null)
                    return;
                aPageDict = new PhoneResDict();
                aControlsDict = new ControlsResDict_Phone();
            }

            // The old pair is removed before the new pair is added, so only one page dictionary
            // and one controls dictionary are merged at a time.
            if (m_PageResDict != null)
                Resources.MergedDictionaries.Remove(m_PageResDict);
            if (m_ControlsResDict != null)
                Resources.MergedDictionaries.Remove(m_ControlsResDict);
            m_PageResDict = aPageDict;
            m_ControlsResDict = aControlsDict;
            Resources.MergedDictionaries.Add(m_PageResDict);
            Resources.MergedDictionaries.Add(m_ControlsResDict);
        }

        private void RootFrame_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                var aPage = sender as VisualElement;
                // Layout passes before the page has a size are ignored.
                if (aPage == null || aPage.Width <= 0 || aPage.Height <= 0)
                    return;

                var aNew = aPage.Width > aPage.Height ? global::Orientation.DeviceOrientations.Landscape : global::Orientation.DeviceOrientations.Portrait;
                // Compared with the last stored value, so handlers fire only when the proportions
                // actually flip, not on every resize.
                if (aNew == Orientation)
                    return;

                // Dictionaries are swapped before handlers run, so handlers read resources for the
                // new orientation.
                SetResDicts(aNew);
                RaiseOrientationChanged(this);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        private static void RaiseOrientationChanged(object sender)
        {
            List<KeyValuePair<WeakReference, MethodInfo>> aHandlers;
            lock (m_OrientationLock)
            {
                // Entries whose target has been collected are dropped here. A handler on a static
                // method has a null target that is never alive, so it is removed and never called.
                m_OrientationChanged.RemoveAll(x => !x.Key.IsAlive);
                // The copy lets handlers add or remove registrations while the loop runs without
                // changing the list being iterated.
                aHandlers = new List<KeyValuePair<WeakReference, MethodInfo>>(m_OrientationChanged);
            }
            foreach (KeyValuePair<WeakReference, MethodInfo> aHandler in aHandlers)
            {
                // A delegate is rebuilt per call from the stored target and method; a handler that
                // throws is logged and the rest still run.
                try
                {
                    // Target is read once into a local, which keeps it alive between the null
                    // check and the call.
                    object aTarget = aHandler.Key.Target;
                    if (aTarget != null)
                        ((global::VTA.EventHandler)Delegate.CreateDelegate(typeof(global::VTA.EventHandler), aTarget, aHandler.Value))(sender, EventArgs.Empty);
                }
                catch (Exception ex) { HandleError(ex); }
            }
        }

        public static void AddOrientationChangedHandler(global::VTA.EventHandler aHandler)
        {
            if (aHandler == null)
                return;
            // RemoveOrientationChangedHandler takes the same lock again, which Monitor allows on
            // the thread that already owns it.
            lock (m_OrientationLock)
            {
                // nicht doppelt eintragen (Seiten melden sich in OnAppearing an)
                RemoveOrientationChangedHandler(aHandler);
                // Registration holds no strong reference to the target, so the caller must keep
                // that object alive for its handler to keep firing.
                m_OrientationChanged.Add(new KeyValuePair<WeakReference, MethodInfo>(new WeakReference(aHandler.Target), aHandler.Method));
            }
        }

        public static void RemoveOrientationChangedHandler(global::VTA.EventHandler aHandler)
        {
            if (aHandler == null)
                return;
            lock (m_OrientationLock)
            {
                // Matches by both target and method, so the same method registered on another
                // instance stays in place.
                m_OrientationChanged.RemoveAll(x => x.Key.Target == aHandler.Target && x.Value == aHandler.Method);
            }
        }

        #endregion

        #region NAVIGATION

        //════════════════════════════════════════
        // bForward wird von den Aufrufern als "zurück" benutzt (Richtung der Animation), bIsReplacement hat keine Entsprechung
        //════════════════════════════════════════
        public static void Navigate(PageType aTarget, CNaviParamsObj aParam, bool bForceNew = false, bool bClearStack = false, bool bIsReplacement = false, bool bForward = false, bool bShowInfoBox = true)
        {
            try
            {
                NaviHelper?.Navigate(aTarget, aParam, bForceNew, bClearStack, bForward, bShowInfoBox);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        /// <summary>
        /// Like the other navigation wrappers, this does nothing before NaviHelper exists and logs
        /// instead of throwing.
        /// </summary>
        public static void NavigateBack()
        {
            try
            {
                NaviHelper?.NavigateBack();
            }
            catch (Exception ex) { HandleError(ex); }
        }

        public static void NavigateReload()
        {
            try
            {
                NaviHelper?.Reload();
            }
            catch (Exception ex) { HandleError(ex); }
        }

        public static void NavigateCompleted(PageType aPageType)
        {
            try
            {
                NaviHelper?.NavigateCompleted(aPageType);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        #endregion

        #region ERRORS_AND_DIAGNOSTICS

        //════════════════════════════════════════
        // zentrale Fehlerbehandlung: wirft nie, schreibt errorlog.txt
        //════════════════════════════════════════
        public static void HandleError(Exception e)
        {
            if (e == null)
                return;
            // An exception of type ArgumentNullException with message "x" is logged as
            // "ArgumentNullException: x", followed by CRLF and its stack trace.
            HandleError(e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
        }

        public static void HandleError(string sMsg)
        {
            if (m_bInHandleError)
                return;
            m_bInHandleError = true;
            try
            {
                // Debug output comes first, so the message is visible even before DPFF exists or
                // when the file write fails.
                Debug.WriteLine("VTA error: " + sMsg);
                // Read once into a local so the null check and the call see the same instance.
                var aDPFF = DPFF;
                if (aDPFF != null)
                {
                    lock (m_LogLock)
                    {
                        aDPFF.WriteLogFile(sMsg);
                    }
                }
            }
            catch { }
            finally
            {
                // Cleared in finally, so a failed write does not leave this thread's logging
                // switched off.
                m_bInHandleError = false;
            }
        }

        public static void DebugOut(object sender, string sText)
        {
            try
            {
                // Prefixes the sender's type name; a null sender leaves only ": " before the text.
                Debug.WriteLine((sender != null ? sender.GetType().Name : "") + ": " + sText);
            }
            catch { }
        }

        public static void DoHandleAppObjects(AppObjects aType, bool bCreated)
        {
            try
            {
                // The cast indexes the counter array; a value outside the enum throws and is
                // swallowed, so counting never disturbs the caller.
                if (bCreated)
                    Interlocked.Increment(ref m_AppObjects[(int)aType]);
                else
                    Interlocked.Decrement(ref m_AppObjects[(int)aType]);
            }
            catch { }
        }

        public static string GetAppObjectsAsString()
        {
            var aSB = new StringBuilder();
            try
            {
                foreach (AppObjects aType in Enum.GetValues(typeof(AppObjects)))
                {
                    // Volatile.Read gives each counter's latest value. The result looks like "SV:
                    // 3  LV: 0  Frames: 12", and TrimEnd drops the trailing two spaces.
                    aSB.Append(aType).Append(": ").Append(Volatile.Read(ref m_AppObjects[(int)aType])).Append("  ");
                }
            }
            catch { }
            return aSB.ToString().TrimEnd();
        }

        public static string GetMemAsString()
        {
            try
            {
                // No collection is forced, and integer division truncates, so 1,500,000 bytes
                // shows as "Mem: 1464 KB".
                return "Mem: " + (GC.GetTotalMemory(false) / 1024) + " KB";
            }
            catch { }
            return "";
        }

        #endregion

        #region TIMER

        public static void TimerAddObject(object aObj, MyTimerEvent aEvent, double dInterval, bool bSingleEvent = true, int nID = 1)
        {
            try
            {
                // Forwarded unchanged; when the timer failed to build, all three timer calls do
                // nothing.
                m_Timer?.AddObject(aObj, aEvent, dInterval, bSingleEvent, nID);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        public static void TimerRemoveObject(object aObj, int nID = 1)
        {
            try
            {
                m_Timer?.RemoveObject(aObj, nID);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        public static void TimerRemoveAll(object aObj)
        {
            try
            {
                m_Timer?.RemoveAll(aObj);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        #endregion

        #region MESSAGES

        public static void ShowMessage(string sText, string sCaption = null, MyMsgBoxButtons aButtons = MyMsgBoxButtons.OK, Action<MyMsgBoxResults> aCallback = null, bool bIsError = false)
        {
            try
            {
                // A null caption becomes the app name; if m_MsgBox is missing, nothing is shown.
                m_MsgBox?.Show(sText, sCaption ?? GetAppName(), aButtons, aCallback, bIsError);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        public static void ShowMessage(string sText, string sCaption, bool bIsError)
        {
            ShowMessage(sText, sCaption, MyMsgBoxButtons.OK, null, bIsError);
        }

        #endregion

        #region RESOURCES

        public static string GetAppName()
        {
            return "Vokabeltrainer";
        }

        public static string GetResString(string sID, bool bReplace = true)
        {
            try
            {
                // Returns "" instead of throwing when ResManager is missing or fails.
                if (ResManager != null)
                    return ResManager.GetResString(sID, bReplace);
            }
            catch (Exception ex) { HandleError(ex); }
            return "";
        }

        public static Color GetResColor(string sName)
        {
            try
            {
                if (ResManager != null)
                    return ResManager.GetResColor(sName);
            }
            catch (Exception ex) { HandleError(ex); }
            // Fallback when ResManager is missing or throws: a grey level of 0, which is black.
            return new Color(0);
        }

        // Schlüssel und IV (base64) für CEncrypter, aus AppResources.resx
        public static string GetString(AppStringResources aID)
        {
            // The enum member's name is the resource key, e.g. APP_KEY, and bReplace is false, so
            // the value is requested raw.
            return GetResString(aID.ToString(), false);
        }

        public static double GetNamedSize(NamedSize aSize, Type aTargetType)
        {
            try
            {
                // Falls back to 14 if the platform lookup throws.
                return Device.GetNamedSize(aSize, aTargetType);
            }
            catch (Exception ex) { HandleError(ex); }
            return 14;
        }

        public static float GetDensity()
        {
            try
            {
                double dDensity = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
                // A density of 0 or less, or an exception, gives 1.0, so the result is always
                // positive and safe to divide by.
                if (dDensity > 0)
                    return (float)dDensity;
            }
            catch (Exception ex) { HandleError(ex); }
            return 1.0f;
        }

        #endregion

        #region PRODUCTS

        //════════════════════════════════════════
        // bindet gekaufte Pakete an diese Installation (UUID aus appglobals.json)
        //════════════════════════════════════════
        public static void DoCheckDeviceID()
        {
            try
            {
                // Any missing link in the chain yields null, and a null or empty UUID skips the
                // check.
                string sDevID = DataProvider?.UserData?.AppGlobalsData?.sUUID;
                if (!string.IsNullOrEmpty(sDevID))
                    DataProvider.InstalledProducts?.CheckDeviceID(sDevID);
            }
            catch (Exception ex) { HandleError(ex); }
        }

        public static void DoCheckLegalProducts()
        {
            try
            {
                // Does nothing if DataProvider or its InstalledProducts is missing.
                DataProvider?.InstalledProducts?.CheckLegalProducts();
            }
            catch (Exception ex) { HandleError(ex); }
        }

        #endregion
    }
}
