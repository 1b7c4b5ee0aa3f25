/*
 * Drives the app through TestPhone with scripted commands such as "tap", "pick", "wait" and
 * "answer", and checks the screen dump each command returns. It also reads the app's
 * installed-product list on the main thread through OnMain. The purchase state that
 * InAppBillingImplementation reports is static and set by the tests themselves, so every test
 * starts by clearing it. A test that passes an earlier DataDir to a new TestPhone starts the app
 * again on the same files. This is how restarts, resumed downloads and purchases completed at the
 * next start are checked.
 */
using System;
using System.IO;
using System.Linq;
using Plugin.InAppBilling;
using Xunit;

namespace VTA.Tests
{
    /// <summary>The shop through the app against the PackageServer and the store stand-in.</summary>
    public class ShopTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this clear runs before every
        /// test. Without it, a product marked bought or pending by an earlier test would still be
        /// reported by the store here.
        /// </summary>
        public ShopTests()
        {
            InAppBillingImplementation.ClearBoughtForTest();
        }

        /// <summary>Up to the product line: MyProducts "add product" -> filter page (pupil, English, Bayern, class 5) -> shop page.</summary>
        private static string OpenShopLines(TestPhone aPhone)
        {
            // The steps must run in this order, because each tap needs the page that the step
            // before it opened. The first wait gives MyProducts time to build its buttons before
            // aBtnAddProduct is tapped.
            aPhone.Run("wait 1500");
            aPhone.Run("tap aBtnAddProduct");
            aPhone.Run("tap Englisch");
            // Pickers are chosen by index, not by text. Index 2 and index 1 give the start command
            // "pupil#Bayern#5#en" asserted in the browse test. If the server's lists change order,
            // these indexes select other values.
            aPhone.Run("pick aViewStateClass_PickerState 2");
            aPhone.Run("pick aViewStateClass_PickerClass 1");
            // The dump returned by the filter tap is the shop page, which callers search for page,
            // control and text names.
            return aPhone.Run("tap BtnFilterPackages");
        }

        /// <summary>The demo through the app: details, Demo, the download, then home to MyProducts.</summary>
        private static string InstallDemo(TestPhone aPhone)
        {
            OpenShopLines(aPhone);
            aPhone.Run("tap Anzeigen");
            aPhone.Run("tap Demo laden");
            // The pause gives the demo download time to finish and install before BtnHome leaves
            // the shop.
            aPhone.Run("wait 2000");
            return aPhone.Run("tap BtnHome");
        }

        /// <summary>
        /// Reads on the main thread, which holds the app's product list. It returns null when no
        /// entry has the id, and tests use that null to show a product was removed.
        /// </summary>
        private static CVMAAvailableProduct Installed(TestPhone aPhone, string sID) =>
            aPhone.OnMain(() => App.DataProvider.InstalledProducts.GetProductByID(sID));

        [Fact]
        public void Browse_FilterPageLeadsToTheProductLinesOfTheLanguage()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                string sScreen = OpenShopLines(aPhone);

