/*
 * Runs many timed callbacks off one shared 33 ms System.Timers.Timer. Each CMyTimerObj keeps an
 * owner object, an ID, a callback and its next due time in Environment.TickCount milliseconds.
 * CMyTimer keeps these entries in a list that the elapsed handler scans on a pool thread; it fires
 * each due entry by posting the entry's callback to the main thread with the entry's ID.
 * AddObject, RemoveObject, RemoveAll and the tick handler all take m_MRE first, so only one of
 * them changes the list at a time. The timer starts when the list gains its first entry; CleanUp
 * disposes it and drops the list, after which the public methods do nothing or report false.
 */
using System;
using System.Timers;
using System.Threading;
using System.Collections.Generic;

namespace VTA
{
    /// <summary>
    /// One scheduled entry; within CMyTimer the pair of owner reference and ID identifies it.
    /// </summary>
    class CMyTimerObj
    {
        public bool m_bSingleEvent { get; }

        public event MyTimerEvent m_MyTimerEvent;

        private double m_Interval;
        /// <summary>
        /// Absolute due time on the Environment.TickCount clock; its sum with m_Interval is
        /// computed in double.
        /// </summary>
        private double m_NextCall;
        private object m_aObj;
        private int m_ID = -1;

        public CMyTimerObj(object aObj, int nID, MyTimerEvent aEvent, double aInterval, bool bSingleEvent)
        {
            m_aObj = aObj;
            m_ID = nID;
            m_MyTimerEvent = aEvent;
            m_Interval = aInterval;
            m_bSingleEvent = bSingleEvent;
            // The first due time is one interval after construction, e.g. TickCount 10000 with
            // interval 500 gives 10500.
            m_NextCall = Environment.TickCount + m_Interval;
        }

