/*
 * A Xamarin.Forms ContentView that raises OnLoaded on its first size change, applies the bindable
 * Elevation to the native Android view, and forwards touches from a TouchEffect through its own
 * TouchActionEventHandler event. The touch effect is attached when the view gets a parent, and
 * only if a touch subscriber is already registered at that moment. When the parent goes back to
 * null, RemoveHandler runs on the main thread and removes the effect and every subscriber of the
 * three events.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using TouchTracking;

namespace VTA
{
    public class CMyContentView : ContentView
    {
        public event EventHandler OnLoaded;
        public event EventHandler OnSizeChanged;
        public event TouchActionEventHandler TouchActionEventHandler;

        /// <summary>
        /// Set after the first SizeChanged, so OnLoaded fires at most once per instance.
        /// </summary>
        private bool m_bLoadedDone;
        /// <summary>
        /// True once Elevation has reached the native view. The Elevation setter clears it, so the
        /// next size change applies a new value again.
        /// </summary>
        private bool m_bElevationSet;
        private TouchEffect m_aTouchEffect = null;

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object), typeof(CMyContentView), null, BindingMode.TwoWay);
        public static readonly BindableProperty m_Elevation = BindableProperty.Create("Elevation", typeof(double), typeof(CMyGrid), 0.0d, BindingMode.TwoWay);

        /// <summary>
        /// Lets outside code raise the touch event as if the effect had reported it.
        /// </summary>
        public void InvokeTouchActionEventHandler(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            if (TouchActionEventHandler != null)
            {
                TouchActionEventHandler(sender, args, button);
            }
        }

        public object MyTag
        {
            set { SetValue(MyTagProperty, value); }
            get { return GetValue(MyTagProperty); }
        }

        public double Elevation
        {
            // Clearing the flag makes the new value take effect on the next SizeChanged, not right
            // away.
            set { SetValue(m_Elevation, value); m_bElevationSet = false; }
            get { return (double)GetValue(m_Elevation); }
        }

        public CMyContentView()
        {
            SizeChanged += CMyContentView_SizeChanged;
            PropertyChanged += CMyContentVieww_PropertyChanged;
        }

        ~CMyContentView()
        {
            SizeChanged -= CMyContentView_SizeChanged;
            PropertyChanged -= CMyContentVieww_PropertyChanged;
            RemoveHandler();
            UnapplyBindings();
        }

        /// <summary>
        /// Bridges the TouchEffect's TouchAction to this view's event. It reads the current
        /// subscribers on each call, so handlers added later still receive touches.
        /// </summary>
        void TouchActionHandler(object s, TouchActionEventArgs a, TouchActionButtonType b)
        {
            if (TouchActionEventHandler != null)
            {
                TouchActionEventHandler(s, a, b);
            }
        }

        private void CMyContentVieww_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {

                if (e.PropertyName == "Parent")
                {
                    if (Parent != null)
                    {
                        // The m_aTouchEffect null check stops a second effect being added on
                        // re-parenting. A handler subscribed after the view is attached gets no
                        // effect until the next attach.
                        if (TouchActionEventHandler != null && m_aTouchEffect == null)
                        {
                            m_aTouchEffect = new TouchEffect();
                            m_aTouchEffect.TouchAction += TouchActionHandler;
                            Effects.Add(m_aTouchEffect);
                        }
                    }
                    else
                    {
                        RemoveHandler();
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Posted to the main thread because it changes Effects, which belong to the UI.
        /// </summary>
        private void RemoveHandler()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // The view may have been given a new parent before this posted action runs. In
                    // that case the effect and the subscribers are kept.
                    if (Parent != null)
                    {
                        return;
                    }
                    if (m_aTouchEffect != null)
                    {
                        m_aTouchEffect.TouchAction -= TouchActionHandler;
                        Effects.Remove(m_aTouchEffect);
                    }
                    m_aTouchEffect = null;
                    if (TouchActionEventHandler != null)
                    {
                        // Removes each delegate one by one and then sets the field to null, which
                        // leaves the event with no subscribers.
                        foreach (TouchActionEventHandler del in TouchActionEventHandler.GetInvocationList())
                        {
                            TouchActionEventHandler -= (TouchActionEventHandler)del;
                        }
                        TouchActionEventHandler = null;
                    }
                    if (OnLoaded != null)
                    {
                        foreach (EventHandler del in OnLoaded.GetInvocationList())
                        {
                            OnLoaded -= (EventHandler)del;
                        }
                        OnLoaded = null;
                    }
                    if (OnSizeChanged != null)
                    {
                        foreach (EventHandler del in OnSizeChanged.GetInvocationList())
                        {
                            OnSizeChanged -= (EventHandler)del;
                        }
                        OnSizeChanged = null;
                    }
                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
            });
        }

        private void CMyContentView_SizeChanged(object sender, System.EventArgs e)
        {
            try
            {
                if (m_bLoadedDone == false && OnLoaded != null)
                {
                    OnLoaded.Invoke(this, e);
                }
                m_bLoadedDone = true;
                // Applies only non-zero values and only once a native renderer exists. Without a
                // renderer the flag stays false, and the next SizeChanged tries again.
                if (Elevation != 0 && m_bElevationSet == false)
                {
                    var renderer = Platform.GetRenderer(this);
                    if (renderer != null)
                    {
                        // Writes the value straight onto the Android view as a float.
                        renderer.View.Elevation = (float)Elevation;
                        m_bElevationSet = true;
                    }
                }
                // Runs on every size change, after OnLoaded on the first one.
                if (OnSizeChanged != null)
                {
                    OnSizeChanged.Invoke(this, e);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Raises OnSizeChanged without an actual size change. It sends fresh empty EventArgs and
        /// does not touch the load or elevation logic.
        /// </summary>
        public void InvokeSizeChanged()
        {
            if (OnSizeChanged != null)
            {
                OnSizeChanged.Invoke(this, new EventArgs());
            }
        }

    }
}