                Assert.Contains("VTA_ShopPage", sScreen);
                Assert.Contains("CMyViewCellProductLinesList", sScreen);
                Assert.Contains("CMyLabel \"Englisch\"", sScreen);          // the groupName line
                Assert.Contains("ProductBoxControl_Light", sScreen);
                Assert.Contains("aInfo \"Klasse 5\"", sScreen);
                Assert.Contains("theText \"Anzeigen\"", sScreen);
                // The start command joins role, state, class and language with '#', in that order.
                Assert.Equal("pupil#Bayern#5#en", aPhone.OnMain(() => App.NaviHelper.TargetParam.sStartCommand));
            }
        }

        [Fact]
        public void Details_ShowVocabularyAndVerbBoxesWithStorePrices()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                OpenShopLines(aPhone);
                string sScreen = aPhone.Run("tap Anzeigen");

                Assert.Contains("ProductBoxControl aBoxVocab", sScreen);
                // The full vocabulary box counts 24 cards. The installed demo shows 12.
                Assert.Contains("aCount \"24\"", sScreen);
                Assert.Contains("aPrice \"4,99 €\"", sScreen);
                Assert.Contains("ProductBoxControl aBoxVerbs", sScreen);
                Assert.Contains("aPrice \"2,99 €\"", sScreen);
                Assert.Contains("theText \"Demo laden\"", sScreen);
                Assert.Contains("theText \"Kaufen\"", sScreen);
            }
        }

        [Fact]
        public void Demo_IsDownloadedInstalledAndShownInMyProductsAsTestVersion()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                string sScreen = InstallDemo(aPhone);

                Assert.Contains("VTA_MyProductsPage", sScreen);
                Assert.Contains("aCount \"12\"", sScreen);
                Assert.Contains("theText \"Testen\"", sScreen);
                Assert.Contains("aProductCover", sScreen);
                CVMAAvailableProduct aDemo = Installed(aPhone, "vta_en_kl5_demo");
                Assert.True(aDemo.bIsDemo);
                Assert.True(aDemo.bIsLegal);
                Assert.Equal("12", aDemo.sCardCount);
                Assert.True(File.Exists(Path.Combine(aPhone.DataDir, "vta_en_kl5_demo", "vta_en_kl5_demo.png")));
                // Only the end of the download request body is checked: app name, version and
                // product id joined by ';'. Any fields before them are not pinned.
                Assert.EndsWith(";VTApp;1.0;vta_en_kl5_demo", aPhone.Server.LastDownloadContent);
            }
        }

        [Fact]
        public void Demo_ADownloadTheServerBreaksOff_IsReportedAbortedAndNotInstalled()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                // The long delay keeps the download connection open, so the server can be stopped
                // while the demo is being transferred.
                aPhone.Server.DownloadDelayMs = 20000;
                OpenShopLines(aPhone);
                aPhone.Run("tap Anzeigen");
                aPhone.Run("tap Demo laden");
                // Polls for at most 50 × 100 ms = 5 s, until the server has received the demo's
                // request. The "?? \"\"" covers the null value it holds before any request
                // arrives.
                for (int i = 0; i < 50 && !(aPhone.Server.LastDownloadContent ?? "").EndsWith(";vta_en_kl5_demo"); i++)
                {
                    aPhone.Run("wait 100");
                }
                // Stopping the server breaks the open transfer. The next wait lets the app notice
                // this and show its message.
                aPhone.Server.Stop();

                string sScreen = aPhone.Run("wait 1000");
                Assert.Contains("Der Download von \"Englisch Klasse 5\" wurde abgebrochen.", sScreen);
                // The entry must still exist here, since reading bIsInDownload on null would
                // throw. The aborted demo stays listed but is neither downloading nor active.
                CVMAAvailableProduct aDemo = Installed(aPhone, "vta_en_kl5_demo");
                Assert.False(aDemo.bIsInDownload);
                Assert.False(aDemo.bIsActive);
            }
        }

        [Fact]
        public void Buy_UnpaidStaysAnOffer_BoughtConvertsTheDemoAndBindsTheFullPackage()
        {
            // Kept past the first phone's Dispose, so the second phone starts on the same files as
            // a restart of the app.
            string sDataDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                InstallDemo(aPhone);

                // the store answers unpaid: nothing bought, nothing downloaded
                string sScreen = aPhone.Run("tap Kaufen");
                aPhone.Run("wait 1000");
                // An unpaid purchase leaves the details page offering "Kaufen" again.
                Assert.Contains("theText \"Kaufen\"", aPhone.Run("wait 100"));
                Assert.Null(Installed(aPhone, "vta_en_kl5"));
                Assert.NotNull(Installed(aPhone, "vta_en_kl5_demo"));

                // the test's own call makes the store report the product bought
                InAppBillingImplementation.MarkBoughtForTest("vta_en_kl5");
                aPhone.Run("tap Kaufen");
                aPhone.Run("wait 2000");
                // Confirms adding the package that was downloaded after the bought purchase.
                aPhone.Run("tap Paket hinzufügen");
                sScreen = aPhone.Run("tap BtnHome");

                // Installing the full package removes the demo's entry and its whole folder.
                Assert.Null(Installed(aPhone, "vta_en_kl5_demo"));
                Assert.False(Directory.Exists(Path.Combine(aPhone.DataDir, "vta_en_kl5_demo")));
                CVMAAvailableProduct aFull = Installed(aPhone, "vta_en_kl5");
                Assert.False(aFull.bIsDemo);
                Assert.Equal("24", aFull.sCardCount);
                Assert.Contains("aCount \"24\"", sScreen);
                sDataDir = aPhone.DataDir;
            }

            // the next start loads the purchases and binds the bought package to this device
            using (TestPhone aPhone = TestPhone.WithServer(sDataDir))
            {
                aPhone.Run("wait 1500");
                CVMAAvailableProduct aFull = Installed(aPhone, "vta_en_kl5");
                // After the restart, the purchase list binds the full package to this
                // installation's UUID.
                Assert.Equal(aPhone.OnMain(() => App.DataProvider.UserData.AppGlobalsData.sUUID), aFull.sDeviceID);
                Assert.True(aFull.bIsLegal);
            }
        }

        [Fact]
        public void DeviceBinding_NotBoughtOrBoundElsewhereIsIllegal_DemoStaysLegal()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                InstallDemo(aPhone);
                string sUUID = aPhone.OnMain(() => App.DataProvider.UserData.AppGlobalsData.sUUID);
                CVMAAvailableProduct aDemo = Installed(aPhone, "vta_en_kl5_demo");
                // For a demo, the device check stores "unsupported" and keeps it legal.
                aPhone.OnMain(() => App.DoCheckDeviceID());
                Assert.Equal("unsupported", aDemo.sDeviceID);
                Assert.True(aDemo.bIsLegal);

                // a paid package installed without a purchase (here: the demo's entry renamed) stays unbound and illegal
                bool bLegal = aPhone.OnMain(() =>
                {
                    // aDemo is the object held in the installed list, so renaming it in place
                    // makes CheckDeviceID treat it as the paid package. No purchase exists for it
                    // yet.
                    aDemo.sProductID = "vta_en_kl5";
                    aDemo.sDeviceID = "";
                    // With no purchase for the id, the device id stays empty and bIsLegal turns
                    // false.
                    App.DataProvider.InstalledProducts.CheckDeviceID(sUUID);
                    return aDemo.bIsLegal;
                });
                Assert.False(bLegal);
                Assert.Equal("", aDemo.sDeviceID);

                // bought: bound to this device; bound to another device: illegal
                InAppBillingImplementation.MarkBoughtForTest("vta_en_kl5");
                // The result is discarded, because only the store query matters. With the product
                // now marked bought, its answer binds the entry to sUUID, and the wait gives that
                // asynchronous answer time.
                aPhone.OnMain(() => { _ = App.Shop.GetProductLists(); });
                aPhone.Run("wait 500");
                Assert.Equal(sUUID, aDemo.sDeviceID);
                Assert.True(aDemo.bIsLegal);
                bLegal = aPhone.OnMain(() =>
                {
                    // A bought package bound to a different device id is illegal, even though the
                    // purchase exists.
                    aDemo.sDeviceID = "other-device";
                    App.DataProvider.InstalledProducts.CheckDeviceID(sUUID);
                    return aDemo.bIsLegal;
                });
                Assert.False(bLegal);
            }
        }

        [Fact]
        public void Restore_DownloadsTheBoughtProductThatIsNotInstalled()
        {
            // Marked bought before any phone starts, so the store reports a purchase that was
            // never installed.
            InAppBillingImplementation.MarkBoughtForTest("vta_en_kl5");
            string sDataDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Run("wait 1500");
                sDataDir = aPhone.DataDir;
            }
            using (TestPhone aPhone = TestPhone.WithServer(sDataDir))
            {
                string sScreen = aPhone.Run("wait 1500");
                // On the second start on the same folder, MyProducts offers restore for that
                // purchase.
                Assert.Contains("aBtnRestore", sScreen);

                aPhone.Run("tap aBtnRestore");
                // The wait allows the full package to download and install.
                sScreen = aPhone.Run("wait 2500");

                CVMAAvailableProduct aFull = Installed(aPhone, "vta_en_kl5");
                Assert.False(aFull.bIsDemo);
                // An installed full package lives at <id>/productdata/<id>.pkg under the data
                // folder.
                Assert.True(File.Exists(Path.Combine(aPhone.DataDir, "vta_en_kl5", "productdata", "vta_en_kl5.pkg")));
                Assert.EndsWith(";vta_en_kl5", aPhone.Server.LastDownloadContent);
                Assert.Contains("aCount \"24\"", sScreen);
            }
        }

        [Fact]
        public void Update_NewerCatalogVersionIsOfferedAndReplacesThePackage()
        {
            string sDataDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                InstallDemo(aPhone);
                sDataDir = aPhone.DataDir;
            }
            // Set before the second phone, whose server starts inside WithServer and offers
            // version 1.1 of the demo in its catalog.
            Environment.SetEnvironmentVariable("PACKAGESERVER_OFFER_VERSION", "vta_en_kl5_demo=1.1");
            using (TestPhone aPhone = TestPhone.WithServer(sDataDir))
            {
                // Cleared once the start, including the catalog download, is done, so no later
                // server offers the higher version.
                Environment.SetEnvironmentVariable("PACKAGESERVER_OFFER_VERSION", null);
                // A user file written under the installed demo's userdata folder before the
                // update. The final assert shows that the update keeps it.
                string sMarker = Path.Combine(aPhone.DataDir, "vta_en_kl5_demo", "userdata", "progress.json");
                Directory.CreateDirectory(Path.GetDirectoryName(sMarker));
                File.WriteAllText(sMarker, "kept");
                string sScreen = aPhone.Run("wait 1500");
                Assert.Contains("aBtnUpdate", sScreen);
                // The update is only offered here, not yet applied, so the entry still reads 1.0.
                Assert.Equal("1.0", Installed(aPhone, "vta_en_kl5_demo").sProductVersion);

                aPhone.Run("tap aBtnUpdate");
                aPhone.Run("wait 2000");
                aPhone.Run("tap Paket hinzufügen");
                sScreen = aPhone.Run("tap BtnHome");

                Assert.Equal("1.1", Installed(aPhone, "vta_en_kl5_demo").sProductVersion);
                Assert.False(Installed(aPhone, "vta_en_kl5_demo").bIsInUpdate);
                Assert.EndsWith(";vta_en_kl5_demo", aPhone.Server.LastDownloadContent);
                Assert.DoesNotContain("aBtnUpdate", sScreen);
                Assert.Contains("aCount \"12\"", sScreen);
                Assert.Equal("kept", File.ReadAllText(sMarker));
            }
        }

        [Fact]
        public void Cancel_ARunningDemoDownload_ConfirmRemovesItsEntryAndFile()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                // Both passes run on the same phone. The delay keeps each demo download running
                // long enough to be cancelled.
                aPhone.Server.DownloadDelayMs = 20000;
                // cancelled on the shop's product box, then on the My products box
                foreach (bool bFromShop in new[] { true, false })
                {
                    OpenShopLines(aPhone);
                    aPhone.Run("tap Anzeigen");
                    // Remembers the previous request body, so the second pass waits for a new
                    // request and does not accept the first pass's one.
                    string sLastRequest = aPhone.Server.LastDownloadContent;
                    aPhone.Run("tap Demo laden");
                    // At most 5 s. It stops once a request other than the remembered one, ending
                    // in the demo's id, has arrived.
                    for (int i = 0; i < 50 && (aPhone.Server.LastDownloadContent == sLastRequest || !aPhone.Server.LastDownloadContent.EndsWith(";vta_en_kl5_demo")); i++)
                    {
                        aPhone.Run("wait 100");
                    }
                    if (bFromShop)
                    {
                        // Going back to the product lines lets "tap Anzeigen" open the details
                        // again, where the box now shows "Laden".
                        aPhone.Run("back");
                    }
                    string sScreen = aPhone.Run(bFromShop ? "tap Anzeigen" : "tap BtnHome");
                    Assert.Contains("theText \"Laden\"", sScreen);
                    Assert.True(Installed(aPhone, "vta_en_kl5_demo").bIsInDownload);

                    // Tapping "Laden" on a running download asks whether to cancel. "Ja" confirms
                    // it, the wait lets the cancellation finish, and "OK" closes the message that
                    // follows.
                    sScreen = aPhone.Run("tap Laden");
                    Assert.Contains("alert", sScreen);
                    aPhone.Run("answer Ja");
                    aPhone.Run("wait 3500");
                    Assert.DoesNotContain("theText \"Laden\"", aPhone.Run("answer OK"));

                    Assert.Null(Installed(aPhone, "vta_en_kl5_demo"));
                    // Both the download file in the data folder's root and any installed package
                    // must be gone.
                    Assert.False(File.Exists(Path.Combine(aPhone.DataDir, "vta_en_kl5_demo.pkg")));
                    Assert.False(File.Exists(Path.Combine(aPhone.DataDir, "vta_en_kl5_demo", "productdata", "vta_en_kl5_demo.pkg")));
                    if (bFromShop)
                    {
                        // Returns to MyProducts, so the next pass's OpenShopLines starts from the
                        // page it expects.
                        aPhone.Run("tap BtnHome");
                    }
                }
            }
        }

        [Fact]
        public void Delete_HoldTheDemoBox_ConfirmRemovesTheDemoAndItsPackage()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                InstallDemo(aPhone);

                // A long press on the demo's box asks whether to delete it, and "Löschen"
                // confirms.
                string sScreen = aPhone.Run("hold aCard");
                Assert.Contains("alert", sScreen);
                sScreen = aPhone.Run("answer Löschen");

                Assert.Null(Installed(aPhone, "vta_en_kl5_demo"));
                Assert.False(Directory.Exists(Path.Combine(aPhone.DataDir, "vta_en_kl5_demo", "productdata")));
                // With no product left, MyProducts shows its empty state again with the
                // add-product button.
                Assert.Contains("aBtnAddProduct", sScreen);
            }
        }

        [Fact]
        public void PendingPurchase_DownloadedButUnusable_TheNextStartCompletesItOnceTheStoreReportsItPaid()
        {
            string sDataDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                OpenShopLines(aPhone);
                aPhone.Run("tap Anzeigen");
                InAppBillingImplementation.MarkPendingForTest("vta_en_kl5");    // the store takes the order, the payment is pending
                aPhone.Run("tap Kaufen");
                aPhone.Run("wait 2000");
                aPhone.Run("tap BtnHome");

                // The pending purchase is already downloaded as a full package, not as a demo.
                Assert.False(Installed(aPhone, "vta_en_kl5").bIsDemo);
                Assert.True(aPhone.OnMain(() => App.Shop.IsPurchasePending("vta_en_kl5")));
                aPhone.Run("tap aCard");
                aPhone.Run("wait 800");
                // A tap on its box keeps MyProducts open.
                Assert.Equal(PageType.VTA_MyProductsPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));     // not usable while the payment is pending
                sDataDir = aPhone.DataDir;
            }

            // the store reports the payment done: the next start acknowledges it, drops the pending record and binds the product
            InAppBillingImplementation.MarkBoughtForTest("vta_en_kl5");
            using (TestPhone aPhone = TestPhone.WithServer(sDataDir))
            {
                aPhone.Run("wait 1500");
                Assert.False(aPhone.OnMain(() => App.Shop.IsPurchasePending("vta_en_kl5")));
                Assert.True(Installed(aPhone, "vta_en_kl5").bIsLegal);
                aPhone.Run("tap aCard");
                aPhone.Run("wait 800");
                // Once paid, the same tap opens the content selection.
                Assert.Equal(PageType.VTA_ContentSelectionPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));
            }
        }

        [Fact]
        public void ResumeDownload_InterruptedIsFetchedAgainAtTheNextStart_AFileOfExactSizeIsInstalledWithoutServer()
        {
            string sDataDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                OpenShopLines(aPhone);
                aPhone.Run("tap Anzeigen");
                // Set after the details page is open, so only the demo download is slowed. The
                // phone is disposed before that download can end.
                aPhone.Server.DownloadDelayMs = 5000;
                aPhone.Run("tap Demo laden");
                sDataDir = aPhone.DataDir;
            }
            string sFile = Path.Combine(sDataDir, "vta_en_kl5_demo.pkg");
            // 100 zero bytes in the root download file stand for a partial transfer.
            File.WriteAllBytes(sFile, new byte[100]);              // the part received before the phone went off

            byte[] aPackage;
            using (TestPhone aPhone = TestPhone.WithServer(sDataDir))
            {
                aPhone.Run("wait 2000");
                // The next start fetches the demo again and finishes it within the wait.
                Assert.False(Installed(aPhone, "vta_en_kl5_demo").bIsInDownload);
                Assert.EndsWith(";vta_en_kl5_demo", aPhone.Server.LastDownloadContent);

                // the package received completely, its completion not handled before the phone went off
                aPackage = aPhone.Server.Package("vta_en_kl5_demo");
                aPhone.OnMain(() =>
                {
                    // Removing the entry and handing the root file name to AddDownloadedProduct
                    // sets up a completed download that is not yet installed. The installed folder
                    // is then deleted and the full bytes are written to the root file.
                    App.DataProvider.InstalledProducts.RemoveProduct("vta_en_kl5_demo");
                    App.DataProvider.AddDownloadedProduct("vta_en_kl5_demo.pkg");
                });
            }
            Directory.Delete(Path.Combine(sDataDir, "vta_en_kl5_demo"), true);
            File.WriteAllBytes(sFile, aPackage);

            // Without a server, the start installs the root file on its own.
            using (TestPhone aPhone = TestPhone.Offline(sDataDir))
            {
                aPhone.Run("wait 1000");
                Assert.Equal("12", Installed(aPhone, "vta_en_kl5_demo").sCardCount);
                // The root file is used up and no requested download remains.
                Assert.False(File.Exists(sFile));
                Assert.Empty(aPhone.OnMain(() => App.DataProvider.RequestedDownloads));
            }
        }

        [Fact]
        public void CatalogFilter_ByLanguageStateClassAndSearch()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Run("wait 1500");
                // The localized "all" entry, passed as state or class to mean that field is not
                // filtered.
                string sAll = aPhone.OnMain(() => App.GetResString("VTA_ShopFilterPage_ListEntry_All", true));
                // Builds a fresh logic on each call, so no call sees an earlier call's lists. It
                // counts the products in the first element of every product line.
                int Lines(string sLanguage, string sState, string sClass, bool bAll = false, string sSearch = "") => aPhone.OnMain(() =>
                {
                    CVTA_ShopPageLogic aLogic = new CVTA_ShopPageLogic();
                    aLogic.CreateProductLineLists(-1, "pupil", sLanguage, sState, sClass, bAll, true, sSearch);
                    return aLogic.ProductList.Sum(x => x[0].ProductList.Count);
                });

                Assert.Equal(1, Lines("en", "Bayern", "5"));            // one box: vocabulary and verb trainer of "Englisch Klasse 5"
                Assert.Equal(1, Lines("en", sAll, sAll));
                Assert.Equal(0, Lines("en", "Sachsen", "5"));
                Assert.Equal(0, Lines("en", sAll, "7"));
                Assert.Equal(0, Lines("fr", sAll, sAll));
                // With empty filters and bAll set, the lowercase search "klasse 5" still finds the
                // line.
                Assert.Equal(1, Lines("", "", "", true, "klasse 5"));
                Assert.Equal(0, Lines("", "", "", true, "Spanisch"));
            }
        }

        [Fact]
        public void ZipReader_CreateWritesANewPackage_UpdateKeepsItsEntries()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                CZipReader aZip = new CZipReader();
                // Create mode writes a new package. Each Close must come before the file is opened
                // again in another mode.
                Assert.True(aZip.OpenPermanentZipFile("modes.pkg", System.IO.Compression.ZipArchiveMode.Create));
                // GetAwaiter().GetResult() blocks on the asynchronous write, so the entry is
                // complete before Close.
                Assert.True(aZip.WriteStreamToZip("a.txt", new MemoryStream(System.Text.Encoding.UTF8.GetBytes("eins"))).GetAwaiter().GetResult());
                aZip.Close();

                aZip = new CZipReader();
                Assert.True(aZip.OpenPermanentZipFile("modes.pkg", System.IO.Compression.ZipArchiveMode.Update));
                Assert.Equal("eins", new StreamReader(aZip.ReadStreamFromZip("a.txt")).ReadToEnd());
                // In Update mode, an entry can be read and then replaced. The Read pass afterwards
                // shows that the replacement was written.
                Assert.True(aZip.UpdateStreamInZip("a.txt", new MemoryStream(System.Text.Encoding.UTF8.GetBytes("zwei"))));
                aZip.Close();

                aZip = new CZipReader();
                Assert.True(aZip.OpenPermanentZipFile("modes.pkg", System.IO.Compression.ZipArchiveMode.Read));
                Assert.Equal("zwei", new StreamReader(aZip.ReadStreamFromZip("a.txt")).ReadToEnd());
                aZip.Close();
            }
        }
}
}
