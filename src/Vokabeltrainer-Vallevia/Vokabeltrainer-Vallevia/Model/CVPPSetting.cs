/*
 * Downloads a JSON array of settings records from the server and caches the raw text in isolated
 * storage. It then reads the cached file back and deserializes it into an observable list. Loading
 * starts in the constructor but is not awaited, so the list can still be null right after
 * construction. The lookup by id handles that case by parsing the cached file directly.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Linq;

namespace VTA
{

    [System.Serializable]
    public class CVPPSettingObj
    {
        [JsonProperty("id")]
        public string sID { get; set; }
        [JsonProperty("subject")]
        public string sSubject { get; set; }
        [JsonProperty("products")]
        public string sProducts { get; set; }
    }

    public class CVPPSettings
    {
        private string _dataToParse;
        /// <summary>
        /// Stays null until a parse of non-empty JSON succeeds.
        /// </summary>
        private ObservableCollection<CVPPSettingObj> m_List;

        public CVPPSettings()
        {
            Initialize();
        }

        ~CVPPSettings()
        {
            if (m_List != null)
                m_List.Clear();
            m_List = null;
        }

        /// <summary>
        /// This is async void, so the constructor returns before the download finishes and any
        /// exception is swallowed. The cache is read even when the download fails, so an earlier
        /// cached copy is still used.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                // from server
                byte[] sData = await App.DownloadProvider.GetHTTPByteStream(App.DataProvider.URL_BASE + "languageImage/vta_vppsettings");
                if (sData != null)
                {
                    try
                    {
                        _dataToParse = System.Text.Encoding.UTF8.GetString(sData);
                        App.DPFF.WriteIsolatedStorageFile("vta_vppsettings.json", _dataToParse);
                        _dataToParse = "";
                    }
                    catch
                    {
                    }
                }

                // from filesystem of device
                _dataToParse = App.DPFF.ReadIsolatedStorageFile("vta_vppsettings.json");
                ParseData();
            }
            catch
            {
            }
        }
        // MARK: -  getter+setter

        public string DataToParse
        {
            get { return _dataToParse; }
            set { _dataToParse = value; }
        }

        public ObservableCollection<CVPPSettingObj> List
        {
            get { return m_List; }
            set { m_List = value; }
        }

        // MARK: -  functions

        // deserializing the json-formated data-string - which are "DataToParse" -, so that all objects (List) can be used in the user-interface
        public void ParseData()
        {
            try
            {
                // On null or empty text the previous list is kept, which may be null.
                if (!string.IsNullOrEmpty(_dataToParse))
                    m_List = JsonConvert.DeserializeObject<ObservableCollection<CVPPSettingObj>>(_dataToParse);
            }
            catch (System.Exception)
            {
            }
        }

        // get the sub-object filtered by id
        public CVPPSettingObj GetObjByID(string sID)
        {
            try
            {
                // The list is null when the startup load has not finished or parsing failed. In
                // that case the cached file is parsed synchronously.
                if (m_List == null)
                {
                    _dataToParse = App.DPFF.ReadIsolatedStorageFile("vta_vppsettings.json");
                    ParseData();
                }

                if (!string.IsNullOrEmpty(sID) && m_List != null)
                {
                    // Only the argument is lowercased. For example, "ABC" matches a stored id
                    // "abc" but never a stored "ABC".
                    CVPPSettingObj item = m_List.FirstOrDefault(x => x.sID == sID.ToLower());
                    if (item != null)
                        return item;
                }
            }
            catch (System.Exception error)
            {
                App.HandleError(error);
            }
            // Returned for an empty id, when nothing matches, or after an error.
            return null;
        }
    }
} /* VTA */
