/*
 * Collects app analytics events, queues them on the device and uploads them in batches to a
 * tracking endpoint, while three purchase- and demo-related calls also log an event straight away
 * through the AppsFlyer SDK. The constructor starts an asynchronous setup that loads the saved
 * queue, gathers device and app details, waits for the tracking settings and schedules a device
 * event for when the root frame exists. The public Track* methods encode their arguments as a
 * '#'-separated parameter string and hand it to TrackEvent, which stamps the record with UTC time,
 * appends it to the shared queue and saves the queue. Once the queue reaches the batch size and
 * the device is online, TrackEvent cuts batches from the front of the queue. BuildBulkString turns
 * each batch into a Records array of Base64-encoded JSON records, and a batch whose upload fails
 * goes back to the front of the queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using Xamarin.Essentials;
using System.Linq;
using System.Security.Cryptography;
using System.Globalization;
using System.Net.Http.Headers;

namespace VTA
{
    /// <summary>
    /// All state is per instance. Initialize and OnStartComplete fill the descriptive fields, the
    /// session methods move the start time, and TrackEvent adds to and removes from m_DataList on
    /// every call.
    /// </summary>
    public class CTracking
    {
        private string m_sCampaign;
        private string m_sPartnerID;
        private string m_sPlatform;
        private string m_sPlatformVersion;
        /// <summary>
        /// Root frame width and height as text, written by OnStartComplete; they stay null until
        /// that callback finds a root frame, and only the device event reads them.
        /// </summary>
        private string m_sResX;
        private string m_sResY;
        /// <summary>
        /// Name of the current Xamarin.Forms TargetIdiom value as returned by Enum.GetName, for
        /// example "Phone" or "Tablet"; it becomes the first part of the device event parameter.
        /// </summary>
        private string m_sDevType;
        /// <summary>
        /// Package VersionName and VersionCode joined with a dot, so VersionName "3.2" with
        /// VersionCode 41 gives "3.2.41"; it fills format item {1} of every record.
        /// </summary>
        private string m_sAppVersion;
        /// <summary>
        /// Two-letter ISO language code of the UI culture at construction time, for example "de"
        /// for a German UI.
        /// </summary>
        private string m_sLangID;
        /// <summary>
        /// Environment.TickCount in milliseconds at session start; TrackSessionStart resets it and
        /// TrackSessionEnd subtracts it from the current tick count.
        /// </summary>
        private Int64 m_lSessionStartTime;
        /// <summary>
        /// Pending events in the order TrackEvent received them. The list is loaded from and saved
        /// to user data under the same key (-1, TrackingData), so queued events are reloaded by the
        /// next Initialize.
        /// </summary>
        private List<CTrackingObj> m_DataList;
        /// <summary>
        /// Number of records per upload batch. It is 50 until Initialize reads the settings value,
        /// and TrackEvent neither uploads below it nor sends a batch of any other size.
        /// </summary>
        private int m_nBulkMsgCount = 50;

        public string Campaign
        {
            set { m_sCampaign = value; }
            get { return m_sCampaign; }
        }

        public string PartnerID
        {
            set { m_sPartnerID = value; }
            get { return m_sPartnerID; }
        }

        /// <summary>
        /// Initialize is async void, so this returns at Initialize's first pending await. By then
        /// the queue, language, idiom, version and platform fields are set, but the batch size and
        /// the device event come later.
        /// </summary>
        public CTracking()
        {
            Initialize();
        }

        private async void Initialize()
        {
            try
            {
                // Starting the session clock here means a TrackSessionEnd without an earlier
                // TrackSessionStart measures from object creation.
                m_lSessionStartTime = Environment.TickCount;

                m_sLangID = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                // A stored queue from an earlier run is restored here, so events queued before the
                // app closed are sent with the next batches.
                m_DataList = App.DataProvider.UserData.LoadUserData<List<CTrackingObj>>(-1, UserDataSaveMode.TrackingData);

                // Nothing saved yet (or a load that returns null) gives an empty queue; if the
                // load throws instead, the catch leaves m_DataList null and TrackEvent then
                // ignores every event.
                if (m_DataList == null)
                {
                    m_DataList = new List<CTrackingObj>();
                }

                // Enum.GetName turns the current Device.Idiom into its member name instead of its
                // number, so the device event carries readable text.
                m_sDevType = Enum.GetName(typeof(Xamarin.Forms.TargetIdiom), Xamarin.Forms.Device.Idiom);

                // GetPackageInfo is called twice with the same arguments, once for the version
                // name and once for the version code.
                m_sAppVersion = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName.ToString() + "." + Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionCode.ToString();

                // The platform name and OS release are fixed at construction and used only to
                // build the device event parameter in OnStartComplete.
                m_sPlatform = "Android";
                m_sPlatformVersion = Android.OS.Build.VERSION.Release;

                // Polls every 50 ms until the tracking settings have loaded, because the batch
                // size and the on/off flag come from them; control goes back to the caller at the
                // first delay.
                while (!App.TrackingSettings.IsInitialized)
                {
                    await Task.Delay(50);
                }

                // Same settings group that TrackEvent checks on every call; a missing object here
                // only means the default batch size stays in force.
                CTrackingSettingObj aObj = App.TrackingSettings.GetObjByGroup("matomo_new");

                if (aObj != null && !string.IsNullOrEmpty(aObj.sNumBulkMsgs ))
                {
                    // Convert.ToInt32 throws on non-numeric text, which lands in the catch below
                    // and also skips the timer registration, so no device event is queued by this
                    // instance.
                    m_nBulkMsgCount = Convert.ToInt32(aObj.sNumBulkMsgs);
                }

                // Registers OnStartComplete with the app timer and a 1000 value; the callback
                // itself decides when it is done and unregisters this object.
                App.TimerAddObject(this, OnStartComplete, 1000, false, 1);

            }
            catch (System.Exception e)
            {
                // Any failure in setup is passed to the app's error handler; the fields set before
                // the failing step keep their values and the rest stay at their defaults.
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Finalizer that empties and drops the queue; the saved copy in user data is left as it
        /// was.
        /// </summary>
        ~CTracking()
        {
            if (m_DataList != null)
            {
                m_DataList.Clear();
            }

            m_DataList = null;

        }

        /// <summary>
        /// Timer callback. While App.RootFrame is null it does nothing and leaves the registration
        /// in place, so the device event is only queued once a frame with a size exists.
        /// </summary>
        private void OnStartComplete(int nID)
        {
            try
            {
                if (App.RootFrame != null)
                {
                    // Unregistering before reading the size and queuing the event means an
                    // exception in the following lines does not cause a repeat on a later tick.
                    App.TimerRemoveObject(this);

                    // Width and Height are doubles turned into text with the current culture, so
                    // the sizes may contain a fractional part.
                    m_sResX = App.RootFrame.Width.ToString();
                    m_sResY = App.RootFrame.Height.ToString();

                    // Produces the five-part parameter that the Tracking_Device case reads as
                    // sParts[0] to sParts[4], for example "Phone#Android#11#400#800".
                    TrackEvent(TrackingFlags.Tracking_Device, m_sDevType + "#" + m_sPlatform + "#" + m_sPlatformVersion + "#" + m_sResX + "#" + m_sResY);
                }
            }
            catch (System.Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Reports a demo package download twice: once as an immediate AppsFlyer "af_content_view"
        /// event and once as a queued Tracking_DemoInstalled record.
        /// </summary>
        public void TrackDemoDownload(string sPID, int nPackageType)
        {
            try
            {
                // The AppsFlyer call takes Java.Lang.Object values; the string values added here
                // are converted implicitly by the Xamarin.Android bindings.
                Dictionary<string, Java.Lang.Object> eventValue = new Dictionary<string, Java.Lang.Object>();
                eventValue.Add("af_content_id", sPID);
                // Only package type 1 maps to "Verben"; every other value, including 0 and
                // negative numbers, is reported as "Vokabel".
                eventValue.Add("af_content_type", nPackageType == 1 ? "Verben" : "Vokabel");

                // This event is sent at once and does not pass through TrackEvent, so the
                // tracking-active flag and the settings checks in TrackEvent do not apply to it.
                Com.Appsflyer.AppsFlyerLib.Instance.LogEvent(Android.App.Application.Context, "af_content_view", eventValue);
                
                // Parameter "PID#type", for example "P1#1"; the Tracking_DemoInstalled case reads
                // only sParts[0] and reports a fixed demo price.
                TrackEvent(TrackingFlags.Tracking_DemoInstalled, string.Format("{0}#{1}",sPID,nPackageType));
            }
            catch (System.Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Reports that a demo was replaced by the full version: an AppsFlyer "af_purchase" event
        /// marked with af_param_1 "DemoToBought", plus a queued Tracking_DemoReplacedByFullVersion
        /// record.
        /// </summary>
        public void TrackDemoConversion(string sPID, int nPackageType, string sPrice)
        {
            try
            {
                Dictionary<string, Java.Lang.Object> eventValue = new Dictionary<string, Java.Lang.Object>();
                eventValue.Add("af_content_id", sPID);
                eventValue.Add("af_content_type", nPackageType == 1 ? "Verben" : "Vokabel");
                // The price goes to AppsFlyer as the caller's text and is not parsed, so its
                // format (currency sign, decimal mark) is whatever the caller passes in.
                eventValue.Add("af_revenue", sPrice);
                eventValue.Add("af_param_1", "DemoToBought");

                Com.Appsflyer.AppsFlyerLib.Instance.LogEvent(Android.App.Application.Context, "af_purchase", eventValue);
                   
                // Three-part parameter "PID#type#price"; when building the batch, sParts[0]
                // becomes the product id and sParts[2] the licence price.
                TrackEvent(TrackingFlags.Tracking_DemoReplacedByFullVersion, string.Format("{0}#{1}#{2}", sPID, nPackageType, sPrice));
            }
            catch (System.Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Reports a package purchase as an AppsFlyer "af_purchase" event without the DemoToBought
        /// marker, plus a queued Tracking_PackagePurchased record.
        /// </summary>
        public void TrackPurchase(string sPID, int nPackageType, string sPrice)
        {
            try
            {
                Dictionary<string, Java.Lang.Object> eventValue = new Dictionary<string, Java.Lang.Object>();
                eventValue.Add("af_content_id", sPID);
                eventValue.Add("af_content_type", nPackageType == 1 ? "Verben" : "Vokabel");
                eventValue.Add("af_revenue", sPrice);

                Com.Appsflyer.AppsFlyerLib.Instance.LogEvent(Android.App.Application.Context, "af_purchase", eventValue);

                // Four-part parameter "PID#type#price#ownedCount", where the last part is the
                // shop's owned product count at the moment of purchase; the batch builder reads
                // parts 0 and 2.
                TrackEvent(TrackingFlags.Tracking_PackagePurchased, string.Format("{0}#{1}#{2}#{3}", sPID, nPackageType, sPrice, App.Shop.GetOwnedProductCount()));
            }
            catch (System.Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Queues only an internal record, with no AppsFlyer event. The package title is looked up
        /// in the catalog when the batch is built, not at this point.
        /// </summary>
        public void TrackPackageDeleted(string sPID, int nPackageType)
        {
            try
            {
                TrackEvent(TrackingFlags.Tracking_PackageDeleted, string.Format("{0}#{1}", sPID, nPackageType));
            }
            catch (System.Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Sends the elapsed session time in whole seconds by integer division. With a start of
        /// 10000 and a current tick count of 95500, it sends "85" because the remaining 500 ms are
        /// dropped.
        /// </summary>
        public void TrackSessionEnd()
        {
            TrackEvent(TrackingFlags.Tracking_SessionTime, ((Environment.TickCount - m_lSessionStartTime) / 1000).ToString());
        }

        /// <summary>
        /// Resets the start point that TrackSessionEnd measures from; it queues nothing itself.
        /// </summary>
        public void TrackSessionStart()
        {
            m_lSessionStartTime = Environment.TickCount;
        }

        /// <summary>
        /// Turns a batch of queued records into the upload body. Each record is filled into the
        /// template read from App_Data/tracking_event.dat, converted to JSON braces, Base64-encoded
        /// and added as one entry of the Records array.
        /// </summary>
        private string BuildBulkString(List<CTrackingObj> aList)
        {
            // Returned unchanged only if assigning the outer template below fails, which makes an
            // empty string the caller's sign that there is nothing to send.
            string sResult = "";
            try
            {
                // Outer wrapper with @ and # standing for { and }. Real braces would be read by
                // string.Format as format items, and {0} marks where the next record goes.
                sResult = "@ \"Records\" : [{0}] #";


                string sTemp = "@ \"Data\" : \"{0}\" #";

                string sTemp2 = "";

                //Tracking-String aus Dat File
                string sTrackingData = App.DPFF.ReadFileAsString("App_Data/tracking_event.dat");

                // Working copy of the record template; it is reset from sTrackingData for every
                // record because string.Format returns a new string and fills the placeholders
                // only once.
                string sEventData = "";
                //{0}
                string sDateTime = "";
                //{2}
                string sProductId = "";
                //{5}
                string sPageUrl = "";
                //{6}
                string sRecordID = "";
                //{8}
                string sEventFlow = "";
                string sEventType = "";
                string sEventCategory = "";
                string sCustomCategory = "";
                string sCustomExtras = "";

                string platformTemp = "";
                // Base for every sPageUrl; each case adds a path such as "StartPage/Visited" or,
                // for some flags, a segment taken from the record parameter.
                string sPageURLClean = "http://vokabeltrainer.example/";

                CTrackingObj aObj = null;

                //device string
                string sUserAgent = $"Idiom: {DeviceInfo.Idiom}; Platform: {DeviceInfo.Platform}; Manufacturer: {DeviceInfo.Manufacturer}; Device model: {DeviceInfo.Model}; Device name: {DeviceInfo.Name}; OS version: {DeviceInfo.VersionString}";

                // Fixed value for format item {2}. The user agent above is built once per batch
                // from Xamarin.Essentials DeviceInfo and fills item {7} of every record.
                sProductId = "prod";

                // Records are encoded in queue order, so the Records array keeps the order in
                // which TrackEvent received the events.
                for (int i = 0; i < aList.Count; i++)
                {
                    try
                    {
                        // Reset to the clean wrapper each time, because the previous pass replaced
                        // its {0} with that record's data.
                        sTemp2 = sTemp;

                        sEventData = sTrackingData;

                        aObj = aList[i];

                        // The '#'-joined parameter from the Track* method split back into parts; a
                        // case that reads an index the parameter does not have throws
                        // IndexOutOfRangeException, which the inner catch reports before moving
                        // on.
                        string[] sParts = aObj.Param.Split('#');

                        //{0}
                        sDateTime = aObj.DateTime;
                        //{6}
                        sRecordID = System.Guid.NewGuid().ToString();

                        // Each case sets the flow identifier, page path, event type, event
                        // category, extras label and the custom JSON fragment for the record's
                        // flag. The fragment is plain key/value text without braces, and the
                        // template supplies the braces around it.
                        switch (aObj.Flag)
                        {
                            // Screen-view pattern shared by every "…Visited" case below: the same
                            // flow identifier, type "user", category "viewed", extras "screen",
                            // and a screenTitle with screenId "none".
                            case TrackingFlags.Tracking_StartPageVisited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "StartPage";
                                    sPageUrl = sPageURLClean + "StartPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"StartPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // Reads sParts[0] as the product id and sParts[2] as the price, so it
                            // needs the three-part parameter that TrackDemoConversion builds.
                            case TrackingFlags.Tracking_DemoReplacedByFullVersion:
                                {
                                    sEventFlow = "753ba0ae-a5a4-4910-b599-c04f70602e60";
                                    platformTemp = "DemoReplacedByFullVersion";
                                    sPageUrl = sPageURLClean + "StartPage/DemoReplacedByFullVersion";

                                    sEventType = "user";
                                    sEventCategory = "updated";
                                    sCustomExtras = "license";
                                    sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"licenceType\" : \"Fullversion\", \"licencePrice\" : \"{sParts[2]}\"";
                                }
                                break;
                            // Catalog-backed pattern used here, for recovered packages and for
                            // packages selected for learning: the title comes from the product
                            // with id sParts[0], or "unknown" when the catalog lookup returns
                            // null.
                            case TrackingFlags.Tracking_PackageDeleted:
                                {
                                    sEventFlow = "0ff40155-7c74-4770-ac35-52546b60461d";
                                    platformTemp = "PackageDeleted";
                                    sPageUrl = sPageURLClean + "StartPage/PackageDeleted";

                                    sEventType = "user";
                                    sEventCategory = "deleted";
                                    sCustomExtras = "content";

                                    // The catalog lookup happens when the batch is built, so a
                                    // product removed from the catalog since the event was queued
                                    // is reported with the title "unknown".
                                    if (App.DataProvider.CatalogData.GetCatalogProductByID(sParts[0]) != null)
                                    {
                                        sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"contentType\" : \"package\", \"contentTitle\" : \"{App.DataProvider.CatalogData.GetCatalogProductByID(sParts[0]).sProductName}\"";
                                    }
                                    else
                                    {
                                        sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"contentType\" : \"package\", \"contentTitle\" : \"{"unknown"}\"";
                                    }
                                }
                                break;
                            // Same structure as the deleted case, except for the flow identifier,
                            // the page path and the "recovered" category.
                            case TrackingFlags.Tracking_PackageRecovered:
                                {
                                    sEventFlow = "38974ce1-833c-40cf-9809-c8c39f3802bb";
                                    platformTemp = "PackageRecovered";
                                    sPageUrl = sPageURLClean + "StartPage/PackageRecovered";

                                    sEventType = "user";
                                    sEventCategory = "recovered";
                                    sCustomExtras = "content";

                                    if (App.DataProvider.CatalogData.GetCatalogProductByID(sParts[0]) != null)
                                    {
                                        sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"contentType\" : \"package\", \"contentTitle\" : \"{App.DataProvider.CatalogData.GetCatalogProductByID(sParts[0]).sProductName}\"";
                                    }
                                    else
                                    {
                                        sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"contentType\" : \"package\", \"contentTitle\" : \"{"unknown"}\"";
                                    }
                                }
                                break;
                            // The parameter is the whole-seconds text from TrackSessionEnd, so
                            // sParts[0] is the only part and becomes behaviourValue; "85" is sent
                            // as "85".
                            case TrackingFlags.Tracking_SessionTime:
                                {
                                    sEventFlow = "15960c0a-1818-4e64-85fa-c89919867925";
                                    platformTemp = "SessionTime";
                                    sPageUrl = sPageURLClean + "StartPage/SessionTime";

                                    sEventType = "application";
                                    sEventCategory = "recorded";
                                    sCustomExtras = "behaviour";
                                    sCustomCategory = $"\"behaviourTitle\" : \"sessionDuration\", \"behaviourValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            // Category "selected" with the same catalog title lookup and the same
                            // "unknown" fallback as the deleted and recovered cases.
                            case TrackingFlags.Tracking_PackageSelectedForLearning:
                                {
                                    sEventFlow = "349be491-18c1-426d-b1f8-c6cae6e2b557";
                                    platformTemp = "PackageSelectedForLearning";
                                    sPageUrl = sPageURLClean + "StartPage/PackageSelectedForLearning";

                                    sEventType = "user";
                                    sEventCategory = "selected";
                                    sCustomExtras = "content";
                                    if (App.DataProvider.CatalogData.GetCatalogProductByID(sParts[0]) != null)
                                    {
                                        sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"contentType\" : \"package\", \"contentTitle\" : \"{App.DataProvider.CatalogData.GetCatalogProductByID(sParts[0]).sProductName}\"";
                                    }
                                    else
                                    {
                                        sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"contentType\" : \"package\", \"contentTitle\" : \"{"unknown"}\"";
                                    }
                                }
                                break;
                            // Feedback, privacy, imprint and service pages follow the screen-view
                            // pattern and differ only in page path and screenTitle.
                            case TrackingFlags.Tracking_FeedbackVisited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "FeedbackVisited";
                                    sPageUrl = sPageURLClean + "FeedbackPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"FeedbackVisited\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_PrivacyVisited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "PrivacyVisited";
                                    sPageUrl = sPageURLClean + "PrivacyPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"PrivacyVisited\", \"screenId\" : \"none\"";
                                }
                                break;
                            // Profile-change pattern: category "updated", extras "profile", and
                            // the first parameter part reported as profileValue with a fixed
                            // profileField name.
                            case TrackingFlags.Tracking_OptOutToggled:
                                {
                                    sEventFlow = "22714fc9-9de9-456f-899b-7d54b24e1475";
                                    platformTemp = "OptOutToggled";
                                    sPageUrl = sPageURLClean + "PrivacyPage/OptOutToggled";

                                    sEventType = "user";
                                    sEventCategory = "updated";
                                    sCustomExtras = "profile";
                                    sCustomCategory = $"\"profileField\" : \"OptOutToggled\", \"profileValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ImpressumVisited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ImpressumVisited";
                                    sPageUrl = sPageURLClean + "ImprintPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"ImpressumVisited\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ServicePage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ServicePage";
                                    sPageUrl = sPageURLClean + "ServicePage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"ServicePage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // Feature-use pattern for the backup and restore actions: category
                            // "used", extras "feature", with a fixed featureTitle and
                            // featureLocation "none"; the parameter is not read.
                            case TrackingFlags.Tracking_SaveMyWords:
                                {
                                    sEventFlow = "ecfbe0b4-ad5c-4873-8600-48f83aecbf16";
                                    platformTemp = "SaveMyWords";
                                    sPageUrl = sPageURLClean + "ServicePage/SaveMyWords";

                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";
                                    sCustomCategory = "\"featureTitle\" : \"SaveMyWords\", \"featureLocation\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_RestoreMyWords:
                                {
                                    sEventFlow = "43d7f1a6-290e-4b58-9d41-3b936eb2116c";
                                    platformTemp = "RestoreMyWords";
                                    sPageUrl = sPageURLClean + "ServicePage/RestoreMyWords";

                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";
                                    sCustomCategory = "\"featureTitle\" : \"RestoreMyWords\", \"featureLocation\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_SaveLearningProgress:
                                {
                                    sEventFlow = "83de127c-d8ba-46c8-ade9-b883383d076a";
                                    platformTemp = "SaveLearningProgress";
                                    sPageUrl = sPageURLClean + "ServicePage/SaveLearningProgress";

                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";
                                    sCustomCategory = "\"featureTitle\" : \"SaveLearningProgress\", \"featureLocation\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_RestoreLearningProgress:
                                {
                                    sEventFlow = "1cce7fd0-0096-4802-a2ef-1322cd461ccc";
                                    platformTemp = "RestoreLearningProgress";
                                    sPageUrl = sPageURLClean + "ServicePage/RestoreLearningProgress";

                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";
                                    sCustomCategory = "\"featureTitle\" : \"RestoreLearningProgress\", \"featureLocation\" : \"none\"";
                                }
                                break;
                            // Error-log sending is reported like the backup features; nothing from
                            // the parameter or the log itself goes into the record.
                            case TrackingFlags.Tracking_SendErrorLog:
                                {
                                    sEventFlow = "fc27c6b3-6bbd-4ff9-a8de-b1e26b49a918";
                                    platformTemp = "SendErrorLog";
                                    sPageUrl = sPageURLClean + "ServicePage/SendErrorLog";

                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";
                                    sCustomCategory = "\"featureTitle\" : \"SendErrorLog\", \"featureLocation\" : \"none\"";
                                }
                                break;
                            // The three shop filter pages share the page path
                            // "ShopFilterPage/Visited" and are told apart only by screenTitle.
                            case TrackingFlags.Tracking_Shop_UserSelectPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "Shop_UserSelectPage";
                                    sPageUrl = sPageURLClean + "ShopFilterPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"Shop_UserSelectPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_Shop_LanguageSelectPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "Shop_LanguageSelectPage";
                                    sPageUrl = sPageURLClean + "ShopFilterPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"Shop_LanguageSelectPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_Shop_CountryClassSelectPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "Shop_CountryClassSelectPage";
                                    sPageUrl = sPageURLClean + "ShopFilterPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"Shop_CountryClassSelectPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // The first-level shop cases (plain, all and filtered) share the path
                            // "Shop_FirstLevelPage/Visited" and differ only in screenTitle.
                            case TrackingFlags.Tracking_ShopFirstLevelPageVisited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "Shop_FirstLevelPage";
                                    sPageUrl = sPageURLClean + "Shop_FirstLevelPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"Shop_FirstLevelPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ShopVisited1stLevelAll:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ShopVisited1stLevelAll";
                                    sPageUrl = sPageURLClean + "Shop_FirstLevelPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"ShopVisited1stLevelAll\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ShopVisited1stLevelFiltered:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ShopVisited1stLevelFiltered";
                                    sPageUrl = sPageURLClean + "Shop_FirstLevelPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";

                                    sCustomCategory = "\"screenTitle\" : \"ShopVisited1stLevelFiltered\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ShopVisited2ndlevel:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "Shop_SecondLevelPage";
                                    sPageUrl = sPageURLClean + "Shop_SecondLevelPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"Shop_SecondLevelPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // Time-in-shop value: sParts[0] is sent as behaviourValue exactly as
                            // the caller passed it, in whatever unit the caller used.
                            case TrackingFlags.Tracking_ShopTime:
                                {
                                    sEventFlow = "62184046-a4e6-4500-9550-20e8d26e17d0";
                                    platformTemp = "ShopTime";
                                    sPageUrl = sPageURLClean + "ShopPage/ShopTime";

                                    sEventType = "application";
                                    sEventCategory = "recorded";
                                    sCustomExtras = "behaviour";
                                    sCustomCategory = $"\"behaviourTitle\" : \"ShopTime\", \"behaviourValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            // Only the product id is read; the price is the fixed text "0.00 €",
                            // whatever the package type part says.
                            case TrackingFlags.Tracking_DemoInstalled:
                                {
                                    sEventFlow = "afa2bf1a-f812-46c4-a609-2998a0d01da4";
                                    platformTemp = "DemoInstalled";
                                    sPageUrl = sPageURLClean + "ShopPage/DemoInstalled";

                                    sEventType = "user";
                                    sEventCategory = "installed";
                                    sCustomExtras = "licence";

                                    sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"licenceType\" : \"demo\", \"licencePrice\" : \"{"0.00 €"}\"";
                                }
                                break;
                            // Reads parts 0 and 2 of the purchase parameter; the extras label here
                            // is "content", while the demo cases use a licence label.
                            case TrackingFlags.Tracking_PackagePurchased:
                                {
                                    sEventFlow = "1bde0227-d6e0-4bd4-8903-4bb8082c0556";
                                    platformTemp = "PackagePurchased";
                                    sPageUrl = sPageURLClean + "ShopPage/PackagePurchased";

                                    sEventType = "user";
                                    sEventCategory = "purchased";
                                    sCustomExtras = "content";

                                    sCustomCategory = $"\"contentProductId\" : \"{sParts[0]}\", \"licenceType\" : \"Fullversion\", \"licencePrice\" : \"{sParts[2]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ContentSelectionPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ContentSelectionPage_Visited";
                                    sPageUrl = sPageURLClean + "ContentSelectionPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"ContentSelectionPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // The profileField is fixed to "language", and the first parameter
                            // part is sent as the new value.
                            case TrackingFlags.Tracking_LanguageToggled:
                                {
                                    sEventFlow = "b10a5e22-ab73-4a08-b780-8128f42dd83e";
                                    platformTemp = "LanguageToggled";
                                    sPageUrl = sPageURLClean + "ContentSelectionPage/LanguageToggled";

                                    sEventType = "user";
                                    sEventCategory = "updated";
                                    sCustomExtras = "profile";

                                    sCustomCategory = $"\"profileField\" : \"language\", \"profileValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            // Training order, gap exercise and exercise audio toggles (this case
                            // and the next two) are reported with the toggle's name as
                            // profileField and sParts[0] as its value.
                            case TrackingFlags.Tracking_TrainingOrderToggled:
                                {
                                    sEventFlow = "83dce6e2-5fa9-497f-a0c7-12f74f869879";
                                    platformTemp = "TrainingOrderToggled";
                                    sPageUrl = sPageURLClean + "ContentSelectionPage/TrainingOrderToggled";

                                    sEventType = "user";
                                    sEventCategory = "updated";
                                    sCustomExtras = "profile";

                                    sCustomCategory = $"\"profileField\" : \"TrainingOrderToggled\", \"profileValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_GapExecToggled:
                                {
                                    sEventFlow = "9db49b6b-2e33-4275-b35f-6dbcec5ea26e";
                                    platformTemp = "GapExecToggled";
                                    sPageUrl = sPageURLClean + "ContentSelectionPage/GapExecToggled";

                                    sEventType = "user";
                                    sEventCategory = "updated";
                                    sCustomExtras = "profile";

                                    sCustomCategory = $"\"profileField\" : \"GapExecToggled\", \"profileValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ExecAudioToggled:
                                {
                                    sEventFlow = "ca44ec1b-5c4f-4414-a787-d40bf2965b78";
                                    platformTemp = "ExecAudioToggled";
                                    sPageUrl = sPageURLClean + "ContentSelectionPage/ExecAudioToggled";

                                    sEventType = "user";
                                    sEventCategory = "updated";
                                    sCustomExtras = "profile";

                                    sCustomCategory = $"\"profileField\" : \"ExecAudioToggled\", \"profileValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            // Exercise type selection, dictionary, result, statistics and exercise
                            // pages all follow the screen-view pattern.
                            case TrackingFlags.Tracking_ExecTypeSelectionPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ExecTypeSelectionPage_Visited";
                                    sPageUrl = sPageURLClean + "ExecTypeSelectionPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"ExecTypeSelectionPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_DictPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "DictPage_Visited";
                                    sPageUrl = sPageURLClean + "DictPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"DictPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // List type change on the dictionary page, reported as a profile
                            // update with sParts[0] as the value.
                            case TrackingFlags.Tracking_ListtypeToggled:
                                {
                                    sEventFlow = "61130bb0-1eb3-46a2-896d-817518293ca6";
                                    platformTemp = "ListtypeToggled";
                                    sPageUrl = sPageURLClean + "DictPage/ListtypeToggled";
                                    sEventType = "user";
                                    sEventCategory = "updated";
                                    sCustomExtras = "profile";

                                    sCustomCategory = $"\"profileField\" : \"ListtypeToggled\", \"profileValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            // Dictionary time uses the behaviour pattern, like session and shop
                            // time, with sParts[0] as the value.
                            case TrackingFlags.Tracking_DictTime:
                                {
                                    sEventFlow = "7d7a808a-a3c3-4fcb-87f1-513547dc7a65";
                                    platformTemp = "DictTime";
                                    sPageUrl = sPageURLClean + "DictPage/DictTime";
                                    sEventType = "application";
                                    sEventCategory = "recorded";
                                    sCustomExtras = "behaviour";

                                    sCustomCategory = $"\"behaviourTitle\" : \"DictTime\", \"behaviourValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ResultPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ResultPage_Visited";
                                    sPageUrl = sPageURLClean + "ResultPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"ResultPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_StatisticsPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "StatisticsPage_Visited";
                                    sPageUrl = sPageURLClean + "StatisticsPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"StatisticsPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ExecPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "ExecPage_Visited";
                                    sPageUrl = sPageURLClean + "ExecPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"ExecPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // Completion events for training, warm-up and battle (this case and
                            // the next two) carry only a featureTitle and ignore the parameter.
                            case TrackingFlags.Tracking_TrainingDone:
                                {
                                    sEventFlow = "aa7d5d67-533a-42e1-9c6d-3a062fd32b34";
                                    platformTemp = "TrainingDone";
                                    sPageUrl = sPageURLClean + "ExecPage/TrainingDone";
                                    sEventType = "user";
                                    sEventCategory = "completed";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"TrainingDone\"";
                                }
                                break;
                            case TrackingFlags.Tracking_WarmUpDone:
                                {
                                    sEventFlow = "2f597979-9bd3-4836-b7b4-11af16ef471e";
                                    platformTemp = "WarmUpDone";
                                    sPageUrl = sPageURLClean + "ExecPage/WarmUpDone";
                                    sEventType = "user";
                                    sEventCategory = "completed";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"WarmUpDone\"";
                                }
                                break;
                            case TrackingFlags.Tracking_BattleDone:
                                {
                                    sEventFlow = "6f6984e1-bbf4-4ae5-a816-46404f68a5e3";
                                    platformTemp = "BattleDone";
                                    sPageUrl = sPageURLClean + "ExecPage/BattleDone";
                                    sEventType = "user";
                                    sEventCategory = "completed";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"BattleDone\"";
                                }
                                break;
                            // Skip events in the three exercise kinds read sParts[1] as
                            // featureContentItemId, so their parameter needs at least two parts;
                            // sParts[0] is not used.
                            case TrackingFlags.Tracking_ExecGapSkipped:
                                {
                                    sEventFlow = "237bdcfd-3047-477c-94f2-7ed03e455813";
                                    platformTemp = "ExecGapSkipped";
                                    sPageUrl = sPageURLClean + "ExecPage/ExecGapSkipped";
                                    sEventType = "user";
                                    sEventCategory = "skipped";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"ExecGapSkipped\", \"featureContentItemId\" : \"{sParts[1]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ExecUnscrambleSkipped:
                                {
                                    sEventFlow = "b9f3099c-c229-487b-902c-4a9d48e2c9a3";
                                    platformTemp = "ExecUnscrambleSkipped";
                                    sPageUrl = sPageURLClean + "ExecPage/ExecUnscrambleSkipped";
                                    sEventType = "user";
                                    sEventCategory = "skipped";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"ExecUnscrambleSkipped\", \"featureContentItemId\" : \"{sParts[1]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ExecMCSkipped:
                                {
                                    sEventFlow = "90ee9469-011c-4a25-8b31-872bca0336bb";
                                    platformTemp = "ExecMCSkipped";
                                    sPageUrl = sPageURLClean + "ExecPage/ExecMCSkipped";
                                    sEventType = "user";
                                    sEventCategory = "skipped";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"ExecMCSkipped\", \"featureContentItemId\" : \"{sParts[1]}\"";
                                }
                                break;
                            // Here sParts[0] becomes a path segment, giving for example base +
                            // "ExecPage/LearningTime" for "ExecPage#120", and sParts[1] is the
                            // behaviour value.
                            case TrackingFlags.Tracking_LearningTime:
                                {
                                    sEventFlow = "408d57c2-5af5-4b0c-a7fc-ee1d80338141";
                                    platformTemp = "LearningTime";
                                    sPageUrl = sPageURLClean + $"{sParts[0]}/LearningTime";
                                    sEventType = "application";
                                    sEventCategory = "recorded";
                                    sCustomExtras = "behaviour";

                                    sCustomCategory = $"\"behaviourTitle\" : \"LearningTime\", \"behaviourValue\" : \"{sParts[1]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_MyWordsPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "MyWordsPage_Visited";
                                    sPageUrl = sPageURLClean + "MyWordsPage/Visited";

                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"MyWordsPage\", \"screenId\" : \"none\"";
                                }
                                break;
                            // The four MyWords actions (this case and the next three) report
                            // sParts[0] as featureActionValue, next to a fixed featureAction name.
                            case TrackingFlags.Tracking_MyWordsCreated:
                                {
                                    sEventFlow = "dfc6927f-288b-4b91-b0f2-ff7b6f84dfe1";
                                    platformTemp = "MyWordsCreated";
                                    sPageUrl = sPageURLClean + "MyWordsPage/MyWordsCreated";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"MyWordsCreated\", \"featureAction\" : \"myWordsCreated\", \"featureActionValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_MyWordsEdited:
                                {
                                    sEventFlow = "da24edca-a6c3-4b8f-99be-6b8834faac5d";
                                    platformTemp = "MyWordsEdited";
                                    sPageUrl = sPageURLClean + "MyWordsPage/MyWordsEdited";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"MyWordsEdited\", \"featureAction\" : \"myWordsEdited\", \"featureActionValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_MyWordsDone:
                                {
                                    sEventFlow = "bb25e917-4413-4ea1-bff7-5119b612be95";
                                    platformTemp = "MyWordsDone";
                                    sPageUrl = sPageURLClean + "MyWordsPage/MyWordsDone";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"MyWordsDone\", \"featureAction\" : \"myWordsDone\", \"featureActionValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_MyWordsDeleted:
                                {
                                    sEventFlow = "fa80c02e-cf5c-4b00-b982-2b1c41a9b565";
                                    platformTemp = "MyWordsDeleted";
                                    sPageUrl = sPageURLClean + "MyWordsPage/MyWordsDeleted";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"MyWordsDeleted\", \"featureAction\" : \"myWordsDeleted\", \"featureActionValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            // The audio and context button events (this case and the next) use
                            // sParts[0] as a path segment and sParts[1] as featureLocation.
                            case TrackingFlags.Tracking_AudioButtonExecClicked:
                                {
                                    sEventFlow = "c331bd0f-8c98-4122-8bf0-22ed48cd0c00";
                                    platformTemp = "AudioButtonExecClicked";
                                    sPageUrl = sPageURLClean + $"{sParts[0]}/AudioButtonExecClicked";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"AudioButtonExecClicked\", \"featureLocation\" : \"{sParts[1]}\"";
                                }
                                break;
                            case TrackingFlags.Tracking_ContextButtonExecClicked:
                                {
                                    sEventFlow = "a9110735-da68-42a9-bf14-a0cf324438f3";
                                    platformTemp = "ContextButtonExecClicked";
                                    sPageUrl = sPageURLClean + $"{sParts[0]}/ContextButtonExecClicked";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"ContextButtonExecClicked\", \"featureLocation\" : \"{sParts[1]}\"";
                                }
                                break;
                            // sParts[0] fills both the page path segment and featureActionValue,
                            // and the path ends in "ContextButtonExecClicked" like the context
                            // button case.
                            case TrackingFlags.Tracking_InfoRequested:
                                {
                                    sEventFlow = "67680941-d84f-42f0-bf19-c0f04b94e259";
                                    platformTemp = "InfoRequested";
                                    sPageUrl = sPageURLClean + $"{sParts[0]}/ContextButtonExecClicked";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"InfoRequested\", \"featureAction\" : \"infoRequested\", \"featureActionValue\" : \"{sParts[0]}\"";
                                }
                                break;
                            // Search use follows the button pattern: sParts[0] goes into the path
                            // and sParts[1] becomes featureLocation.
                            case TrackingFlags.Tracking_SearchUsed:
                                {
                                    sEventFlow = "834fb4b4-e1c1-4b5d-9e3a-c4560afcd3a2";
                                    platformTemp = "SearchUsed";
                                    sPageUrl = sPageURLClean + $"{sParts[0]}/SearchUsed";
                                    sEventType = "user";
                                    sEventCategory = "used";
                                    sCustomExtras = "feature";

                                    sCustomCategory = $"\"featureTitle\" : \"SearchUsed\", \"featureLocation\" : \"{sParts[1]}\"";
                                }
                                break;
                            // Reads all five parts built by OnStartComplete: idiom, platform name,
                            // OS release, width and height, in that order.
                            case TrackingFlags.Tracking_Device:
                                {
                                    sEventFlow = "50eb29e9-61dd-4c3d-9414-23ac2cd8934f";
                                    platformTemp = "deviceDetection";
                                    sPageUrl = sPageURLClean + "deviceDetection";
                                    sEventType = "application";
                                    sEventCategory = "detected";
                                    sCustomExtras = "device";

                                    sCustomCategory = $"\"deviceModel\" : \"{sParts[0]}\", \"deviceOsName\" : \"{sParts[1]}\", \"deviceOsVersion\" : \"{sParts[2]}\", \"deviceScreenWidth\" : \"{sParts[3]}\", \"deviceScreenHeight\" : \"{sParts[4]}\"";
                                }
                                break;
                            // Text-to-speech settings page, reported with the screen-view pattern.
                            case TrackingFlags.Tracking_TTSSettingsPage_Visited:
                                {
                                    sEventFlow = "4eb9944b-2732-4825-89aa-72b450763db0";
                                    platformTemp = "TTSSettingsPage_Visited";
                                    sPageUrl = sPageURLClean + "TTSSettingsPage/Visited";
                                    sEventType = "user";
                                    sEventCategory = "viewed";
                                    sCustomExtras = "screen";
                                    sCustomCategory = "\"screenTitle\" : \"TTSSettingsPage\", \"screenId\" : \"none\"";
                                }
                                break;
                        }

                        // Fills the record template in argument order: {0} UTC time, {1} app
                        // version, {2} "prod", {3} current product id, {4} user UUID, {5} page
                        // URL, {6} new record GUID, {7} user agent, {8} flow id, {9} event type,
                        // {10} category, {11} extras, {12} custom fragment. The template must
                        // therefore write its JSON braces as @ and #.
                        sEventData = string.Format(sEventData, sDateTime, m_sAppVersion, sProductId, App.DataProvider.CurrentProductID, 
                                               App.DataProvider.UserData.AppGlobalsData.sUUID, sPageUrl, sRecordID, 
                                               sUserAgent, sEventFlow, sEventType, sEventCategory, sCustomExtras, sCustomCategory);

                        //Weil die Bash geschweifte Klammern ersetzt, wird vorher mit # und @ gearbeitet
                        //darum ist ein Rückaustausch notwendig
                        string sFinalString = sEventData.Replace('@', '{').Replace('#', '}');
                        // Base64 text contains only letters, digits, '+', '/' and '=', so the
                        // record's quotes and braces cannot break the "Data" string, and later
                        // string.Format calls on sResult find no stray braces.
                        sFinalString = Convert.ToBase64String(Encoding.UTF8.GetBytes(sFinalString));

                        // Puts this record's Base64 text into the per-record wrapper, which is
                        // still in @/# form and so contains no literal braces.
                        sTemp2 = string.Format(sTemp2, sFinalString);

                        // Appends this record and, unless it is the last, a fresh ", {0}" slot for
                        // the next one. For three records the array grows from [{0}] to [r0, {0}],
                        // then to [r0, r1, {0}], and ends as [r0, r1, r2].
                        sResult = string.Format(sResult, sTemp2 + ((i < aList.Count - 1) ? ", {0}" : ""));
                    }
                    catch (Exception e)
                    {
                        // Reports the flag name with the exception text and stack trace, then
                        // carries on with the next record; sResult keeps its open {0} slot for
                        // that record.
                        App.HandleError(Enum.GetName(typeof(TrackingFlags), aList[i].Flag) +"\r\n" + e.Message +"\r\n" + e.StackTrace);
                    }
                }
                sResult = sResult.Replace('@', '{').Replace('#', '}');


            }
            catch (Exception e)
            {
                App.HandleError(e);
            }

            // TrackEvent sends this text as the batch body as long as it is not empty.
            return sResult;
        }

        /// <summary>
        /// Queues one event, and once the queue holds at least a full batch and the device is
        /// online, sends as many full batches as it can. It is async void, so callers cannot await
        /// it, and errors go only to App.HandleError.
        /// </summary>
        public async void TrackEvent(TrackingFlags Flag, string sParam)
        {
            try
            {
                string sEndPoint = "";
                string sEndPointBulk = "";
                string sToken = "";

                sEndPoint = "https://tracking.example/firehose/vokabeltrainerapp";
                // Batches are posted to the batch endpoint; sEndPoint is assigned but not passed
                // to the send call below.
                sEndPointBulk = "https://tracking.example/firehose/batch/vokabeltrainerapp";

                // The token is read from a file under App_Data and passed through EncryptDecrypt
                // with false before use; this happens on every call, even when the checks below
                // drop the event.
                string sTemp = App.DPFF.ReadFileAsString("App_Data/tracking_data_prod.dat");
                sToken = App.DPFF.EncryptDecrypt(false, sTemp);


                // The settings object is looked up again on each call, so switching its sIsOn to
                // "0" stops tracking without recreating this object.
                CTrackingSettingObj aObj = App.TrackingSettings.GetObjByGroup("matomo_new");

                // Missing data-provider pieces, a queue that failed to load, no settings object,
                // or sIsOn "0" make the event vanish: it is neither queued nor saved.
                if (m_DataList == null || App.DataProvider == null || App.DataProvider.UserData == null || App.DataProvider.CatalogData == null || App.DataProvider.UserData.AppGlobalsData == null || aObj == null || aObj.sIsOn == "0")
                {
                    return;
                }

                // When the user setting for tracking is off, events are dropped rather than held
                // for later; records already in the queue are kept as they are.
                if (!App.DataProvider.UserData.AppGlobalsData.bTrackingIsActive)
                {
                    return;
                }

                DateTime dtNow = DateTime.UtcNow;

                // The timestamp is built by hand as ISO 8601 UTC with zero padding, so month 3
                // becomes "03", millisecond 7 becomes "007", and the text ends in "Z". This text
                // is what fills format item {0} later.
                m_DataList.Add(new CTrackingObj() { Flag = Flag, Param = sParam, DateTime = string.Format("{0}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}.{6:D3}Z", dtNow.Year, dtNow.Month, dtNow.Day, dtNow.Hour, dtNow.Minute, dtNow.Second, dtNow.Millisecond) });

                // Below the batch size or without internet, the event is only stored. A queue of
                // 49 with a batch size of 50 is saved and waits, while reaching 50 online starts
                // an upload.
                if (m_DataList.Count < m_nBulkMsgCount || !App.HasInternet)
                {
                    // The whole queue is saved on every call, so the stored copy matches memory
                    // after each event.
                    App.DataProvider.UserData.SaveUserData<List<CTrackingObj>>(m_DataList, -1, UserDataSaveMode.TrackingData);

                    return;
                }

                // Sends only full batches. With a batch size of 50 and 120 queued, two batches go
                // out and 20 stay queued until later calls fill the next batch.
                while (m_DataList.Count >= m_nBulkMsgCount)
                {
                    //Hol über Array die gewünschte Menge an Daten
                    List<CTrackingObj> aListTemp = m_DataList.GetRange(0, m_nBulkMsgCount);
                    // Removed before the await so that the next batch starts at the following
                    // records; a failed send puts this batch back.
                    m_DataList.RemoveRange(0, m_nBulkMsgCount);

                    string sCollector = BuildBulkString(aListTemp);

                    if (!string.IsNullOrEmpty(sCollector))
                    {
                        // The upload is awaited, so the rest of this call continues after the
                        // network round trip, and the queue can change in between.
                        HttpResponseMessage aResponse = await App.DownloadProvider.SendTracking(sEndPointBulk, sCollector, sToken);

                        // Only HTTP 200 counts as delivered; a null response or any other status,
                        // including other 2xx codes, is handled as a failure.
                        if (aResponse != null && aResponse.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            aListTemp.Clear();
                            aListTemp = null;
                        }
                        else
                        {
                            //Wiederherstellung
                            m_DataList.InsertRange(0, aListTemp);
                            break;
                        }
                    }
                }
                // Saves what is left after the sends, including any batch put back after a
                // failure, so the stored copy matches the in-memory queue.
                App.DataProvider.UserData.SaveUserData<List<CTrackingObj>>(m_DataList, -1, UserDataSaveMode.TrackingData);
            }
            catch (System.Exception e)
            {
                // Exceptions from file reads, building or sending go to the app's error handler;
                // records already taken from the queue in this call stay out of it, and the queue
                // is not saved here.
                App.HandleError(e);
            }
        }
    }
}
