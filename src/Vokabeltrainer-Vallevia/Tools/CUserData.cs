using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using SQLite;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;


namespace VTA
{
    /// <summary>
    /// Identifies one item by sID and carries a fixed array of state strings; equality and hashing
    /// use sID only, so HashSet, Distinct or Contains treat two objects with the same ID as one
    /// whatever their sState holds.
    /// </summary>
    [Serializable]
    public class CUserDataListObj : IEquatable<CUserDataListObj>
    {
        /// <summary>
        /// The same name, ID, is used for the SQLite column mapping and the JSON key.
        /// </summary>
        [ColumnAttribute("ID")]
        [JsonProperty("ID")] 
        public string sID { get; set; } 

        [JsonProperty("ST")] 
        public string[] sState { get; set; }

        /// <summary>
        /// A fresh object has ten state slots, each "0", so indexes 0 to 9 work before anything is
        /// loaded; a deserialized ST array replaces this one and takes the length stored in the
        /// file.
        /// </summary>
        public CUserDataListObj()
        {
            this.sState = new string[10];
            for(int i = 0; i < this.sState.Length; i++)
            {
                this.sState[i] = "0";
            }
        }

        /// <summary>
        /// The reference checks come first, so null and self comparisons never touch sID; otherwise
        /// the result is plain string equality of the two IDs.
        /// </summary>
        public bool Equals(CUserDataListObj other)
        {
            if (Object.ReferenceEquals(other, null)) return false;

            if (Object.ReferenceEquals(this, other)) return true;

            return this.sID.Equals(other.sID);
        }

        /// <summary>
        /// Kept in step with Equals by hashing only sID, with 0 when the ID is missing.
        /// </summary>
        public override int GetHashCode()
        {
            return sID == null ? 0 : sID.GetHashCode();
        }
    }

    /// <summary>
    /// Progress counters for one unit inside one of the overview lists; SetData finds entries by
    /// nUnit.
    /// </summary>
    [Serializable]
    public class COverviewUserDataListObj 
    {
        [JsonProperty("U")]
        public int nUnit { get; set; }

        [JsonProperty("CN")]
        public int nCount { get; set; }

        [JsonProperty("C")]
        public int nCorrect { get; set; }

        [JsonProperty("D")]
        public int nDone { get; set; }

        /// <summary>
        /// Written only when SetData receives a non-zero aModePaging.
        /// </summary>
        [JsonProperty("LLM")]
        public UserDataSaveMode LastLerningMode { get; set; }
    }

    /// <summary>
    /// Per-product progress summary, written to overview.json in the current product's folder;
    /// SetData keeps one entry per unit in each list by reusing a match before it adds a new entry.
    /// </summary>
    [Serializable]
    public class COverviewUserData 
    {
        // learning items (first/start)
        [JsonProperty("IL")]
        public List<COverviewUserDataListObj> ItemsLearning {get; set;}

        // my words mode
        [JsonProperty("IM")]
        public List<COverviewUserDataListObj> ItemsMemory {get; set;}

        // welcome mode
        [JsonProperty("IW")]
        public List<COverviewUserDataListObj> ItemsWelcome {get; set;}

        /// <summary>
        /// SetData picks this list when aMode equals 0.
        /// </summary>
        [JsonProperty("IP")]
        public List<COverviewUserDataListObj> ItemsPaging {get; set;}

        // last opened unit
        [JsonProperty("LU")]
        public int nLastUnit { get; set; }

        // number of learning items
        [JsonProperty("LI")]
        public int nLearningItems { get; set; }

        // last learning mode
        [JsonProperty("LLM")]
        public UserDataSaveMode LastLerningMode { get; set; }

        // last active learning mode
        [JsonProperty("LALM")]
        public UserDataSaveMode LastActiveLerningMode { get; set; }

        // last active item id
        [JsonProperty("LIID")]
        public string LastActiveItemID { get; set; }


