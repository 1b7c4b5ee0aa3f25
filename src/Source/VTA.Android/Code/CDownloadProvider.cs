/*
 * Downloads files from a web service to local storage and keeps a list of package downloads that
 * are still running. Download first fetches a nonce, then sends an encrypted request token in a
 * header. DownloadUncrypted fetches a plain URL instead. Both register the WebClient in m_DLList,
 * keyed by the DownloadFileName header. Progress and completion events find the list entry from
 * that header, forward progress to a per-product handler, and remove the entry when the download
 * ends. DownloadCompleted is then raised with a type guessed from the file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Net.Http;

namespace VTA
{
    public class CDownloadProvider
    {
        /// <summary>
        /// Entries for package downloads in progress; catalog, toc, audio list, icon and mp3 files
        /// are never added (see AddRemoveDownloadToList).
        /// </summary>
        private List<CDownloadProviderListObj> m_DLList;
        /// <summary>
        /// Set to the path passed to Download or DownloadUncrypted, and replaced by the bare file
        /// name when a download finishes, just before DownloadCompleted is raised.
        /// </summary>
        private string m_sPath = "";

        public string File
        {
            get
            {
                return m_sPath;
            }
        }
        public List<CDownloadProviderListObj> DLList
        {
            get
            {
                return m_DLList;
            }
        }

        public event DownloadCompletedHandler DownloadCompleted;
        
        
        public CDownloadProvider()
        {
            m_DLList = new List<CDownloadProviderListObj>();
        }
        ~CDownloadProvider()
        {
            if(m_DLList != null)
            {
                m_DLList.Clear();
            }
            m_DLList = null;
        }


        /// <summary>
        /// Posts sData as UTF-8 JSON to serviceEndpoint with sToken in the x-api-key header.
        /// Returns the response, or null if building or sending the request throws.
        /// </summary>
        public async System.Threading.Tasks.Task<HttpResponseMessage> SendTracking(string serviceEndpoint, string sData, string sToken)
        {
            try
            {
                HttpClient httpClient = new HttpClient();

                try
                {
                    httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                    httpClient.DefaultRequestHeaders.Add("x-api-key", sToken);
                    StringContent content = new StringContent(sData, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await httpClient.PostAsync(serviceEndpoint, content);
                    return response;
                }
                catch (Exception)
                {
                }
                httpClient.Dispose();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return null;
        }


        /// <summary>
        /// Fetches serviceEndpoint + "/prepare" and returns its body decoded as UTF-8. Returns an
        /// empty string on any error, and Download still goes ahead with it.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetNonce(string serviceEndpoint)
        {
            string sOut = "";
            try
            {
                WebClient aClient = new WebClient();
                if (aClient != null)
                {
                    byte[] result;
                    aClient.Headers.Add("Cache-Control", "no-cache");
                    byte[] aBytes2 = await aClient.DownloadDataTaskAsync(new Uri(serviceEndpoint + "/prepare"));
                    result = aBytes2;
                    sOut = Encoding.UTF8.GetString(result, 0, result.Length);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return sOut;
        }

        /// <summary>
        /// Starts a package download unless one for the same product is already listed and not
        /// aborted. The method returns once the transfer has started, not when it ends; completion
        /// arrives later through WebClient_DownloadFileCompleted and the DownloadCompleted event.
        /// </summary>
        public async System.Threading.Tasks.Task Download(string serviceEndpoint, string productID, string filepath, DownloadType aDLT)
        {
            try
            {
                if (FindDownloadByPID(productID))
                {
                    return;// either already downloaded or still downloading
                }
                m_sPath = filepath;
                string nonce = string.Empty;
                nonce = await GetNonce(serviceEndpoint);

                string appId = "VTApp";
                string version = "1.0";
                // The request token is "nonce;VTApp;1.0;productID", for example
                // "abc;VTApp;1.0;P1", which is then encrypted and carried in the x-content header.
                var postdata = nonce + ";" + appId + ";" + version + ";" + productID;

                var postRequest = Encoding.UTF8.GetBytes(postdata);
                var encrypted = App.Encrypter.EncryptDecrypt(postRequest);
                var content = Encoding.UTF8.GetString(encrypted, 0, encrypted.Length);

                // With filepath "pkgs/" and productID "P1", tail is "pkgs/P1.pkg", the
                // DownloadFileName header is "P1.pkg" and the list key sPID is "P1".
                string tail = filepath + productID + ".pkg";

                string m_LocalPath = System.IO.Path.Combine(App.DPFF.GetLocalPath(), tail);
                WebClient aClient = new WebClient();
                if (aClient != null)
                {
                    // Header order matters: DownloadFileName must be the fourth header added
                    // (index 3), because the progress and completion handlers read it by position.
                    aClient.Headers.Add("Cache-Control", "no-cache");
                    aClient.Headers.Add("Last-Modified", DateTime.UtcNow.ToString("R"));
                    aClient.Headers.Add("x-content", content);

                    aClient.Headers.Add("DownloadFileName", System.IO.Path.GetFileName(tail));
                    // Read back when the list entry is created to set its starting received-byte
                    // count, and overwritten on each progress event.
                    aClient.Headers.Add("DownloadedBytes", "0");

                    aClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    aClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    aClient.DownloadFileAsync(new Uri(serviceEndpoint + "/download"), m_LocalPath);
                    // The list entry is created only after DownloadFileAsync has started, so
                    // callers attaching a progress handler may briefly not find it;
                    // AddProgressHandler retries for this reason.
                    AddRemoveDownloadToList(aClient, true);

                    await System.Threading.Tasks.Task.Delay(1);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Stores the byte count in the DownloadedBytes header, takes the product ID from the file
        /// name in header index 3, and reports progress as a fraction. For example, 512000 bytes
        /// received of 1024000 gives 0.5.
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            CDownloadProviderListObj aObj = null;
            
                ((WebClient)sender).Headers.Set("DownloadedBytes", e.BytesReceived.ToString());
                string sFilename = ((WebClient)sender).Headers[3];
                string sPID = System.IO.Path.GetFileNameWithoutExtension(sFilename);
                aObj = DLList.FirstOrDefault(x => x.sPID == sPID);
                if (aObj != null)
                {
                    aObj.DownloadProgressHandler?.Invoke(sender, aObj.sPID, e.BytesReceived / aObj.dblSizeInBytes);
                }
            
        }

        /// <summary>
        /// Downloads serviceEndpoint directly to filepath under the local storage folder, with no
        /// nonce or token. Only three headers are set, so the completion handler's Headers.Count
        /// &gt;= 4 branch is skipped and no progress handler is ever wired.
        /// </summary>
        public void DownloadUncrypted(string serviceEndpoint, string filepath, DownloadType aDLT)
        {
            try
            {
                m_sPath = filepath;
                string m_LocalPath = System.IO.Path.Combine(App.DPFF.GetLocalPath(), filepath);

                WebClient aClient = new WebClient();
                if (aClient != null)
                {
                    aClient.Headers.Add("Cache-Control", "no-cache");
                    aClient.Headers.Add("Last-Modified", DateTime.UtcNow.ToString("R"));
                    aClient.Headers.Add("DownloadFileName", System.IO.Path.GetFileName(filepath));
                    aClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    aClient.DownloadFileAsync(new Uri(serviceEndpoint), m_LocalPath);
                    AddRemoveDownloadToList(aClient, true);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

        }
        /// <summary>
        /// Unhooks both events first so the client raises nothing more. It then sends a final
        /// progress of 1.0, removes the list entry and raises DownloadCompleted, and disposes the
        /// client last.
        /// </summary>
        private async void WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).DownloadProgressChanged -= WebClient_DownloadProgressChanged;
            ((WebClient)sender).DownloadFileCompleted -= WebClient_DownloadFileCompleted;

            bool bAborted = false;
            // Only Download-started clients have at least four headers. For them, index 3 holds
            // DownloadFileName and the matching entry can be looked up.
            if (((WebClient)sender).Headers.Count >= 4)
            {
                string sFilename = ((WebClient)sender).Headers[3];
                string sPID = System.IO.Path.GetFileNameWithoutExtension(sFilename);
                CDownloadProviderListObj aObj = DLList.FirstOrDefault(x => x.sPID == sPID);
                if (aObj != null)
                {
                    bAborted = aObj.bAborted;
                    aObj.DownloadProgressHandler?.Invoke(sender, aObj.sPID, 1.0);
                }
            }

            // An aborted entry is removed by AbortDownload itself, so it is left alone here.
            if (!bAborted) AddRemoveDownloadToList((WebClient)sender, false);
            // Cancellation, a transfer error or a prior abort all count as failure in the
            // completion event.
            HandleDownloadAsync(((WebClient)sender).Headers.Get("DownloadFileName"), bAborted || e.Error != null || e.Cancelled);

            try
            {
                ((WebClient)sender).Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Picks the download type from substrings of the file name. Later checks override earlier
        /// ones, so the order sets priority. For example, "x_audiolist.json" first matches nothing
        /// special but ends as DLT_AudioList, and "catalog.png" ends as DLT_Icon. Anything matching
        /// none stays DLT_Package.
        /// </summary>
        private void HandleDownloadAsync(string sFileName, bool bAborted)
        {
            try
            {
                DownloadType aDLT = DownloadType.DLT_Package;

                string sFilename = sFileName;
                string sPID = System.IO.Path.GetFileNameWithoutExtension(sFilename);
                if (sFilename.ToLower().IndexOf("catalog") > -1)
                {
                    aDLT = DownloadType.DLT_Catalog;
                }
                if (sFilename.ToLower().IndexOf("toc") > -1)
                {
                    aDLT = DownloadType.DLT_Toc;
                }
                if (sFilename.ToLower().IndexOf(".png") > -1)
                {
                    aDLT = DownloadType.DLT_Icon;
                }
                if (sFilename.ToLower().IndexOf(".mp3") > -1)
                {
                    aDLT = DownloadType.DLT_Audio;
                }
                if (sFilename.ToLower().IndexOf("audiolist") > -1)
                {
                    aDLT = DownloadType.DLT_AudioList;
                }

                m_sPath = sFilename;
                // The last argument is true for success, so it is the inverse of the abort/failure
                // flag.
                DownloadCompleted?.Invoke(this, sPID, aDLT, !bAborted);
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Adds or removes the list entry keyed by the client's DownloadFileName header. Clients
        /// without that header are ignored, and adding a file name already listed leaves the
        /// existing entry unchanged.
        /// </summary>
        public void AddRemoveDownloadToList(WebClient aClient, bool bAdd)
        {
            try
            {
                CDownloadProviderListObj aObj = null;
                if (m_DLList == null)
                {
                    return;
                }
                string sFileName = aClient.Headers.Get("DownloadFileName");
                if (String.IsNullOrEmpty(sFileName))
                {
                    return;
                }
                aObj = m_DLList.Find((x) => x.sFileName == sFileName);
                if (aObj != null)
                {
                    if (!bAdd)
                    {
                        // The handler is cleared before removal so later progress events cannot
                        // reach it.
                        aObj.DownloadProgressHandler = null;
                        m_DLList.Remove(aObj);
                        aObj = null;
                    }
                }
                else
                {
                    // Only package files are tracked; catalog, audio list, toc, png and mp3
                    // downloads bypass the list.
                    if (sFileName.ToLower().IndexOf("_catalog.json") < 0 && sFileName.ToLower().IndexOf("audiolist.json") < 0
                        && sFileName.ToLower().IndexOf("toc.json") < 0 && sFileName.ToLower().IndexOf(".png") < 0 && sFileName.ToLower().IndexOf(".mp3") < 0)
                    {
                        aObj = new CDownloadProviderListObj();
                        aObj.aClient = aClient;
                        aObj.sFileName = sFileName;
                        aObj.sPID = System.IO.Path.GetFileNameWithoutExtension(aObj.sFileName);
                        aObj.dblReceivedBytes = Convert.ToDouble(aClient.Headers.Get("DownloadedBytes"));

                        // Product name and size come from the catalog only when it is loaded. The
                        // size is what the progress fraction is divided by. For example, 0 bytes
                        // received of 2000000 gives nPercentReceived 0.
                        if (App.DataProvider.CatalogData.CatalogDataAvailable)
                        {
                            aObj.sProductName = App.DataProvider.CatalogData.GetCatalogProductByID(aObj.sPID).sProductName;
                            aObj.dblSizeInBytes = Convert.ToDouble(App.DataProvider.CatalogData.GetCatalogProductByID(aObj.sPID).sSizeInBytes);
                            aObj.nPercentReceived = (int)(aObj.dblReceivedBytes * 100 / aObj.dblSizeInBytes);
                        }
                        m_DLList.Add(aObj);
                        // Notifies listeners that the download list changed, but only after an
                        // entry is added.
                        App.DataProvider.InvokeDataProviderEvent(this, DataProviderEventFlags.DownloadListChanged);
                    }
                }

            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void ShowPackageDownloadCompletedMessageBox(string sProducts)
        {
            if (String.IsNullOrEmpty(sProducts))
            {
                return;
            }
        }

        /// <summary>
        /// Returns true when a listed, non-aborted entry's file name without extension equals sPID.
        /// Aborted entries are skipped so the same product can be downloaded again.
        /// </summary>
        public bool FindDownloadByPID(string sPID)
        {
            bool bFound = false;
            try
            {
                for (int i = 0; i < m_DLList.Count; ++i)
                {
                    if (System.IO.Path.GetFileNameWithoutExtension(m_DLList[i].sFileName) == sPID)
                    {
                        if (!m_DLList[i].bAborted)
                        {
                            bFound = true;
                            break;
                        }// aborted, so we want to start a new Download
                    }
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
            return bFound;
        }

        /// <summary>
        /// Marks the first matching entry aborted before cancelling, so the completion handler
        /// keeps the entry and reports failure. It then waits one second before deleting the file
        /// and removing the entry. Returns true even when no entry matches, and false only if an
        /// exception is caught.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> AbortDownload(string sPID)
        {
            bool bReturn = true;
            try
            {
                for (int i = 0; i < m_DLList.Count; ++i)
                {
                    if (System.IO.Path.GetFileNameWithoutExtension(m_DLList[i].sFileName) == sPID && m_DLList[i].aClient != null)
                    {
                        string sFile = m_DLList[i].sFileName;
                        CDownloadProviderListObj aObj = m_DLList[i];
                        aObj.bAborted = true;
                        aObj.aClient.CancelAsync();
                        await System.Threading.Tasks.Task.Delay(1000);
                        App.DPFF.DeleteIsolatedStorageFile(sFile);

                        aObj.DownloadProgressHandler = null;
                        m_DLList.Remove(aObj);
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
                bReturn = false;
            }
            return bReturn;
        }

        public void ReattachHandlerAfterRestart()
        {
        }

        /// <summary>
        /// Returns the same list instance that DLList exposes, not a copy.
        /// </summary>
        public List<CDownloadProviderListObj> GetDownloadList()
        {
            try
            {
                return m_DLList;
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
            return null;
        }

        /// <summary>
        /// Tries up to six times, 500 ms apart, to attach aHandler to the entry for sPID, because
        /// Download adds the entry only after the nonce request finishes. As async void, the caller
        /// cannot await or observe whether it succeeded.
        /// </summary>
        public async void AddProgressHandler(DownloadProgressHandler aHandler, string sPID)
        {
            try
            {
                int nCount = 0;
                while (nCount < 6)
                {
                    nCount++;
                    CDownloadProviderListObj aObj = DLList.FirstOrDefault(x => x.sPID == sPID);
                    if (aObj != null)
                    {
                        aObj.DownloadProgressHandler = aHandler;
                        return;
                    }
                    await System.Threading.Tasks.Task.Delay(500);
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Same retry pattern as AddProgressHandler, clearing the handler instead of setting it.
        /// </summary>
        public async void RemoveProgressHandler(string sPID)
        {
            try
            {
                int nCount = 0;
                while (nCount < 6)
                {
                    nCount++;
                    CDownloadProviderListObj aObj = DLList.FirstOrDefault(x => x.sPID == sPID);
                    if (aObj != null)
                    {
                        aObj.DownloadProgressHandler = null;
                        return;
                    }
                    await System.Threading.Tasks.Task.Delay(500);
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }



        /// <summary>
        /// Returns the body of a GET request to sURL, or null if the request fails for any reason.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> GetHTTPByteStream(string sURL)
        {
            byte[] aBytes = null;
            HttpClient client = new HttpClient();
            try
            {
                aBytes = await client.GetByteArrayAsync(sURL);
            }
            catch
            {

            }
            client.Dispose();
            return aBytes;
        }

    }

}
