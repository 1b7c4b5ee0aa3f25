// Stand-in for Vallevia's package download service (PackageDownloadService.svc): the command line.
//   dotnet run --project stubs/PackageServer [-- --port 5080] [--data DIR] [--resx FILE]
// (port also from PACKAGESERVER_PORT; PACKAGESERVER_DOWNLOAD_DELAY_MS: each download waits that long before it is sent). Runs until Ctrl+C or SIGTERM; it does not read stdin, so it can run in the background.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PackageServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string sPort = Option(args, "--port") ?? Environment.GetEnvironmentVariable("PACKAGESERVER_PORT");
            int nPort = string.IsNullOrEmpty(sPort) ? Server.DefaultPort : int.Parse(sPort);

            Server aServer;
            string sUrl;
            try
            {
                aServer = new Server(Option(args, "--data"), Option(args, "--resx"));
                aServer.Log = Console.Out;
                aServer.DownloadDelayMs = int.Parse(Environment.GetEnvironmentVariable("PACKAGESERVER_DOWNLOAD_DELAY_MS") ?? "0");
                sUrl = aServer.Start(nPort);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PackageServer did not start: " + ex.Message);
                return 1;
            }

            Console.WriteLine("PackageServer (stand-in for PackageDownloadService.svc) at " + aServer.ServiceUrl + "/");
            foreach (var aPackage in aServer.PackageSizes.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                Console.WriteLine($"  {aPackage.Key}.pkg  {aPackage.Value} bytes");
            }
            Console.WriteLine("Point the app at it:");
            Console.WriteLine("  export VTA_SERVER=" + sUrl);
            Console.WriteLine("  export VTA_STORE_FILE=" + aServer.StoreFile);
            Console.WriteLine("Stop with Ctrl+C.");

            using ManualResetEventSlim aDone = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; aDone.Set(); };
            using PosixSignalRegistration aTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; aDone.Set(); });
            aDone.Wait();
            aServer.Stop();
            return 0;
        }

        private static string Option(string[] args, string sName)
        {
            int i = Array.IndexOf(args, sName);
            return i > -1 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