        /// <summary>
        /// The lists start empty rather than null so SetData can search and add to them straight
        /// away; -1 in nLastUnit and nLearningItems marks values not yet set.
        /// </summary>
        public COverviewUserData()
        {
            LastLerningMode = UserDataSaveMode.None;
            LastActiveLerningMode = UserDataSaveMode.None;
            this.nLastUnit = -1;
            this.nLearningItems = -1;
            this.ItemsLearning = new List<COverviewUserDataListObj>();
            this.ItemsMemory = new List<COverviewUserDataListObj>();
            this.ItemsWelcome = new List<COverviewUserDataListObj>();
            this.ItemsPaging = new List<COverviewUserDataListObj>();
        }

        ~COverviewUserData()
        {
            try
            {
                if(this.ItemsLearning != null) this.ItemsLearning.Clear();
                this.ItemsLearning = null;
                if (this.ItemsMemory != null) this.ItemsMemory.Clear();
                this.ItemsMemory = null;
                if (this.ItemsWelcome != null) this.ItemsWelcome.Clear();
                this.ItemsWelcome = null;
                if (this.ItemsPaging != null) this.ItemsPaging.Clear();
                this.ItemsPaging = null;
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Updates the entry for nUnit in the list chosen by aMode, creating it if that unit has
        /// none, then writes the whole overview to overview.json. A count passed as -1 keeps the
        /// stored value: for example, SetData(Memory, 4, -1, 7, -1, last) on an entry with nCount
        /// 20 and nCorrect 3 leaves nCount at 20 and sets nCorrect to 7.
        /// </summary>
        public void SetData(UserDataSaveMode aMode, int nUnit, int nCount, int nCorrect, int nDone, UserDataSaveMode aLastMode, 
                            UserDataSaveMode aModePaging = UserDataSaveMode.None)
        {
            try
            {
                List<COverviewUserDataListObj> aTemp = null;
                COverviewUserDataListObj aCon = null;
                if (aMode == UserDataSaveMode.Welcome)
                {
                    aTemp = this.ItemsWelcome;
                }
                else if (aMode == UserDataSaveMode.Memory)
                {
                    aTemp = this.ItemsMemory;
                }
                else if (aMode == UserDataSaveMode.Learning)
                {
                    aTemp = this.ItemsLearning;
                }
                else if (aMode == 0)
                {
                    aTemp = this.ItemsPaging;
                }
                // Entries are matched by unit number only; the first match is the one updated.
                aCon = aTemp.FirstOrDefault(x => x.nUnit == nUnit);
                if (aCon == null)
                {
                    aCon = new COverviewUserDataListObj();
                    aTemp.Add(aCon);
                }

                // Each value above -1 overwrites the stored one; -1 keeps what is there.
                if (nUnit > -1) aCon.nUnit = nUnit;
                if (nCount > -1) aCon.nCount = nCount;
                if (nCorrect > -1) aCon.nCorrect = nCorrect;
                if (nDone > -1) aCon.nDone = nDone;
                // A zero aModePaging leaves the entry's own last mode unchanged.
                if (aModePaging != 0) aCon.LastLerningMode = aModePaging;

                // The overview-level modes are set on every call, whether or not an entry was
                // created.
                this.LastLerningMode = aMode;
                this.LastActiveLerningMode = aLastMode;
                // Writes this instance under App.DataProvider.CurrentProductID.
                App.DataProvider.UserData.SaveUserData(this, -1, UserDataSaveMode.Overview);
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Stores the unit and writes overview.json right away.
        /// </summary>
        public void SetLastUnit(int nUnit)
        {
            try
            {
                this.nLastUnit = nUnit;
                App.DataProvider.UserData.SaveUserData(this, -1, UserDataSaveMode.Overview);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Uses the same immediate write as SetLastUnit, but touches only the two mode fields.
        /// </summary>
        public void SetLastLearningMode(UserDataSaveMode aMode, UserDataSaveMode aLastMode)
        {
            try
            {
                this.LastLerningMode = aMode;
                this.LastActiveLerningMode = aLastMode;
                App.DataProvider.UserData.SaveUserData(this, -1, UserDataSaveMode.Overview);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Counts product items that have at least one exercise numbered 2, 3, 4 or 5, and saves
        /// only when that count differs from the stored one, so repeated calls on unchanged items
        /// write nothing; any exception here is swallowed without being reported.
        /// </summary>
        public void FillLearningItems()
        {
            try
            {
                int nLearning = App.DataProvider.ProductItems.Where(x => x.m_Exercises.Any(y => y.nNumber == 2 || y.nNumber == 3 || y.nNumber == 4 || y.nNumber == 5)).Count();
                if(this.nLearningItems != nLearning)
                {
                    this.nLearningItems = nLearning;
                    App.DataProvider.UserData.SaveUserData(this, -1, UserDataSaveMode.Overview);
                }
            }
            catch (Exception)
            {
                // nothing to do
            }

        }
    }

    /// <summary>
    /// App-wide flags and per-page state, saved as appglobals.json in the fixed "00000" folder
    /// instead of a product folder, so every product shares them.
    /// </summary>
    [Serializable]
    public class CAppGlobalsData
    {
        [JsonProperty("UUID")] 
        public string sUUID { get; set; }
        [JsonProperty("LP")] 
        public string sLastProduct { get; set; }
        [JsonProperty("SPFTS")] 
        public string[] sPageFirstTimeSeen { get; set; }
        [JsonProperty("TBDS")] 
        public string[] sTipBtnDefState { get; set; }
        /// <summary>
        /// Because saving uses DefaultValueHandling.Ignore, this property is left out of the file
        /// while it is true, and a load then keeps the initializer's true; the attribute and the
        /// initializer have to agree.
        /// </summary>
        [DefaultValue(true)]
        [JsonProperty("TIA")] 
        public bool bTrackingIsActive { get; set; } = true;
        [JsonProperty("SFSI")] 
        public bool bShowFirstStartInfo { get; set; }
        [JsonProperty("OWI")] 
        public bool bOwnWordsImported { get; set; }
        /// <summary>
        /// Uses the same pairing of attribute and initializer as bTrackingIsActive.
        /// </summary>
        [DefaultValue(true)]
        [JsonProperty("IFS")] 
        public bool bIsFirstStart { get; set; } = true;

        /// <summary>
        /// Both arrays get one "1" per name in CUserDataGlobalAppDataPageIndexEnum, so an enum
        /// value can serve as an index into them.
        /// </summary>
        public CAppGlobalsData()
        {
            try
            {
                this.bShowFirstStartInfo = false;
                this.bOwnWordsImported = false;
                this.bTrackingIsActive = true;
                this.bIsFirstStart = true;
                // The length comes from the enum's name count at construction; a file saved when
                // the enum had fewer names loads shorter arrays, and CheckSize handles that case.
                int nPageStuff = Enum.GetNames(typeof(CUserDataGlobalAppDataPageIndexEnum)).Length;
                this.sPageFirstTimeSeen = new string[nPageStuff];
                for (int i = 0; i < this.sPageFirstTimeSeen.Length; i++)
                {
                    this.sPageFirstTimeSeen[i] = "1";
                }

                this.sTipBtnDefState = new string[nPageStuff];
                for (int i = 0; i < this.sTipBtnDefState.Length; i++)
                {
                    this.sTipBtnDefState[i] = "1";
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Grows both arrays to the current enum name count when nIdx lies past the end of
        /// sTipBtnDefState, keeping old entries and filling new slots with "1". For example, a
        /// stored array of 5 entries, an enum of 7 names and nIdx 6 give arrays of 7 whose entries
        /// 5 and 6 are "1".
        /// </summary>
        private void CheckSize(int nIdx)
        {
            try
            {
                // Only sTipBtnDefState's length triggers the resize, but sPageFirstTimeSeen is
                // resized in the same pass.
                if (this.sTipBtnDefState.Length - 1 < nIdx)
                {
                    string[] aTemp = this.sTipBtnDefState;

                    int nPageStuff = Enum.GetNames(typeof(CUserDataGlobalAppDataPageIndexEnum)).Length;
                    this.sTipBtnDefState = new string[nPageStuff];
                    for (int i = 0; i < this.sTipBtnDefState.Length; i++)
                    {
                        this.sTipBtnDefState[i] = "1";
                    }

                    // Copying after the fill lets stored values take priority over the "1"
                    // defaults.
                    for (int i = 0; i < aTemp.Length; i++)
                    {
                        this.sTipBtnDefState[i] = aTemp[i];
                    }

                    aTemp = this.sPageFirstTimeSeen;
                    this.sPageFirstTimeSeen = new string[nPageStuff];
                    for (int i = 0; i < this.sPageFirstTimeSeen.Length; i++)
                    {
                        this.sPageFirstTimeSeen[i] = "1";
                    }

                    for (int i = 0; i < aTemp.Length; i++)
                    {
                        this.sPageFirstTimeSeen[i] = aTemp[i];
                    }
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// If the index is still past the end after CheckSize, the array access throws; the catch
        /// reports it and the method returns an empty string.
        /// </summary>
        public string GetTipBtnDefState(int nIdx)
        {
            try
            {
                CheckSize(nIdx);

                return this.sTipBtnDefState[nIdx];
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
            return "";
        }

        /// <summary>
        /// Changes only the in-memory array; SaveAppGlobalsData must be called to write it to the
        /// file.
        /// </summary>
        public void SetTipBtnDefState(int nIdx, string sValue)
        {
            try
            {
                CheckSize(nIdx);

                this.sTipBtnDefState[nIdx] = sValue;
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }
    }

    /// <summary>
    /// Settings for the current product, saved as productsettingsdata.json in that product's
    /// folder.
    /// </summary>
    [Serializable]
    public class CProductSettingsData
    {
        /// <summary>
        /// -1 is both the DefaultValue and the initializer, so it is left out of the file and
        /// restored on load.
        /// </summary>
        [JsonProperty("LEM")] 
        [DefaultValue(-1)]
        public int nLastExecMode { get; set; } = -1;
        [JsonProperty("RTO")] 
        public bool bRandomTrainingOrder { get; set; }
        [JsonProperty("LI")] 
        [DefaultValue(-1)]
        public int nLangIdx { get; set; } = -1;
        [JsonProperty("TTSV")] 
        public string TTSVoice { get; set; }
        [JsonProperty("TTSS")] 
        public double TTSSpeed { get; set; }
        [JsonProperty("WGE")] 
        [DefaultValue (true)]
        public bool bWithGapExec { get; set; } = true;
        [JsonProperty("EAO")] 
        [DefaultValue (true)]
        public bool bExecAudioOn { get; set; } = true;

        /// <summary>
        /// An empty voice and a speed of -1 are the starting values until a file is loaded.
        /// </summary>
        public CProductSettingsData()
        {
            this.TTSVoice = "";
            this.TTSSpeed = -1;
        }
    }

    /// <summary>
    /// Owns the loaded global, settings and overview objects and runs every user-data file
    /// operation; the mode passed to Save, Load or Delete picks the file name and the folder.
    /// </summary>
    public class CUserData
    {
        private CAppGlobalsData m_AppGlobalsData;
        public CAppGlobalsData AppGlobalsData
        {
            get { return m_AppGlobalsData; }
        }
        private CProductSettingsData m_ProductSettingsData;
        public CProductSettingsData ProductSettingsData
        {
            get { return m_ProductSettingsData; ; }
        }
        private COverviewUserData m_OverviewData;
        public COverviewUserData OverviewData
        {
            get { return m_OverviewData; }
        }

        /// <summary>
        /// Created signaled, so the first WaitOne passes at once. Each file method waits on entry
        /// and sets the event on every exit path, which lets only one thread read, write or delete
        /// at a time. The event has no owner, so a file method must not call another one while it
        /// holds the event, or that call blocks.
        /// </summary>
        private AutoResetEvent m_UserDataARE = new AutoResetEvent(true);

        /// <summary>
        /// Only the app globals are read here. Settings and overview keep their defaults until
        /// LoadProductSettingsData and LoadOverviewData run; those read from
        /// App.DataProvider.CurrentProductID's folder, so the product must be set first.
        /// </summary>
        public CUserData()
        {
            this.m_AppGlobalsData = new CAppGlobalsData();
            this.m_ProductSettingsData = new CProductSettingsData();
            this.m_OverviewData = new COverviewUserData();
            LoadAppGlobalsData();
        }

        ~CUserData()
        {
            this.m_AppGlobalsData = null;
            this.m_ProductSettingsData = null;
            this.m_OverviewData = null;
            this.m_UserDataARE = null;
        }

        /// <summary>
        /// A missing or unreadable file makes LoadUserData return null, which is replaced by fresh
        /// defaults, so AppGlobalsData is not null afterwards.
        /// </summary>
        public void LoadAppGlobalsData()
        {
            try
            {
                this.m_AppGlobalsData = null;
                this.m_AppGlobalsData = LoadUserData<CAppGlobalsData>(-1, UserDataSaveMode.AppGlobals);
                if(this.m_AppGlobalsData == null)
                {
                    this.m_AppGlobalsData = new CAppGlobalsData();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void SaveAppGlobalsData()
        {
            SaveUserData(m_AppGlobalsData, -1, UserDataSaveMode.AppGlobals);
        }

        /// <summary>
        /// Falls back to defaults in the same way as LoadAppGlobalsData, reading from the current
        /// product's folder.
        /// </summary>
        public void LoadProductSettingsData()
        {
            try
            {
                this.m_ProductSettingsData = LoadUserData<CProductSettingsData>(-1, UserDataSaveMode.ProductSettingsData) ?? new CProductSettingsData();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void SaveProductSettingsData()
        {
            SaveUserData(m_ProductSettingsData, -1, UserDataSaveMode.ProductSettingsData);
        }

        /// <summary>
        /// Replaces the overview object, so references taken earlier from OverviewData still point
        /// at the old instance.
        /// </summary>
        public void LoadOverviewData()
        {
            try
            {
                this.m_OverviewData = LoadUserData<COverviewUserData>(-1, UserDataSaveMode.Overview) ?? new COverviewUserData();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void SaveOverviewData()
        {
            SaveUserData(m_OverviewData, -1, UserDataSaveMode.Overview);
        }



        // only one object to SAVE!
        public void SaveUserData(object aObj, int nUnit, UserDataSaveMode aMode = UserDataSaveMode.None, int nLangIdx = -1)
        {
            try
            {
                // Maps the mode to a file name. AppGlobals and TrackingData go to the shared
                // "00000" folder and the rest to the current product. Per-language files use
                // nLangIdx, or App.DataProvider.LangIdx when it is -1 (for example, -1 with
                // LangIdx 2 gives 2_userdata_all.json). Per-unit files are prefixed with nUnit
                // (unit 3 gives 3_metadata.json). A mode with no branch, such as the default None,
                // writes nothing.
                if(aMode == UserDataSaveMode.AppGlobals)
                {
                    SaveFreeTypeUserData(aObj, $"appglobals.json");
                }
                else if (aMode == UserDataSaveMode.Overview)
                {
                    SaveFreeTypeUserData(aObj, $"overview.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductSettingsData)
                {
                    SaveFreeTypeUserData(aObj, $"productsettingsdata.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductUserDataAll)
                {
                    SaveFreeTypeUserData(aObj, $"{((nLangIdx == -1) ? App.DataProvider.LangIdx : nLangIdx)}_userdata_all.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductUserDataSelected)
                {
                    SaveFreeTypeUserData(aObj, $"{((nLangIdx == -1) ? App.DataProvider.LangIdx : nLangIdx)}_userdata_selected.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.MetaData)
                {
                    SaveFreeTypeUserData(aObj, $"{nUnit}_metadata.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductItems)
                {
                    SaveFreeTypeUserData(aObj, $"{nUnit}_productitems.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.DataPool)
                {
                    SaveFreeTypeUserData(aObj, $"{nUnit}_datapool.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.TrackingData)
                {
                    SaveFreeTypeUserData(aObj, $"tracking_data.json");
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        // typisierte Variante (Gegenstueck zu LoadUserData<T>)
        public void SaveUserData<T>(T aObj, int nUnit, UserDataSaveMode aMode = UserDataSaveMode.None, int nLangIdx = -1) => SaveUserData((object)aObj, nUnit, aMode, nLangIdx);

        public void SaveFreeTypeUserData(object aObj, string sFilename, string sPID = "00000")
        {
            this.m_UserDataARE.WaitOne();
            
            try
            {
                string sPath = $"{sPID}\\userdata";
                App.DPFF.CheckIsolatedStorageDir(sPath);
                // Null values and values equal to their default are omitted; the DefaultValue
                // attributes on the data classes decide what counts as default.
                String sJson = JsonConvert.SerializeObject(aObj, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore });
                // The JSON text is encoded as UTF-8 before the byte transform.
                MemoryStream aMs = new MemoryStream(Encoding.UTF8.GetBytes(sJson));
                Stream aStream = App.DPFF.EncryptDecrypt(true, aMs);
                App.DPFF.WriteIsolatedStorageStream($"{sPath}\\{sFilename}", aStream, true);
                aMs = null;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            // The event is released after the catch, so a failed write still frees it for the next
            // call.
            this.m_UserDataARE.Set();
        }

        // only ONE file to LOAD!
        public T LoadUserData<T>(int nUnit, UserDataSaveMode aMode = UserDataSaveMode.None, int nLangIdx = -1)
        {
            try
            {
                // Uses the same file naming as SaveUserData; an unmatched mode or any error
                // returns default(T), which is null for the class types loaded in this file, and
                // the Load methods above then use fresh objects instead.
                if (aMode == UserDataSaveMode.AppGlobals)
                {
                    return LoadFreeTypeUserData<T>($"appglobals.json");
                }
                else if (aMode == UserDataSaveMode.Overview)
                {
                    return LoadFreeTypeUserData<T>($"overview.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductSettingsData)
                {
                    return LoadFreeTypeUserData<T>($"productsettingsdata.json", App.DataProvider.CurrentProductID);
                }

                else if (aMode == UserDataSaveMode.ProductUserDataAll)
                {
                    return LoadFreeTypeUserData<T>($"{((nLangIdx == -1) ? App.DataProvider.LangIdx : nLangIdx)}_userdata_all.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductUserDataSelected)
                {
                    return LoadFreeTypeUserData<T>($"{((nLangIdx == -1) ? App.DataProvider.LangIdx : nLangIdx)}_userdata_selected.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.MetaData)
                {
                    return LoadFreeTypeUserData<T>($"{nUnit}_metadata.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductItems)
                {
                    return LoadFreeTypeUserData<T>($"{nUnit}_productitems.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.DataPool)
                {
                    return LoadFreeTypeUserData<T>($"{nUnit}_datapool.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.TrackingData)
                {
                    return LoadFreeTypeUserData<T>($"tracking_data.json");
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return default(T);
        }

        /// <summary>
        /// Reads the file, transforms it back with EncryptDecrypt(false) and deserializes it; a
        /// missing file, which gives a null stream, or any failure returns default(T).
        /// </summary>
        public T LoadFreeTypeUserData<T>(string sFilename, string sPID = "00000")
        {
            this.m_UserDataARE.WaitOne();
            
            try
            {
                MemoryStream sMsFile = null;
                string sPath = $"{sPID}\\userdata";
                App.DPFF.CheckIsolatedStorageDir(sPath);
                if (sMsFile == null)
                {
                    sMsFile = App.DPFF.ReadIsolatedStorageStream($"{sPath}\\{sFilename}", true);
                }
                if (sMsFile != null)
                {
                    Stream aStreamBack = App.DPFF.EncryptDecrypt(false, sMsFile);
                    // The source stream is disposed once EncryptDecrypt has produced its result
                    // stream.
                    sMsFile.Dispose();
                    sMsFile = null;
                    string sJson = "";
                    // The reader also disposes aStreamBack when the using block ends.
                    using (StreamReader srBack = new StreamReader(aStreamBack))
                    {
                        sJson = srBack.ReadToEnd();
                    }
                    aStreamBack = null;
                    // NullValueHandling.Ignore keeps constructor values where the JSON holds null,
                    // and properties absent from the file keep their initializers.
                    T aRet = JsonConvert.DeserializeObject<T>(sJson, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore });
                    // The success path releases the event before it returns, so the release below
                    // runs only on the missing-file and error paths; each WaitOne is matched by
                    // exactly one Set.
                    this.m_UserDataARE.Set();
                    return aRet;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            this.m_UserDataARE.Set();
            return default(T);
        }

        // only ONE file to DELETE!
        public void DeleteUserData(int nUnit, UserDataSaveMode aMode = UserDataSaveMode.None, int nLangIdx = -1)
        {
            try
            {
                // Covers the same per-product, per-language and per-unit names as SaveUserData,
                // plus tracking_data.json; AppGlobals and ProductSettingsData have no branch, so
                // this method never removes those files.
                if (aMode == UserDataSaveMode.Overview)
                {
                    DeleteFreeTypeUserData($"overview.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductUserDataAll)
                {
                    DeleteFreeTypeUserData($"{((nLangIdx == -1) ? App.DataProvider.LangIdx : nLangIdx)}_userdata_all.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductUserDataSelected)
                {
                    DeleteFreeTypeUserData($"{((nLangIdx == -1) ? App.DataProvider.LangIdx : nLangIdx)}_userdata_selected.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.MetaData)
                {
                    DeleteFreeTypeUserData($"{nUnit}_metadata.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.DataPool)
                {
                    DeleteFreeTypeUserData($"{nUnit}_datapool.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.ProductItems)
                {
                    DeleteFreeTypeUserData($"{nUnit}_productitems.json", App.DataProvider.CurrentProductID);
                }
                else if (aMode == UserDataSaveMode.TrackingData)
                {
                    DeleteFreeTypeUserData($"tracking_data.json");
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void DeleteFreeTypeUserData(string sFilename, string sPID = "00000")
        {
            this.m_UserDataARE.WaitOne();
            try
            {
                string sPath = $"{sPID}\\userdata";
                App.DPFF.DeleteIsolatedStorageFile($"{sPath}\\{sFilename}");
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            this.m_UserDataARE.Set();
        }

        /// <summary>
        /// Removes the given product's whole userdata folder, which includes its overview, settings
        /// and every per-unit and per-language file stored there.
        /// </summary>
        public void DeleteProductUserData(string sPID)
        {
            this.m_UserDataARE.WaitOne();
            try
            {
                string sPath = $"{sPID}\\userdata";
                App.DPFF.DeleteIsolatedStorageDir(sPath);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            this.m_UserDataARE.Set();
        }
    }


    /// <summary>
    /// JSON root that holds the item list under the key "datapool".
    /// </summary>
    [Serializable]
    public class CProductDatapool
    {
        [JsonProperty("datapool")]
        public virtual List<CProductDatapoolItem> m_DataPool { get; set; } 

        ~CProductDatapool()
        {
            if (this.m_DataPool != null) this.m_DataPool.Clear();
            this.m_DataPool = null;
        }
    }


    /// <summary>
    /// One datapool entry. Either setter stores the raw text in m_sTextUnReplaced, and each getter
    /// builds and caches its own cleaned copy on first read.
    /// </summary>
    [Serializable]
    public class CProductDatapoolItem
    {
        /// <summary>
        /// Bound to the JSON key "text" directly, so a loaded value becomes the cached result and
        /// sText returns it without any replacements.
        /// </summary>
        [JsonProperty("text")]
        [XmlElement("text")]
        private string m_sText;
        public virtual string sText
        {
            get
            {
                if(this.m_sText == null)
                {
                    if(this.m_sTextUnReplaced != null)
                    {
                        // Removes the text wrapper tags, CDATA markers and CRLF pairs, turns the
                        // listed entities into characters (both &nbsp; and &#xa0; become a
                        // no-break space) and removes every "§"; the replacements run in the order
                        // shown.
                        this.m_sText = this.m_sTextUnReplaced
                        .Replace("<text>", "")
                        .Replace("<text type=\"html\">", "")
                        .Replace("</text>", "")
                        .Replace("\r\n", "")
                        .Replace("<![CDATA[", "")
                        .Replace("]]>", "")
                        .Replace("&nbsp;", "\u00A0")
                        .Replace("&#xa0;", "\u00A0")
                        .Replace("&amp;", "&")
                        .Replace("&lt;", "<")
                        .Replace("&gt;", ">")
                        .Replace("&quot;", "\"")
                        .Replace("&apos;", "'")
                        .Replace("§", "");}
                    else
                    {
                        this.m_sText = "";
                    }
                }
                return this.m_sText;
            }
            set 
            { 
                this.m_sTextUnReplaced = value; 
            }
        }

        private string m_sTextUnscramble;
        /// <summary>
        /// Its setter also writes the raw text, so a JSON "textunscramble" value feeds both
        /// getters.
        /// </summary>
        [JsonProperty("textunscramble")]
        public virtual string sTextUnsramble 
        {
            get
            {
                if (this.m_sTextUnscramble == null)
                {
                    if (this.m_sTextUnReplaced != null)
                    {
                        // Applies the same cleanup as sText except that "§" is kept.
                        this.m_sTextUnscramble = this.m_sTextUnReplaced
                            .Replace("<text>", "")
                            .Replace("<text type=\"html\">", "")
                            .Replace("</text>", "")
                            .Replace("\r\n", "")
                            .Replace("<![CDATA[", "")
                            .Replace("]]>", "")
                            .Replace("&nbsp;", "\u00A0")
                            .Replace("&#xa0;", "\u00A0")
                            .Replace("&amp;", "&")
                            .Replace("&lt;", "<")
                            .Replace("&gt;", ">")
                            .Replace("&quot;", "\"")
                            .Replace("&apos;", "'");
                    }
                    else
                    {
                        this.m_sTextUnscramble = "";
                    }
                    }
                    return this.m_sTextUnscramble;
                }
            set
            {
                this.m_sTextUnReplaced = value;
            }
        }
        /// <summary>
        /// Raw text as last set; while it is null, both getters produce an empty string.
        /// </summary>
        private string m_sTextUnReplaced = null;

        [JsonProperty("picture")]
        [XmlElement("picture")]
        public virtual string sPicture { get; set; }

        [JsonProperty("audio")]
        [XmlElement("audio")]
        public virtual string sAudio { get; set; }

        [JsonProperty("video")]
        [XmlElement("video")]
        public virtual string sVideo { get; set; }

        [JsonProperty("phon")]
        [XmlElement("phon")]
        public virtual string sPhon { get; set; }

        [JsonProperty("baseEntry")]
        [XmlElement("baseEntry")]
        public virtual string sBaseEntry { get; set; }

        [JsonProperty("searchkey")]
        [XmlElement("searchkey")]
        public virtual string sSearchKey { get; set; } 

        [JsonProperty("sortkey")]
        [XmlElement("sortkey")]
        public virtual string sSortKey { get; set; } 

        [JsonProperty("infinitive_id")]
        [XmlElement("infinitive_id")]
        public virtual string sInfinitiveID { get; set; }
    }


    /// <summary>
    /// XML root vocabTest that wraps one metadata element; the JSON key uses the same name.
    /// </summary>
    [Serializable]
    [XmlRoot("vocabTest")]
    public class CProductMetadataBase
    {
        [JsonProperty("metadata")]
        [XmlElement("metadata")]
        public CProductMetadata m_Data { get; set; }

        ~CProductMetadataBase()
        {
            this.m_Data = null;
        }
    }
}
