/*
 * Builds and keeps the filter tree for the current band: each root CUnit stands for one filter
 * group, and its Items are that group's filters or, for the GIDInfinitive group, single items.
 * Every child ID is its filter number plus IDOffset times the root ID. CreateFilter fills the
 * roots from band metadata, calls BuildFilterList for each group and then restores the tree saved
 * by SerializeFilterList. FilterListFlat turns the tree into one flat display list with a
 * select-all row under each expanded root. SaveFilterSelection copies the ticked children into the
 * per-group selections in m_FilterSelections, rebuilds every group, lets CreateItemList query the
 * matching items into SelectedList, and saves the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

using Newtonsoft.Json;

namespace VTA
{
    public class CVBTAFilterLogic
    {
        /// <summary>
        /// Set by the first CleanUp call, so a second call, including the one from the finalizer,
        /// returns at once.
        /// </summary>
        bool m_bCleanUpDone = false;
        
        /// <summary>
        /// Keeps child IDs of different roots apart: a child gets filter number + m_nIDOffset ×
        /// root ID, so filter 7 under root 3 becomes 300000007, and CreateFilterSelection subtracts
        /// the same product to get 7 back. The ranges of two roots stay apart only while filter
        /// numbers stay below 100000000.
        /// </summary>
        int m_nIDOffset = 100000000;
        public int IDOffset
        {
            get { return m_nIDOffset; }
        }

        /// <summary>
        /// Group last passed to BuildFilterList; DoSearchFilter rebuilds this group with a search
        /// text.
        /// </summary>
        int m_nCurFGID = 0;

        public List<CUserDataListObj> SelectedList
        {
            get { return m_SelectedList; }
        }
        /// <summary>
        /// Items found by the last CreateItemList query. It stays null until a query runs and keeps
        /// its old content when CreateItemList builds no query.
        /// </summary>
        List<CUserDataListObj> m_SelectedList = null;
        
        public List<CUnit> FilterList
        {
            get { return m_FilterList; }
        }
        /// <summary>
        /// Root units, one per filter group with a caption, each holding its children in Items.
        /// </summary>
        List<CUnit> m_FilterList = null;

        /// <summary>
        /// Display list kept across FilterListFlat calls. BuildFilterList looks up earlier
        /// IsSelected states here by ID and ParentID, so ticks survive a rebuild of a group.
        /// </summary>
        ObservableRangeCollection<CUnit> m_FilterListFlat = null;
        public List<CFilterSelectionsObj> FilterSelections
        {
            get { return m_FilterSelections; }
        }
        /// <summary>
        /// One CFilterSelectionsObj per filter group ID. Within this class only SetFilterSelection
        /// adds entries, and it updates an existing one instead of adding a second, so lookups by
        /// group ID find at most one.
        /// </summary>
        List<CFilterSelectionsObj> m_FilterSelections = null;

        /// <summary>
        /// Creates the three owned lists empty so the other members can work on them; errors go to
        /// App.HandleError.
        /// </summary>
        public CVBTAFilterLogic()
        {
            try
            {
                if (m_FilterList == null)
                    m_FilterList = new List<CUnit>();

                if (m_FilterListFlat == null)
                    m_FilterListFlat = new ObservableRangeCollection<CUnit>();

                if (m_FilterSelections == null)
                    m_FilterSelections = new List<CFilterSelectionsObj>();

            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Runs CleanUp when the object is collected; the flag in CleanUp keeps an earlier explicit
        /// call from running it twice.
        /// </summary>
        ~CVBTAFilterLogic()
        {
            CleanUp();
        }

        /// <summary>
        /// Empties and drops the three owned lists, leaving m_SelectedList as it is, and swallows
        /// any exception. Afterwards FilterList and FilterSelections return null.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                if (m_bCleanUpDone == true)
                    return;

                m_bCleanUpDone = true;

                if (m_FilterList != null)
                    m_FilterList.Clear();
                m_FilterList = null;

                if (m_FilterListFlat != null)
                    m_FilterListFlat.Clear();
                m_FilterListFlat = null;

                if (m_FilterSelections != null)
                    m_FilterSelections.Clear();
                m_FilterSelections = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Saves or restores the filter tree as one flat list in filterlist.json for the current
        /// product ID. Writing puts each root followed by its children; reading rebuilds the tree
        /// from ParentID links and turns the ticked children of each root into that group's
        /// selection.
        /// </summary>
        public void SerializeFilterList(bool bWrite)
        {
            try
            {
                if (bWrite)
                {
                    ObservableRangeCollection<CUnit> flatlist = new ObservableRangeCollection<CUnit>();
                    
                    // Only roots whose runtime type is exactly CUnit are written. Select-all rows
                    // live only in m_FilterListFlat and not in the tree, so they never reach the
                    // file.
                    for (int i = 0; i < FilterList.Count; i++)
                    {
                        if (FilterList[i].GetType() == typeof(CUnit))
                        {
                            flatlist.Add(FilterList[i]);

                            for (int iUnit = 0; iUnit < FilterList[i].Items.Count; iUnit++)
                                flatlist.Add((CUnit)FilterList[i].Items[iUnit]);
                        }
                    }

                    App.DataProvider.UserData.SaveFreeTypeUserData(flatlist, "filterlist.json", App.DataProvider.CurrentProductID);
                }
                else
                {
                    // A null result leaves the current tree untouched.
                    ObservableRangeCollection<CUnit> flatlist = App.DataProvider.UserData.LoadFreeTypeUserData<ObservableRangeCollection<CUnit>>("filterlist.json", App.DataProvider.CurrentProductID);

                    if (flatlist != null)
                    {
                        // Roots are the entries with ParentID -1; if the file holds none, the tree
                        // built so far stays as it is.
                        List<CUnit> aRootUnits = flatlist.Where(x => x.ParentID == -1).ToList();
                        if (aRootUnits != null && aRootUnits.Count > 0)
                        {
                            // Saved roots replace the roots CreateFilter just built, and each
                            // root's saved children are appended to its Items.
                            m_FilterList.Clear();
                            m_FilterList.AddRange(aRootUnits);

                            for (int i = 0; i < m_FilterList.Count; i++)
                            {
                                // Children are matched to a root by ParentID equal to the root ID,
                                // e.g. a saved 300000007 with ParentID 3 goes under root 3.
                                List<CUnit> aChildUnits = flatlist.Where(x => x.ParentID == m_FilterList[i].ID).ToList();
                                if (aChildUnits != null && aChildUnits.Count > 0)
                                {
                                    m_FilterList[i].Items.AddRange(aChildUnits);
                                
                                    var query = aChildUnits.Where(x => x.IsSelected == true);

                                    List<CUnit> aSelectedChildren = query.ToList();
                                    if (aSelectedChildren != null && aSelectedChildren.Count > 0)
                                    {
                                        // The stored numbers are the full child IDs with the
                                        // offset included (300000007, not 7), saved with bFull
                                        // false; CreateItemList strips the offset again for the
                                        // unit group.
                                        List<int> ListSelections = new List<int>();
                                        for (int j = 0; j < aSelectedChildren.Count; j++)
                                            ListSelections.Add(aSelectedChildren[j].ID);

                                        SetFilterSelection(m_FilterList[i].ID, ListSelections, false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Updates m_FilterListFlat in place from the tree and returns it, or returns null after an
        /// exception. Every root is made sure to be present. An expanded root gets its children
        /// replaced by a select-all row followed by its current Items, right after the root. A
        /// collapsed root has its children removed.
        /// </summary>
        public ObservableRangeCollection<CUnit> FilterListFlat
        {
            get
            {
                try
                {
                    // Scratch list for the rows inserted under one root; it is cleared for each
                    // root.
                    ObservableRangeCollection<CUnit> ItemsAdd = new ObservableRangeCollection<CUnit>();

                    if (m_FilterListFlat == null)
                        m_FilterListFlat = new ObservableRangeCollection<CUnit>();



                    for (int i = 0; i < FilterList.Count; i++)
                    {
                        ItemsAdd.Clear();

                        if (FilterList[i].GetType() == typeof(CUnit))
                        {
                            FilterList[i].IsRoot = true;
                            // A root that isn't in the flat list yet is appended at the end, so on
                            // the first call roots appear in tree order.
                            int index = m_FilterListFlat.IndexOf(FilterList[i]);

                            if (index < 0)
                            {
                                m_FilterListFlat.Add(FilterList[i]);
                                index = m_FilterListFlat.Count - 1;
                            }

                            // bLast chooses appending over inserting after the root when the root
                            // is the last row.
                            bool bLast = index == m_FilterListFlat.Count - 1;

                            if (FilterList[i].IsExpanded)
                            {
                                // Old children, including an earlier select-all row whose ParentID
                                // is the root ID as well, are removed before the fresh rows go in,
                                // so expanding twice doesn't duplicate rows. Removing rows that
                                // follow the root leaves its index unchanged.
                                var query = m_FilterListFlat.Where(x => x.ParentID == FilterList[i].ID);
                                if (query.Count() > 0)
                                    m_FilterListFlat.RemoveRange(query.ToList(), false);


                                ItemsAdd.Clear();
                                // Fake row that shares the root's ID and belongs to the group
                                // through its ParentID; its tick mirrors the root's IsSelected.
                                CUnit aSelectAll = new CUnit
                                {
                                    ID = FilterList[i].ID,
                                    ParentID = FilterList[i].ID,
                                    CaptionPlain = App.GetResString("VTA_ContentSelectionPage_SelectAll", true),
                                    IsFake = true,
                                    IsSelected = FilterList[i].IsSelected
                                };
                                ItemsAdd.Add(aSelectAll);

                                for (int j = 0; j < FilterList[i].Items.Count; j++)
                                    ItemsAdd.Add((CUnit)FilterList[i].Items[j]);
                                
                                if (ItemsAdd.Count > 0)
                                {
                                    if (!bLast)
                                        m_FilterListFlat.InsertRange(ItemsAdd, index + 1, false);
                                    else
                                        m_FilterListFlat.AddRange(ItemsAdd, false);
                                }
                            }
                            else
                            {
                                // Children are only ever inserted after their root, so a collapsed
                                // root in the last row has nothing to remove.
                                if (!bLast)
                                {
                                    ItemsAdd.Clear();

                                    var query = m_FilterListFlat.Where(x => x.ParentID == FilterList[i].ID);
                                    if (query.Count() > 0)
                                        m_FilterListFlat.RemoveRange(query.ToList(), false);

                                }
                            }
                        }
                    }

                    // Commit is called once after all range changes, each of which was passed
                    // false.
                    m_FilterListFlat.Commit();

                    ItemsAdd.Clear();
                    ItemsAdd = null;

                    return m_FilterListFlat;
                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
                // Reached only after an exception.
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the roots from the filter groups of band App.VBTA.BID. It makes sure each group
        /// has a selection object, sets the full selection of groups with several filters and of
        /// the unit group, fills each captioned root, and finally overlays the saved tree. If the
        /// band data is missing, only the saved tree is loaded.
        /// </summary>
        public void CreateFilter()
        {
            try
            {
                CUnit Group = null;
                CBand item = App.VBTA.GetBandData(App.DataProvider.ProductMetaData, App.VBTA.BID);
                if (item != null)
                {
                    m_FilterList.Clear();

                    for (int i = 0; i < item.m_FilterGroups.Count; i++)
                    {
                        Group = new CUnit();
                        Group.ID = item.m_FilterGroups[i].nNumber;
                        Group.CaptionPlain = item.m_FilterGroups[i].sDisplay;

                        // Groups with an empty caption get no root, but they still get a selection
                        // object below.
                        if (!string.IsNullOrEmpty(Group.CaptionPlain))
                            m_FilterList.Add(Group);

                        // add default
                        List<int> aSelection = GetFilterSelection(item.m_FilterGroups[i].nNumber);
                        // A new group starts with an empty selection and bFull false; an existing
                        // selection is kept.
                        if (aSelection == null)
                            SetFilterSelection(item.m_FilterGroups[i].nNumber, new List<int>(), false);

                        // The full list holds every filter number of the group. For the unit group
                        // 0 is put first, the number of the earlier-bands entry, whose child ID is
                        // IDOffset × root ID; units 1, 2, 3 give [0,1,2,3].
                        if (item.m_FilterGroups[i].m_Filter.Count > 1 || item.m_FilterGroups[i].nNumber == App.VBTA.FGIDUnit)
                        {
                            aSelection = new List<int>();
                            for (int j = 0; j < item.m_FilterGroups[i].m_Filter.Count; j++)
                                aSelection.Add(item.m_FilterGroups[i].m_Filter[j].nNumber);

                            if (item.m_FilterGroups[i].nNumber == App.VBTA.FGIDUnit)
                                aSelection.Insert(0, 0);

                            CFilterSelectionsObj aSelectionObj = GetFilterSelectionObject(item.m_FilterGroups[i].nNumber);
                            if (aSelectionObj != null)
                            {
                                // AddRange copies the numbers, so clearing the local list below
                                // leaves the stored full list intact.
                                aSelectionObj.m_FilterSelectionsFull.Clear();
                                aSelectionObj.m_FilterSelectionsFull.AddRange(aSelection);
                            }

                            aSelection.Clear();
                            aSelection = null;
                        }

                        // The earlier-bands entry is offered only for the unit group, only when
                        // BID is above 1, and never in the demo package.
                        if (!string.IsNullOrEmpty(Group.CaptionPlain))
                            BuildFilterList(Group.ID, Group.ID == App.VBTA.FGIDUnit && App.VBTA.BID > 1 && !App.DataProvider.PackageMetaData.PackageMetaData.bDemo);
                    }
                }

                // Runs last, so saved roots, children and selections replace what was just built
                // whenever the file holds any root.
                SerializeFilterList(false);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Returns a select on the filter table limited to one group's selected FIDs, with sTemp as
        /// the BID comparison (&lt;, = or &lt;=). Selections [3,5] for GID 4 give '... GID = 4 and
        /// FID in (3,5)'. With no selections, or after an exception, it returns the FID = -1 form,
        /// so callers always get a query and never an empty IN list.
        /// </summary>
        private string FilterHelper(string sTemp, CFilterSelectionsObj aObj)
        {
            try
            {
                string sFilter = string.Format("select ID from filter where (BID {0} {1} and GID = {2} and FID in (#$#)) ", sTemp, App.VBTA.BID, aObj.m_nFGID);
                // The #$# marker holds the place of the next value: it becomes {0}#$#, Format
                // fills {0}, and then the marker turns into ,{0}#$# for another value or is
                // removed after the last one. Trace for [3,5]: (3#$#), then (3,{0}#$#), then
                // (3,5#$#), then (3,5).
                sFilter = sFilter.Replace("#$#", "{0}#$#");

                bool bCount = false;
                for (int i = 0; i < aObj.FilterSelections.Count; i++)
                {
                    sFilter = string.Format(sFilter, aObj.FilterSelections[i]);

                    if (i < aObj.FilterSelections.Count - 1)
                        sFilter = sFilter.Replace("#$#", ",{0}#$#");
                    else
                        sFilter = sFilter.Replace("#$#", "");

                    bCount = true;
                }

                if (bCount == true)
                    return sFilter;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return string.Format("select ID from filter where (BID {0} {1} and GID = {2} and FID = -1) ", sTemp, App.VBTA.BID, aObj.m_nFGID);
        }

        /// <summary>
        /// Refills the Items of the root for nFGID. It adds an optional earlier-bands entry, then
        /// the group's filters that occur in the database under the current unit selection, or for
        /// the GIDInfinitive group the items found, narrowed by sSearch. Ticks come first from
        /// matching rows of m_FilterListFlat and then from the stored selection of the group.
        /// Nothing changes if the band, the group or its root is missing.
        /// </summary>
        public void BuildFilterList(int nFGID, bool bIncludeEarlier = false, string sSearch = "")
        {
            try
            {
                CBand item = App.VBTA.GetBandData(App.DataProvider.ProductMetaData, App.VBTA.BID);
                string sDefaultState = "";
                if (m_FilterList != null && item != null)
                {
                    CFilter Unit = null;
                    CUnit Root = null;
                    CUnit Add = null;
                    List<DBT_Items> aDBItems = new List<DBT_Items>();
                    List<DBT_Filter> aDBFilters = new List<DBT_Filter>();
                    List<DBT_Items> aDBItemIDs = new List<DBT_Items>();
                    for (int i = 0; i < item.m_FilterGroups.Count; i++)
                    {
                        if (item.m_FilterGroups[i].nNumber == nFGID)
                        {
                            // Remembered for DoSearchFilter.
                            m_nCurFGID = nFGID;
                            sDefaultState = item.m_FilterGroups[i].sDefaultState;

                            Root = m_FilterList.FirstOrDefault(x => x.ID == nFGID);
                            if (Root != null)
                            {
                                // Old children are dropped; their ticks survive only through
                                // m_FilterListFlat and the stored selection.
                                Root.Items.Clear();

                                if (bIncludeEarlier)
                                {
                                    // The earlier-bands entry has filter number 0, so its ID is
                                    // IDOffset × root ID (root 5 gives 500000000), and the ID sort
                                    // puts it before filters with positive numbers.
                                    Add = new CUnit();
                                    Add.ParentID = Root.ID;
                                    Add.ID = IDOffset * Root.ID;
                                    Add.CaptionPlain = App.GetResString("VTA_Verben_Filter_Fruehere", true);

                                    if (m_FilterListFlat != null)
                                    {
                                        CUnit tmp = m_FilterListFlat.FirstOrDefault(x => x.ID == Add.ID && x.ParentID == Add.ParentID);
                                        if (tmp != null)
                                            Add.IsSelected = tmp.IsSelected;
                                    }

                                    Root.Items.Add(Add);
                                    Root.Items = Root.Items.OrderBy(x => ((CUnit)x).ID).ToList();
                                }

                                // For every group except the unit group, the unit selection
                                // decides which bands and units count; its operator and number
                                // list feed the SQL below.
                                if (App.VBTA.FGIDUnit != nFGID)
                                {
                                    string sTemp = "";
                                    int nThreshold = 50;
                                    List<int> aUnitSelection = GetFilterSelection(App.VBTA.FGIDUnit);
                                    if (aUnitSelection == null)
                                        aUnitSelection = new List<int>();

                                    if (aUnitSelection != null && aUnitSelection.Count > 0)
                                    {
                                        nThreshold = aUnitSelection[aUnitSelection.Count - 1];
                                        if (nThreshold == 0)
                                            nThreshold = 50;
                                    }

                                    // Operator rule: without the 0 entry only the current band
                                    // counts (=), 0 alone means earlier bands only (<), and 0 plus
                                    // units means earlier bands and the current band (<=). For
                                    // example, [0] gives '<' and [0,2] gives '<='.
                                    string sOperator = "=";
                                    if (aUnitSelection != null && aUnitSelection.IndexOf(0) > -1)
                                    {
                                        sOperator = aUnitSelection.Count <= 1 ? "<" : "<=";
                                    }

                                    // most likely first time with productintegration
                                    if (aUnitSelection != null && aUnitSelection.Count == 0)
                                    {
                                        // An empty unit selection falls back to the full unit list
                                        // from CreateFilter, e.g. [0,1,2,3]. The operator then
                                        // stays '=' unless the band has no units.
                                        CFilterSelectionsObj aUnitSelectionObj = GetFilterSelectionObject(App.VBTA.FGIDUnit);
                                        if (aUnitSelectionObj != null)
                                        {
                                            aUnitSelection = aUnitSelectionObj.m_FilterSelectionsFull;
                                            if (aUnitSelection != null && aUnitSelection.Count > 0)
                                                nThreshold = aUnitSelection[aUnitSelection.Count - 1];
                                        }

                                        if (!App.VBTA.HasUnits(App.DataProvider.ProductMetaData, App.VBTA.BID))
                                            sOperator = "<=";
                                    }

                                    // sTemp is the comma list of unit numbers for the IN clauses,
                                    // e.g. [0,2,3] gives '0,2,3'.
                                    if (aUnitSelection != null)
                                    {
                                        for (int j = 0; j < aUnitSelection.Count; j++)
                                        {
                                            sTemp += aUnitSelection[j];

                                            if (j < aUnitSelection.Count - 1)
                                                sTemp += ",";
                                        }
                                    }

                                    // A group with more than one filter asks the Filter table
                                    // which of its FIDs occur, and aDBFilters later decides which
                                    // filters are shown. '<' takes this group's rows from earlier
                                    // bands. '=' takes current-band rows whose ID also has a unit
                                    // row with an FID in sTemp, with F1 and F2 joined on ID. '<='
                                    // unites both.
                                    if (App.VBTA.GetFilterCountForFilterGroup(App.DataProvider.ProductMetaData, App.VBTA.BID, nFGID) > 1)
                                    {
                                        if (sOperator == "<")
                                            aDBFilters.AddRange(App.VBTA.DBQueryFilter(string.Format("select * from Filter where (BID < {0} and GID = {1})", App.VBTA.BID, nFGID), App.VBTA.DBPath(-1)));
                                        else if (sOperator == "=")
                                            aDBFilters.AddRange(App.VBTA.DBQueryFilter(string.Format("select F1.ID, F1.BID, F1.GID, F1.FID from Filter F1, Filter F2 where (F1.ID = F2.ID) and (F1.BID = {0} and F1.GID = {1}) and (F2.BID = {0} and F2.GID = {2} and F2.FID in ({3}))", App.VBTA.BID, nFGID, App.VBTA.FGIDUnit, sTemp), App.VBTA.DBPath(-1)));
                                        else if (sOperator == "<=")
                                            aDBFilters.AddRange(App.VBTA.DBQueryFilter(string.Format("select * from Filter where (BID < {0} and GID = {1}) union select F1.ID, F1.BID, F1.GID, F1.FID from Filter F1, Filter F2 where (F1.ID = F2.ID) and (F1.BID = {0} and F1.GID = {1}) and (F2.BID = {0} and F2.GID = {2} and F2.FID in ({3}))", App.VBTA.BID, nFGID, App.VBTA.FGIDUnit, sTemp), App.VBTA.DBPath(-1)));
                                    }
                                    else
                                    {
                                        // A group with at most one filter collects item IDs
                                        // instead. A FilterHelper query is built for every stored
                                        // selection of a group listed in nFGID's dependencies, of
                                        // any group when the list is empty, and always of the unit
                                        // group. The IDs passing all of them land in aDBItemIDs
                                        // for the GIDInfinitive branch.
                                        string sReturnValue = null;
                                        List<string> sData1 = new List<string>();
                                        List<string> sData2 = new List<string>();
                                        
                                        if (sData1 != null)
                                        {
                                            CFiltergroup NumFilters = App.VBTA.GetFilterGroup(App.DataProvider.ProductMetaData, App.VBTA.BID, nFGID);
                                            // Bekomme alle notwendigen Filter-ID als string
                                            for (int iNumFilter = 0; iNumFilter < m_FilterSelections.Count; iNumFilter++)
                                            {
                                                // currentFGID is in dependencies list OR it is the unit group
                                                if (NumFilters.m_DependenciesGroups.Count <= 0 || NumFilters.m_DependenciesGroups.Contains(m_FilterSelections[iNumFilter].m_nFGID.ToString()) || m_FilterSelections[iNumFilter].m_nFGID == App.VBTA.FGIDUnit)
                                                {
                                                    // '<' leaves out the unit group and this group
                                                    // itself and checks earlier bands only.
                                                    if (sOperator == "<")
                                                    {
                                                        if (m_FilterSelections[iNumFilter].m_nFGID != App.VBTA.FGIDUnit && m_FilterSelections[iNumFilter].m_nFGID != nFGID)
                                                        {
                                                            sReturnValue = FilterHelper(sOperator, m_FilterSelections[iNumFilter]);
                                                            if (sReturnValue != null)
                                                                sData1.Add(sReturnValue);
                                                        }
                                                    }
                                                    else if (sOperator == "=")
                                                    {
                                                        // '=' keeps the unit group, so items must carry a
                                                        // selected unit in the current band.
                                                        if (m_FilterSelections[iNumFilter].m_nFGID != nFGID)
                                                        {
                                                            sReturnValue = FilterHelper(sOperator, m_FilterSelections[iNumFilter]);
                                                            if (sReturnValue != null)
                                                                sData1.Add(sReturnValue);
                                                        }
                                                    }
                                                    else if (sOperator == "<=")
                                                    {
                                                        // '<=' builds two sets: sData1 holds earlier-band
                                                        // checks for the other groups without the unit
                                                        // group, and sData2 holds current-band checks that
                                                        // include it.
                                                        if (m_FilterSelections[iNumFilter].m_nFGID != App.VBTA.FGIDUnit && m_FilterSelections[iNumFilter].m_nFGID != nFGID)
                                                        {
                                                            sReturnValue = FilterHelper("<", m_FilterSelections[iNumFilter]);
                                                            if (sReturnValue != null)
                                                                sData1.Add(sReturnValue);
                                                        }

                                                        if (m_FilterSelections[iNumFilter].m_nFGID != nFGID)
                                                        {
                                                            sReturnValue = FilterHelper("=", m_FilterSelections[iNumFilter]);
                                                            if (sReturnValue != null)
                                                                sData2.Add(sReturnValue);
                                                        }
                                                    }
                                                }
                                            }

                                            // Each set becomes one Items select over the band
                                            // range of sOperator, intersected with every check in
                                            // the set; an empty set leaves only the band
                                            // condition.
                                            string sSelect = string.Format("select ID from Items where (BID {0} {1} and ID = IID)", sOperator, App.VBTA.BID);
                                            for (int j = 0; j < sData1.Count; j++)
                                            {
                                                sSelect += " intersect " + sData1[j];
                                            }


                                            // Hole alle Karteikarten
                                            aDBItemIDs.AddRange(App.VBTA.DBQueryItems(sSelect, App.VBTA.DBPath(-1)));
                                            
                                            // The second query runs only for '<='. Its IDs are
                                            // appended, so aDBItemIDs is the union of both sets
                                            // and may hold an ID twice.
                                            if (sData2.Count > 0)
                                            {
                                                sSelect = string.Format("select ID from Items where (BID {0} {1} and ID = IID)", sOperator, App.VBTA.BID);
                                                for (int j = 0; j < sData2.Count; j++)
                                                {
                                                    sSelect += " intersect " + sData2[j];
                                                }

                                                // Hole alle Karteikarten
                                                aDBItemIDs.AddRange(App.VBTA.DBQueryItems(sSelect, App.VBTA.DBPath(-1)));
                                            }

                                            sData1.Clear();
                                            sData1 = null;
                                            sData2.Clear();
                                            sData2 = null;
                                        }
                                    }
                                }

                                // list of all units for the selected filter group
                                if (item.m_FilterGroups[i].nNumber != App.VBTA.GIDInfinitive)
                                {
                                    // Each filter becomes a child unless a check applies and its
                                    // FID isn't in aDBFilters. The check applies to every group
                                    // except the unit group, and to the unit group only when
                                    // aDBFilters has rows. So a non-unit group without matching
                                    // rows, including any group with a single filter, gets no
                                    // filter children.
                                    for (int j = 0; j < item.m_FilterGroups[i].m_Filter.Count; j++)
                                    {
                                        Unit = item.m_FilterGroups[i].m_Filter[j];
                                        
                                        if (aDBFilters.Count != 0 || nFGID != App.VBTA.FGIDUnit)
                                        {
                                            if (aDBFilters.Find(x => x.FID == Unit.nNumber) == null)
                                                continue;
                                        }

                                        Add = new CUnit();
                                        Add.ParentID = Root.ID;
                                        // For example, filter 7 under root 3 gets 300000007; the
                                        // earlier tick is copied from the flat row with the same
                                        // ID and ParentID.
                                        Add.ID = Unit.nNumber + IDOffset * Root.ID;
                                        Add.CaptionPlain = Unit.sDisplay;

                                        if (m_FilterListFlat != null)
                                        {
                                            var tmp = m_FilterListFlat.FirstOrDefault(x => x.ID == Add.ID && x.ParentID == Add.ParentID);
                                            if (tmp != null)
                                                Add.IsSelected = tmp.IsSelected;
                                        }

                                        Root.Items.Add(Add);
                                    }

                                    // Sorting by ID orders the children by filter number, since
                                    // they all share the same root offset.
                                    Root.Items = Root.Items.OrderBy(x => ((CUnit)x).ID).ToList();
                                }
                                else
                                {
                                    // The GIDInfinitive group lists single items from this and
                                    // earlier bands, keeping only those whose ID is in aDBItemIDs;
                                    // if no IDs were collected above, the group stays empty.
                                    aDBItems.Clear();
                                    aDBItems.AddRange(App.VBTA.DBQueryItems(string.Format("select * from Items where ID = IID and BID <= {0}", App.VBTA.BID), App.VBTA.DBPath(-1)));

                                    CProductItemsListObj aActualItem = null;
                                    string jsontmp2 = null;
                                    string sSnippet = sSearch;

                                    for (int iItem = 0; iItem < aDBItems.Count; iItem++)
                                    {
                                        // An item that fails to decode, parse or convert is
                                        // skipped on its own, and the loop goes on.
                                        try
                                        {
                                            if (aDBItemIDs.Find(x => x.ID == aDBItems[iItem].ID) != null)
                                            {
                                                // DATA holds the base64 form of UTF-8 JSON for a
                                                // CProductItemsListObj.
                                                byte[] dataBytes = Convert.FromBase64String(aDBItems[iItem].DATA);
                                                jsontmp2 = System.Text.Encoding.UTF8.GetString(dataBytes, 0, dataBytes.Length);
                                                if (!string.IsNullOrEmpty(jsontmp2))
                                                {
                                                    aActualItem = JsonConvert.DeserializeObject<CProductItemsListObj>(jsontmp2);
                                                    if (aActualItem != null)
                                                    {
                                                        // When the package's primary target locale equals
                                                        // the current source language, the caption is the
                                                        // source word; otherwise it is the first correct
                                                        // target answer.
                                                        if (App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale == App.DataProvider.CurrentLangSourceID)
                                                            sSnippet = aActualItem.m_Source.sWord.sText;
                                                        else
                                                            sSnippet = aActualItem.m_Target.m_CorrectAnswers[0].sText;

                                                        // The caption is lower-cased but sSearch is not, so
                                                        // only lower-case search text can match; an empty
                                                        // sSearch keeps every item.
                                                        if (string.IsNullOrEmpty(sSearch) || sSnippet.ToLower().IndexOf(sSearch) >= 0)
                                                        {
                                                            Add = new CUnit();
                                                            Add.ParentID = Root.ID;
                                                            // The item's sID read as an int is its number, e.g.
                                                            // sID '42' under root 9 gives 900000042.
                                                            Add.ID = Convert.ToInt32(aActualItem.sID) + IDOffset * Root.ID;
                                                            Add.CaptionPlain = sSnippet;

                                                            // In the source case, sSnippet becomes the source
                                                            // sort key and fills SortKey below if SortKey is
                                                            // still empty. In the target case, SortKey takes the
                                                            // target sort key and falls back to the caption when
                                                            // that key is empty.
                                                            if (App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale == App.DataProvider.CurrentLangSourceID)
                                                                sSnippet = aActualItem.m_Source.sWord.sSortKey;
                                                            else
                                                                Add.SortKey = aActualItem.m_Target.m_CorrectAnswers[0].sSortKey;

                                                            if (string.IsNullOrEmpty(Add.SortKey))
                                                                Add.SortKey = sSnippet;

                                                            if (m_FilterListFlat != null)
                                                            {
                                                                CUnit tmp = m_FilterListFlat.FirstOrDefault(x => x.ID == Add.ID && x.ParentID == Add.ParentID);
                                                                if (tmp != null)
                                                                    Add.IsSelected = tmp.IsSelected;
                                                            }

                                                            Root.Items.Add(Add);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    // Ordered by SortKey, with ID breaking ties, so items with
                                    // equal keys keep a fixed order.
                                    Root.Items.Sort(delegate (object x, object y)
                                    {
                                        int compResult = ((CUnit)x).SortKey.CompareTo(((CUnit)y).SortKey);
                                        if (compResult == 0)
                                            return ((CUnit)x).ID.CompareTo(((CUnit)y).ID);
                                        else
                                            return compResult;
                                    });
                                }

                                // Stored selections are filter numbers without the offset, as
                                // CreateFilterSelection makes them; each is ticked by adding
                                // IDOffset × root ID, so 7 under root 3 ticks 300000007. This runs
                                // after the copy from the flat list, so it can only add ticks.
                                List<int> aSelection = GetFilterSelection(nFGID);
                                if (aSelection != null)
                                {
                                    for (int j = 0; j < aSelection.Count; j++)
                                    {
                                        CUnit tmp = (CUnit)(Root.Items.FirstOrDefault(x => ((CUnit)x).ID == aSelection[j] + IDOffset * Root.ID));
                                        if (tmp != null)
                                            tmp.IsSelected = true;
                                    }
                                }
                            }
                        }
                    }

                    aDBItems.Clear();
                    aDBItems = null;
                    
                    aDBFilters.Clear();
                    aDBFilters = null;

                    aDBItemIDs.Clear();
                    aDBItemIDs = null;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Empties the current selection of every group but keeps the objects, their full lists and
        /// their bFull flags, so later lookups find empty lists rather than null.
        /// </summary>
        public void ClearFilterSelections()
        {
            try
            {
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    m_FilterSelections[i].m_FilterSelections.Clear();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        // when you delete a state is has to be deleted from this list, otherwise it behaves falsly 
        public void RemoveFilterSelection(int nFGID)
        {
            try
            {
                // Only the first object with the group ID is removed, and SetFilterSelection never
                // creates a second one. Its list is cleared first, so anyone holding that list
                // from GetFilterSelection sees it empty.
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    if (nFGID == m_FilterSelections[i].m_nFGID)
                    {
                        m_FilterSelections[i].m_FilterSelections.Clear();
                        m_FilterSelections.RemoveAt(i);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Replaces or creates the selection of group nFGID and leaves m_FilterSelectionsFull
        /// alone. The numbers are copied, so the caller's list stays separate. Passing the group's
        /// own list from GetFilterSelection would empty it, because the stored list is cleared
        /// before the copy.
        /// </summary>
        public void SetFilterSelection(int nFGID, List<int> ListSelections, bool bFull)
        {
            try
            {
                bool bFound = false;
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    if (nFGID == m_FilterSelections[i].m_nFGID)
                    {
                        m_FilterSelections[i].m_FilterSelections.Clear();
                        m_FilterSelections[i].m_FilterSelections.AddRange(ListSelections);
                        m_FilterSelections[i].m_bFull = bFull;
                        bFound = true;
                        break;
                    }
                }

                if (bFound == false)
                {
                    CFilterSelectionsObj FSObj = new CFilterSelectionsObj();
                    FSObj.m_nFGID = nFGID;
                    FSObj.m_bFull = bFull;
                    FSObj.m_FilterSelections.AddRange(ListSelections);
                    m_FilterSelections.Add(FSObj);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Returns the live object, so changes made through it act on the stored selection; returns
        /// null if the group has none.
        /// </summary>
        public CFilterSelectionsObj GetFilterSelectionObject(int nFGID)
        {
            try
            {
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    if (nFGID == m_FilterSelections[i].m_nFGID)
                    {
                        return m_FilterSelections[i];
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return null;
        }

        /// <summary>
        /// Turns the ticks of the root with ID nFGID back into filter numbers by removing the root
        /// offset: 300000007 under root 3 gives 7, and the earlier-bands entry 300000000 gives 0.
        /// The result follows Items order. It is empty if the root is missing or nothing is ticked,
        /// and null after an exception.
        /// </summary>
        public List<int> CreateFilterSelection(int nFGID)
        {
            try
            {
                List<int> tmp = new List<int>();
                CUnit Unit = null;
                for (int item = 0; item < FilterList.Count; item++)
                {
                    if (nFGID == FilterList[item].ID)
                    {
                        for (int i = 0; i < FilterList[item].Items.Count; i++)
                        {
                            Unit = (CUnit)FilterList[item].Items[i];
                            if (Unit.IsSelected)
                                tmp.Add(Unit.ID - Unit.ParentID * IDOffset);
                        }
                        // Only the first root with that ID is read.
                        break;
                    }
                }

                return tmp;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy; CreateItemList edits the unit group's list
        /// through it. Null means no object exists for the group yet, while an empty list means an
        /// object with nothing ticked.
        /// </summary>
        public List<int> GetFilterSelection(int nFGID)
        {
            try
            {
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    if (nFGID == m_FilterSelections[i].m_nFGID)
                    {
                        return m_FilterSelections[i].m_FilterSelections;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return null;
        }

        /// <summary>
        /// The full list set by CreateFilter, with every filter number and 0 first for the unit
        /// group; it is also returned by reference.
        /// </summary>
        public List<int> GetFilterSelectionFull(int nFGID)
        {
            try
            {
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    if (nFGID == m_FilterSelections[i].m_nFGID)
                    {
                        return m_FilterSelections[i].m_FilterSelectionsFull;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns false both when the flag is false and when the group has no object.
        /// </summary>
        public bool IsFilterSelectionFull(int nFGID)
        {
            try
            {
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    if (nFGID == m_FilterSelections[i].m_nFGID)
                    {
                        return m_FilterSelections[i].m_bFull;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return false;
        }

        /// <summary>
        /// True when no group has any selection, including when there are no groups at all;
        /// CreateItemList runs no query in that case.
        /// </summary>
        public bool IsFilterSelectionAllEmpty()
        {
            try
            {
                for (int i = 0; i < m_FilterSelections.Count; i++)
                {
                    if (m_FilterSelections[i].FilterSelections.Count > 0)
                        return false;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return true;
        }

        /// <summary>
        /// Commits the ticks. For each root it stores the ticked numbers and rebuilds its children,
        /// then it refreshes the flat list, queries the matching items and saves the tree.
        /// BuildFilterList reads the unit selection for other groups, so groups after the unit root
        /// in FilterList see the new unit selection and groups before it see the old one.
        /// </summary>
        public void SaveFilterSelection()
        {
            try
            {
                CUnit Unit = null;
                for (int item = 0; item < FilterList.Count; item++)
                {
                    Unit = FilterList[item];
                    SetFilterSelection(Unit.ID, CreateFilterSelection(Unit.ID), false);

                    BuildFilterList(Unit.ID, Unit.ID == App.VBTA.FGIDUnit && App.VBTA.BID > 1 && !App.DataProvider.PackageMetaData.PackageMetaData.bDemo);
                }
                // Read only to refresh m_FilterListFlat; the returned list isn't used here.
                ObservableRangeCollection<CUnit> NewCards = FilterListFlat;

                CreateItemList();
                SerializeFilterList(true);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        
        /// <summary>
        /// Builds one SQL query from all stored selections and puts the resulting items in
        /// m_SelectedList. Each group adds a filter-table check limited to its FIDs; the checks are
        /// intersected within a band range, and the ranges are joined with union. If no group has
        /// any selection, no query runs and m_SelectedList keeps its earlier content.
        /// </summary>
        public void CreateItemList()
        {
            try
            {
                // Query parts: sData1 is the earlier-bands base and sData2 the current-band base;
                // sData3 and sData7 hold the unit check without and with the 0 entry; sData4 holds
                // earlier-band copies; sData5 the item search; sData6 the checks of ordinary
                // groups.
                List<string> sData1 = new List<string>();
                List<string> sData2 = new List<string>();
                List<string> sData3 = new List<string>();
                List<string> sData4 = new List<string>();
                List<string> sData5 = new List<string>();
                List<string> sData6 = new List<string>();
                List<string> sData7 = new List<string>();

                {
                    List<string> sPerFilterTmp = null;
                    string sFilterTmp = "";
                    int nThreshold = 50;
                    string sSelectionsTmp = "";

                    // This is the unit selection. When it is empty, the full list is used with its
                    // first element, the 0 put there by CreateFilter, set to -1; that list is
                    // returned by reference, so the stored full list itself changes. An empty full
                    // list makes the index throw, and the method ends in App.HandleError.
                    List<int> sInfinitivFilterSelections = GetFilterSelection(App.VBTA.FGIDUnit);
                    if (sInfinitivFilterSelections != null && sInfinitivFilterSelections.Count == 0)
                    {
                        sInfinitivFilterSelections = GetFilterSelectionFull(App.VBTA.FGIDUnit);
                        sInfinitivFilterSelections[0] = -1;
                    }

                    if (sInfinitivFilterSelections != null)
                    {
                        // korrigiere ids und bereite threshold für spätere Verwendung bei Ausnahmen 
                        for (int i = 0; i < sInfinitivFilterSelections.Count; i++)
                        {
                            // Each value is reduced below IDOffset in place, e.g. 300000007
                            // becomes 7, while values already below it, such as -1 or 7, stay.
                            // This also edits the stored list.
                            while (sInfinitivFilterSelections[i] - IDOffset >= 0)
                            {
                                sInfinitivFilterSelections[i] -= IDOffset;
                            }
                        }

                        if (sInfinitivFilterSelections.Count > 1)
                            nThreshold = sInfinitivFilterSelections[sInfinitivFilterSelections.Count - 1];

                        // sSelectionsTmp is the comma list for the unit IN clause, e.g. [0,2,5]
                        // gives '0,2,5'.
                        for (int i = 0; i < sInfinitivFilterSelections.Count; i++)
                        {
                            sSelectionsTmp += sInfinitivFilterSelections[i];

                            if (i < sInfinitivFilterSelections.Count - 1)
                                sSelectionsTmp += ",";
                        }
                    }


                    // wenn es keine Einzeller gibt, darf es nur ID 0 sein
                    // das ist implizit durch den <= Operator der Fall, weil es dann keine Autonummern gibt
                    // würde man es mit "=" lösen, müsste man zusätzlich checken, ob es autonummern gibt

                    sFilterTmp = "";
                    string sOperator = "=";
                    
                    // Same operator rule as in BuildFilterList, and both '<' and '<=' add the
                    // earlier-bands base to sData1; a band without units always gets '<='.
                    if (!App.VBTA.HasUnits(App.DataProvider.ProductMetaData, App.VBTA.BID))
                    {
                        sOperator = "<=";
                        sData1.Add(string.Format("select ID from filter where (BID < {0}) ", App.VBTA.BID));
                    }
                    else if (sInfinitivFilterSelections != null && sInfinitivFilterSelections.IndexOf(0) > -1)
                    {
                        sOperator = sInfinitivFilterSelections.Count <= 1 ? "<" : "<=";
                        sData1.Add(string.Format("select ID from filter where (BID < {0}) ", App.VBTA.BID));
                    }

                    // The current-band base is added whenever any group has an object.
                    if (m_FilterSelections.Count > 0)
                        sData2.Add(string.Format("select ID from filter where (BID = {0}) ", App.VBTA.BID));

                    // Each group starts again from the band operator, so a '<=' chosen for one
                    // group doesn't carry over to the next.
                    string sOperatorStart = sOperator;
                    for (int iFGCount = 0; iFGCount < m_FilterSelections.Count; iFGCount++)
                    {
                        sOperator = sOperatorStart;

                        int nFilterCount = App.VBTA.GetFilterCountForFilterGroup(App.DataProvider.ProductMetaData, App.VBTA.BID, m_FilterSelections[iFGCount].m_nFGID);
                        sFilterTmp = sOperator;

                        if (m_FilterSelections[iFGCount].FilterSelections.Count == 0) // no filters selected
                            continue; // nothing to add

                        // Ordinary groups and the unit group go here; the GIDInfinitive group goes
                        // to the else branch.
                        if (m_FilterSelections[iFGCount].m_nFGID != App.VBTA.GIDInfinitive)
                        {

                            int nK = 0;

                            sPerFilterTmp = sData6;
                            // This is the unit group with the 0 entry, from band 2 on. The loop
                            // starts at index 1 and skips the first value; 0 alone adds no unit
                            // check, because the earlier-bands base already covers it.
                            if (m_FilterSelections[iFGCount].m_nFGID == App.VBTA.FGIDUnit && App.VBTA.BID > 1 && m_FilterSelections[iFGCount].FilterSelections.IndexOf(0) > -1)
                            {
                                nK = 1;

                                if (m_FilterSelections[iFGCount].FilterSelections.Count < 2)
                                    continue; // we need to continue, because this is the exception were we use autoextensions + normal, ignore  
                                else
                                {
                                    // The unit check goes to sData3, and sData7 gets the same
                                    // group over sSelectionsTmp, which keeps the 0. Which one is
                                    // used depends on whether an item search exists.
                                    sPerFilterTmp = sData3;
                                    sFilterTmp = "=";
                                    sData7.Add(string.Format("select ID from filter where (BID {0} {1} and GID = {2} and FID in ({3})) ", sOperator, App.VBTA.BID, m_FilterSelections[iFGCount].m_nFGID, sSelectionsTmp));
                                }
                            }

                            // A non-unit group whose metadata operator is '<=' widens its own
                            // check to earlier bands.
                            if (m_FilterSelections[iFGCount].m_nFGID != App.VBTA.FGIDUnit && App.VBTA.GetFilterGroup(App.DataProvider.ProductMetaData, App.VBTA.BID, m_FilterSelections[iFGCount].m_nFGID).sOperator == "<=" && m_FilterSelections[iFGCount].m_FilterSelections.Count > 0)
                                sOperator = "<=";

                            // Same #$# filling as in FilterHelper, but starting at index nK;
                            // [0,2,5] from index 1 gives 'FID in (2,5)'.
                            sFilterTmp = string.Format("select ID from filter where (BID {0} {1} and GID = {2} and FID in (#$#)) ", sOperator, App.VBTA.BID, m_FilterSelections[iFGCount].m_nFGID);
                            sFilterTmp = sFilterTmp.Replace("#$#", "{0}#$#");

                            int nMaxCount = m_FilterSelections[iFGCount].FilterSelections.Count;
                            for (int j = nK; j < nMaxCount; j++)
                            {
                                sFilterTmp = string.Format(sFilterTmp, m_FilterSelections[iFGCount].FilterSelections[j]);

                                if (j < m_FilterSelections[iFGCount].FilterSelections.Count - 1)
                                    sFilterTmp = sFilterTmp.Replace("#$#", ",{0}#$#");
                                else
                                    sFilterTmp = sFilterTmp.Replace("#$#", "");
                            }

                            sPerFilterTmp.Add(sFilterTmp);

                            // sData4 collects earlier-band copies: a '<=' group adds its check
                            // with '<', and once sData4 holds any entry, later groups add theirs
                            // with BID turned into '<'. Groups handled before the first '<=' group
                            // add nothing, so the order of m_FilterSelections matters.
                            if (m_FilterSelections[iFGCount].m_nFGID != App.VBTA.FGIDUnit)
                            {
                                if (App.VBTA.GetFilterGroup(App.DataProvider.ProductMetaData, App.VBTA.BID, m_FilterSelections[iFGCount].m_nFGID).sOperator == "<=" && m_FilterSelections[iFGCount].m_FilterSelections.Count > 0)
                                    sData4.Add(sFilterTmp.Replace("<=", "<"));
                                else if (sData4.Count > 0)
                                    sData4.Add(sFilterTmp.Replace("BID <=", "BID <").Replace("BID =", "BID <"));
                            }
                        }
                        else
                        {
                            // When earlier-band copies exist, the item search covers this band and
                            // earlier ones.
                            if (sData4.Count > 0)
                                sOperator = "<=";
                            
                            // add all selections of the infinitive gorup as wells als the search results
                            sFilterTmp = string.Format("select ID from Items where (BID {0} {1} and IID in ('$#$'#$#)) ", sOperator, App.VBTA.BID);
                            sFilterTmp = sFilterTmp.Replace("$#$", "{0}");

                            for (int j = 0; j < m_FilterSelections[iFGCount].FilterSelections.Count; j++)
                            {
                                sFilterTmp = string.Format(sFilterTmp, m_FilterSelections[iFGCount].FilterSelections[j].ToString("D7"));

                                if (j < m_FilterSelections[iFGCount].FilterSelections.Count - 1)
                                    sFilterTmp = sFilterTmp.Replace("#$#", ",'{0}'#$#");
                                else
                                    sFilterTmp = sFilterTmp.Replace("#$#", "");
                            }
                            
                            sData5.Add(sFilterTmp);
                        }
                    }

                    // Some group has a selection here, so sData2 is not empty and sBase2 is always
                    // built.
                    if (!IsFilterSelectionAllEmpty())
                    {
                        sFilterTmp = "";
                        string sBase1 = "";
                        string sBase2 = "";

                        // sBase1 is the earlier-bands base intersected with every ordinary group
                        // check and wrapped in select * from ( ... ).
                        if (sData1.Count > 0)
                        {
                            sBase1 = " select * from (";
                            for (int i = 0; i < sData1.Count; i++)
                            {
                                sBase1 += sData1[i];
                                if (i < sData1.Count - 1)
                                    sBase1 += " intersect ";
                            }

                            for (int i = 0; i < sData6.Count; i++)
                            {
                                sBase1 += " intersect ";
                                sBase1 += sData6[i];
                            }

                            sBase1 = sBase1.Trim();
                            sBase1 += ")";
                        }

                        // sBase2 is the current-band base intersected with the ordinary checks and
                        // then unioned with the intersection of the sData4 copies. Last comes the
                        // unit check: the sData3 form when an item search exists, otherwise the
                        // sData7 form.
                        if (sData2.Count > 0)
                        {
                            sBase2 = " select * from (";
                            for (int i = 0; i < sData2.Count; i++)
                            {
                                sBase2 += sData2[i];
                                if (i < sData2.Count - 1)
                                    sBase2 += " intersect ";
                            }

                            for (int i = 0; i < sData6.Count; i++)
                            {
                                sBase2 += " intersect ";
                                sBase2 += sData6[i];
                            }

                            for (int i = 0; i < sData4.Count; i++)
                            {
                                if (i == 0)
                                    sBase2 += " union select * from ( ";

                                sBase2 += sData4[i];

                                if (i < sData4.Count - 1)
                                    sBase2 += " intersect ";
                                else
                                    sBase2 += " )";
                            }

                            if (sData5.Count > 0)
                            {
                                for (int i = 0; i < sData3.Count; i++)
                                {
                                    sBase2 += " intersect ";
                                    sBase2 += sData3[i];
                                }
                            }
                            else
                            {
                                for (int i = 0; i < sData7.Count; i++)
                                {
                                    sBase2 += " intersect ";
                                    sBase2 += sData7[i];
                                }
                            }

                            sBase2 = sBase2.Trim();
                            sBase2 += ")";

                        }

                        // The two ranges are joined as sBase1 union sBase2, or whichever one
                        // exists, and the item search is then intersected with the whole.
                        if (string.IsNullOrEmpty(sBase2))
                            sFilterTmp = sBase1;
                        else if (string.IsNullOrEmpty(sBase1))
                            sFilterTmp = sBase2;
                        else
                            sFilterTmp = sBase1 + " union " + sBase2;

                        // Only the first search query is used; with one object per group, the loop
                        // adds at most one.
                        if (sData5.Count > 0)
                            sFilterTmp += " intersect " + sData5[0];

                        if (!string.IsNullOrEmpty(sFilterTmp))
                        {
                            // The old list is cleared before the new result replaces it, so anyone
                            // still holding the earlier SelectedList sees it emptied.
                            if (m_SelectedList != null)
                                m_SelectedList.Clear();

                            m_SelectedList = App.VBTA.DBQueryItemsSelected(sFilterTmp, App.VBTA.DBPath(-1));
                        }

                    }
                }
                // The part lists are emptied and dropped whether or not a query ran; an exception
                // earlier in the method skips this.
                sData1.Clear();
                sData1 = null;
                sData2.Clear();
                sData2 = null;
                sData3.Clear();
                sData3 = null;
                sData4.Clear();
                sData4 = null;
                sData5.Clear();
                sData5 = null;
                sData6.Clear();
                sData6 = null;
                sData7.Clear();
                sData7 = null;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Rebuilds the group last built by BuildFilterList, with sSearch and without the
        /// earlier-bands entry. sSearch only narrows the GIDInfinitive group; for other groups it
        /// has no effect.
        /// </summary>
        public void DoSearchFilter(string sSearch)
        {
            BuildFilterList(m_nCurFGID, false, sSearch);
        }
    }
}
