/*
 * A content page base that holds a navigation parameter object and raises OnLoaded once, on the
 * first size change after a handler is attached. CleanUp removes bindings and queues removal of
 * all OnLoaded handlers on the main thread, and the finalizer also calls it.
 */
using System;
using Xamarin.Forms;

namespace VTA
{
    public class CMyContentPage : ContentPage
    {
        #region Properties

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object),
                                                                     typeof(CMyContentPage), default(object), BindingMode.TwoWay);

        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public event EventHandler OnLoaded;

        #endregion

        #region private data

        private bool m_bLoadedDone;
        #endregion

        protected CNaviParamsObj m_ParamObject;

        public CMyContentPage()
        {
            m_ParamObject = new CNaviParamsObj();
            SizeChanged += CMyContentPage_SizeChanged;
        }

        /// <summary>
        /// A null parameter is replaced by a new CNaviParamsObj, so m_ParamObject is never null
        /// after construction.
        /// </summary>
        public CMyContentPage(CNaviParamsObj aParam)
        {
            m_ParamObject = aParam;
            if (m_ParamObject == null)
            {
                m_ParamObject = new CNaviParamsObj();
            }
            SizeChanged += CMyContentPage_SizeChanged;
        }

        ~CMyContentPage()
        {
            SizeChanged -= CMyContentPage_SizeChanged;
            CleanUp();
        }

        private void CMyContentPage_SizeChanged(object sender, EventArgs e)
        {
            // The flag is set only when a handler exists, so size changes before any subscription
            // do not use up the one-time OnLoaded.
            if (!m_bLoadedDone && OnLoaded != null)
            {
                m_bLoadedDone = true;
                OnLoaded(this, e);
            }
        }

        /// <summary>
        /// Virtual so derived pages can extend it; any exception thrown while unbinding or queueing
        /// is swallowed.
        /// </summary>
        public virtual void CleanUp()
        {
            try
            {
                UnapplyBindings();
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    if (OnLoaded != null)
                    {
                        foreach (var aOld in OnLoaded.GetInvocationList())
                        {
                            OnLoaded -= (EventHandler)aOld;
                        }
                        OnLoaded = null;
                    }
                });

            }
            catch { }
        }
    }
}
