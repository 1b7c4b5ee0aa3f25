/*
 * Remembers a last list index for each list on each page, so a list can be put back at the
 * position the user left it. Each ID is prefixed with the name of the current page type, so the
 * same list ID on two pages keeps two separate entries. SetLastIndex adds or updates an entry,
 * GetLastIndex reads it, and DeleteLastIndex removes it. SetLock(true) turns only the saving off,
 * while reading and deleting still work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VTA
{
    /// <summary>
    /// One stored position. The ID cannot change after construction, but Idx can be overwritten
    /// when the same key is saved again.
    /// </summary>
    public class CListPosDataObj
    {
        private string  m_sID = "";
        private int     m_nIdx = -1;
        public string ID
        {
            get { return m_sID; }
        }
        public int Idx
        {
            get { return m_nIdx; }
            set { m_nIdx = value; }
        }

        public CListPosDataObj(string sID, int nIdx)
        {
            m_sID = sID;
            m_nIdx = nIdx;
        }
    }

    public class CListPosData
    {
        /// <summary>
        /// Holds at most one entry per page-prefixed ID, because SetLastIndex updates a match
        /// instead of adding a second one.
        /// </summary>
        public List<CListPosDataObj> m_List;
        /// <summary>
        /// While true, SetLastIndex returns at once, so positions reported meanwhile are dropped
        /// rather than queued.
        /// </summary>
        bool m_bLock;

        public CListPosData()
        {
            m_List = new List<CListPosDataObj>();
        }

        ~CListPosData()
        {
            if (m_List != null)
            {
                m_List.Clear();
            }
            m_List = null;
        }

        public void SetLock(bool bValue)
        {
            m_bLock = bValue;
        }

        public void SetLastIndex(string sID, int nIdx)
        {
            if (m_bLock == true)
            {
                return;
            }
            try
            {
                if (m_List != null)
                {
                    // Builds the key from the page type name, '#' and the ID. For example, sID
                    // "list1" on a page type named X becomes "X#list1". GetLastIndex and
                    // DeleteLastIndex build the same key, so they find only entries saved while
                    // the same page type was current.
                    sID = Enum.GetName(typeof(PageType), App.NaviHelper.CurPageType) + "#" + sID;
                    CListPosDataObj aItem = m_List.FirstOrDefault(x => x.ID == sID);
                    if (aItem != null)
                    {
                        aItem.Idx = nIdx;
                    }
                    else
                    {
                        m_List.Add(new CListPosDataObj(sID, nIdx));
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Returns -1 if no entry exists for this page and ID, or if building the key fails.
        /// Callers must treat -1 as "no saved position".
        /// </summary>
        public int GetLastIndex(string sID)
        {
            try
            {
                if (m_List != null)
                {
                    sID = Enum.GetName(typeof(PageType), App.NaviHelper.CurPageType) + "#" + sID;
                    CListPosDataObj aItem = m_List.FirstOrDefault(x => x.ID == sID);
                    if (aItem != null)
                    {
                        return aItem.Idx;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return -1;
        }

        /// <summary>
        /// Returns true only if an entry with the page-prefixed key existed and was removed.
        /// </summary>
        public bool DeleteLastIndex(string sID)
        {
            try
            {
                if (m_List != null)
                {
                    sID = Enum.GetName(typeof (PageType), App.NaviHelper.CurPageType) + "#" + sID;
                    CListPosDataObj aItem = m_List.FirstOrDefault(x => x.ID == sID);
                    if (aItem != null)
                    {
                        m_List.Remove(aItem);
                        return true;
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
        /// Drops the saved positions for all pages at once, not only for the current page.
        /// </summary>
        public void ResetAll()
        {
            try
            {
                if (m_List != null)
                {
                    m_List.Clear();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void ResetOnProductLoad()
        {
        }
    }
}
