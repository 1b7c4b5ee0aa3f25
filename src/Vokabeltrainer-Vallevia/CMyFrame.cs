/*
 * A Frame that adds a bindable tag, an Elevation pushed to the Android native view, touch
 * forwarding through a TouchEffect, and events for first layout and for every size change. When
 * Parent becomes non-null and TouchActionEventHandler already has subscribers, a TouchEffect is
 * attached and its TouchAction calls are relayed. When Parent becomes null, RemoveHandler removes
 * the effect and clears all three events on the main thread. The constructor and the finalizer
 * call App.DoHandleAppObjects for Frames with true and false respectively.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using TouchTracking;

namespace VTA
{
    public class CMyFrame : Frame
    {
        #region PropertyName get/set

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object),
                                                                 typeof(CMyFrame), default(object), BindingMode.TwoWay);

        public event EventHandler OnLoaded;
        public event EventHandler OnSizeChanged;
        public event TouchActionEventHandler TouchActionEventHandler;

        /// <summary>
        /// Lets outside code raise TouchActionEventHandler with the same arguments a touch from the
        /// effect would pass.
        /// </summary>
        public void InvokeTouchActionEventHandler(object sender,
                                                  TouchActionEventArgs args,
                                                  TouchActionButtonType button)
        {
            TouchActionEventHandler?.Invoke(sender, args, button);

        }

        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public static readonly BindableProperty m_Elevation = BindableProperty.Create("Elevation", typeof(double),
                                                              typeof(CMyGrid), 0.0, BindingMode.TwoWay);

        private bool m_bElevationSet;
        /// <summary>
        /// Setting a value clears m_bElevationSet, so the new value reaches the native view on the
        /// next SizeChanged, not at once.
        /// </summary>
        public double Elevation
        {
            get { return (double)GetValue(m_Elevation); }
            set
            {
                SetValue(m_Elevation, value);
                m_bElevationSet = false;
            }
        }
        #endregion

        private bool m_bLoadedDone;
        private TouchEffect m_aTouchEffect;

        public CMyFrame()
        {
            PropertyChanged += CMyFrame_PropertyChanged;
            SizeChanged += CMyFrame_SizeChanged;
            App.DoHandleAppObjects(App.AppObjects.Frames, true);
        }

        /// <summary>
        /// Reports the frame as gone, detaches both handlers, then queues the same cleanup used
        /// when the frame loses its parent.
        /// </summary>
        ~CMyFrame()
        {
            App.DoHandleAppObjects(App.AppObjects.Frames, false);
            SizeChanged -= CMyFrame_SizeChanged;
            PropertyChanged -= CMyFrame_PropertyChanged;
            RemoveHandler();
            UnapplyBindings();
        }

        private void TouchActionHandler(object s, TouchActionEventArgs a, TouchActionButtonType b)
        {
            TouchActionEventHandler?.Invoke(s, a, b);
        }

        /// <summary>
        /// The effect is created only if touch subscribers exist when Parent is set. Subscribing
        /// later delivers no touches until the frame is parented again. The null check on
        /// m_aTouchEffect keeps repeated parent changes from adding a second effect.
        /// </summary>
        private void CMyFrame_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "Parent")
                {
                    if (this.Parent != null)
                    {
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
            catch (Exception x)
            {
                App.HandleError(x);
            }
        }

        /// <summary>
        /// The work is posted to the main thread. Parent is checked when the posted action runs, so
        /// if the frame has been given a parent again by then, nothing is removed. Unsubscribing
        /// each delegate and then setting the event to null leaves every event empty. Errors go to
        /// App.HandleError.
        /// </summary>
        private void RemoveHandler()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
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
                        foreach (var aOld in TouchActionEventHandler.GetInvocationList())
                        {
                            TouchActionEventHandler -= (TouchActionEventHandler)aOld;
                        }
                        TouchActionEventHandler = null;
                    }
                    if (OnLoaded != null)
                    {
                        foreach (var aOld in OnLoaded.GetInvocationList())
                        {
                            OnLoaded -= (EventHandler)aOld;
                        }
                        OnLoaded = null;
                    }
                    if (OnSizeChanged != null)
                    {
                        foreach (var aOld in OnSizeChanged.GetInvocationList())
                        {
                            OnSizeChanged -= (EventHandler)aOld;
                        }
                        OnSizeChanged = null;
                    }
                }
                catch (Exception x)
                {
                    App.HandleError(x);
                }
            });
        }
        /// <summary>
        /// On each size change this raises OnLoaded once (the first time only), then applies
        /// Elevation, then raises OnSizeChanged. An Elevation of 0.0 is never pushed. If no
        /// renderer exists yet, m_bElevationSet stays false and the next size change tries again. A
        /// value of 4.0 becomes 4f on the native view.
        /// </summary>
        private void CMyFrame_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                if (!m_bLoadedDone && OnLoaded != null)
                {
                    OnLoaded(this, e);
                }
                m_bLoadedDone = true;
                if (Elevation != 0.0 && !m_bElevationSet)
                {
                    IVisualElementRenderer aRend = Xamarin.Forms.Platform.Android.Platform.GetRenderer(this);
                    if (aRend != null)
                    {
                        aRend.View.Elevation = (float)Elevation;
                        m_bElevationSet = true;
                    }
                }
                OnSizeChanged?.Invoke(this, e);
            }
            catch (Exception x)
            {
                App.HandleError(x);
            }
        }

        /// <summary>
        /// Raises only OnSizeChanged, with new EventArgs, and skips the OnLoaded and elevation
        /// steps.
        /// </summary>
        public void InvokeSizeChanged()
        {
            OnSizeChanged?.Invoke(this, new EventArgs());
        }
    }
}
