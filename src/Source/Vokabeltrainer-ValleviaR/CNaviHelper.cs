/*
 * Tracks which page the app shows and routes page changes to App.RootFrame, keeping a back stack
 * for returning from the web page. Navigate records the requested page and its parameters as a
 * pending target and asks the root frame to swap content. The current page changes only when
 * NavigateCompleted is called afterwards. CheckHistoryAddNeeded pushes the current page when going
 * to the web page and clears the stack for any other target; NavigateBack pops that stack to
 * return.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace VTA
{
    /// <summary>
    /// One back-stack entry: the page to return to and its own copy of the parameters it was opened
    /// with.
    /// </summary>
    public class CNaviHelperHitoryObj
    {
        public PageType aPageType;
        public CNaviParamsObj aParam;
    }

    public class CNaviParamsObj
    {
        public int nUnitID = -1;
        public string sItemID;
        public string sStartCommand;
        public PageType CallingPage;
        public PageType ReturnPage;
        public PageType ReturnToolPage;
    }

    public class CNaviHelper
    {
        PageType m_CurPage;
        /// <summary>
        /// Page requested by the last Navigate call that was not to the empty page;
        /// NavigateCompleted() with no argument makes it the current page.
        /// </summary>
        PageType m_TargetTemp;
        /// <summary>
        /// Parameters of that request; CheckHistoryAddNeeded reads them before Navigate overwrites
        /// them, so it stores the previous request's parameters with the current page.
        /// </summary>
        CNaviParamsObj m_aTargetParam;

        public PageType CurPageType { get => m_CurPage; set => m_CurPage = value; }
        public PageType TargetPageType { get => m_TargetTemp; }
        public CNaviParamsObj TargetParam { get => m_aTargetParam; }

        public List<CNaviHelperHitoryObj> m_NavHistory;

        /// <summary>
        /// True only while NavigateBack's Navigate call runs, so going back onto the web page
        /// pushes no new entry.
        /// </summary>
        bool m_bNavFromBack;

        App m_App;
        public CNaviHelper(App aApp)
        {         
            m_App = aApp;
            m_NavHistory = new List<CNaviHelperHitoryObj>();
        }

        ~CNaviHelper()
        {
            if (m_NavHistory != null)
                m_NavHistory.Clear();
            m_NavHistory = null;
        }

        int OrientationHelper()
        {
            return 0;
        }

        /// <summary>
        /// Any value not listed, including PageType.None, yields null.
        /// </summary>
        public Type PageTypeToType(PageType aType)
        {
            try
            {
                if (aType == PageType.VTA_ShopPage)
                    return typeof(VTA_ShopPage);
                else if (aType == PageType.VTA_MyProductsPage)
                    return typeof(VTA_MyProductsPage);
                else if (aType == PageType.VTA_ExecPage)
                    return typeof(VTA_ExecPage);
                else if (aType == PageType.VTA_ResultPage)
                    return typeof(VTA_ResultPage);
                else if (aType == PageType.VTA_PausePage)
                    return typeof(VTA_PausePage);
                else if (aType == PageType.VTA_EmptyPage)
                    return typeof(VTA_EmptyPage);
                else if (aType == PageType.VTA_WebPage)
                    return typeof(VTA_WebPage);
                else if (aType == PageType.VTA_ShopFilterPage)
                    return typeof(VTA_ShopFilterPage);
                else if (aType == PageType.VTA_ContentSelectionPage)
                    return typeof(VTA_ContentSelectionPage);
                else if (aType == PageType.VTA_Verben_ContentSelectionPage)
                    return typeof(VTA_Verben_ContentSelectionPage);
                else if (aType == PageType.VTA_ExecTypeSelectionPage)
                    return typeof(VTA_ExecTypeSelectionPage);
                else if (aType == PageType.VTA_StatisticsPage)
                    return typeof(VTA_StatisticsPage);
                else if (aType == PageType.VTA_DictionaryPage)
                    return typeof(VTA_DictionaryPage);
                else if (aType == PageType.VTA_UserWordsPage)
                    return typeof(VTA_UserWordsPage);
                else if (aType == PageType.VTA_ServicePage)
                    return typeof(VTA_ServicePage);
                else if (aType == PageType.VTA_TTSSettingsPage)
                    return typeof(VTA_TTSSettingsPage);
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return null;
        }

        /// <summary>
        /// Shop then web page pushes Shop; web page to web page pushes nothing; any other target
        /// empties the stack.
        /// </summary>
        public void CheckHistoryAddNeeded(PageType aTargetType)
        {
            try
            { 
                if (aTargetType == PageType.VTA_WebPage)
                {
                    if (!m_bNavFromBack && m_CurPage != PageType.VTA_WebPage)
                    {
                        HistoryAdd(m_CurPage, m_aTargetParam);
                    }
                }
                else
                {
                    HistoryClear();
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        public void HistoryAdd(PageType aType, CNaviParamsObj aParam)
        {
            try
            {
                if (m_NavHistory != null)
                {
                    bool bAdd = true;
                    if (m_NavHistory.Count > 0)
                    {
                        // Consecutive entries of the same page type are not repeated, so the older
                        // entry and its parameters are kept.
                        if (m_NavHistory[m_NavHistory.Count - 1].aPageType == aType)
                            bAdd = false;
                    }
                    if (bAdd)
                    {
                        var aHistory = new CNaviHelperHitoryObj();
                        if (aHistory != null)
                        {
                            aHistory.aPageType = aType;
                            if (aParam != null)
                            {
                                // Copied field by field, so later changes to the caller's
                                // parameter object do not alter the stored entry.
                                aHistory.aParam = new CNaviParamsObj
                                {
                                    CallingPage = aParam.CallingPage,
                                    nUnitID = aParam.nUnitID,
                                    ReturnPage = aParam.ReturnPage,
                                    ReturnToolPage = aParam.ReturnToolPage,
                                    sItemID = aParam.sItemID,
                                    sStartCommand = aParam.sStartCommand
                                };
                            }
                            else
                                aHistory.aParam = null;
                            m_NavHistory.Add(aHistory);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        /// <summary>
        /// Pops the newest entry; returns null when the stack is empty.
        /// </summary>
        public CNaviHelperHitoryObj HistoryRemove()
        {
            CNaviHelperHitoryObj aRet = null;
            try
            {
                if (m_NavHistory != null)
                {
                    if (m_NavHistory.Count > 0)
                    {
                        aRet = m_NavHistory[m_NavHistory.Count - 1];
                        m_NavHistory.RemoveAt(m_NavHistory.Count - 1);
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return aRet;
        }

        public void HistoryClear()
        {
            try
            {
                if (m_NavHistory != null)
                {
                    m_NavHistory.Clear();
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        /// <summary>
        /// Returns the newest entry without removing it; null when the stack is empty.
        /// </summary>
        public CNaviHelperHitoryObj HistoryGetLast()
        {
            try
            {
                if (m_NavHistory != null)
                {
                    if (m_NavHistory.Count > 0)
                    {
                        return m_NavHistory[m_NavHistory.Count - 1];
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return null;
        }

        public void NavigateBack()
        {
            try
            {
                // Ignored while the root frame is loading, so a repeated back request during a
                // transition does not pop a second entry.
                if (App.RootFrame.IsLoading)
                    return;
                var aHistory = HistoryRemove();
                if (aHistory != null)
                {
                    // An entry with PageType.None is removed but causes no navigation.
                    if (aHistory.aPageType != PageType.None)
                    {
                        m_bNavFromBack = true;
                        // History handling still runs here, so returning to a page other than the
                        // web page clears the rest of the stack.
                        Navigate(aHistory.aPageType, aHistory.aParam, false, false, true);
                        m_bNavFromBack = false;
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        public void NavigateCompleted(PageType aPageType = PageType.None)
        {
            if (aPageType == PageType.None)
                m_CurPage = m_TargetTemp;
            else
                m_CurPage = aPageType;
        }

        public void Navigate(PageType aTarget, CNaviParamsObj aParam, bool ForceReload = false, bool bKeepHistoryUntouched = false, bool bBack = false, bool bWithAnim = true)
        {
            try
            { 
                if (App.RootFrame != null)
                {
                    // With current page Shop, Navigate(Shop, p) does nothing while Navigate(Shop,
                    // p, true) reloads it; the check uses m_CurPage, so it depends on
                    // NavigateCompleted having run.
                    if (aTarget != m_CurPage || ForceReload)
                    {
                        // The empty page is shown without touching history or the pending target,
                        // so a later NavigateCompleted() still commits the previous target.
                        if (aTarget != PageType.VTA_EmptyPage)
                        {
                            if (!bKeepHistoryUntouched)
                                CheckHistoryAddNeeded(aTarget);
                            m_TargetTemp = aTarget;
                            m_aTargetParam = aParam;
                        }
                        App.RootFrame.SetNewContent(aTarget, aParam, bBack, bWithAnim, ForceReload);   
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        /// <summary>
        /// Goes straight to the root frame, bypassing Navigate, so history, pending target and
        /// current page stay unchanged.
        /// </summary>
        public void Reload()
        {
            try
            {
                if (App.RootFrame != null)
                    App.RootFrame.SetNewContent(PageType.VTA_EmptyPage, null, false, true, false);
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

    }

}
