/*
 * Shared touch effect that resolves to the platform effect registered as
 * "XamarinDocs.TouchEffect". Platform code reports each touch through OnTouchAction, which
 * forwards it to TouchAction subscribers only while the element is enabled and not input
 * transparent. It returns whether the touch was forwarded. On detach the subscriber list is
 * cleared on the main thread.
 */
using System;
using System.Net.NetworkInformation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TouchTracking
{
    // Touch-tracking effect
    public class TouchEffect : RoutingEffect
    {
        // Raised when touch action has occurred
        public event TouchActionEventHandler TouchAction;

        // Constructor calls base-class constructor
        public TouchEffect() : base("XamarinDocs.TouchEffect")
        {
        }

        // Public method to call OnTouchAction protected method
        public bool OnTouchAction(Element element, TouchActionEventArgs args, TouchActionButtonType button)
        {
            if (element != null)
            {
                // The cast throws InvalidCastException for an element that is not a VisualElement;
                // true is returned even when nobody subscribes.
                if (((VisualElement)element).IsEnabled && !((VisualElement)element).InputTransparent)
                {
                    TouchAction?.Invoke(element, args, button);
                    return true;
                }
            }
            return false;
        }

        protected override void OnDetached()
        {
            base.OnDetached();
            try
            {
                // Clearing is posted to the main thread, so handlers can still run until the
                // posted action executes.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (TouchAction != null)
                    {
                        //Remove all event handlers now
                        foreach (TouchActionEventHandler del in TouchAction.GetInvocationList())
                        {
                            TouchAction -= del;
                        }
                        TouchAction = null;
                    }
                });
            }
            catch 
            {
            }
        }
    }

    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location, Point globallocation, bool isInContact)
        {
            Id = id;
            Type = type;
            Location = location;
            this.globalLocation = globallocation;
            IsInContact = isInContact;
        }

        public long Id { private set; get; }

        /// <summary>
        /// Type is publicly settable, unlike the other properties.
        /// </summary>
        public TouchActionType Type { set; get; }

        public Point Location { private set; get; }

        public Point globalLocation { private set; get; }

        public bool IsInContact { private set; get; }
    }

}
