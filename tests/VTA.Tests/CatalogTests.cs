/*
 * Drives the app against the PackageServer through TestPhone and Launcher.Phone, and checks the
 * catalog from end to end. The catalog is downloaded at start and stored under DataDir, then
 * parsed into CatalogData and the shop. The tests also cover the retry while the server is
 * unreachable, the limit on repeated fetches and the encrypted download request. Each test gives
 * the app's background work time with "wait" commands, reads app state through OnMain, and ends
 * the run by disposing the phone.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VTA.Tests
{
    /// <summary>The catalog downloaded at start from the PackageServer, and the rules it rests on.</summary>
    public class CatalogTests
    {
        [Fact]
        public void Start_DownloadsTheCatalog_StoresItEncrypted_AndLoadsTheShopData()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Run("wait 1500");

                // The stored catalog must carry the "csv.encoded" prefix, and no "_catalog.json"
                // may be left beside it once the download is done.
                string sStored = File.ReadAllText(Path.Combine(aPhone.DataDir, "catalog.json"));
                Assert.StartsWith("csv.encoded", sStored);
                Assert.False(File.Exists(Path.Combine(aPhone.DataDir, "_catalog.json")));
                string[] aIDs = aPhone.OnMain(() => App.DataProvider.CatalogData.ProductsList.Select(x => x.sProductID).OrderBy(x => x).ToArray());
                // The product IDs parsed from the catalog must match the server's PackageSizes
                // keys exactly. Both sides are sorted first, so the catalog's own order plays no
                // part.
                Assert.Equal(aPhone.Server.PackageSizes.Keys.OrderBy(x => x), aIDs);
                Assert.Contains("vta_en_kl5", aIDs);
                Assert.True(aPhone.OnMain(() => App.Shop.ShopDataAvailable));
                Assert.Equal("4,99 €", aPhone.OnMain(() => App.Shop.GetPriceByProductID("vta_en_kl5")));

                // the shop's filter page offers the served language
                string sScreen = aPhone.Run("tap aBtnAddProduct");
                Assert.Contains("aViewLanguageSelect_Label_Caption", sScreen);
                Assert.Contains("theText \"Englisch\"", sScreen);
            }
        }

        [Fact]
        public void Start_WithTheServerDown_GetsTheCatalogOnceTheServerAnswers()
        {
            // Binding to port 0 lets the OS pick a free loopback port. Stopping the listener at
            // once leaves that port unused, so the phone starts against a URL where nothing
            // answers until aServer.Start(nPort) below.
            System.Net.Sockets.TcpListener aPort = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            aPort.Start();
            int nPort = ((System.Net.IPEndPoint)aPort.LocalEndpoint).Port;
            aPort.Stop();
            PackageServer.Server aServer = new PackageServer.Server();
            string sDataDir = TestPhone.NewDataDir();
            using (Launcher.Phone aPhone = Launcher.Phone.Start(sDataDir, "http://127.0.0.1:" + nPort, aServer.StoreFile))
            {
                aPhone.Run("wait 1500");
                // With no server the catalog is not loaded, yet the MyProducts screen with
                // aBtnAddProduct still comes up.
                Assert.False(aPhone.OnMain(() => App.DataProvider.CatalogData.CatalogDataAvailable));
                Assert.Contains("aBtnAddProduct", aPhone.Screen());

                aServer.Start(nPort);
                // Polls at most 30 times with 200 ms waits, about 6 s in all, and stops as soon as
                // the catalog is available. The assert after the loop fails if it never arrives.
                for (int i = 0; i < 30 && !aPhone.OnMain(() => App.DataProvider.CatalogData.CatalogDataAvailable); i++)
                {
                    aPhone.Run("wait 200");
                }
                Assert.True(aPhone.OnMain(() => App.DataProvider.CatalogData.CatalogDataAvailable));
                Assert.StartsWith("csv.encoded", File.ReadAllText(Path.Combine(sDataDir, "catalog.json")));
            }
            // aServer was created by this test, not by the phone, so the test stops it itself
            // after the phone is disposed.
            aServer.Stop();
        }

        [Fact]
        public void ServedCatalog_ParsesWithTheRealPackageSizes_AndIsFetchedAtMostOnceAnHour()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Run("wait 1500");

                foreach (var aPackage in aPhone.Server.PackageSizes)
                {
                    CPackageMetaObj aMeta = aPhone.OnMain(() => App.DataProvider.CatalogData.GetCatalogProductByID(aPackage.Key));
                    // sSizeInBytes is text in the catalog entry. Convert.ToInt32 turns it into the
                    // number compared with the served size, and GetDLTotalBytesFromCatalog must
                    // report the same value.
                    Assert.Equal(aPackage.Value, Convert.ToInt32(aMeta.sSizeInBytes));
                    Assert.Equal(aPackage.Value, aPhone.OnMain(() => App.DataProvider.GetDLTotalBytesFromCatalog(aPackage.Key)));
                }
                Assert.True(aPhone.OnMain(() => App.DataProvider.CatalogData.GetCatalogProductByID("vta_en_kl5_demo").bDemo));

                // a second request within the hour (e.g. back on MyProducts) does not download again
                StringWriter aLog = new StringWriter();
                // From here on the server writes its requests to aLog. A second ReadCatalogData
                // within the hour must leave no "/catalog" request in it.
                aPhone.Server.Log = aLog;
                aPhone.OnMain(() => { _ = App.DataProvider.ReadCatalogData(); });
                aPhone.Run("wait 500");
                Assert.DoesNotContain("/catalog", aLog.ToString());
            }
        }

        [Fact]
        public void Download_SendsTheNonceAndProductID_EncryptedInXContent()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                aPhone.Run("wait 1500");
                aPhone.OnMain(() => App.DataProvider.DownloadProductByID("vta_en_kl5_demo"));
                aPhone.Run("wait 1500");

                // XContent splits on ';' into four fields: a 32-character first field, then
                // "VTApp", "1.0" and the product ID.
                string[] aParts = aPhone.Server.LastDownloadContent.Split(';');
                Assert.Equal(4, aParts.Length);
                Assert.Equal(32, aParts[0].Length); // the nonce of /prepare
                Assert.Equal(new[] { "VTApp", "1.0", "vta_en_kl5_demo" }, aParts.Skip(1).ToArray());
                // The package is stored as DataDir/<productID>/productdata/<productID>.pkg.
                Assert.True(File.Exists(Path.Combine(aPhone.DataDir, "vta_en_kl5_demo", "productdata", "vta_en_kl5_demo.pkg")));
            }
        }
    }
}
