/*
 * A Xamarin.Forms Grid with no row or column spacing that raises OnLoaded on its first size
 * change, applies the bindable Elevation to the native Android view, forwards touches from a
 * TouchEffect, and offers a ScreenShotDone event with a byte buffer to go with it. The touch
 * effect is attached when the grid gets a parent, if a touch subscriber already exists then.
 * Losing the parent, CleanUp or the finalizer queue RemoveHandler on the main thread, which
 * removes the effect and the subscribers. The constructor and finalizer report the grid to
 * App.DoHandleAppObjects with true and false.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using TouchTracking;

namespace VTA
{
    public class CMyGrid : Grid
    {
        public event ScreenShotDone ScreenShotDone;
        public event EventHandler OnLoaded;
        public event TouchActionEventHandler TouchActionEventHandler;

        /// <summary>
        /// Set after the first SizeChanged, so OnLoaded fires at most once per instance.
        /// </summary>
        private bool m_bLoadedDone;
        /// <summary>
        /// Cleared by the Elevation setter, so the next SizeChanged pushes a changed value to the
        /// native view.
        /// </summary>
        private bool m_bElevationSet;
        /// <summary>
        /// Only stored and returned by ScreenShot. Nothing in this class fills it or reads it.
        /// </summary>
        private byte[] m_ScreenShot;
        private TouchEffect m_aTouchEffect = null;

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object), typeof(CMyGrid), null, BindingMode.TwoWay);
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
            set { SetValue(m_Elevation, value); m_bElevationSet = false; }
            get { return (double)GetValue(m_Elevation); }
        }

        public byte[] ScreenShot
        {
            set { m_ScreenShot = value; }
            get { return m_ScreenShot; }
        }

        /// <summary>
        /// Spacing is set to zero here, so cells sit edge to edge unless a caller sets it again.
        /// </summary>
        public CMyGrid()
        {
            PropertyChanged += CMyGrid_PropertyChanged;
            SizeChanged += CMyGrid_SizeChanged;

            RowSpacing          = 0;
            ColumnSpacing       = 0;

            // Reports the new grid under App.AppObjects.Grids. The finalizer makes the matching
            // call with false.
            App.DoHandleAppObjects(App.AppObjects.Grids, true);
        }
        ~CMyGrid()
        {
            App.DoHandleAppObjects(App.AppObjects.Grids, false);
            PropertyChanged -= CMyGrid_PropertyChanged;
            SizeChanged -= CMyGrid_SizeChanged;
            CleanUp();
        }

        /// <summary>
        /// Can be called directly to drop the effect, all subscribers and the bindings without
        /// waiting for the finalizer. Unlike a detach, this removal is not skipped when the grid
        /// still has a parent.
        /// </summary>
        public void CleanUp()
        {
            RemoveHandler();
            UnapplyBindings();
        }

        /// <summary>
        /// Bridges the TouchEffect's TouchAction to this grid's event. It reads the current
        /// subscribers on each call.
        /// </summary>
        void TouchActionHandler(object s, TouchActionEventArgs a, TouchActionButtonType b)
        {
            if (TouchActionEventHandler != null)
            {
                TouchActionEventHandler(s, a, b);
            }
        }

        private void CMyGrid_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {

                if (e.PropertyName == "Parent")
                {
                    if (Parent != null)
                    {
                        // Adds only one effect. A touch subscriber added after attaching gets no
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
                        RemoveHandler(true);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// bDetached is true only on the parent-lost path. In that case the work is cancelled if a
        /// new parent has arrived before the main thread runs it.
        /// </summary>
        private void RemoveHandler(bool bDetached = false)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (bDetached && Parent != null)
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
                        // Unsubscribes each delegate and then nulls the field, so no subscriber of
                        // OnLoaded, ScreenShotDone or the touch event survives.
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
                    if (ScreenShotDone != null)
                    {
                        foreach (ScreenShotDone del in ScreenShotDone.GetInvocationList())
                        {
                            ScreenShotDone -= (ScreenShotDone)del;
                        }
                        ScreenShotDone = null;
                    }
                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
            });
        }

        private void CMyGrid_SizeChanged(object sender, System.EventArgs e)
        {
            try
            {
                if (m_bLoadedDone == false && OnLoaded != null)
                {
                    OnLoaded.Invoke(this, e);
                }
                m_bLoadedDone = true;
                // Pushes only non-zero values, and only once a renderer exists. Until then the
                // flag stays false and the next size change retries.
                if (Elevation != 0 && m_bElevationSet == false)
                {
                    var renderer = Platform.GetRenderer(this);
                    if (renderer != null)
                    {
                        renderer.View.Elevation = (float)Elevation;
                        m_bElevationSet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Called from outside to tell subscribers a screenshot finished. The grid passes itself as
        /// the only argument.
        /// </summary>
        public void InvokeScreenShotDone()
        {
            if (ScreenShotDone != null)
            {
                ScreenShotDone(this);
            }
        }
    }
}
