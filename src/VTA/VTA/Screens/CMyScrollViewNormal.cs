/*
 * A ScrollView that clips its content and passes touches from a TouchEffect on to its own
 * TouchActionEventHandler event. The effect is only attached when the view gets a parent while the
 * event already has subscribers. When the parent is cleared, RemoveHandler defers the cleanup to
 * the main thread. There it detaches that effect and, if the view still has no parent, drops every
 * subscriber. The finalizer unhooks the PropertyChanged handler and runs the same cleanup.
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

    public class CMyScrollViewNormal : ScrollView
    {
        /// <summary>
        /// Raised for each touch the attached effect reports. Subscribe before the view is added to
        /// a parent, because the effect is only created if this event has subscribers at that
        /// moment.
        /// </summary>
        public new event TouchActionEventHandler TouchActionEventHandler;
        /// <summary>
        /// Lets other code raise the event directly without going through the effect; does nothing
        /// when there are no subscribers.
        /// </summary>
        public void InvokeTouchActionEventHandler(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            TouchActionEventHandler?.Invoke(sender, args, button);
        }

        #region " TouchActionEventHandler Effekt"
        /// <summary>
        /// The effect attached by the Parent change handler, or null when none is attached.
        /// </summary>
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

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create(
                                                                      propertyName: "MyTag",
                                                                      returnType: typeof(object),
                                                                      declaringType: typeof(CMyScrollView),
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
        public CMyScrollViewNormal() : base()
        {
            this.PropertyChanged += CMyScrollViewNormal_PropertyChanged;
            this.IsClippedToBounds = true;
        }

        /// <summary>
        /// Destruktor
        /// </summary>
        ~CMyScrollViewNormal()
        {
            this.PropertyChanged -= CMyScrollViewNormal_PropertyChanged;

            // The finalizer runs off the UI thread, so RemoveHandler posts its work to the main
            // thread instead of touching Effects here.
            this.UnapplyBindings();
            RemoveHandler();
        }
        #region " TouchActionEventHandler Effekt"

        /// <summary>
        /// Passes the effect's sender, arguments and button through unchanged to this view's
        /// subscribers.
        /// </summary>
        private void TouchActionHandler(object s, TouchActionEventArgs a, TouchActionButtonType b)
        {
            TouchActionEventHandler?.Invoke(s, a, b);

        }
        private void CMyScrollViewNormal_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only parent changes matter: gaining a parent attaches the effect, losing one starts
            // the cleanup.
            if (e.PropertyName == "Parent")
            {
                if (this.Parent != null)
                {
                    if (this.TouchActionEventHandler != null)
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
        private void RemoveHandler()
        {
            // Captures the current effect before posting, so the deferred code removes exactly
            // this instance. The field is only cleared if no newer effect has replaced it in the
            // meantime.
            TouchEffect aTouchEffect = this.m_aTouchEffect;
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (aTouchEffect != null)
                    {
                        aTouchEffect.TouchAction -= TouchActionHandler;
                        this.Effects.Remove(aTouchEffect);
                    }
                    if (this.m_aTouchEffect == aTouchEffect)
                        this.m_aTouchEffect = null;

                    // If the view got a parent again before this ran, subscribers are kept; only
                    // the captured effect has been detached.
                    if (this.Parent != null)
                        return;

                    if (this.TouchActionEventHandler != null)
                    {
                        // GetInvocationList returns a copy, so removing delegates inside the loop
                        // does not disturb the iteration.
                        foreach (Delegate aDelegate in this.TouchActionEventHandler.GetInvocationList())
                        {
                            this.TouchActionEventHandler -= (TouchActionEventHandler)aDelegate;
                        }
                        this.TouchActionEventHandler = null;
                    }
                }
                catch (Exception ex)
                {
                    // Errors inside the main-thread callback go to App.HandleError rather than
                    // escaping into the dispatcher.
                    App.HandleError(ex);
                }
                return;
            });
        }
        #endregion
    }
}
