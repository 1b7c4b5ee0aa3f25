using System;
using System.IO;
using System.Linq;
using Launcher;

namespace VTA.Tests
{
    /// <summary>Starts the app on the Launcher's phone, with the PackageServer in-process on a free port where a job needs it.</summary>
    public sealed class TestPhone : IDisposable
    {
        public Phone Phone { get; }
        public PackageServer.Server Server { get; }
        public string DataDir { get; }

        private TestPhone(bool bWithServer, string sDataDir)
        {
            // Null starts on a new folder; an earlier test's folder starts the app again on what
            // that run left.
            DataDir = sDataDir ?? NewDataDir();
            string sUrl = null;
            if (bWithServer)
            {
                Server = new PackageServer.Server();
                // Port 0 lets the system pick a free port, so test servers never collide; Start
                // returns the URL the app is given.
                sUrl = Server.Start(0);
            }
            // Taken before the phone starts, so only a catalog written during this start counts as
            // new.
            DateTime dtStart = DateTime.UtcNow;
            Phone = Phone.Start(DataDir, sUrl, Server?.StoreFile);
            if (bWithServer)
            {
                WaitForCatalog(dtStart);
            }
            // the start page waits up to 2 s for the catalog before it shows the first page; a user can't act before that
            for (int i = 0; i < 50 && OnMain(() => App.NaviHelper.CurPageType) == PageType.None; i++)
            {
                Phone.Run("wait 100");
            }
        }

        /// <summary>
        /// Waits until the app has taken the catalog it downloads at each start (_catalog.json renamed to catalog.json): a changed
        /// catalog (each test server has its own port in it) reloads the store lists, and MyProducts builds its boxes anew then;
        /// a tap before that can land on a box that is gone before the finger is lifted.
        /// </summary>
        private void WaitForCatalog(DateTime dtStart)
        {
            string sCatalog = Path.Combine(DataDir, "catalog.json");
            // Up to 100 × 100 ms = 10 s. The loop keeps waiting while the download file is still
            // there, the catalog is missing, or it is older than this start, as on a restart over
            // an earlier data folder. On timeout it just stops, and the test fails at its own
            // asserts.
            for (int i = 0; i < 100 && (File.Exists(Path.Combine(DataDir, "_catalog.json")) || !File.Exists(sCatalog) || File.GetLastWriteTimeUtc(sCatalog) < dtStart); i++)
            {
                Phone.Run("wait 100");
            }
            // One more step after the rename so the reloaded store lists and the rebuilt boxes are
            // in place.
            Phone.Run("wait 100");
        }

        public static string NewDataDir() => Path.Combine(Path.GetTempPath(), "vta-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>The app with the PackageServer; pass the data folder of an earlier run to start the app again on it.</summary>
        public static TestPhone WithServer(string sDataDir = null) => new TestPhone(true, sDataDir);

        public static TestPhone Offline(string sDataDir = null) => new TestPhone(false, sDataDir);

        public string Run(string sCommand) => Phone.Run(sCommand);

        /// <summary>Installs a served product through the app's own download and install code (the shop's path) and waits until it is installed.</summary>
        public void Install(string sID)
        {
            Run("wait 1000");
            // The download task is discarded; completion is found by polling the installed list
            // below.
            OnMain(() => { _ = App.DataProvider.DownloadProductByID(sID); });
            // A product counts as installed once it is in the list and no longer marked as
            // downloading; up to 10 s.
            for (int i = 0; i < 100 && !OnMain(() => App.DataProvider.InstalledProducts.ProductsList.Any(p => p.sProductID == sID && !p.bIsInDownload)); i++)
            {
                Run("wait 100");
            }
        }

        public T OnMain<T>(Func<T> func) => Phone.OnMain(func);

        public void OnMain(Action action) => Phone.OnMain(action);

        public void Dispose()
        {
            Phone.Dispose();
            Server?.Stop();
        }
    }
}
