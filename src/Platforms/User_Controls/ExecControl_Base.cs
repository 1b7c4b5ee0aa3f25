/*
 * Abstract base for stack-layout controls that subclasses initialize from an ID string and
 * evaluate to an integer result. Subclasses set the protected flag, and setting it true raises the
 * can-evaluate event; ShowBackside raises the backside event. The finalizer queues removal of
 * every subscriber on the main thread.
 */
using System;


namespace VTA_UserControl
{

    public abstract class ExecControl_Base : VTA.CMyStackLayout
    {

        #region Events
        public event ExecControlCanEvaluate ExecControlCanEvaluate;
        public event ExecControlShowBackside ExecControlShowBackside;

        #endregion

        #region override methodes

        public abstract void Initialize(string sID);

        public abstract int Evaluate();

        public abstract bool CanEvaluate();

        #endregion


        private bool m_m_bCanEvaluate;
        /// <summary>
        /// Setting true raises ExecControlCanEvaluate every time, even if already true; setting
        /// false raises nothing.
        /// </summary>
        protected bool m_bCanEvaluate
        {
            get { return m_m_bCanEvaluate; }
            set {
                m_m_bCanEvaluate = value;
                if (value)
                    ExecControlCanEvaluate?.Invoke(this);                
            }

        }

        protected void ShowBackside()
        {
            ExecControlShowBackside?.Invoke(this);
        }

        /// <summary>
        /// Runs on the finalizer thread, so the unsubscribing is posted to the Xamarin.Forms main
        /// thread, and any exception there is swallowed.
        /// </summary>
        ~ExecControl_Base()
        {

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (ExecControlCanEvaluate != null)
                    {
                        // GetInvocationList returns an array copy, so removing handlers inside the
                        // loop does not disturb iteration.
                        foreach (Delegate d in ExecControlCanEvaluate.GetInvocationList())
                        {
                            ExecControlCanEvaluate -= (ExecControlCanEvaluate)d;
                        }
                        ExecControlCanEvaluate = null;
                    }
                    if (ExecControlShowBackside != null)
                    {
                        foreach (Delegate d in ExecControlShowBackside.GetInvocationList())
                        {
                            ExecControlShowBackside -= (ExecControlShowBackside)d;
                        }
                        ExecControlShowBackside = null;
                    }
                }
                catch
                {
                }
            });

        }


    }
}
