// Stand-in for the Android device (the main looper): one thread runs the app's UI work in order. Its
// SynchronizationContext brings `await` continuations and async void methods back to it, as on Android.
// Exceptions that escape a work item are reported (like a crash log) and the loop goes on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Launcher
{
    internal sealed class MainThread : SynchronizationContext
    {
        private readonly Queue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        private readonly Thread m_Thread;
        private readonly Action<Exception> m_OnCrash;
        private readonly Stopwatch m_Clock = Stopwatch.StartNew();
        private bool m_bRunning;
        private bool m_bStopped;
        private long m_nLastWork;

        /// <summary>Set on this thread, the value flows with all the app starts from here (tasks, downloads, its timers).</summary>
        private static readonly AsyncLocal<MainThread> s_Owner = new AsyncLocal<MainThread>();

        /// <summary>The main thread of the app whose code is running (null outside every app, e.g. on a test's thread).</summary>
        public static MainThread Owner => s_Owner.Value;

        public MainThread(Action<Exception> onCrash)
        {
            m_OnCrash = onCrash;
            m_Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            m_Thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == m_Thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue)
            {
                if (m_bStopped)
                {
                    return;
                }
                m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
                Monitor.PulseAll(m_Queue);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs <paramref name="action"/> on the main thread and waits for it; its exception is rethrown to the caller.</summary>
        public void Invoke(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            Exception aError = null;
            using (ManualResetEventSlim aDone = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        aError = ex;
                    }
                    finally
                    {
                        aDone.Set();
                    }
                }, null);
                if (!aDone.Wait(TimeSpan.FromSeconds(60)))
                {
                    throw new TimeoutException("the main thread did not answer within 60 s");
                }
            }
            if (aError != null)
            {
                ExceptionDispatchInfo.Capture(aError).Throw();
            }
        }

        public T Invoke<T>(Func<T> func)
        {
            T aResult = default(T);
            Invoke(() => { aResult = func(); });
            return aResult;
        }

        /// <summary>
        /// Lets the app settle: returns when no work is queued or running, the thread pool has nothing queued and the main
        /// thread has been idle for <paramref name="nIdleMs"/>; at the latest after <paramref name="nCapMs"/>. False if the cap was hit.
        /// </summary>
        public bool WaitIdle(int nIdleMs, int nCapMs)
        {
            long nEnd = m_Clock.ElapsedMilliseconds + nCapMs;
            while (m_Clock.ElapsedMilliseconds < nEnd)
            {
                lock (m_Queue)
                {
                    if (m_Queue.Count == 0 && !m_bRunning && ThreadPool.PendingWorkItemCount == 0
                        && m_Clock.ElapsedMilliseconds - Interlocked.Read(ref m_nLastWork) >= nIdleMs)
                    {
                        return true;
                    }
                }
                Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>Stops the loop; queued work is dropped.</summary>
        public void Stop()
        {
            lock (m_Queue)
            {
                m_bStopped = true;
                m_Queue.Clear();
                Monitor.PulseAll(m_Queue);
            }
            if (!IsCurrent)
            {
                m_Thread.Join(TimeSpan.FromSeconds(5));
            }
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            s_Owner.Value = this;
            while (true)
            {
                KeyValuePair<SendOrPostCallback, object> aWork;
                lock (m_Queue)
                {
                    while (m_Queue.Count == 0 && !m_bStopped)
                    {
                        Monitor.Wait(m_Queue);
                    }
                    if (m_bStopped)
                    {
                        return;
                    }
                    aWork = m_Queue.Dequeue();
                    m_bRunning = true;
                }
                try
                {
                    aWork.Key(aWork.Value);
                }
                catch (Exception ex)
                {
                    m_OnCrash(ex);
                }
                finally
                {
                    lock (m_Queue)
                    {
                        m_bRunning = false;
                        Interlocked.Exchange(ref m_nLastWork, m_Clock.ElapsedMilliseconds);
                    }
                }
            }
        }
    }
}
