/*
 * A StackLayout with zero spacing that adds three things: a one-time OnLoaded event, native
 * Android elevation and touch forwarding through a TouchEffect. The constructor reports the
 * instance to App under AppObjects.Stacks, and the finalizer reports its removal. The first
 * SizeChanged raises OnLoaded. Each SizeChanged also retries the elevation until a renderer
 * exists. Touch handling follows the parent: gaining a parent with touch subscribers attaches one
 * effect. Losing it defers cleanup to the main thread, which, if the view is still parentless,
 * detaches the effect and drops all touch and OnLoaded subscribers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Plugin.CurrentActivity;
using Android.App;
using Android.Views;
using TouchTracking;

namespace VTA
{
    public class CMyStackLayout : StackLayout
    {
        #region " OnLoaded Option"
        /// <summary>
        /// Set on the first SizeChanged and never reset. OnLoaded is raised at most once, so
        /// handlers added after the first size change are never called.
        /// </summary>
        private bool m_bLoadedDone = false;
        /// <summary>
        /// Raised from the first SizeChanged, when the layout has a size for the first time.
        /// </summary>
        public new event EventHandler OnLoaded;
        #endregion

        public new event TouchActionEventHandler TouchActionEventHandler;
        public void InvokeTouchActionEventHandler(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            TouchActionEventHandler?.Invoke(sender, args, button);
        }

        #region " TouchActionEventHandler Effekt"
        private TouchEffect m_aTouchEffect;
        #endregion

        /* Bindings Anfang
         ******************************************************************** */
        public object MyTag
        {
            get => GetValue(MyTagProperty);
            set => SetValue(MyTagProperty, value);
        }
        /* *******************************************************************
         * Bindings Ende
         */

        #region " Elevation"
        private bool m_bElevationSet = false;
        /// <summary>
        /// Default 0 means no native elevation is applied. The value is only pushed to the platform
        /// view in the SizeChanged handler.
        /// </summary>
        public static readonly BindableProperty m_Elevation = BindableProperty.Create(
                                                              propertyName: "Elevation",
                                                              returnType: typeof(double),
                                                              declaringType: typeof(CMyGrid),
                                                              defaultValue: (double)0,
                                                              defaultBindingMode: BindingMode.TwoWay,
                                                              propertyChanged: null,
                                                              propertyChanging: null,
                                                              validateValue: null,
                                                              coerceValue: null,
                                                              defaultValueCreator: null);
        /// <summary>
        /// Setting a value clears m_bElevationSet so the next SizeChanged applies it. For example,
        /// Elevation = 4 leads to renderer View.Elevation = 4f on the next size change.
        /// </summary>
        public double Elevation
        {
            set
            {
                SetValue(m_Elevation, value);
                this.m_bElevationSet = false;
            }
            get => (double)GetValue(m_Elevation);
        }
        #endregion

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create(
                                                                      propertyName: "MyTag",
                                                                      returnType: typeof(object),
                                                                      declaringType: typeof(CMyStackLayout),
                                                                      defaultValue: null,
                                                                      defaultBindingMode: BindingMode.TwoWay,
                                                                      propertyChanged: null,
                                                                      propertyChanging: null,
                                                                      validateValue: null,
                                                                      coerceValue: null,
                                                                      defaultValueCreator: null);




        /// <summary>
        /// Konstruktor
        /// </summary>
        public CMyStackLayout() : base()
        {
            this.PropertyChanged += CMyStackLayout_PropertyChanged;
            this.SizeChanged += CMyStackLayout_SizeChanged;
            this.Spacing = 0;

            // The constructor passes true and the finalizer passes false for the same
            // AppObjects.Stacks category.
            App.DoHandleAppObjects(App.AppObjects.Stacks, true);
        }

        /// <summary>
        /// Destruktor
        /// </summary>
        ~CMyStackLayout()
        {
            // Runs on the finalizer thread; RemoveHandler below therefore posts its work to the
            // main thread.
            App.DoHandleAppObjects(App.AppObjects.Stacks, false);

            this.PropertyChanged -= CMyStackLayout_PropertyChanged;
            this.SizeChanged -= CMyStackLayout_SizeChanged;
            this.RemoveHandler();
            this.UnapplyBindings();
        }


        #region " TouchActionEventHandler Effekt"

        private void TouchActionHandler(object s, TouchActionEventArgs a, TouchActionButtonType b)
        {
            TouchActionEventHandler?.Invoke(s, a, b);
        }

        private void CMyStackLayout_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "Parent")
                {
                    if (this.Parent != null)
                    {
                        // The null check stops a second effect from being added when the view is
                        // re-parented while one is still attached.
                        if (this.TouchActionEventHandler != null && this.m_aTouchEffect == null)
                        {
                            this.m_aTouchEffect = new TouchEffect();
                            this.m_aTouchEffect.TouchAction += TouchActionHandler;
                            this.Effects.Add(this.m_aTouchEffect);
                        }
                    }
                    else
                    {
                        this.RemoveHandler();
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        private void RemoveHandler()
        {
            // Deferred to the main thread because Effects and the events are also changed there,
            // and the finalizer calls this from another thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Parent is checked first: if the view was re-parented before this ran,
                    // nothing is detached and the existing effect keeps forwarding touches.
                    if (this.Parent != null)
                    {
                        return;
                    }
                    if (this.m_aTouchEffect != null)
                    {
                        this.m_aTouchEffect.TouchAction -= TouchActionHandler;
                        this.Effects.Remove(this.m_aTouchEffect);
                    }
                    this.m_aTouchEffect = null;

                    if (this.TouchActionEventHandler != null)
                    {
                        // Each delegate is removed from a copied invocation list, and then the
                        // field is set to null.
                        foreach (Delegate aDelegate in this.TouchActionEventHandler.GetInvocationList())
                        {
                            this.TouchActionEventHandler -= (TouchActionEventHandler)aDelegate;
                        }
                        this.TouchActionEventHandler = null;
                    }

                    // OnLoaded subscribers are dropped as well. m_bLoadedDone stays true, so they
                    // could not be raised again anyway.
                    if (this.OnLoaded != null)
                    {
                        foreach (Delegate aDelegate in this.OnLoaded.GetInvocationList())
                        {
                            this.OnLoaded -= (EventHandler)aDelegate;
                        }
                        this.OnLoaded = null;
                    }

                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
                return;
            });
        }
        #endregion


        private void CMyStackLayout_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                #region " OnLoaded Option"
                // OnLoaded is raised only on the first call, with the SizeChanged arguments passed
                // through. The flag is set even when there were no subscribers.
                if (!this.m_bLoadedDone)
                {
                    if (this.OnLoaded != null)
                    {
                        this.OnLoaded(this, e);
                    }
                }
                this.m_bLoadedDone = true;
                #endregion

                #region " Elevation Option"
                // Skips zero elevation and values already applied. Before the native view exists
                // the renderer is null, so the flag stays false and the next SizeChanged tries
                // again.
                if (this.Elevation != 0 && !this.m_bElevationSet)
                {
                    IVisualElementRenderer aRenderer = Platform.GetRenderer(this);
                    if (aRenderer != null)
                    {
                        aRenderer.View.Elevation = (float)this.Elevation;
                        this.m_bElevationSet = true;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        /// <summary>
        /// Public wrapper so code outside the class can force this layout to measure and arrange
        /// its children again.
        /// </summary>
        public void Invalidate()
        {
            this.InvalidateLayout();
        }
    }
}
