/*
 * Loads a vocabulary product's filter and item data from a per-language SQLite file and answers
 * lookups on band, filter group and filter metadata. LoadProduct drives setup: it creates a
 * CVBTAFilterLogic, reads the infinitive group ID from the database, builds each filter's
 * selection and list, builds the item list and seeds the user data list when it is empty. The
 * three DBQuery methods share one pattern: each opens a fresh connection per call and returns null
 * on failure. DBGetInfinitiveGID chains these queries. The metadata lookups go through
 * GetBandData, so they inherit its fallback to the first band.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VTA;
using SQLite;

namespace VTA {
    /// <summary>
    /// Row shape for Items queries; sqlite-net fills properties by matching column names, so these
    /// names must match the table's columns.
    /// </summary>
    public class DBT_Items {
        public string ID { get; set; }
        public int BID { get; set; }
        public string IID { get; set; }
        public string DATA { get; set; }
    }

    /// <summary>
    /// Row shape for Filter queries; queries selecting only GID leave the other properties at their
    /// defaults.
    /// </summary>
    public class DBT_Filter {
        public string ID { get; set; }
        public int BID { get; set; }
        public int GID { get; set; }
        public int FID { get; set; }
    }

    public class DBT_String {
        public String Result { get; set; }
    }

    public class CVBTABase {
	    /// <summary>
	    /// Stays -1 until LoadProduct runs, and also when DBGetInfinitiveGID finds no group.
	    /// </summary>
	    private int FGIDInfinitive= -1;
        /// <summary>
        /// Makes CleanUp run its body at most once, whether it is called directly or from the
        /// finalizer.
        /// </summary>
        private bool m_bCleanUpDone;
        private bool m_bServerAudio;
        private CVBTAFilterLogic m_Logic;

        public int BID {
            get {
                // Parsed from the package metadata string on every read; Convert.ToInt32 returns 0
                // for null and throws for non-numeric text.
                return Convert.ToInt32(App.DataProvider.PackageMetaData.PackageMetaData.sBandID);
            }
        }

        public int FGIDUnit {
            get {
                return App.DataProvider.ProductMetaData.m_DictFilter.nDichtFilterLevel1;
            }
        }

        public int GIDInfinitive {
            get {
                return FGIDInfinitive;
            }
        }

        /// <summary>
        /// Builds &lt;local path&gt;/&lt;product
        /// ID&gt;/productdata/&lt;source&gt;_&lt;target&gt;/vbta.sqlite with both language IDs
        /// lowercased, e.g. source DE and target EN give the folder de_en. An nIdx of -1 picks the
        /// current LangIdx; any other value indexes LangList directly and throws when it is out of
        /// range.
        /// </summary>
        public String DBPath(int nIdx=-1) {
            if(nIdx == -1) {
                return Path.Combine(new string[] { App.DPFF.GetLocalPath(), App.DataProvider.CurrentProductID, "productdata", App.DataProvider.ProductLangList.LangList[App.DataProvider.LangIdx].LangID_Source.ToLower() + "_" + App.DataProvider.ProductLangList.LangList[App.DataProvider.LangIdx].LangID_Target.ToLower(), "vbta.sqlite" });
            }
            return Path.Combine(new string[] { App.DPFF.GetLocalPath(), App.DataProvider.CurrentProductID, "productdata", App.DataProvider.ProductLangList.LangList[nIdx].LangID_Source.ToLower() + "_" + App.DataProvider.ProductLangList.LangList[nIdx].LangID_Target.ToLower(), "vbta.sqlite" });
        }

        public bool ServerAudio {
            get {
                return m_bServerAudio;
            }
        }

        public CVBTAFilterLogic Logic {
            get {
                return m_Logic;
            }
        }

        public CVBTABase() {
        }

        ~CVBTABase() {
            CleanUp();
        }

        /// <summary>
        /// Only drops the Logic reference; because the flag is set first, a second call returns at
        /// once.
        /// </summary>
        public void CleanUp() {
            try {
                if(m_bCleanUpDone) {
                    return;
                }
                m_bCleanUpDone = true;
                m_Logic = null;
            }
    #pragma warning disable 0168
            catch(Exception exe) {
            }
    #pragma warning restore 0168
        }

        /// <summary>
        /// Must run before Logic is used, since it replaces Logic with a fresh instance; any
        /// exception goes to App.HandleError and leaves setup partly done.
        /// </summary>
        public void LoadProduct() {
            try {
                m_Logic = new CVBTAFilterLogic();

                // Read from the current language's database before the filters are built.
                FGIDInfinitive= DBGetInfinitiveGID(DBPath());

                // True only when the metadata value is exactly "1"; null or any other text gives
                // false.
                m_bServerAudio = App.DataProvider.PackageMetaData.PackageMetaData.sServerAudio != null && App.DataProvider.PackageMetaData.PackageMetaData.sServerAudio == "1";

                m_Logic.CreateFilter();

                var pFilter = (CUnit)null;
                for(int i=0; i < m_Logic.FilterList.Count; i++) {
                    pFilter = m_Logic.FilterList[i];
                    // Each filter first gets a selection created for its ID, and then its list is
                    // built. The second argument to BuildFilterList is true only for the unit
                    // filter group, when the band number is above 1 and the package is not a demo.
                    m_Logic.SetFilterSelection(pFilter.ID, m_Logic.CreateFilterSelection(pFilter.ID), false);
                    m_Logic.BuildFilterList(pFilter.ID, (pFilter.ID == App.VBTA.FGIDUnit && App.VBTA.BID > 1) && !App.DataProvider.PackageMetaData.PackageMetaData.bDemo);
                }

                // Runs only after the loop has set every filter's selection and list.
                m_Logic.CreateItemList();

                // fill userdatalist(contains audio and favorite flag) from vbta-item-list 
                if(App.DataProvider.ProductData.UserDataList.Count == 0) {
                    // All Items rows are read once from the current language's database and handed
                    // to the product data of every language index, not just the current one.
                    var lItems = DBQueryItemsSelected("select * from Items", DBPath());
                    for(int l = 0; l < App.DataProvider.ProductLangList.LangList.Count; l++) {                          
                        App.DataProvider.GetProductData(l).CreateUserDataListFullVBTA(lItems, l);
                    }
                }

            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
        }
        
        /// <summary>
        /// Runs one query on its own connection inside a transaction and maps each row to DBT_Items
        /// by column name. A query error is swallowed, the connection is still closed, and null is
        /// returned. Errors when opening the connection go to App.HandleError and also yield null,
        /// so callers must check for null.
        /// </summary>
        public List<DBT_Items> DBQueryItems(String sQuery, String sDBPath) {
            #pragma warning disable 0219
            string sMessage = null;
            #pragma warning restore 0219
            try {
		        SQLiteConnection pSQLite = new SQLiteConnection(sDBPath, true);
                if(pSQLite != null) {
                    List<DBT_Items> pResult = null;
			        try {
                        pSQLite.BeginTransaction();
                        SQLiteCommand pCmd = new SQLiteCommand(pSQLite);
                        if (pCmd != null) {
                            pCmd.CommandText = sQuery;
                            pResult = pCmd.ExecuteQuery<DBT_Items>();
                        }
				        pSQLite.Commit();
			        } catch(Exception ex) {
                        sMessage = ex.Message + "\r\n" + ex.StackTrace;
			        }
                    pSQLite.Close();
			        pSQLite.Dispose();
			        return pResult;
		        }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
	        return null;
        }

        /// <summary>
        /// Same pattern as DBQueryItems, but rows map straight into CUserDataListObj, so the
        /// selected columns must match that type's property names.
        /// </summary>
        public List<CUserDataListObj> DBQueryItemsSelected(String sQuery, String sDBPath) {
			#pragma warning disable 0219
            string sMessage = null;
			#pragma warning restore 0219
            try {
		        SQLiteConnection pSQLite = new SQLiteConnection(sDBPath, true);
                if(pSQLite != null) {
                    List<CUserDataListObj> pResult = null;
			        try {
                        pSQLite.BeginTransaction();
                        SQLiteCommand pCmd = new SQLiteCommand(pSQLite);
                        if (pCmd != null) {
                            pCmd.CommandText = sQuery;
                            pResult = pCmd.ExecuteQuery<CUserDataListObj>();
                        }
				        pSQLite.Commit();
			        } catch(Exception ex) {
                        sMessage = ex.Message + "\r\n" + ex.StackTrace;
			        }
                    pSQLite.Close();
			        pSQLite.Dispose();
			        return pResult;
		        }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
	        return null;
        }

        /// <summary>
        /// Same pattern as DBQueryItems for DBT_Filter rows, returning null on any failure.
        /// </summary>
        public List<DBT_Filter> DBQueryFilter(String sQuery, String sDBPath) {
            #pragma warning disable 0219
            string sMessage = null;
            #pragma warning restore 0219
            try {
		        SQLiteConnection pSQLite = new SQLiteConnection(sDBPath, true);
                if(pSQLite != null) {
                    List<DBT_Filter> pResult = null;
			        try {
                        pSQLite.BeginTransaction();
                        SQLiteCommand pCmd = new SQLiteCommand(pSQLite);
                        if (pCmd != null) {
                            pCmd.CommandText = sQuery;
                            pResult = pCmd.ExecuteQuery<DBT_Filter>();
                        }
				        pSQLite.Commit();
			        } catch(Exception ex) {
                        sMessage = ex.Message + "\r\n" + ex.StackTrace;
			        }
                    pSQLite.Close();
			        pSQLite.Dispose();
			        return pResult;
		        }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
	        return null;
        }

        /// <summary>
        /// Doubles each single quote so an ID can sit inside a quoted SQL literal, e.g. it's
        /// becomes it''s; null passes through unchanged.
        /// </summary>
        private static String SqlEscape(String sValue) {
            if(sValue == null) {
                return null;
            }
            return sValue.Replace("'", "''");
        }

        /// <summary>
        /// Finds a filter group that a base item has but its first derived row lacks. Base items
        /// are rows whose ID equals their IID. For each base item, it reads the filter GIDs of the
        /// first row pointing at it through IID, then asks which of the base item's GIDs are not
        /// among them, and the first such GID wins. Example: base item A in groups 1 and 5, with
        /// its derived row in group 1 only, gives "...where ID='A' and GID!=1" and returns 5.
        /// Returns -1 when no base item yields a result.
        /// </summary>
        public int DBGetInfinitiveGID(String sDBPath) {
            #pragma warning disable 0219
            string sMessage = null;
            #pragma warning restore 0219
            int nID = -1;
            try {
		        SQLiteConnection pSQLite = new SQLiteConnection(sDBPath, true);
                if(pSQLite != null) {
			        try {
                        string sQuery = "select * from Items where ID=IID";
                        var lItems = DBQueryItems(sQuery, sDBPath);
                        if(lItems != null && lItems.Count>0) {
                            var oldID = (String)null;
                            for(int l = 0; l < lItems.Count; l++) {
                                oldID = lItems[l].ID;
                                // Derived rows carry the base ID in IID but have a different ID of
                                // their own.
                                sQuery = String.Format("select * from Items where IID='{0}' and ID!='{0}'", SqlEscape(lItems[l].ID));
                                var idsInf = DBQueryItems(sQuery, sDBPath);
                                if(idsInf.Count > 0) {
                                    sQuery = String.Format("select GID from Filter where ID='{0}'", SqlEscape(idsInf[0].ID));
                                    var lFilterGIDs = DBQueryFilter(sQuery, sDBPath);
                                    if(lFilterGIDs != null && lFilterGIDs.Count > 0) {
                                        sQuery = String.Format("select GID from Filter where ID='{0}'", SqlEscape(oldID));
                                        // Each GID of the derived row is appended as an exclusion,
                                        // so the result holds only groups the derived row does not
                                        // share.
                                        for(int y=0; y < lFilterGIDs.Count; y++) {
                                            sQuery += " and GID!="+lFilterGIDs[y].GID;
                                        }
                                        pSQLite.BeginTransaction();
                                        SQLiteCommand pCmd = new SQLiteCommand(pSQLite);
                                        if (pCmd != null) {
                                            pCmd.CommandText = sQuery;
                                            var p = pCmd.ExecuteQuery<DBT_Filter>();
                                            if(p != null && p.Count > 0) {
                                                nID =p[0].GID;
                                                p.Clear();
                                                p=null;
                                                // Committed before the break, since the break skips
                                                // the commit below.
                                                pSQLite.Commit();
                                                break;
                                            }
                                        }
                                        pSQLite.Commit();
                                    }
                                }
                            }
                        }
			        } catch {
			        }
                    // Any error inside the search is dropped silently, and nID keeps whatever
                    // value it had reached.
                    pSQLite.Close();
			        pSQLite.Dispose();
		        }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
	        return nID;
        }

        /// <summary>
        /// Falls back like GetBandData, so an unknown nBID gives the first band's display name;
        /// "none" is returned only when there are no bands or an error occurs.
        /// </summary>
        public String GetBandName(CProductMetadata aMetaData, int nBID) {
            try {
                var pBand=GetBandData(aMetaData, nBID);
                if(pBand != null) {
                    return pBand.sDisplay;
                }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
            return "none";
        }

        /// <summary>
        /// True when filter group number 2 of the band has at least two filters; a missing group
        /// counts as 0 and gives false.
        /// </summary>
        public bool HasUnits(CProductMetadata aMetaData, int nBID) {
            try {
                    return GetFilterCountForFilterGroup(aMetaData, nBID, 2) > 1;
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
            return false;
        }

        /// <summary>
        /// Searches the bands in order by nNumber and returns the first match. When none matches,
        /// the first band in the list is returned, e.g. bands listed as 3 then 4 with nBID 7 give
        /// band 3. Returns null only for null metadata, a null list or an empty list.
        /// </summary>
        public CBand GetBandData(CProductMetadata aMetaData, int nBID) {
            try {
                if(aMetaData != null && aMetaData.m_Bandlist != null) {
                    for(int nNumber = 0; nNumber < aMetaData.m_Bandlist.Count; nNumber++) {
                        if(aMetaData.m_Bandlist[nNumber].nNumber == nBID) {
                            return aMetaData.m_Bandlist[nNumber];
                        }
                    }
                    if(aMetaData.m_Bandlist.Count > 0) {
                        //if original BID not was found, we use the first one
                        return aMetaData.m_Bandlist[0];
                    }
                }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
            return null;
        }

        /// <summary>
        /// Goes through GetBandData, so a missing band falls back to the first one. If several
        /// groups share nFGID, the scan continues into later groups until it finds a filter with
        /// nFID, and returns null when none matches.
        /// </summary>
        public CFilter GetFilterFromProductMetaData(CProductMetadata aMetaData, int nBID, int nFGID, int nFID) {
            try {
                var aBand = GetBandData(aMetaData, nBID);
                if(aBand != null) {
                    var aFltGrp = (CFiltergroup)null;

                    for(var nNumber2 = 0; nNumber2 < aBand.m_FilterGroups.Count; nNumber2++) {
                        aFltGrp = aBand.m_FilterGroups[nNumber2];

                        if(aFltGrp.nNumber == nFGID) {
                            for(var nNumber3 = 0; nNumber3 < aFltGrp.m_Filter.Count; nNumber3++) {
                                if(aFltGrp.m_Filter[nNumber3].nNumber == nFID) {
                                    return aFltGrp.m_Filter[nNumber3];
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
            return null;
        }

        /// <summary>
        /// Returns the filter ID of the first entry in the given group, or -1 when the list is null
        /// or has no entry for that group.
        /// </summary>
        public int GetFilterIDFromItemFilter(List<CItemFilter> aFilter, int nFGID) {
            try {
                if(aFilter != null) {
                    for(var i = 0; i < aFilter.Count; i++) {
                        if(aFilter[i].nGroupID == nFGID) {
                            return aFilter[i].nFilterID;
                        }
                    }
                }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
            return -1;
        }

        /// <summary>
        /// Counts the filters in the first group numbered nFGID, in the band found by GetBandData;
        /// returns 0 when there is no band or no such group.
        /// </summary>
        public int GetFilterCountForFilterGroup(CProductMetadata aMetaData, int nBID, int nFGID) {
            try {
                CBand aBand = GetBandData(aMetaData, nBID);
                if(aBand != null) {
                    CFiltergroup aFltGrp = null;
                    for(int nNumber2 = 0; nNumber2 < aBand.m_FilterGroups.Count; nNumber2++) {
                        aFltGrp = aBand.m_FilterGroups[nNumber2];
                        if(aFltGrp.nNumber == nFGID) {
                            return aFltGrp.m_Filter.Count;
                        }
                    }
                }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
            return 0;
        }

        /// <summary>
        /// Returns the first group numbered nFGID in the band from GetBandData, or null.
        /// </summary>
        public CFiltergroup GetFilterGroup(CProductMetadata aMetaData, int nBID, int nFGID) {
            try {
                CBand aBand = GetBandData(aMetaData, nBID);
                if(aBand != null) {
                    CFiltergroup aFltGrp = null;
                    for(int nNumber2 = 0; nNumber2 < aBand.m_FilterGroups.Count; nNumber2++) {
                        aFltGrp = aBand.m_FilterGroups[nNumber2];
                        if(aFltGrp.nNumber == nFGID) {
                            return aFltGrp;
                        }
                    }
                }
            }
            catch(Exception exe) {
                App.HandleError(exe);
            }
            return null;
        }

    }
}
