// Stand-in for Vallevia's package download service (PackageDownloadService.svc): an HttpListener on 127.0.0.1 that
// answers the app's calls under /VTDLSRV/PackageDownloadService.svc/ (the paths of CDataProvider.URL_* with the host
// replaced): catalog, prepare (nonce), download (x-content checked), languageImage/*, server audio and images.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace PackageServer
{
    public sealed class Server
    {
        public const string ServicePath = "/VTDLSRV/PackageDownloadService.svc";
        public const int DefaultPort = 5080;

        private readonly Products m_Products;
        private readonly AppKey m_Key;
        private readonly ConcurrentDictionary<string, DateTime> m_Nonces = new ConcurrentDictionary<string, DateTime>();
        private HttpListener m_Listener;
        private byte[] m_Catalog;

        /// <summary>Builds the packages from sDataDir (default: stubs/PackageServer/data) and reads the app's key from
        /// sResxFile (default: src/RES/Resources/Strings/AppResources.resx), both found by FindInRepo.</summary>
        public Server(string sDataDir = null, string sResxFile = null)
        {
            DataDir = Path.GetFullPath(sDataDir ?? FindInRepo("stubs/PackageServer/data") ?? throw new DirectoryNotFoundException("stubs/PackageServer/data not found; use --data"));
            string sResx = sResxFile ?? FindInRepo("src/RES/Resources/Strings/AppResources.resx") ?? throw new FileNotFoundException("AppResources.resx not found; use --resx");
            m_Key = new AppKey(sResx);
            m_Products = Products.Build(DataDir);
            // PACKAGESERVER_OFFER_VERSION="productId=version": the catalog offers a newer version of that product (an update)
            string[] aOffer = Environment.GetEnvironmentVariable("PACKAGESERVER_OFFER_VERSION")?.Split('=');
            if (aOffer?.Length == 2)
            {
                m_Products.SetCatalogVersion(aOffer[0], aOffer[1]);
            }
        }

        public string DataDir { get; }

        /// <summary>What the store sells (VTA_STORE_FILE of the billing stand-in).</summary>
        public string StoreFile => Path.Combine(DataDir, "store.json");

        /// <summary>"http://127.0.0.1:port": the value for VTA_SERVER.</summary>
        public string BaseUrl { get; private set; }

        public string ServiceUrl => BaseUrl + ServicePath;

        public IReadOnlyDictionary<string, int> PackageSizes => m_Products.Packages.ToDictionary(x => x.Key, x => x.Value.Length);

        /// <summary>The bytes /download sends for sProductID.</summary>
        public byte[] Package(string sProductID) => m_Products.Packages[sProductID];

        /// <summary>The decrypted x-content of the last download served ("nonce;VTApp;1.0;productId").</summary>
        public string LastDownloadContent { get; private set; }

        /// <summary>Milliseconds a download waits before its package is sent (lets a test cancel a running download).</summary>
        public int DownloadDelayMs { get; set; }

        /// <summary>One line per request when set.</summary>
        public TextWriter Log { get; set; }

        /// <summary>Starts listening on 127.0.0.1:nPort (0 = a free port) and returns the base URL.</summary>
        public string Start(int nPort = 0)
        {
            for (int nTry = 0; ; nTry++)
            {
                int nUsePort = nPort != 0 ? nPort : FreePort();
                HttpListener aListener = new HttpListener();
                aListener.Prefixes.Add($"http://127.0.0.1:{nUsePort}/");
                try
                {
                    aListener.Start();
                }
                catch (HttpListenerException) when (nPort == 0 && nTry < 10)
                {
                    continue;
                }
                m_Listener = aListener;
                BaseUrl = $"http://127.0.0.1:{nUsePort}";
                break;
            }
            m_Catalog = Encoding.UTF8.GetBytes(m_Products.CatalogJson(ServiceUrl));
            HttpListener aRunning = m_Listener;
            Task.Run(() => Listen(aRunning));
            return BaseUrl;
        }

        public void Stop()
        {
            HttpListener aListener = m_Listener;
            m_Listener = null;
            if (aListener != null)
            {
                try { aListener.Stop(); aListener.Close(); } catch (ObjectDisposedException) { }
            }
        }

        private static int FreePort()
        {
            TcpListener aProbe = new TcpListener(IPAddress.Loopback, 0);
            aProbe.Start();
            int nPort = ((IPEndPoint)aProbe.LocalEndpoint).Port;
            aProbe.Stop();
            return nPort;
        }

        private async Task Listen(HttpListener aListener)
        {
            while (aListener.IsListening)
            {
                HttpListenerContext aContext;
                try
                {
                    aContext = await aListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Handle(aContext));
            }
        }

        private void Handle(HttpListenerContext aContext)
        {
            int nStatus = 500;
            try
            {
                nStatus = Answer(aContext);
            }
            catch (Exception ex)
            {
                Log?.WriteLine("error: " + ex.Message);
                Send(aContext, 500, null, null);
            }
            Log?.WriteLine($"{aContext.Request.HttpMethod} {aContext.Request.Url.PathAndQuery} -> {nStatus}");
        }

        private int Answer(HttpListenerContext aContext)
        {
            HttpListenerRequest aRequest = aContext.Request;
            string sPath = Uri.UnescapeDataString(aRequest.Url.AbsolutePath);
            if (aRequest.HttpMethod != "GET" || !sPath.StartsWith(ServicePath + "/", StringComparison.Ordinal))
            {
                return Send(aContext, 404, null, null);
            }
            sPath = sPath.Substring(ServicePath.Length + 1);

            if (sPath == "catalog")
            {
                return Send(aContext, 200, "application/json; charset=utf-8", m_Catalog);
            }
            if (sPath == "prepare")
            {
                string sNonce = Guid.NewGuid().ToString("N");
                m_Nonces[sNonce] = DateTime.UtcNow;
                return Send(aContext, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(sNonce));
            }
            if (sPath == "download")
            {
                return Download(aContext);
            }
            if (sPath.StartsWith("languageImage/", StringComparison.Ordinal))
            {
                string sName = sPath.Substring("languageImage/".Length);
                string sFile = sName.IndexOfAny(new[] { '/', '\\', '.', '*', '?' }) < 0
                    ? Directory.GetFiles(Path.Combine(DataDir, "languageImage"), sName + ".*").FirstOrDefault()
                    : null;
                if (sFile == null)
                {
                    return Send(aContext, 404, null, null);
                }
                string sType = sFile.EndsWith(".json", StringComparison.Ordinal) ? "application/json; charset=utf-8" : "text/html; charset=utf-8";
                return Send(aContext, 200, sType, File.ReadAllBytes(sFile));
            }
            if (sPath.StartsWith("images/", StringComparison.Ordinal) && m_Products.Images.Contains(sPath.Substring("images/".Length)))
            {
                return Send(aContext, 200, "image/png", Placeholders.Png(128));
            }
            if (m_Products.ServerAudio.Contains(sPath))
            {
                return Send(aContext, 200, "audio/mpeg", Placeholders.Mp3());
            }
            return Send(aContext, 404, null, null);
        }

        /// <summary>x-content = Base64(AES("nonce;VTApp;1.0;productId")); the nonce must come from /prepare and is used once.</summary>
        private int Download(HttpListenerContext aContext)
        {
            string sContent = aContext.Request.Headers["x-content"];
            string sPlain = string.IsNullOrEmpty(sContent) ? null : m_Key.Decrypt(sContent);
            string[] aParts = sPlain?.Split(';');
            if (aParts == null || aParts.Length != 4 || aParts[1] != "VTApp")
            {
                return Send(aContext, 400, null, null);
            }
            string sNonce = aParts[0];
            string sProductID = aParts[3];
            if (sNonce.Length == 0 || !m_Nonces.TryRemove(sNonce, out _))
            {
                return Send(aContext, 403, null, null);
            }
            string sFileName = aContext.Request.Headers["DownloadFileName"];
            if (sFileName != null && sFileName != sProductID + ".pkg")
            {
                return Send(aContext, 400, null, null);
            }
            if (!m_Products.Packages.TryGetValue(sProductID, out byte[] aPackage))
            {
                return Send(aContext, 404, null, null);
            }
            LastDownloadContent = sPlain;
            if (DownloadDelayMs > 0)
            {
                System.Threading.Thread.Sleep(DownloadDelayMs);
            }
            return Send(aContext, 200, "application/octet-stream", aPackage);
        }

        private static int Send(HttpListenerContext aContext, int nStatus, string sContentType, byte[] aBody)
        {
            HttpListenerResponse aResponse = aContext.Response;
            aResponse.StatusCode = nStatus;
            aResponse.Headers["Cache-Control"] = "no-cache";
            if (sContentType != null)
            {
                aResponse.ContentType = sContentType;
            }
            aResponse.ContentLength64 = aBody?.Length ?? 0;
            if (aBody != null)
            {
                aResponse.OutputStream.Write(aBody, 0, aBody.Length);
            }
            aResponse.Close();
            return nStatus;
        }

        /// <summary>sRelative (a repo path) searched upwards from the program's folder, the current folder and the folder
        /// this project was built from.</summary>
        public static string FindInRepo(string sRelative)
        {
            string sProjectDir = typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "ProjectDir")?.Value;
            foreach (string sStart in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory(), sProjectDir }.Where(x => !string.IsNullOrEmpty(x)))
            {
                for (DirectoryInfo aDir = new DirectoryInfo(sStart); aDir != null; aDir = aDir.Parent)
                {
                    string sPath = Path.Combine(aDir.FullName, sRelative);
                    if (File.Exists(sPath) || Directory.Exists(sPath))
                    {
                        return sPath;
                    }
                }
            }
            return null;
        }
    }
}
