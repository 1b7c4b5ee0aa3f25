/*
 * Android side of the shared touch effect: on attach it picks the native view, finds the
 * TouchTracking.TouchEffect on the Forms element and subscribes to the view's Touch and LongClick
 * events. OnTouch maps each MotionEvent to a TouchActionType and a pointer position in screen
 * pixels, and FireEvent turns that position into view-relative and window-relative
 * device-independent points before calling OnTouchAction. A press also registers an App timer
 * under ID 321 whose callback, OnTimer, raises Holding; release and cancel remove that timer, and
 * a native long click raises Holding as well.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using TouchTracking;
using TouchTracking.Droid;
using Android.Views;
using Plugin.CurrentActivity;
using Plugin.Media;
using Xamarin.Essentials;
using static Android.Provider.CalendarContract;

using Android.Gestures;
using VTA;
using View = Android.Views.View;

[assembly: ExportEffect(typeof(TouchTracking.Droid.TouchEffect), "XamarinDocs.TouchEffect")]

namespace TouchTracking.Droid
{
    public class TouchEffect : PlatformEffect
    {
        View aView;

        Element aElement;

        TouchTracking.TouchEffect aTouchEffect;

        protected override void OnAttached()
        {
            // Renderers with no native Control (such as layouts) expose only the Container, so
            // touches are taken from that view.
            aView = (Control == null) ? Container : Control;

            aTouchEffect = (TouchTracking.TouchEffect)Element.Effects.FirstOrDefault(e => e is TouchTracking.TouchEffect);

            aElement = Element;

            if ((aTouchEffect != null) && (aView != null))
            {
                aView.Touch += OnTouch;

                // Android raises LongClick only for long-clickable views, so this flag must be set
                // for the Holding path below.
                aView.LongClickable = true;
                aView.LongClick += Control_LongClick;
            }
        }

        protected override void OnDetached()
        {
            // Removing a handler that was never added has no effect, so this also works when
            // OnAttached subscribed nothing.
            if (aView != null)
            {
                aView.Touch -= OnTouch;

                aView.LongClick -= Control_LongClick;
            }
        }


        private void Control_LongClick(object sender, View.LongClickEventArgs e)
        {
            // Holding carries id -1 and empty points; Handled is false when OnTouchAction declines
            // because the element is disabled or input transparent.
            e.Handled = aTouchEffect.OnTouchAction(aElement, 
                new TouchActionEventArgs(-1, 
                                        TouchActionType.Holding, 
                                        new Point(), 
                                        new Point(), 
                                        true), 
                TouchActionButtonType.None
                );

        }


        private void OnTimer(int nID)
        {
            // Drops the timer under the ID it was called with, then raises the same Holding event
            // as Control_LongClick.
            App.TimerRemoveObject(this, nID);

            aTouchEffect.OnTouchAction(aElement,
                new TouchActionEventArgs(-1,
                                        TouchActionType.Holding,
                                        new Point(),
                                        new Point(),
                                        true),
                TouchActionButtonType.None
                );
        }


        

        void OnTouch(object sender, View.TouchEventArgs args)
        {
            args.Handled = false;

            // This local shadows the aView field, so the screen position is taken from the view
            // that raised the event.
            View aView = sender as View;
            MotionEvent aMotionEvent = args.Event;


            aView.GetLocationOnScreen(twoIntArray);

            // Screen position is the view's screen origin plus the offset of the pointer at
            // ActionIndex; for a view at (100, 200) with GetX 10 and GetY 10 this gives (110,
            // 210).
            Point pointerLocation = new Point(twoIntArray[0] + aMotionEvent.GetX(aMotionEvent.ActionIndex),
                                            twoIntArray[1] + aMotionEvent.GetY(aMotionEvent.ActionIndex));

            TouchActionType touchActionType = TouchActionType.None;

            bool isInContact = false;

            switch (args.Event.ActionMasked)
            {
                case MotionEventActions.Down:
                case MotionEventActions.PointerDown:
                    touchActionType = TouchActionType.Pressed;
                    isInContact = true;
                    // Each press registers the hold timer under the fixed ID 321 that the release
                    // and cancel cases remove.
                    App.TimerAddObject(this, new MyTimerEvent(OnTimer), 1500, true, 321);
                    break;

                // Moving does not remove the hold timer, so a press held while dragging can still
                // raise Holding.
                case MotionEventActions.Move:
                    touchActionType = TouchActionType.Moved;
                    isInContact = true;
                    break;

                case MotionEventActions.Up:
                case MotionEventActions.PointerUp:
                    touchActionType = TouchActionType.Released;
                    // Removing the timer on release keeps Holding from arriving after the finger
                    // is lifted.
                    App.TimerRemoveObject(this, 321);
                    break;

                case MotionEventActions.Cancel:
                    touchActionType = TouchActionType.Cancelled;
                    App.TimerRemoveObject(this, 321);
                    break;

            }

            // Actions not listed above still reach FireEvent as None with isInContact false.
            args.Handled = FireEvent(touchActionType, pointerLocation, isInContact);
        }

        /// <summary>
        /// Scratch buffer that GetLocationOnScreen fills; OnTouch and FireEvent both reuse it, so
        /// each call overwrites the previous origin.
        /// </summary>
        int[] twoIntArray = new int[2];

        bool FireEvent(TouchActionType actionType, Point pointerLocation, bool isInContact)
        {
            try
            {
                aView.GetLocationOnScreen(twoIntArray);
                double x = pointerLocation.X - twoIntArray[0];
                double y = pointerLocation.Y - twoIntArray[1];
                // Subtracts the view origin and converts pixels to device-independent units; (110,
                // 210) with origin (100, 200) is (10, 10) px, or (5, 5) at density 2.
                Point pointInView = new Point(aView.Context.FromPixels(x), aView.Context.FromPixels(y));

                // The second point is measured against the current activity's decor view.
                CrossCurrentActivity.Current.Activity.Window.DecorView.GetLocationOnScreen(twoIntArray);

                x = pointerLocation.X - twoIntArray[0];
                y = pointerLocation.Y - twoIntArray[1];

                Point pointInScreen = new Point(aView.Context.FromPixels(x), aView.Context.FromPixels(y));

                return aTouchEffect.OnTouchAction(aElement,
                    new TouchActionEventArgs(-1, actionType, pointInView, pointInScreen, isInContact),
                    TouchActionButtonType.None
                    );
            }
            catch
            {

            }

            // Any exception in the conversion or the handler is swallowed and the touch is
            // reported as not handled.
            return false;
        }
    }
}
