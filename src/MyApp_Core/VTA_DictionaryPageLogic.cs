/*
 * Builds and serves the grouped word lists of a dictionary page, one set for each language pair in
 * App.DataProvider.ProductLangList, in an alphabetical mode, a unit mode and a detail mode, plus a
 * single shared list of search results. Each mode keeps, for each language index, one collection
 * of root rows whose children sit in their Items, and one stored int. The bound properties pick
 * the collection by the detail flag first, then the unit flag, then alphabetical. The lists are
 * filled lazily: the first read of DictList, DictListPos or LangText calls Initialize to size the
 * per-language slots and then ToggleLanguage(0), which builds the current mode's list. Items come
 * from the XML product reader and its data pool, or, when App.DataProvider.IsVBTA is set, from
 * base64-encoded JSON rows queried through App.VBTA. ListChanged then flattens a list for display
 * by inserting the children of expanded roots right after them and removing those of collapsed
 * roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Newtonsoft.Json;
using System.Text;

namespace VTA
{
	/// <summary>
	/// State is held in parallel per-language lists indexed by m_LangIndex, so every list needs a
	/// slot at that index before it is read or written; Initialize creates those slots from the
	/// language count.
	/// </summary>
	public class VTA_DictionaryPageLogic : Xamarin.Forms.BindableObject
	{

        #region Properties

        /// <summary>
        /// One stored int per language for the alphabetical mode, at the same index as the matching
        /// collection in m_ABCList; Initialize adds a 0 for each language.
        /// </summary>
        private List<int> m_ABCListPos;
        /// <summary>
        /// Returns or stores the int of the current mode and language, using the same detail, unit,
        /// alphabetical precedence as DictList.
        /// </summary>
        public int DictListPos
        {
            get
            {
                // Lazy start on first read. State 0 still needs the slots created. States 0 and 1
                // both still need a language selected and a list built, which ToggleLanguage(0)
                // does; it also moves the state to 2, so later reads skip this block.
                if (m_nInitialized < 2)
                {
                    if (m_nInitialized == 0)
                        Initialize();
                    ToggleLanguage(0);
                }

                if (m_IsDetailList)
                    return m_DetailListPos[m_LangIndex];
                if (m_IsUnitList)
                    return m_UnitListPos[m_LangIndex];
                else
                    return m_ABCListPos[m_LangIndex];
            }
            // The setter does no lazy start. It needs Initialize to have sized the lists and
            // ToggleLanguage to have set m_LangIndex to a valid index before it is used.
            set
            {
                if (m_IsDetailList)
                    m_DetailListPos[m_LangIndex] = value;
                else
                if (m_IsUnitList)
                    m_UnitListPos[m_LangIndex] = value;
                else
                    m_ABCListPos[m_LangIndex] = value;
            }
        }
        /// <summary>
        /// Unit-mode counterpart of m_ABCListPos, one int per language.
        /// </summary>
        private List<int> m_UnitListPos;
        /// <summary>
        /// Detail-mode counterpart, one int per language. ToggleDetailList pads m_DetailList when
        /// needed, but not this list.
        /// </summary>
        private List<int> m_DetailListPos;

        /// <summary>
        /// The collection a view binds to: the current language's detail, unit or alphabetical
        /// list, checked in that order, so detail mode overrides the unit flag while it is on. It
        /// holds root rows and, after ListChanged, the children of expanded roots placed right
        /// after them.
        /// </summary>
        public ObservableRangeCollection<CDictListObj> DictList
        {
            get
            {
                if (m_nInitialized < 2)
                {
                    if (m_nInitialized == 0)
                        Initialize();
                    ToggleLanguage(0);
                }

                if (m_IsDetailList)
                    return m_DetailList[m_LangIndex];
                if (m_IsUnitList)
                    return m_UnitList[m_LangIndex];
                return m_ABCList[m_LangIndex];
            }
        }
        /// <summary>
        /// Per-language collections for each mode; the position of each entry is the language
        /// index. An empty collection means that mode has not been built for that language yet,
        /// because the unit and alphabetical builders only fill an empty one.
        /// </summary>
        private List<ObservableRangeCollection<CDictListObj>> m_ABCList;
        private List<ObservableRangeCollection<CDictListObj>> m_UnitList;
        private List<ObservableRangeCollection<CDictListObj>> m_DetailList;
        /// <summary>
        /// Holds exactly one collection, added by the constructor and shared by all languages;
        /// SearchItem refills it on each search.
        /// </summary>
        private List<ObservableRangeCollection<CDictListObj>> m_SearchList;

        /// <summary>
        /// Always the single collection at index 0, whatever language is selected.
        /// </summary>
        public ObservableRangeCollection<CDictListObj> SearchList
        {
            get { return m_SearchList[0]; }
        }

        /// <summary>
        /// -1 means no language has been selected yet, so the first ToggleLanguage call, even with
        /// 0, is not skipped by its same-index check.
        /// </summary>
        private int m_LangIndex = -1;
        public int LangIndex
        {
            get { return m_LangIndex; }
        }
        public bool IsUnitList
        {
            get { return m_IsUnitList; }
        }

        /// <summary>
        /// Unit flag; m_IsDetailList takes precedence over it when both are set.
        /// </summary>
        private bool m_IsUnitList = false;
        public bool m_IsDetailList = false;
        /// <summary>
        /// 0 = slots not created, 1 = slots created by Initialize, 2 = a language has been selected
        /// by ToggleLanguage.
        /// </summary>
        private int m_nInitialized = 0;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Text of the previous SearchItem call; it is overwritten by each search of two or more
        /// characters.
        /// </summary>
        private string m_sLastSearch = "";
		/// <summary>
		/// Only the outer lists are created here; Initialize adds the per-language slots once the
		/// language count is known. The search list is the exception and gets its single collection
		/// now.
		/// </summary>
		public VTA_DictionaryPageLogic()
		{
            m_ABCListPos = new List<int>();
            m_UnitListPos = new List<int>();
            m_DetailListPos = new List<int>();
            m_ABCList = new List<ObservableRangeCollection<CDictListObj>>();
            m_UnitList = new List<ObservableRangeCollection<CDictListObj>>();
            m_DetailList = new List<ObservableRangeCollection<CDictListObj>>();
            m_SearchList = new List<ObservableRangeCollection<CDictListObj>>();
            m_SearchList.Add(new ObservableRangeCollection<CDictListObj>());
        }
		/// <summary>
		/// Finalizer that clears every inner collection, then its outer list, and drops all
		/// references; each field is null-checked before use.
		/// </summary>
		~VTA_DictionaryPageLogic()
		{
            if (m_ABCListPos != null)
                m_ABCListPos.Clear();
            m_ABCListPos = null;
            if (m_UnitListPos != null)
                m_UnitListPos.Clear();
            m_UnitListPos = null;
            if (m_DetailListPos != null)
                m_DetailListPos.Clear();
            m_DetailListPos = null;

            // Each inner collection is cleared and its entry set to null before the outer list
            // itself is cleared.
            if (m_ABCList != null)
            {
                for (int ii = 0; ii < m_ABCList.Count; ii++)
                {
                    m_ABCList[ii].Clear();
                    m_ABCList[ii] = null;
                }
                m_ABCList.Clear();
            }
            m_ABCList = null;
            if (m_UnitList != null)
            {
                for (int ii = 0; ii < m_UnitList.Count; ii++)
                {
                    m_UnitList[ii].Clear(); 
                    m_UnitList[ii] = null;
                }
                m_UnitList.Clear();
            }
            m_UnitList = null;
            if (m_DetailList != null)
            {
                for (int ii = 0; ii < m_DetailList.Count; ii++)
                {
                    m_DetailList[ii].Clear();
                    m_DetailList[ii] = null;
                }
                m_DetailList.Clear();
            }
            m_DetailList = null;
            // The search list is cleared only at index 0, the single slot the constructor adds.
            if (m_SearchList != null)
            {
                if (m_SearchList.Count > 0)
                {
                    m_SearchList[0].Clear();
                    m_SearchList[0] = null;
                }
                m_SearchList.Clear();
            }
            m_SearchList = null;
        }
        #endregion

        #region Language

        #region Language Properties

        private string m_LangText = "";
        /// <summary>
        /// Caption of the current language pair, in upper case, target first, then source. Reading
        /// it triggers the same lazy start as DictList, which replaces the " &gt; " text set by
        /// Initialize with the " - " text set by ToggleLanguage.
        /// </summary>
        public string LangText
        {
            get
            {
                if (m_nInitialized < 2)
                {
                    if (m_nInitialized == 0)
                        Initialize();
                    ToggleLanguage(0);
                }

                return m_LangText;
            }
        }
        #endregion
        #endregion

        #region Initialise
        /// <summary>
        /// Creates the per-language slots once: the body runs only while the state is 0, and the
        /// state is set to 1 afterwards. An exception goes to App.HandleError and leaves the state
        /// at 0, so the next property read tries again.
        /// </summary>
        public void Initialize()
        {
            try
            {
                if (m_nInitialized == 0)
                {
                    // Initial caption taken from the first language entry, target then source,
                    // joined by " > ".
                    m_LangText = App.DataProvider.ProductLangList.LangList[0].LangID_Target.ToUpper() + " > " + App.DataProvider.ProductLangList.LangList[0].LangID_Source.ToUpper();
                    // Each list is only padded up to the language count, never shrunk or
                    // duplicated. Example: with 3 languages and empty lists, each position list
                    // gets three 0 values and each collection list gets three empty collections.
                    for (int ii=0; ii<App.DataProvider.ProductLangList.LangList.Count; ii++)
                    {
                        if (m_ABCListPos.Count <= ii)
                            m_ABCListPos.Add(0);
                        if (m_UnitListPos.Count <= ii)
                            m_UnitListPos.Add(0);
                        if (m_DetailListPos.Count <= ii)
                            m_DetailListPos.Add(0);
                        if (m_ABCList.Count <= ii)
                            m_ABCList.Add(new ObservableRangeCollection<CDictListObj>());
                        if (m_UnitList.Count <= ii)
                            m_UnitList.Add(new ObservableRangeCollection<CDictListObj>());
                        if (m_DetailList.Count <= ii)
                            m_DetailList.Add(new ObservableRangeCollection<CDictListObj>());
                    }
                }
                m_nInitialized = 1;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Chooses which list family ChangedList reshapes: the search list when bSearch is true,
        /// otherwise the same detail, unit, alphabetical order that DictList uses.
        /// </summary>
        public void ListChanged(bool bSearch)
        {
            if (bSearch == true)
                ChangedList(m_SearchList);
            else
            if (m_IsDetailList)
                ChangedList(m_DetailList);
            else
            if (m_IsUnitList)
                ChangedList(m_UnitList);
            else
                ChangedList(m_ABCList);
        }

        /// <summary>
        /// Expands and collapses groups in place. For each root row of the selected collection, it
        /// inserts the root's Items right after it when the root is expanded, and removes the
        /// non-root rows that follow it when the root is collapsed. Exceptions go to
        /// App.HandleError.
        /// </summary>
        private void ChangedList(List<ObservableRangeCollection<CDictListObj>> aList)
        {
            try
            {
                CDictListObj aRootObj;
                // The search list has only one slot, so it always uses index 0; the mode lists use
                // the current language.
                int nListIdx = (aList == m_SearchList) ? 0 : m_LangIndex;
                ObservableRangeCollection<CDictListObj> aRemoveList = new ObservableRangeCollection<CDictListObj>();
                // This query is evaluated again by each Count() and ElementAt() call below.
                // Inserting and removing children changes neither which rows are roots nor their
                // order, so the ii-th root stays the same throughout the loop.
                IEnumerable<CDictListObj> rows = aList[nListIdx].Where(x => x.IsRoot == true);
                for (int ii = 0; ii < rows.Count(); ii++)
                {
                    aRootObj = rows.ElementAt(ii);
                    // Expand example: in [R, S], where R is expanded with children b and a, R is
                    // at 0, so the insert point is 1. S at 1 is a root, so a and b are inserted
                    // there in SortKey order, giving [R, a, b, S].
                    if (aRootObj.IsRoot && aRootObj.IsExpanded == true)
                    {
                        aRemoveList.Clear();
                        for (int jj = 0; jj < aRootObj.Items.Count; jj++)
                        {
                            aRemoveList.Add(aRootObj.Items[jj]);
                        }
                        int itemIdx = aList[nListIdx].IndexOf(aRootObj);
                        itemIdx++;
                        // Children are inserted only when the root is last or directly followed by
                        // another root. If R is already followed by its children, as in [R, a, b,
                        // S], nothing is added again, so calling ListChanged repeatedly does not
                        // duplicate rows.
                        if (itemIdx >= aList[nListIdx].Count || (itemIdx < aList[nListIdx].Count && aList[nListIdx].ElementAt(itemIdx).IsRoot))
                        {
                            // Ascending order by SortKey; a null key counts as an empty string and
                            // so sorts first.
                            IOrderedEnumerable<CDictListObj> sortedReverse = aRemoveList.OrderBy(x => x.SortKey != null ? x.SortKey : "");
                            aList[nListIdx].InsertRange(sortedReverse, itemIdx);
                        }
                        aRemoveList.Clear();
                    }
                    else
                    {
                        // Collapse example: in [R, a, b, S] with R not expanded, the scan starts
                        // at 1 and collects a and b until it reaches the root S; both are removed,
                        // leaving [R, S]. A collapsed root with no children after it removes
                        // nothing.
                        int itemIdx = aList[nListIdx].IndexOf(aRootObj);
                        itemIdx++;
                        int ii2 = 0;
                        for (; itemIdx+ii2 < aList[nListIdx].Count && !aList[nListIdx].ElementAt(itemIdx+ii2).IsRoot; ii2++)
                        {
                            aRemoveList.Add(aList[nListIdx].ElementAt(itemIdx+ii2));
                        }
                        if (ii2 > 0)
                        {
                            aList[nListIdx].RemoveRange(aRemoveList);
                            aRemoveList.Clear();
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
        /// Builds the unit list of the current language from the XML product reader when its
        /// collection is still empty. Each product item goes under a root keyed by the unit and
        /// page numbers of its first occurrence. Roots are ordered by unit, then page, and children
        /// keep the order in which items were read.
        /// </summary>
        public void CreateUnitList()
        {
            // The unit flag is set for the duration of the build and restored after the catch, so
            // the caller sees the value it had on entry, even if building throws.
            bool bTempOldType = m_IsUnitList;
            m_IsUnitList = false;
            try
            {
                // Builds only when the language's slot exists and is empty, so a list once built
                // is kept and later calls return without work.
                if (m_UnitList.Count > m_LangIndex && m_UnitList[m_LangIndex] != null && m_UnitList[m_LangIndex].Count == 0)
                {
                    m_UnitList[m_LangIndex].Clear();

                    CDictListObj aListUnitObj, aListUnitObj2;
                    CProductItemsListObj aProductItemObj;
                    CXMLProductReader aProductReader = App.DataProvider.GetProductData(m_LangIndex);
                    CProductDatapool aDataPool = aProductReader.DataPool;
                    // Items are walked in a new collection built from the reader's item list. Each
                    // entry is looked up again by its ID, and entries the reader returns no object
                    // for are skipped.
                    ObservableRangeCollection<CProductItemsListObj> aProductItemList = new ObservableRangeCollection<CProductItemsListObj>(aProductReader.ProductItems.m_ItemList);

                    CProductDatapoolItem aTargetAnswer = null;
                    CProductDatapoolItem aStimulusWord = null;

                    var cDict = new ObservableRangeCollection<CDictListObj>();

                    // When the second level is "none", compared ignoring case, a root caption
                    // shows only the band text. Otherwise it shows the band text, " / " and the
                    // page or paragraph text.
                    bool bNoSecondLevel = (aProductReader.MetaData.sSecondLevel.ToLower() == "none");
                    int nUnit, nPage, nBand, nTextNr;
                    nUnit = -1;
                    nTextNr = -1;
                    nPage = -1;
                    nBand = -1;

                    string sGroupName = "";
                    for (int ii = 0; ii < aProductItemList.Count; ii++)
                    {
                        try
                        {
                            aProductItemObj = aProductReader.GetItemByID(aProductItemList[ii].sID);
                            if (aProductItemObj == null)
                                continue;
                            // sWordOrStimulus is converted to an int and used as an index into the
                            // data pool. The stimulus word supplies the child's word and the group
                            // name; the first correct answer supplies the translation.
                            aStimulusWord = aDataPool.m_DataPool[Convert.ToInt32(aProductItemObj.m_Source.sWord.sWordOrStimulus)];
                            if (aStimulusWord == null)
                                continue;
                            aTargetAnswer = aDataPool.m_DataPool[Convert.ToInt32(aProductItemObj.m_Target.m_CorrectAnswers[0].sWordOrStimulus)];
                            if (aTargetAnswer == null)
                                continue;

                            sGroupName = aStimulusWord.sText;

                            // Items whose stimulus word has no text are left out entirely.
                            if (String.IsNullOrEmpty(sGroupName))
                                continue;

                            // Only the first occurrence of an item is used. sNumber gives the
                            // grouping key, and sDisplay is converted and used as a data pool
                            // index for the band caption and for the page or paragraph caption.
                            nUnit = Convert.ToInt32(aProductItemObj.m_Occurences[0].m_Unit.sNumber);
                            nBand = Convert.ToInt32(aProductItemObj.m_Occurences[0].m_Unit.sDisplay);
                            // A page takes precedence over a paragraph when both exist. If neither
                            // exists, the page number and the text index fall back to -1.
                            if (aProductItemObj.m_Occurences[0].m_Page != null)
                            {
                                nPage = Convert.ToInt32(aProductItemObj.m_Occurences[0].m_Page.sNumber);
                                nTextNr = Convert.ToInt32(aProductItemObj.m_Occurences[0].m_Page.sDisplay);
                            }
                            else if (aProductItemObj.m_Occurences[0].m_Paragraph != null)
                            {
                                nPage = Convert.ToInt32(aProductItemObj.m_Occurences[0].m_Paragraph.sNumber);
                                nTextNr = Convert.ToInt32(aProductItemObj.m_Occurences[0].m_Paragraph.sDisplay);
                            }
                            else
                            {
                                nPage = -1;
                                nTextNr = -1;
                            }

                            // Roots are matched on unit and page together: two items in unit 2,
                            // page 5 share one root, while an item in unit 2, page 6 gets its own
                            // root.
                            aListUnitObj = cDict.FirstOrDefault(x => x.Unit == nUnit && x.Page == nPage && x.IsRoot == true);
                            if (aListUnitObj == null)
                            {
                                aListUnitObj = new CDictListObj();
                                aListUnitObj.IsRoot = true;
                                aListUnitObj.Unit = nUnit;
                                aListUnitObj.Page = nPage;
                                if (!bNoSecondLevel)
                                    aListUnitObj.Caption = aDataPool.m_DataPool[nBand].sText + " / " + aDataPool.m_DataPool[nTextNr].sText;
                                else
                                    aListUnitObj.Caption = aDataPool.m_DataPool[nBand].sText;
                                cDict.Add(aListUnitObj);
                            }
                            // An item ID that already exists under the same root is not added a
                            // second time; the first one read wins.
                            aListUnitObj2 = aListUnitObj.Items.FirstOrDefault(x => x.ID == aProductItemObj.sID);
                            if (aListUnitObj2 == null)
                            {
                                aListUnitObj2 = new CDictListObj();
                                aListUnitObj2.ID = aProductItemObj.sID;
                                aListUnitObj2.Word = CHtml2XamlConverter.Convert2Xaml(aStimulusWord.sText, null);
                                aListUnitObj2.WordPlain = aListUnitObj2.Word.ToString();
                                aListUnitObj2.Translation = CHtml2XamlConverter.Convert2Xaml(aTargetAnswer.sText, null);
                                aListUnitObj2.TranslationPlain = aListUnitObj2.Translation.ToString();
                                // SortKey falls back to the plain word and SearchKey falls back to
                                // SortKey, so sorting and searching work when the data pool has no
                                // keys. An exception here is ignored and the child is still added.
                                try {
                                    aListUnitObj2.SortKey = aStimulusWord.sSortKey; if (String.IsNullOrEmpty(aListUnitObj2.SortKey)) aListUnitObj2.SortKey = aListUnitObj2.WordPlain;
                                    aListUnitObj2.SearchKey = aStimulusWord.sSearchKey; if (String.IsNullOrEmpty(aListUnitObj2.SearchKey)) aListUnitObj2.SearchKey = aListUnitObj2.SortKey;
                                } catch {}
                                aListUnitObj.Items.Add(aListUnitObj2);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception while reading one item ends the processing of that
                            // item, and the loop goes on with the next one.
                            string sTemp = ex.Message;
                        }
                    }
                    // Roots go into the language's slot sorted by unit, then page; the children of
                    // each root are not re-sorted here.
                    IOrderedEnumerable<CDictListObj> sortedReverse = cDict.OrderBy(x => x.Unit).ThenBy(y => y.Page);
                    for (int ii = 0; ii < sortedReverse.Count(); ii++)
                        m_UnitList[m_LangIndex].Add(sortedReverse.ElementAt(ii));

                    // The temporary collections are cleared once their roots have been moved into
                    // the slot.
                    cDict.Clear(); cDict = null;
                    aProductItemList.Clear(); aProductItemList = null;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            m_IsUnitList = bTempOldType;
        }

        /// <summary>
        /// Builds the unit list of the current language from the App.VBTA database when the slot is
        /// still empty. Each row holds one item as base64 UTF-8 JSON. Items of the current band are
        /// grouped by their level-one dictionary filter, while items of all earlier bands share one
        /// group captioned with a resource string. Groups are ordered by tag and then by filter
        /// number, and the children of each group are sorted by SortKey.
        /// </summary>
        public void CreateUnitListVBTA()
        {
            bool bTempOldType = m_IsUnitList;
            // Here the unit flag is set to true for the build; it is restored after the catch.
            m_IsUnitList = true;
            try
            {
                if (m_UnitList.Count > m_LangIndex && m_UnitList[m_LangIndex] != null && m_UnitList[m_LangIndex].Count == 0)
                {
                    m_UnitList[m_LangIndex].Clear();

                    CDictListObj aListUnitObj, aListUnitObj2;

                    var cDict = new ObservableRangeCollection<CDictListObj>();

                    CFilter aCurrentFilter = null;
                    // Selects, from the database file of the current language, the rows whose ID
                    // equals their IID and whose BID is at most App.VBTA.BID.
                    var allItems = App.VBTA.DBQueryItems(String.Format("select * from Items where ID = IID and BID <= {0}", App.VBTA.BID), App.VBTA.DBPath(m_LangIndex));
                    // When the query gives null, the slot stays empty, so a later call tries the
                    // build again.
                    if (allItems != null)
                    {
                        CProductItemsListObj aBaseObj = null;
                        string sGroupName = "";
                        string sDataTemp = null;
                        int nBand = -1;
                        CMyLabel aLabel = new CMyLabel();
                        for (int ii = 0; ii < allItems.Count; ii++)
                        {
                            try
                            {
                                // DATA is base64 text of a UTF-8 JSON document that deserializes
                                // into a CProductItemsListObj; a row whose decoded text is empty
                                // is skipped.
                                var base64EncodedBytes = System.Convert.FromBase64String(allItems[ii].DATA);
                                sDataTemp = Encoding.UTF8.GetString(base64EncodedBytes, 0, base64EncodedBytes.Length);
                                if (!String.IsNullOrEmpty(sDataTemp))
                                {
                                    aBaseObj = JsonConvert.DeserializeObject<CProductItemsListObj>(sDataTemp);
                                    if (aBaseObj != null)
                                    {
                                        // The filter level and the item's filter ID are resolved
                                        // against the product metadata of the same language. The
                                        // resulting filter supplies both the group caption and the
                                        // group's sort number.
                                        int nFilter = App.DataProvider.GetProductData(m_LangIndex).MetaData.m_DictFilter.nDichtFilterLevel1;
                                        aCurrentFilter = App.VBTA.GetFilterFromProductMetaData(App.DataProvider.GetProductData(m_LangIndex).MetaData, Convert.ToInt32(aBaseObj.sBandID), nFilter, App.VBTA.GetFilterIDFromItemFilter(aBaseObj.m_Filter, nFilter));
                                        sGroupName = aCurrentFilter.sDisplay;
                                        nBand = Convert.ToInt32(aBaseObj.sBandID);
                                        // Bands above the current one are skipped here as well,
                                        // using the band ID from the JSON rather than the queried
                                        // BID column.
                                        if (nBand > App.VBTA.BID)
                                            continue;

                                        // Every earlier band gets the same caption. Example: with
                                        // BID 4, items of bands 1, 2 and 3 share one group, while
                                        // band-4 items are split by filter.
                                        if (nBand != App.VBTA.BID)
                                            sGroupName = App.GetResString("VTA_Verben_Woerterbuch_LabelFruehere", true);

                                        // Roots are matched by caption only, so current-band items
                                        // with the same filter display text share one root.
                                        aListUnitObj = cDict.FirstOrDefault(x => x.Caption == sGroupName && x.IsRoot == true);
                                        if (aListUnitObj == null)
                                        {
                                            aListUnitObj = new CDictListObj();
                                            aListUnitObj.IsRoot = true;
                                            aListUnitObj.Caption = sGroupName;
                                            // A group keeps the filter number of the item that
                                            // created it. MyTag is "0" for the current band; for
                                            // the earlier-band group it is the number of whichever
                                            // earlier band was read first.
                                            aListUnitObj.nSortIdx = aCurrentFilter.nNumber;
                                            aListUnitObj.MyTag = "0";
                                            if (nBand != App.VBTA.BID)
                                                aListUnitObj.MyTag = nBand.ToString();
                                            cDict.Add(aListUnitObj);
                                        }
                                        aListUnitObj2 = aListUnitObj.Items.FirstOrDefault(x => x.ID == aBaseObj.sID);
                                        if (aListUnitObj2 == null)
                                        {
                                            aListUnitObj2 = new CDictListObj();
                                            if (aListUnitObj2 != null)
                                            {
                                                aListUnitObj2.ID = aBaseObj.sID;
                                                aListUnitObj2.Word = CHtml2XamlConverter.Convert2Xaml(aBaseObj.m_Source.sWord.sText, aLabel);
                                                aListUnitObj2.WordPlain = aListUnitObj2.Word.ToString();
                                                try
                                                {
                                                    // SortKey falls back to the raw word text, not to
                                                    // the converted plain text used by the XML builders;
                                                    // SearchKey falls back to SortKey.
                                                    aListUnitObj2.SortKey = aBaseObj.m_Source.sWord.sSortKey; if (String.IsNullOrEmpty(aListUnitObj2.SortKey)) aListUnitObj2.SortKey = aBaseObj.m_Source.sWord.sText;
                                                    aListUnitObj2.SearchKey = aBaseObj.m_Source.sWord.sSearchKey; if (String.IsNullOrEmpty(aListUnitObj2.SearchKey)) aListUnitObj2.SearchKey = aListUnitObj2.SortKey;
                                                    aListUnitObj2.PhoneticS = aBaseObj.m_Source.sWord.sPhon;
                                                    aListUnitObj2.PhoneticT = aBaseObj.m_Target.m_CorrectAnswers[0].sPhon;
                                                    aListUnitObj2.Translation = CHtml2XamlConverter.Convert2Xaml(aBaseObj.m_Target.m_CorrectAnswers[0].sText, aLabel);
                                                    aListUnitObj2.TranslationPlain = aListUnitObj2.Translation.ToString();
                                                    // Audio comes from the source word, or from the
                                                    // first correct answer when the word has none.
                                                    aListUnitObj2.Audio = aBaseObj.m_Source.sWord.sAudio;
                                                    if (String.IsNullOrEmpty(aListUnitObj2.Audio))
                                                        aListUnitObj2.Audio = aBaseObj.m_Target.m_CorrectAnswers[0].sAudio;
                                                    // Context is the text of the first stimulus, set
                                                    // only when such a stimulus exists and has non-empty
                                                    // text.
                                                    if (aBaseObj.m_Source.m_Stimuli != null && aBaseObj.m_Source.m_Stimuli.Count > 0 && !String.IsNullOrEmpty(aBaseObj.m_Source.m_Stimuli[0].sText))
                                                        aListUnitObj2.Context = aBaseObj.m_Source.m_Stimuli[0].sText;
                                                    // All extended info texts are joined with a blank
                                                    // line between them: "a", "b" and "c" become
                                                    // "a\n\nb\n\nc". An info list with no entries leaves
                                                    // an empty string.
                                                    if (aBaseObj.m_Source.m_ExtentedInfo != null)
                                                    {
                                                        aListUnitObj2.Kontextsatz_Text = "";
                                                        for (int jj = 0; jj < aBaseObj.m_Source.m_ExtentedInfo.Count; jj++)
                                                        {
                                                            string sText = aBaseObj.m_Source.m_ExtentedInfo[jj].sText;
                                                            if (jj > 0)
                                                                aListUnitObj2.Kontextsatz_Text += "\n\n";
                                                            aListUnitObj2.Kontextsatz_Text += sText;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failure among these fields is ignored, so the
                                                    // child is still added with whatever was set before
                                                    // the failure.
                                                    string sTemp = ex.Message;
                                                }
                                                aListUnitObj.Items.Add(aListUnitObj2);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A row that fails to decode, deserialize or resolve its filter is
                                // skipped, and the loop goes on with the next row.
                                string sTemp = ex.Message;
                            }
                        }
                        // MyTag is compared as text, so the current band's "0" sorts before tags
                        // such as "3" or "12". Groups with the same tag follow their filter
                        // numbers.
                        IOrderedEnumerable<CDictListObj> sortedReverse = cDict.OrderBy(x => x.MyTag).ThenBy(y => y.nSortIdx);
                        for (int ii = 0; ii < sortedReverse.Count(); ii++)
                        {
                            // The index runs over cDict in reading order while the groups are
                            // added in sorted order. Every index of cDict is visited, so Sort is
                            // called once on the Items of each group.
                            cDict[ii].Items.Sort((p1, p2) => p1.SortKey.CompareTo(p2.SortKey));
                            m_UnitList[m_LangIndex].Add(sortedReverse.ElementAt(ii));
                        }

                        // The temporary group collection and the query result are cleared once the
                        // groups are in the slot.
                        cDict.Clear(); cDict = null;
                        allItems.Clear(); allItems = null;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            m_IsUnitList = bTempOldType;
        }

        /// <summary>
        /// Builds the alphabetical list of the current language from the XML product reader when
        /// its slot is still empty. Each item goes under the upper-case first character of its sort
        /// key, or of its word text when it has no sort key, and groups are ordered by that
        /// character.
        /// </summary>
        public void CreateAlphabeticalList()
        {
            bool bTempOldType = m_IsUnitList;
            m_IsUnitList = false;
            try
            {
                if (m_ABCList.Count > m_LangIndex && m_ABCList[m_LangIndex] != null && m_ABCList[m_LangIndex].Count == 0)
                {
                    m_ABCList[m_LangIndex].Clear();

                    CDictListObj aListUnitObj, aListUnitObj2;
                    string sTemp;
                    CProductItemsListObj aProductItemObj;
                    CXMLProductReader aProductReader = App.DataProvider.GetProductData(m_LangIndex);
                    CProductDatapool aDataPool = aProductReader.DataPool;
                    ObservableRangeCollection<CProductItemsListObj> aProductItemList = new ObservableRangeCollection<CProductItemsListObj>(aProductReader.ProductItems.m_ItemList);

                    CProductDatapoolItem aTargetAnswer = null;
                    CProductDatapoolItem aStimulusWord = null;

                    var cAlphabeticalDict = new ObservableRangeCollection<CDictListObj>();

                    for (int ii = 0; ii < aProductItemList.Count; ii++)
                    {
                        try
                        {
                            aProductItemObj = aProductReader.GetItemByID(aProductItemList[ii].sID);
                            if (aProductItemObj == null)
                                continue;
                            aStimulusWord = aDataPool.m_DataPool[Convert.ToInt32(aProductItemObj.m_Source.sWord.sWordOrStimulus)];
                            if (aStimulusWord == null)
                                continue;
                            sTemp = aStimulusWord.sText;

                            if (String.IsNullOrEmpty(sTemp))
                                continue;
                            // The translation is looked up only after the word text has been
                            // checked, so items without a word text never touch their answer.
                            aTargetAnswer = aDataPool.m_DataPool[Convert.ToInt32(aProductItemObj.m_Target.m_CorrectAnswers[0].sWordOrStimulus)];
                            if (aTargetAnswer == null)
                                continue;

                            // Example: a sort key "apple" puts the item under "A", whatever the
                            // word text starts with; without a sort key, the first character of
                            // the text decides.
                            if (!String.IsNullOrEmpty(aStimulusWord.sSortKey))
                                sTemp = aStimulusWord.sSortKey[0].ToString().ToUpper();
                            else
                                sTemp = sTemp[0].ToString().ToUpper();
                            // Roots are matched on caption only, so there is one root per
                            // character.
                            aListUnitObj = cAlphabeticalDict.FirstOrDefault(x => x.Caption == sTemp && x.IsRoot == true);
                            if (aListUnitObj == null)
                            {
                                aListUnitObj = new CDictListObj();
                                aListUnitObj.Caption = sTemp;
                                aListUnitObj.IsRoot = true;
                                cAlphabeticalDict.Add(aListUnitObj);
                            }
                            // An item ID already present under the same letter is not added again.
                            aListUnitObj2 = aListUnitObj.Items.FirstOrDefault(x => x.ID == aProductItemObj.sID);
                            if (aListUnitObj2 == null)
                            {
                                aListUnitObj2 = new CDictListObj();
                                aListUnitObj2.ID = aProductItemObj.sID;
                                aListUnitObj2.Word = CHtml2XamlConverter.Convert2Xaml(aStimulusWord.sText, null);
                                aListUnitObj2.WordPlain = aListUnitObj2.Word.ToString();
                                aListUnitObj2.Translation = CHtml2XamlConverter.Convert2Xaml(aTargetAnswer.sText, null);
                                aListUnitObj2.TranslationPlain = aListUnitObj2.Translation.ToString();
                                try {
                                    aListUnitObj2.SortKey = aStimulusWord.sSortKey; if (String.IsNullOrEmpty(aListUnitObj2.SortKey)) aListUnitObj2.SortKey = aListUnitObj2.WordPlain;
                                    aListUnitObj2.SearchKey = aStimulusWord.sSearchKey; if (String.IsNullOrEmpty(aListUnitObj2.SearchKey)) aListUnitObj2.SearchKey = aListUnitObj2.SortKey;
                                } catch {}
                                aListUnitObj.Items.Add(aListUnitObj2);
                            }
                        }
                        catch (Exception ex)
                        {
                            string sTemp2 = ex.Message;
                        }
                    }
                    // Roots are ordered by their letter caption with the default string
                    // comparison; children keep their reading order.
                    IOrderedEnumerable<CDictListObj> sortedReverse = cAlphabeticalDict.OrderBy(x => x.Caption);
                    for (int ii = 0; ii < sortedReverse.Count(); ii++)
                        m_ABCList[m_LangIndex].Add(sortedReverse.ElementAt(ii));

                    cAlphabeticalDict.Clear(); cAlphabeticalDict = null;
                    aProductItemList.Clear(); aProductItemList = null;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            m_IsUnitList = bTempOldType;
        }

        /// <summary>
        /// Alphabetical counterpart of CreateUnitListVBTA. It reads the same rows and fills
        /// children the same way, but groups them by the upper-case first character of the sort key
        /// or word text, orders the groups by that character and sorts each group's children by
        /// SortKey.
        /// </summary>
        public void CreateAlphabeticalListVBTA()
        {
            bool bTempOldType = m_IsUnitList;
            m_IsUnitList = false;
            try
            {
                //All items
                if (m_ABCList.Count > m_LangIndex && m_ABCList[m_LangIndex] != null && m_ABCList[m_LangIndex].Count == 0)
                {
                    // The clear runs on a collection already known to be empty; the build below
                    // fills it.
                    m_ABCList[m_LangIndex].Clear();

                    CDictListObj aListUnitObj, aListUnitObj2;
                    string sTemp = "";

                    var cAlphabeticalDict = new ObservableRangeCollection<CDictListObj>();
                    int nBand = -1;

                    // Same query as the unit build: rows whose ID equals their IID, with BID up to
                    // App.VBTA.BID, from the current language's database.
                    var allItems = App.VBTA.DBQueryItems(String.Format("select * from Items where ID = IID and BID <= {0}", App.VBTA.BID), App.VBTA.DBPath(m_LangIndex));
                    if (allItems != null)
                    {
                        CMyLabel aLabel = new CMyLabel();
                        CProductItemsListObj aBaseObj = null;
                        string sDataTemp = null;
                        for (int ii = 0; ii < allItems.Count; ii++)
                        {
                            try
                            {
                                var base64EncodedBytes = System.Convert.FromBase64String(allItems[ii].DATA);
                                sDataTemp = Encoding.UTF8.GetString(base64EncodedBytes, 0, base64EncodedBytes.Length);
                                if (!String.IsNullOrEmpty(sDataTemp))
                                {
                                    aBaseObj = JsonConvert.DeserializeObject<CProductItemsListObj>(sDataTemp);
                                    if (aBaseObj != null)
                                    {
                                        // The letter is taken before the band check, so a skipped
                                        // row still sets it but creates no group.
                                        if (!String.IsNullOrEmpty(aBaseObj.m_Source.sWord.sSortKey))
                                            sTemp = aBaseObj.m_Source.sWord.sSortKey[0].ToString().ToUpper();
                                        else
                                            sTemp = aBaseObj.m_Source.sWord.sText[0].ToString().ToUpper();

                                        nBand = Convert.ToInt32(aBaseObj.sBandID);
                                        if (nBand > App.VBTA.BID)
                                            continue;

                                        // Letter groups mix items of the current band and of
                                        // earlier bands.
                                        aListUnitObj = cAlphabeticalDict.FirstOrDefault(x => x.Caption == sTemp && x.IsRoot == true);
                                        if (aListUnitObj == null)
                                        {
                                            aListUnitObj = new CDictListObj();
                                            aListUnitObj.Caption = sTemp;
                                            aListUnitObj.IsRoot = true;
                                            // MyTag records the band of the row that created the
                                            // letter group, "0" for the current band; the ordering
                                            // below uses only the caption.
                                            aListUnitObj.MyTag = "0";
                                            if (nBand != App.VBTA.BID)
                                                aListUnitObj.MyTag = nBand.ToString();
                                            cAlphabeticalDict.Add(aListUnitObj);
                                        }
                                        aListUnitObj2 = aListUnitObj.Items.FirstOrDefault(x => x.ID == aBaseObj.sID);
                                        if (aListUnitObj2 == null)
                                        {
                                            aListUnitObj2 = new CDictListObj();
                                            if (aListUnitObj2 != null)
                                            {
                                                aListUnitObj2.ID = aBaseObj.sID;
                                                aListUnitObj2.Word = CHtml2XamlConverter.Convert2Xaml(aBaseObj.m_Source.sWord.sText, aLabel);
                                                aListUnitObj2.WordPlain = aListUnitObj2.Word.ToString();
                                                try
                                                {
                                                    aListUnitObj2.SortKey = aBaseObj.m_Source.sWord.sSortKey; if (String.IsNullOrEmpty(aListUnitObj2.SortKey)) aListUnitObj2.SortKey = aBaseObj.m_Source.sWord.sText;
                                                    aListUnitObj2.SearchKey = aBaseObj.m_Source.sWord.sSearchKey; if (String.IsNullOrEmpty(aListUnitObj2.SearchKey)) aListUnitObj2.SearchKey = aListUnitObj2.SortKey;
                                                    aListUnitObj2.PhoneticS = aBaseObj.m_Source.sWord.sPhon;
                                                    aListUnitObj2.PhoneticT = aBaseObj.m_Target.m_CorrectAnswers[0].sPhon;
                                                    aListUnitObj2.Translation = CHtml2XamlConverter.Convert2Xaml(aBaseObj.m_Target.m_CorrectAnswers[0].sText, aLabel);
                                                    aListUnitObj2.TranslationPlain = aListUnitObj2.Translation.ToString();
                                                    aListUnitObj2.Audio = aBaseObj.m_Source.sWord.sAudio;
                                                    if (String.IsNullOrEmpty(aListUnitObj2.Audio))
                                                        aListUnitObj2.Audio = aBaseObj.m_Target.m_CorrectAnswers[0].sAudio;
                                                    if (aBaseObj.m_Source.m_Stimuli != null && aBaseObj.m_Source.m_Stimuli.Count > 0 && !String.IsNullOrEmpty(aBaseObj.m_Source.m_Stimuli[0].sText))
                                                        aListUnitObj2.Context = aBaseObj.m_Source.m_Stimuli[0].sText;
                                                    if (aBaseObj.m_Source.m_ExtentedInfo != null)
                                                    {
                                                        aListUnitObj2.Kontextsatz_Text = "";
                                                        for (int jj = 0; jj < aBaseObj.m_Source.m_ExtentedInfo.Count; jj++)
                                                        {
                                                            string sText = aBaseObj.m_Source.m_ExtentedInfo[jj].sText;
                                                            if (jj > 0)
                                                                aListUnitObj2.Kontextsatz_Text += "\n\n";
                                                            aListUnitObj2.Kontextsatz_Text += sText;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    string sTemp2 = ex.Message;
                                                }
                                                aListUnitObj.Items.Add(aListUnitObj2);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                string sTemp3 = ex.Message;
                            }
                        }
                        IOrderedEnumerable<CDictListObj> sortedReverse = cAlphabeticalDict.OrderBy(x => x.Caption);
                        for (int ii = 0; ii < sortedReverse.Count(); ii++)
                        {
                            // As in the unit build, the index walks every group of
                            // cAlphabeticalDict, so each group's children get sorted by SortKey
                            // once.
                            cAlphabeticalDict[ii].Items.Sort((p1, p2) => p1.SortKey.CompareTo(p2.SortKey));
                            m_ABCList[m_LangIndex].Add(sortedReverse.ElementAt(ii));
                        }

                        cAlphabeticalDict.Clear(); cAlphabeticalDict = null;
                        allItems.Clear(); allItems = null;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            m_IsUnitList = bTempOldType;
        }

        /// <summary>
        /// Rebuilds the detail list of the current language for the rows whose IID equals sID, on
        /// every call rather than only when the slot is empty. Items are grouped by their level-two
        /// dictionary filter, and groups are ordered by filter number. Children keep their reading
        /// order and also carry a sSortOrder value.
        /// </summary>
        public void CreateDetailListVBTA(string sID)
        {
            try
            {
                if (m_DetailList.Count > m_LangIndex && m_DetailList[m_LangIndex] != null)
                {
                    // Cleared first, so the rows of a previous ID are gone even when the new query
                    // gives null.
                    m_DetailList[m_LangIndex].Clear();

                    CDictListObj aListUnitObj, aListUnitObj2;

                    var cAlphabeticalDict = new ObservableRangeCollection<CDictListObj>();

                    CFilter aCurrentFilter = null;
                    // Single quotes are doubled so the ID can sit inside a quoted SQL literal:
                    // O'Hara becomes O''Hara. A null ID becomes an empty string.
                    string sSafeID = (sID ?? "").Replace("'", "''");
                    var allItems = App.VBTA.DBQueryItems(String.Format("select * from Items where IID = '{0}' and BID <= {1}", sSafeID, App.VBTA.BID), App.VBTA.DBPath(m_LangIndex));
                    if (allItems != null)
                    {
                        CProductItemsListObj aBaseObj = null;
                        string sGroupName = "";
                        string sDataTemp = null;
                        int nBand = -1;
                        CMyLabel aLabel = new CMyLabel();
                        for (int ii = 0; ii < allItems.Count; ii++)
                        {
                            try
                            {
                                var base64EncodedBytes = System.Convert.FromBase64String(allItems[ii].DATA);
                                sDataTemp = Encoding.UTF8.GetString(base64EncodedBytes, 0, base64EncodedBytes.Length);
                                if (!String.IsNullOrEmpty(sDataTemp))
                                {
                                    aBaseObj = JsonConvert.DeserializeObject<CProductItemsListObj>(sDataTemp);
                                    if (aBaseObj != null)
                                    {
                                        // Level two of the dictionary filter is used here, where
                                        // the unit list uses level one.
                                        int nFilter = App.DataProvider.GetProductData(m_LangIndex).MetaData.m_DictFilter.nDichtFilterLevel2;
                                        aCurrentFilter = App.VBTA.GetFilterFromProductMetaData(App.DataProvider.GetProductData(m_LangIndex).MetaData, Convert.ToInt32(aBaseObj.sBandID), nFilter, App.VBTA.GetFilterIDFromItemFilter(aBaseObj.m_Filter, nFilter));
                                        sGroupName = aCurrentFilter.sDisplay;
                                        nBand = Convert.ToInt32(aBaseObj.sBandID);
                                        if (nBand > App.VBTA.BID)
                                            continue;

                                        // Unlike the unit list, earlier bands are not merged, so
                                        // the groups depend only on the filter display text.
                                        aListUnitObj = cAlphabeticalDict.FirstOrDefault(x => x.Caption == sGroupName && x.IsRoot == true);
                                        if (aListUnitObj == null)
                                        {
                                            aListUnitObj = new CDictListObj();
                                            aListUnitObj.IsRoot = true;
                                            aListUnitObj.Caption = sGroupName;
                                            aListUnitObj.nSortIdx = aCurrentFilter.nNumber;
                                            // Every detail group gets the tag "0", so the ordering
                                            // below comes down to the filter number.
                                            aListUnitObj.MyTag = "0";
                                            cAlphabeticalDict.Add(aListUnitObj);
                                        }
                                        aListUnitObj2 = aListUnitObj.Items.FirstOrDefault(x => x.ID == aBaseObj.sID);
                                        if (aListUnitObj2 == null)
                                        {
                                            aListUnitObj2 = new CDictListObj();
                                            if (aListUnitObj2 != null)
                                            {
                                                aListUnitObj2.ID = aBaseObj.sID;
                                                // sSortOrder falls back to the item ID when the JSON
                                                // has none.
                                                aListUnitObj2.sSortOrder = aBaseObj.sSortOrder;
                                                if (String.IsNullOrEmpty(aListUnitObj2.sSortOrder))
                                                    aListUnitObj2.sSortOrder = aBaseObj.sID;
                                                aListUnitObj2.Word = CHtml2XamlConverter.Convert2Xaml(aBaseObj.m_Source.sWord.sText, aLabel);
                                                aListUnitObj2.WordPlain = aListUnitObj2.Word.ToString();
                                                try
                                                {
                                                    aListUnitObj2.SortKey = aBaseObj.m_Source.sWord.sSortKey; if (String.IsNullOrEmpty(aListUnitObj2.SortKey)) aListUnitObj2.SortKey = aBaseObj.m_Source.sWord.sText;
                                                    aListUnitObj2.SearchKey = aBaseObj.m_Source.sWord.sSearchKey; if (String.IsNullOrEmpty(aListUnitObj2.SearchKey)) aListUnitObj2.SearchKey = aListUnitObj2.SortKey;
                                                    aListUnitObj2.PhoneticS = aBaseObj.m_Source.sWord.sPhon;
                                                    aListUnitObj2.PhoneticT = aBaseObj.m_Target.m_CorrectAnswers[0].sPhon;
                                                    aListUnitObj2.Translation = CHtml2XamlConverter.Convert2Xaml(aBaseObj.m_Target.m_CorrectAnswers[0].sText, aLabel);
                                                    aListUnitObj2.TranslationPlain = aListUnitObj2.Translation.ToString();
                                                    aListUnitObj2.Audio = aBaseObj.m_Source.sWord.sAudio;
                                                    if (String.IsNullOrEmpty(aListUnitObj2.Audio))
                                                        aListUnitObj2.Audio = aBaseObj.m_Target.m_CorrectAnswers[0].sAudio;
                                                    if (aBaseObj.m_Source.m_Stimuli != null && aBaseObj.m_Source.m_Stimuli.Count > 0 && !String.IsNullOrEmpty(aBaseObj.m_Source.m_Stimuli[0].sText))
                                                        aListUnitObj2.Context = aBaseObj.m_Source.m_Stimuli[0].sText;
                                                    if (aBaseObj.m_Source.m_ExtentedInfo != null)
                                                    {
                                                        aListUnitObj2.Kontextsatz_Text = "";
                                                        for (int jj = 0; jj < aBaseObj.m_Source.m_ExtentedInfo.Count; jj++) 
                                                        {
                                                            string sText = aBaseObj.m_Source.m_ExtentedInfo[jj].sText;
                                                            if (jj > 0)
                                                                aListUnitObj2.Kontextsatz_Text += "\n\n";
                                                            aListUnitObj2.Kontextsatz_Text += sText;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    string sTemp = ex.Message;
                                                }
                                                aListUnitObj.Items.Add(aListUnitObj2);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                string sTemp = ex.Message;
                            }
                        }
                        // Groups are added ordered by tag, then filter number; the children inside
                        // each group are not sorted here.
                        IOrderedEnumerable<CDictListObj> sortedReverse = cAlphabeticalDict.OrderBy(x => x.MyTag).ThenBy(y => y.nSortIdx);
                        for (int ii = 0; ii < sortedReverse.Count(); ii++)
                            m_DetailList[m_LangIndex].Add(sortedReverse.ElementAt(ii));

                        cAlphabeticalDict.Clear(); cAlphabeticalDict = null;
                        allItems.Clear(); allItems = null;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }


		
		    #endregion

        #region Search

        /// <summary>
        /// Searches the current DictList for children whose SearchKey contains sText, ignoring
        /// case. It fills the shared search list with one header root followed by the matches,
        /// ordered by WordPlain. It returns true when at least one match was found. With no match,
        /// with sText shorter than two characters, or when an exception is thrown and swallowed, it
        /// returns false.
        /// </summary>
        public async Task<bool> SearchItem(string sText)
        {
            try
            {
                IEnumerable<CDictListObj> rowsSearch = null;
                {
                    // Texts of fewer than two characters leave the search list unchanged.
                    if (sText.Length < 2)
                        return false;
                    string sLastSearch = m_sLastSearch;
                    m_sLastSearch = sText;
                    {
                        // Reading DictList can trigger the lazy start. Only the Items of each row
                        // are searched, so matches come from the children of roots; the rows of
                        // DictList themselves are not compared.
                        for (int ii = 0; ii < DictList.Count; ii++) //find all
                        {
                            // Both sides are lowered, so searching "AB" matches a key "xaby"; null
                            // keys are skipped.
                            var aFound = DictList[ii].Items.Where(x => x.SearchKey != null && x.SearchKey.ToLower().IndexOf(sText.ToLower()) > -1).AsEnumerable();
                            if (aFound != null)
                            {
                                if (rowsSearch == null)
                                    rowsSearch = aFound;
                                else
                                    rowsSearch = rowsSearch.Concat(aFound);
                            }
                        }
                    }
                    // The query is lazy, so each Count() and ElementAt() below evaluates it again
                    // over the current children.
                    rowsSearch = rowsSearch.OrderBy(y => y.WordPlain);
                    // The previous results are cleared before the new header is added, whether or
                    // not anything matches.
                    SearchList.Clear();
                    // The header is always a root; it is marked expanded only when there are
                    // matches.
                    CDictListObj aListUnitObj = new CDictListObj() { IsRoot = true };
                    if (rowsSearch.Count() > 0)
                    {
                        aListUnitObj.IsRoot = true;
                        aListUnitObj.IsExpanded = true;
                        // Example: searching "Ha" with three matches gives the caption "\"ha\" :
                        // 3" and the list [header, m1, m2, m3].
                        aListUnitObj.Caption = "\"" + sText.ToLower() + "\" : " + rowsSearch.Count().ToString();
                        m_SearchList[0].Add(aListUnitObj);
                        for (int ii = 0; ii < rowsSearch.Count(); ii++)
                            m_SearchList[0].Add(rowsSearch.ElementAt(ii));
                        return true;
                    }
                    // With no match, the list holds only the header with a count of 0.
                    aListUnitObj.Caption = "\"" + sText.ToLower() + "\" : 0";
                    m_SearchList[0].Add(aListUnitObj);
                }
                // Only the no-match path reaches this await; the match path returns before it.
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
            }
            return false;
        }


        #endregion

        #region Events

        /// <summary>
        /// Selects a language and builds the current mode's list for it. An index equal to the
        /// current one does nothing. An index below 0 or past the end of LangList falls back to 0.
        /// Exceptions go to App.HandleError.
        /// </summary>
        public void ToggleLanguage(int nIdx)
        {
            try
            {
                // The comparison uses the raw argument, before clamping, so an out-of-range index
                // is still processed when language 0 is already selected.
                if (nIdx == m_LangIndex)
                    return;

                // The state moves to 2 before the build, so the lazy start in the property getters
                // does not run again, even if the build below fails.
                m_nInitialized = 2;
                if (nIdx < 0)
                    nIdx = 0;
                if (nIdx >= App.DataProvider.ProductLangList.LangList.Count)
                    nIdx = 0;

                m_LangIndex = nIdx;

                // The detail flag is not considered here. Only the unit or the alphabetical list
                // is built, and only if that slot is still empty.
                if (!App.DataProvider.IsVBTA)
                {
                    if (m_IsUnitList)
                        CreateUnitList();
                    else
                        CreateAlphabeticalList();
                }
                else
                {
                    if (m_IsUnitList)
                        CreateUnitListVBTA();
                    else
                        CreateAlphabeticalListVBTA();
                }

                // Caption in the form TARGET - SOURCE, both in upper case.
                m_LangText = App.DataProvider.ProductLangList.LangList[m_LangIndex].LangID_Target.ToUpper() + " - " + App.DataProvider.ProductLangList.LangList[m_LangIndex].LangID_Source.ToUpper();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        /// <summary>
        /// Caption of any language entry, clamped the same way as in ToggleLanguage, without
        /// changing the selection; on an exception it returns an empty string.
        /// </summary>
        public string GetLangText(int nIdx)
        {
            try
            {
                if (nIdx < 0)
                    nIdx = 0;
                if (nIdx >= App.DataProvider.ProductLangList.LangList.Count)
                    nIdx = 0;

                return App.DataProvider.ProductLangList.LangList[nIdx].LangID_Target.ToUpper() + " - " + App.DataProvider.ProductLangList.LangList[nIdx].LangID_Source.ToUpper();

            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return "";
        }
        /// <summary>
        /// Label for the mode switch button: in unit mode it returns the resource text for the
        /// alphabetical mode, otherwise the text for the unit mode. On an exception it returns an
        /// empty string.
        /// </summary>
        public string GetBtnText()
        {
            try
            {
                if (IsUnitList)
                {
                    return App.GetResString("VTA_DictionaryPage_BtnABC", true);
                }
                else
                {
                    return App.GetResString("VTA_DictionaryPage_BtnUnit", true);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return "";
        }
        #endregion

        /// <summary>
        /// Flips between unit and alphabetical mode and builds the new mode's list for the current
        /// language, from the XML reader or from App.VBTA depending on IsVBTA; a list already built
        /// is kept. The detail flag is left unchanged, so while it is set, DictList still returns
        /// the detail list.
        /// </summary>
        public void UnitAlphabetSwitch()
        {
            try
            {
                if (!App.DataProvider.IsVBTA)
                {
                    if (m_IsUnitList)
                    {
                        m_IsUnitList = false;
                        CreateAlphabeticalList();
                    }
                    else
                    {
                        m_IsUnitList = true;
                        CreateUnitList();
                    }
                }
                else
                {
                    if (m_IsUnitList)
                    {
                        m_IsUnitList = false;
                        CreateAlphabeticalListVBTA();
                    }
                    else
                    {
                        m_IsUnitList = true;
                        CreateUnitListVBTA();
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// A non-null ID enters detail mode and rebuilds the detail list for that ID. A null ID
        /// leaves detail mode, so DictList falls back to the unit or alphabetical list.
        /// </summary>
        public void ToggleDetailList(string sID)
        {
            try
            {
                if (sID != null)
                {
                    m_IsDetailList = true;
                    // Pads the detail list with empty collections so that a slot exists at the
                    // current language index before the build.
                    while (m_DetailList.Count <= m_LangIndex)
                        m_DetailList.Add(new ObservableRangeCollection<CDictListObj>());
                    CreateDetailListVBTA(sID);
                }
                else
                    m_IsDetailList = false;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Treats the collections in aList as one concatenated sequence and returns the row at that
        /// overall position. It returns null for a null list, a negative index or an index at or
        /// past the total count.
        /// </summary>
        public CDictListObj GetItemFromListIndex(List<ObservableRangeCollection<CDictListObj>> aList, int Index)
        {
            try
            {
                if (aList != null && Index > -1)
                {
                    int nOffset = 0;
                    for (int ii = 0; ii < aList.Count; ii++)
                    {
                        // Example: with collections of 3 and 5 rows, index 4 is not below 3, so
                        // the offset becomes 3; 4 is below 3 + 5, so row 1 of the second
                        // collection is returned.
                        if (Index < nOffset + aList[ii].Count)
                            return aList[ii][Index - nOffset];
                        nOffset += aList[ii].Count;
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
        /// Looks only at the rows directly in the current DictList, so a child is found only while
        /// ListChanged has inserted it there. It returns the first row with an equal ID, or null.
        /// </summary>
        public CDictListObj GetItemFromByID(string sID)
        {
            try
            {
                return DictList.FirstOrDefault(x => x.ID == sID);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return null;
        }
	}
}