        public bool CheckObject()
        {
            try
            { 
                if (Environment.TickCount >= m_NextCall)
                {
                    // Reschedules from the current tick rather than from the old due time, so a
                    // late check shifts later calls instead of catching up; e.g. a check at 10520
                    // with interval 500 sets the next due time to 11020.
                    m_NextCall = Environment.TickCount + m_Interval;
                    return true;
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return false;
        }

        public void ExecuteObject()
        {
            try
            { 
                if (m_MyTimerEvent != null)
                {
                    // The callback is queued to the main thread rather than run on the timer's
                    // pool thread, and the tick handler does not wait for it to finish.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            m_MyTimerEvent?.Invoke(m_ID);
                        }
                        catch (Exception er)
                        {
                                                        App.HandleError(er);

                        }
                    });
                    
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        public bool IsObj(object aObj, int nID)
        {
            try
            { 
                // Compares the owner by reference; a null owner on either side never matches.
                if (aObj != null && m_aObj != null)
                    return m_aObj == aObj && m_ID == nID;
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return false;
        }

        /// <summary>
        /// Matches every entry of the owner whatever its ID; RemoveAll uses this overload.
        /// </summary>
        public bool IsObj(object aObj)
        {
            try
            { 
                if (aObj != null && m_aObj != null)
                    return m_aObj == aObj;
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return false;
        }

    }

    public class CMyTimer
    {
        /// <summary>
        /// Tick period in milliseconds; due times are only checked this often, so a callback can
        /// fire up to about one period late.
        /// </summary>
        private int m_TimerInterval = 33;
        private bool m_bInDestruction = false;

        /// <summary>
        /// Created signalled, so it works as a lock: WaitOne takes it, Set gives it back, and the
        /// first caller does not wait.
        /// </summary>
        private AutoResetEvent m_MRE = new AutoResetEvent(true);

        private System.Timers.Timer m_Timer;
        private bool m_bCleanUpDone = false;

        List<CMyTimerObj> m_List;

        public CMyTimer()
        {
            m_List = new List<CMyTimerObj>();
            CreateTimer();
        }

        /// <summary>
        /// Finalizer path; m_bCleanUpDone turns a second CleanUp into a no-op.
        /// </summary>
        ~CMyTimer()
        {
            CleanUp();
        }

        public void CleanUp()
        {
            try
            {
                if (m_bCleanUpDone)
                    return;
                m_bCleanUpDone = true;
                KillTimer();
                if (m_List != null)
                    m_List.Clear();
                m_List = null;
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        /// <summary>
        /// Sets the flag before cleaning up, so AddObject refuses new entries even if CleanUp had
        /// already run.
        /// </summary>
        public void SetInDestruction()
        {
            m_bInDestruction = true;
            CleanUp();
        }

        void CreateTimer()
        {
            try
            {
                m_Timer = new System.Timers.Timer(m_TimerInterval);
                m_Timer.Elapsed += M_Timer_Elapsed;
                m_Timer.AutoReset = true;
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        void KillTimer()
        {
            try
            {
                if (m_Timer != null)
                {
                    m_Timer.Stop();
                    m_Timer.Dispose();
                }
                m_Timer = null;
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            // Cleared on both paths, so m_Timer is null even after a failed Dispose; AddObject and
            // the Remove methods then treat the timer as shut down.
            m_Timer = null;
        }

        private void M_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Blocks while an add or remove holds the lock; an overlapping tick also waits here.
            m_MRE.WaitOne();
            try
            {
                if (m_List != null)
                {
                    // Walks backwards so that RemoveAt of a single-shot entry does not shift
                    // entries still to be visited.
                    for (int i = m_List.Count - 1; i >= 0; i--)
                    {
                        if (i < m_List.Count)
                        {
                            var item = m_List[i];
                            if (item.CheckObject())
                            {
                                // Single-shot entries leave the list before their callback is
                                // queued, so a callback that re-adds the same owner and ID is not
                                // rejected as a duplicate.
                                if (m_List[i].m_bSingleEvent)
                                    m_List.RemoveAt(i);
                                item.ExecuteObject();
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            m_MRE.Set();
        }

        public void AddObject(object aObj, MyTimerEvent aEvent, double aInterval, bool bSingleEvent = true, int nID = 1)
        {
            m_MRE.WaitOne();
            try
            { 
                // Rejects calls after SetInDestruction or CleanUp, as well as a null owner or
                // callback, negative IDs and non-positive intervals; the defaults make a
                // single-shot entry with ID 1.
                if (!m_bInDestruction && m_List != null && m_Timer != null && aObj != null && aEvent != null && nID > -1 && aInterval > 0)
                {
                    // An owner/ID pair that is already present is ignored and keeps its original
                    // interval and callback.
                    if (FindObject(aObj, nID) < 0)
                    {
                        var aItem = new CMyTimerObj(aObj, nID, aEvent, aInterval, bSingleEvent);
                        m_List.Add(aItem);
                        // The timer is started only on the first entry; e.g. adding to an empty
                        // list starts it, and a second add leaves it running.
                        if (m_List.Count == 1)
                        {
                            m_Timer.Start();
                        }
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            m_MRE.Set();
        }

        public void RemoveObject(object aObj, int nID = 1)
        {
            m_MRE.WaitOne();
            try
            {
                if (m_List != null && m_Timer != null && aObj != null && nID > -1)
                {
                    int nFind = FindObject(aObj, nID);
                    // Loops until no match remains; the timer stops as soon as the list empties.
                    while (nFind > -1)
                    {
                        m_List.RemoveAt(nFind);
                        if (m_List.Count == 0)
                        {
                            m_Timer.Stop();
                        }
                        nFind = FindObject(aObj, nID);
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            m_MRE.Set();
        }

        /// <summary>
        /// Removes every entry of the owner, regardless of ID, under the same lock and stop rule as
        /// RemoveObject.
        /// </summary>
        public void RemoveAll(object aObj)
        {
            m_MRE.WaitOne();
            try
            {
                if (m_List != null && m_Timer != null && aObj != null)
                {
                    int nFind = FindObject(aObj);
                    while (nFind > -1)
                    {
                        m_List.RemoveAt(nFind);
                        if (m_List.Count == 0)
                        {
                            m_Timer.Stop();
                        }
                        nFind = FindObject(aObj);
                    }
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            m_MRE.Set();
        }

        /// <summary>
        /// Returns the index of the owner/ID match, or -1 for an empty list, bad arguments or any
        /// exception.
        /// </summary>
        int FindObject(object aObj, int nID)
        {
            try
            { 
                if (m_List != null && m_List.Count > 0 && aObj != null && nID > -1)
                {
                    return m_List.FindIndex(x => x != null && x.IsObj(aObj, nID));
                }
            }
            catch { }
            return -1;
        }

        int FindObject(object aObj)
        {
            try
            { 
                if (m_List != null && m_List.Count > 0 && aObj != null)
                {
                    return m_List.FindIndex(x => x != null && x.IsObj(aObj));
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// True while the entry is still listed, so a single-shot entry drops out once it is due;
        /// it reads the list without taking m_MRE.
        /// </summary>
        public bool TimerIsActive(object aObj, int nID)
        {
            try
            {
                return FindObject(aObj, nID) > -1;
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return false;
        }

    } 

}
