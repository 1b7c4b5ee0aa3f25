/*
 * Drives the app through a TestPhone harness to check its service features: per-product menu
 * toggles, text-to-speech voice and speed, encrypted backup and restore of progress and own
 * vocabulary, the error-log mail, the web pages with their link handling, and the tracking
 * opt-out. Each test sends text commands through Run and asserts on the screen dump that comes
 * back, while OnMain runs lambdas that read or change App state on the main thread. OpenProduct is
 * shared by most tests and must come after Install, because it loads the package by ID. Tests that
 * check persistence keep the first phone's DataDir and start a second phone on that directory, so
 * the second session sees only what was written to disk.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VTA.Tests
{
    /// <summary>Menu settings, TTS settings, backup/restore, error log, web pages.</summary>
    public class ServiceTests
    {
        /// <summary>Opens the product as the box's "open" does: LoadPackage, then content selection (its menu is in settings mode).</summary>
        internal static void OpenProduct(TestPhone aPhone, string sID)
        {
            // LoadPackage runs before Navigate in the same main-thread lambda, so the content
            // selection page starts with the package already loaded; the same ID goes to the
            // loader and into sItemID of the navigation parameters.
            aPhone.OnMain(() => { App.DataProvider.LoadPackage(sID); App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj() { sItemID = sID }); });
            // Callers assert on the result of their next Run, so the wait lets the navigation
            // settle first.
            aPhone.Run("wait 500");
        }

        /// <summary>
        /// Searches all subdirectories and returns the first match, or null when no file has that
        /// name.
        /// </summary>
        private static string Find(string sDir, string sName) => Directory.GetFiles(sDir, sName, SearchOption.AllDirectories).FirstOrDefault();

        /// <summary>
        /// Persistence over two sessions: the first session flips each of the three toggles from
        /// its default and changes the source language, and the second session reopens the same
        /// directory and expects the changed values in both the menu and the model.
        /// </summary>
        [Fact]
        public void ProductSettingsInTheMenu_AreSavedAndReloaded()
        {
            string sDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Install("vta_en_kl5");
                OpenProduct(aPhone, "vta_en_kl5");
                string sMenu = aPhone.Run("tap BtnMenu");
                Assert.Contains("ToggleSwitchControl aToggleOrder [tap] [off]", sMenu);
                Assert.Contains("ToggleSwitchControl aToggleAudioOff [tap] [on]", sMenu);
                Assert.Contains("ToggleSwitchControl aToggleWithGapExec [tap] [on]", sMenu);
                // Each toggle command returns the new screen, so the new state is checked right
                // after the flip; the bRandomTrainingOrder assertion then confirms the order
                // switch reached ProductSettingsData, not only the control.
                Assert.Contains("ToggleSwitchControl aToggleOrder [tap] [on]", aPhone.Run("toggle aToggleOrder"));
                Assert.Contains("ToggleSwitchControl aToggleAudioOff [tap] [off]", aPhone.Run("toggle aToggleAudioOff"));
                Assert.Contains("ToggleSwitchControl aToggleWithGapExec [tap] [off]", aPhone.Run("toggle aToggleWithGapExec"));
                Assert.True(aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.bRandomTrainingOrder));

                // the other direction: the list is rebuilt with its own selection, the exercise asks English -> German and, audio off, speaks nothing
                aPhone.Run("tap BtnMenu");
                aPhone.Run("tap Unit 1: Hello!");
                Assert.Contains("aLabelCardsCount \"6\"", aPhone.Run("toggle Seite 10"));
                aPhone.Run("tap BtnMenu");
                // Selecting the unit and page gives a card count of 6, and after the language
                // picker tap the count reads 0, so the unit and page are selected again before
                // training starts.
                Assert.Contains("CMyLabel aLabelCardsCount \"0\"", aPhone.Run("tap aLangPicker2"));
                aPhone.Run("tap BtnMenu");
                aPhone.Run("tap Unit 1: Hello!");
                aPhone.Run("toggle Seite 10");
                aPhone.Run("tap aBtnStartTraining");
                string sWarmUp = aPhone.Run("tap aBtnWarmUp");
                // The first card shown is not fixed, so the pattern accepts any of the six fronts,
                // matching the count of 6; the question mark is escaped once for C# and once for
                // the regex.
                Assert.Matches("aTextSource_Front \"(the dog|the cat|the house|the school|the friend|Hello! How are you\\?)\"", sWarmUp);
                // The card is also tapped, so neither the warm-up screen nor the turned card may
                // carry a speech marker.
                Assert.DoesNotContain("[speech]", sWarmUp + aPhone.Run("tap aGridCard"));
                // Read inside the using block, before the phone is disposed, so the directory can
                // be handed to the second session.
                sDir = aPhone.DataDir;
            }
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                // Gives the restarted app time to start on the existing data before the product is
                // opened.
                aPhone.Run("wait 1000");
                OpenProduct(aPhone, "vta_en_kl5");
                string sMenu = aPhone.Run("tap BtnMenu");
                Assert.Contains("ToggleSwitchControl aToggleOrder [tap] [on]", sMenu);
                Assert.Contains("ToggleSwitchControl aToggleAudioOff [tap] [off]", sMenu);
                Assert.Contains("ToggleSwitchControl aToggleWithGapExec [tap] [off]", sMenu);
                // Besides the menu, the stored model must show audio off and source language "en",
                // the language chosen in the first session.
                Assert.False(aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.bExecAudioOn));
                Assert.Equal("en", aPhone.OnMain(() => App.DataProvider.CurrentLangSourceID));
            }
        }

        /// <summary>
        /// Picks the second voice, sets the speed slider to 1.5, plays a sample and checks that
        /// both the speech output and ProductSettingsData carry the new voice and speed.
        /// </summary>
        [Fact]
        public void TTSSettings_VoiceAndSample()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Install("vta_en_kl5");
                OpenProduct(aPhone, "vta_en_kl5");
                aPhone.Run("tap BtnMenu");
                string sPage = aPhone.Run("tap aTTS");
                Assert.Contains("VTA_TTSSettingsPage", sPage);
                string sVoices = aPhone.Run("tap aViewVoiceSelect_Picker");
                Assert.Contains("CMyLabel \"Englisch (Vereinigte Staaten)\"", sVoices);
                Assert.Contains("CMyLabel \"Englisch (Vereinigtes Königreich)\"", sVoices);
                Assert.Contains("aText \"Englisch (Vereinigtes Königreich)\"", aPhone.Run("pick aViewVoiceSelect_Picker 2"));
                // The label shows 15 for a slider value of 1.5, while the stored TTSSpeed stays
                // 1.5.
                Assert.Contains("CMyLabel aSliderSpeedValue \"15\"", aPhone.Run("type aSliderSpeed 1.5"));
                string sSample = aPhone.Run("tap aBtnPlaySample");
                Assert.Contains("[speech] \"", sSample);
                // The speech marker reports the picked voice as en-GB, so the picker's display
                // name and the speech language must agree.
                Assert.Contains("(en-GB, speed 1.5)", sSample);
                Assert.Equal(1.5, aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.TTSSpeed));
                Assert.Equal("Englisch (Vereinigtes Königreich)", aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.TTSVoice));
            }
        }

        /// <summary>
        /// The order toggle is switched first so the saved progress differs from the defaults and
        /// the restore can be seen in the menu.
        /// </summary>
        [Fact]
        public void BackupAndRestoreLearningProgress()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Install("vta_en_kl5");
                OpenProduct(aPhone, "vta_en_kl5");
                aPhone.Run("tap BtnMenu");
                aPhone.Run("toggle aToggleOrder");
                Assert.Contains("VTA_ServicePage", aPhone.Run("tap aService"));
                Assert.Contains("[file chooser] android.intent.action.CREATE_DOCUMENT", aPhone.Run("tap aBtnSaveUserData"));
                string sBackup = Path.Combine(aPhone.DataDir, "backup.vta");
                // The file chooser is answered with a path in DataDir; the returned screen holds
                // the success message, which is closed with OK.
                Assert.Contains("\"Dein Lernstand wurde gesichert.\"", aPhone.Run("file " + sBackup));
                aPhone.Run("answer OK");
                // the backup is encrypted
                Assert.True(aPhone.OnMain(() => App.DPFF.IsEncrypted(new MemoryStream(File.ReadAllBytes(sBackup)))));

                // progress deleted, then restored from the backup
                string sSettings = Find(aPhone.DataDir, "productsettingsdata.json");
                // The whole parent directory of productsettingsdata.json is removed, not only the
                // file, so the restore has to recreate the directory as well.
                Directory.Delete(Path.GetDirectoryName(sSettings), true);
                Assert.Contains("[file chooser] android.intent.action.OPEN_DOCUMENT", aPhone.Run("tap aBtnRestoreUserData"));
                Assert.Contains("[alert] Lernstand wiederherstellen:", aPhone.Run("file " + sBackup));
                // Restoring asks for confirmation first; only the answer Ja performs it and shows
                // the success message.
                Assert.Contains("\"Dein Lernstand wurde wiederhergestellt.\"", aPhone.Run("answer Ja"));
                Assert.True(File.Exists(sSettings));
                aPhone.Run("answer OK");
                // Reopening the product reloads its settings from the restored files, so the order
                // toggle must read on again.
                OpenProduct(aPhone, "vta_en_kl5");
                Assert.Contains("ToggleSwitchControl aToggleOrder [tap] [on]", aPhone.Run("tap BtnMenu"));
            }
        }

        /// <summary>
        /// CreateList builds a user list whose product is then found by version "0.7"; Single
        /// throws unless exactly one installed product has that version.
        /// </summary>
        [Fact]
        public void BackupAndRestoreOwnVocabulary()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                UserWordsTests.CreateList(aPhone);
                string sID = aPhone.OnMain(() => App.DataProvider.InstalledProducts.ProductsList.Single(p => p.sProductVersion == "0.7").sProductID);
                // the service page is in the settings menu of a bought product
                aPhone.Install("vta_en_kl5");
                OpenProduct(aPhone, "vta_en_kl5");
                aPhone.Run("tap BtnMenu");
                Assert.Contains("ButtonStateControl aBtnSaveUserVocabulary [tap]", aPhone.Run("tap aService"));
                Assert.Contains("[file chooser] android.intent.action.CREATE_DOCUMENT", aPhone.Run("tap aBtnSaveUserVocabulary"));
                string sBackup = Path.Combine(aPhone.DataDir, "mywords.vta");
                Assert.Contains("\"Deine eigenen Vokabeln wurden gesichert.\"", aPhone.Run("file " + sBackup));
                aPhone.Run("answer OK");
                Assert.True(File.Exists(sBackup));

                // the list is lost, then restored from the backup
                aPhone.OnMain(() => App.DataProvider.DeleteProduct(sID));
                // DeleteProduct must remove the package file under DataDir/ID/productdata; the
                // restore must recreate that file and register the product again, which
                // GetProductIdxByID shows by returning an index above -1.
                Assert.False(File.Exists(Path.Combine(aPhone.DataDir, sID, "productdata", sID + ".pkg")));
                aPhone.Run("tap aBtnRestoreUserVocabulary");
                aPhone.Run("file " + sBackup);
                Assert.Contains("\"Deine eigenen Vokabeln wurden wiederhergestellt.\"", aPhone.Run("answer Ja"));
                aPhone.Run("answer OK");
                Assert.True(File.Exists(Path.Combine(aPhone.DataDir, sID, "productdata", sID + ".pkg")));
                Assert.True(aPhone.OnMain(() => App.DataProvider.InstalledProducts.GetProductIdxByID(sID) > -1));
                // Going back from the service page must show the restored list's caption.
                Assert.Contains("aCaption \"Meine Tiere\"", aPhone.Run("tap BtnBack"));
            }
        }

        /// <summary>
        /// An exception is passed to HandleError before the service page opens, so the send button
        /// has a log to attach, and the file must hold its message.
        /// </summary>
        [Fact]
        public void SendErrorLog_FromTheServicePage()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Install("vta_en_kl5");
                OpenProduct(aPhone, "vta_en_kl5");
                aPhone.OnMain(() => App.HandleError(new InvalidOperationException("test error")));
                aPhone.Run("tap BtnMenu");
                Assert.Contains("ButtonStateControl aBtnSendErrorLog [tap]", aPhone.Run("tap aService"));
                string sMail = aPhone.Run("tap aBtnSendErrorLog");
                // The mail must carry the log subject and errorlog.txt from DataDir as its
                // attachment.
                Assert.Contains("[mail] to: support@publisher.example; subject: \"Vallevia Vokabeltrainer App - Errorlog\"; attachments: " + Path.Combine(aPhone.DataDir, "errorlog.txt"), sMail);
                Assert.Contains("test error", File.ReadAllText(Path.Combine(aPhone.DataDir, "errorlog.txt")));
            }
        }

        /// <summary>
        /// Three sessions: online on fresh data, offline on the same data, and offline on fresh
        /// data, to check the live, cached and built-in Impressum.
        /// </summary>
        [Fact]
        public void WebPages_ImpressumLicencesAndPrivacyOptOut()
        {
            string sDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Run("wait 1000");
                aPhone.Run("tap BtnMenu");
                string sImpressum = aPhone.Run("tap Impressum");
                Assert.Contains("PageCaption \"Impressum\"", sImpressum);
                Assert.Contains("Musterfirma Lernsoftware AG", sImpressum);
                Assert.Contains("[Open Source Lizenzen]", sImpressum);
                string sList = aPhone.Run("tap Open Source");
                Assert.Contains("CMyLabel \"Newtonsoft.Json\"", sList);
                Assert.Contains("CMyLabel \"SQLitePCLRaw\"", sList);
                string sLicence = aPhone.Run("tap SkiaSharp");
                Assert.Contains("aStackContentCaption \"SkiaSharp\"", sLicence);
                Assert.Contains("MIT License", sLicence);
                // Each back steps one page up: from the licence to the list, then to the Impressum
                // web view, then out of it.
                Assert.Contains("CMyLabel \"Newtonsoft.Json\"", aPhone.Run("back"));
                Assert.Contains("aWebView \"Impressum", aPhone.Run("back"));
                aPhone.Run("back");

                aPhone.Run("tap BtnMenu");
                string sPrivacy = aPhone.Run("tap Datenschutz");
                Assert.Contains("Datenschutzerklärung", sPrivacy);
                Assert.Contains("ToggleSwitchControl aToggleOptOut [tap] [on]", sPrivacy);
                // The opt-out toggle starts on and reads off after the tap; the offline session
                // expects off and bTrackingIsActive false, so the change was stored.
                Assert.Contains("ToggleSwitchControl aToggleOptOut [tap] [off]", aPhone.Run("toggle aToggleOptOut"));
                Assert.Contains("VTA_MyProductsPage", aPhone.Run("back"));

                // the product's source list: the bqvz HTML inside the package
                aPhone.Install("vta_en_kl5");
                OpenProduct(aPhone, "vta_en_kl5");
                aPhone.Run("tap BtnMenu");
                // The source list comes from the installed package and opens as a web page headed
                // with the product's title path.
                string sSources = aPhone.Run("tap aBQVZPackage");
                Assert.Contains("PageCaption \"Quellenverzeichnis\"", sSources);
                Assert.Contains("aWebView \"Quellenverzeichnis / Englisch Klasse 5 / ", sSources);
                sDir = aPhone.DataDir;
            }
            // Starts offline on the first session's directory, so the tracking flag, the toggle
            // and the Impressum can only come from stored data.
            using (TestPhone aPhone = TestPhone.Offline(sDir))
            {
                Assert.False(aPhone.OnMain(() => App.DataProvider.UserData.AppGlobalsData.bTrackingIsActive));
                aPhone.Run("tap BtnMenu");
                Assert.Contains("ToggleSwitchControl aToggleOptOut [tap] [off]", aPhone.Run("tap Datenschutz"));
                aPhone.Run("back");
                aPhone.Run("tap BtnMenu");
                // the server is down: the cached Impressum
                Assert.Contains("Musterfirma Lernsoftware AG", aPhone.Run("tap Impressum"));
            }
            // No directory is given, so nothing was cached and the page falls back to a text that
            // includes the app version.
            using (TestPhone aPhone = TestPhone.Offline())
            {
                aPhone.Run("tap BtnMenu");
                // nothing cached: the resource text
                string sImpressum = aPhone.Run("tap Impressum");
                Assert.Contains("aWebView \"Impressum / Vokabeltrainer / App-Version:", sImpressum);
            }
        }

        /// <summary>
        /// Checks link handling on web pages: mail addresses, the two pseudo hosts and any other
        /// link.
        /// </summary>
        [Fact]
        public void WebPageLinks_PseudoHostsAndOutsideLinks()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Run("wait 1000");
                aPhone.Run("tap BtnMenu");
                aPhone.Run("tap Feedback");
                // a mail address becomes a mailto: link
                Assert.Contains("[open] mailto:support@publisher.example", aPhone.Run("tap support@"));
                // www.senderrorlog.de: the error log goes out as a mail, the page stays
                aPhone.OnMain(() => App.HandleError("test error"));
                // An error is logged first so the log link has content to send; the returned
                // screen must still show the Feedback page.
                string sMail = aPhone.Run("tap Fehlerprotokoll");
                Assert.Contains("[mail] to: support@publisher.example", sMail);
                Assert.Contains("PageCaption \"Feedback\"", sMail);
                // www.bqvzg.de: the app's own source list
                aPhone.Run("tap BtnMenu");
                aPhone.Run("tap Hilfe");
                string sSources = aPhone.Run("tap Quellenverzeichnis");
                Assert.Contains("aWebView \"Rechte und Lizenzen", sSources);
                Assert.Contains("PageCaption \"Quellenverzeichnis\"", sSources);
                // No open marker means the link was handled inside the app instead of in the
                // browser.
                Assert.DoesNotContain("[open]", sSources);
                // any other link opens in the browser
                aPhone.Run("tap BtnMenu");
                aPhone.Run("tap Impressum");
                Assert.Contains("[open] http://www.musterfirma.example/", aPhone.Run("tap www.musterfirma"));
            }
        }

        /// <summary>
        /// Counts queued tracking events before and after one TrackEvent, first with tracking on,
        /// then after the opt-out toggle, when the count must not change.
        /// </summary>
        [Fact]
        public void TrackingOptOut_QueuesNoEvents()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                // Each call reloads the stored tracking list, and a missing list counts as zero,
                // so the count also works before any event exists.
                Func<int> Queued = () => aPhone.OnMain(() => App.DataProvider.UserData.LoadUserData<System.Collections.Generic.List<CTrackingObj>>(-1, UserDataSaveMode.TrackingData)?.Count ?? 0);
                // The settings string with ison "1" is parsed first, so the first TrackEvent is
                // expected to add exactly one queued event.
                aPhone.OnMain(() => { App.TrackingSettings.DataToParse = "[{\"type\":\"matomo_new\",\"ison\":\"1\",\"numBulkMsgs\":\"50\"}]"; App.TrackingSettings.ParseData(); });
                int n = Queued();
                aPhone.OnMain(() => App.Tracking.TrackEvent(TrackingFlags.Tracking_ImpressumVisited, "1"));
                // The wait lets the event be stored before the list is counted again.
                aPhone.Run("wait 100");
                Assert.Equal(n + 1, Queued());
                aPhone.Run("tap BtnMenu");
                aPhone.Run("tap Datenschutz");
                aPhone.Run("toggle aToggleOptOut");
                // The baseline is read again after the toggle, so any events queued while opening
                // the privacy page do not affect the last comparison.
                n = Queued();
                aPhone.OnMain(() => App.Tracking.TrackEvent(TrackingFlags.Tracking_ImpressumVisited, "1"));
                aPhone.Run("wait 100");
                Assert.Equal(n, Queued());
            }
        }
    }
}
