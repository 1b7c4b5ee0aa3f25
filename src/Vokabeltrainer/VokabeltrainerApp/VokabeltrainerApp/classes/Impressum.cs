/*
 * Loads two text resources in turn, first one and then the other. For each, it downloads bytes,
 * caches the downloaded text in isolated storage and stores the result of EncryptDecrypt(false,
 * ...). A null download falls back to the cached file. The constructor starts this without
 * awaiting, so both properties stay null until loading finishes, or for good if it fails.
 */
using System.Text;
using System;

namespace VTA
{
    public class CImpressum
    {
        private string m_sImpressum;
        private string m_sDatenschutz;

        public string Impressum
        {
            get { return m_sImpressum; }
        }

        public string Datenschutz
        {
            get { return m_sDatenschutz; }
        }

        public CImpressum()
        {
            Initialize();
        }

        ~CImpressum()
        {
        }

        /// <summary>
        /// With async void the caller cannot await or observe failures; the outer catch ends the
        /// load silently, leaving later fields unset.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                byte[]  aResult;
                aResult = await App.DownloadProvider.GetHTTPByteStream(App.DataProvider.URL_BASE + "languageImage/vta_impressum");
                if (aResult != null)
                {
                    try
                    {
                        // The undecoded text is cached, so the fallback branch runs the same
                        // EncryptDecrypt call on the file's contents.
                        string sTmp = Encoding.UTF8.GetString(aResult);
                        App.DPFF.WriteIsolatedStorageFile("vta_impressum.json", sTmp);
                        m_sImpressum = App.DPFF.EncryptDecrypt(false, Encoding.UTF8.GetString(aResult));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    m_sImpressum = App.DPFF.EncryptDecrypt(false, App.DPFF.ReadIsolatedStorageFile("vta_impressum.json"));
                }

                // Runs only after the first resource is handled, whether or not that one
                // succeeded.
                aResult = await App.DownloadProvider.GetHTTPByteStream(App.DataProvider.URL_BASE + "languageImage/vta_datenschutz");
                if (aResult != null)
                {
                    try
                    {
                        string sTmp = Encoding.UTF8.GetString(aResult);
                        App.DPFF.WriteIsolatedStorageFile("vta_datenschutz.json", sTmp);
                        m_sDatenschutz = App.DPFF.EncryptDecrypt(false, Encoding.UTF8.GetString(aResult));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    m_sDatenschutz = App.DPFF.EncryptDecrypt(false, App.DPFF.ReadIsolatedStorageFile("vta_datenschutz.json"));
                }
            }
            catch
            {
            }
        }
    }
}
