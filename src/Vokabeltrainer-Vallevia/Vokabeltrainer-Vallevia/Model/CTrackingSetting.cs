/*
 * Downloads tracking settings as JSON from the server, saves them to an isolated storage file,
 * then reads that file back and deserializes it into a list of setting objects, so a stored copy
 * is used when the download returns nothing. Loading starts from the constructor without being
 * awaited, and IsInitialized becomes true only after the file is read and parsed. Lookups by type
 * return a new default object when nothing matches.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Linq;

namespace VTA
{
    [System.Serializable]
    public class CTrackingSettingObj
    {
        public CTrackingSettingObj()
        {
            // New objects, including the fallback from GetObjByGroup, read as off ("0") until JSON
            // sets the field.
            this.sIsOn = "0";
        }

        [JsonProperty("type")]
        public string sType { get; set; }
        [JsonProperty("ison")]
        public string sIsOn { get; set; }
        [JsonProperty("numBulkMsgs")]
        public string sNumBulkMsgs { get; set; }
        [JsonProperty("systems")]
        public string sSystems { get; set; }
    }

    public class CTrackingSetting
    {
        private string _dataToParse;
        /// <summary>
        /// Null until ParseData succeeds on non-empty text.
        /// </summary>
        private ObservableCollection<CTrackingSettingObj> m_List;

        public bool IsInitialized { get; set; }

        public CTrackingSetting()
        {
            IsInitialized = false;
            Initialize();
        }

        ~CTrackingSetting()
        {
            if (m_List != null)
                m_List.Clear();
            m_List = null;
        }

        private async void Initialize()
        {
            try
            {
                // from server
                byte[] sData = await App.DownloadProvider.GetHTTPByteStream(App.DataProvider.URL_BASE + "languageImage/vta_trackingsettings");
                // On a null download the previously stored file is still read below.
                if (sData != null)
                {
                    try
                    {
                        _dataToParse = System.Text.Encoding.UTF8.GetString(sData);
                        App.DPFF.WriteIsolatedStorageFile("vta_trackingsettings.json", _dataToParse);
                        // Cleared here, so the parsed text always comes from the stored file.
                        _dataToParse = "";
                    }
                    catch
                    {
                    }
                }

                // from filesystem of device
                _dataToParse = App.DPFF.ReadIsolatedStorageFile("vta_trackingsettings.json");
                ParseData();
                this.IsInitialized = true;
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

        public ObservableCollection<CTrackingSettingObj> List
        {
            get { return m_List; }
            set { m_List = value; }
        }

        // MARK: -  functions

        public void ParseData()
        {
            try
            {
                // Empty text or a parse error leaves the current list unchanged.
                if (!string.IsNullOrEmpty(_dataToParse))
                    m_List = JsonConvert.DeserializeObject<ObservableCollection<CTrackingSettingObj>>(_dataToParse);
            }
            catch (System.Exception)
            {
            }
        }

        // get the sub object filtered by type
        public CTrackingSettingObj GetObjByGroup(string sType)
        {
            try
            {
                if (m_List == null)
                    this.Initialize();

                if (!string.IsNullOrEmpty(sType) && m_List != null)
                {
                    // Only the key is lowercased, so "Quiz" matches an entry typed "quiz" but
                    // never one typed "Quiz".
                    CTrackingSettingObj item = m_List.FirstOrDefault(x => x.sType == sType.ToLower());
                    if (item != null)
                        return item;
                }
            }
            catch (System.Exception error)
            {
                App.HandleError(error);
            }
            return new CTrackingSettingObj();
        }
    }
} /* VTA */
