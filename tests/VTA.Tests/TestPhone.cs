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
            DataDir = sDataDir ?? NewDataDir();
            string sUrl = null;
            if (bWithServer)
            {
                Server = new PackageServer.Server();
                sUrl = Server.Start(0);
            }
            Phone = Phone.Start(DataDir, sUrl, Server?.StoreFile);
        }

        public static string NewDataDir() => Path.Combine(Path.GetTempPath(), "vta-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>The app with the PackageServer; pass the data folder of an earlier run to start the app again on it.</summary>
        public static TestPhone WithServer(string sDataDir = null) => new TestPhone(true, sDataDir);

        public static TestPhone Offline(string sDataDir = null) => new TestPhone(false, sDataDir);

        public string Run(string sCommand) => Phone.Run(sCommand);

        /// <summary>Installs a served product through the app's own download and install code (the shop's path, J4) and waits until it is installed.</summary>
        public void Install(string sID)
        {
            Run("wait 1000");
            OnMain(() => { _ = App.DataProvider.DownloadProductByID(sID); });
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
