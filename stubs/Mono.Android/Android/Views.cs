// Stand-in for Mono.Android (Android.Views): View/ViewGroup with touch and long-click, MotionEvent, the activity's
// Window with its status-bar settings. Input arrives the way Android delivers it: DispatchTouchEvent / PerformLongClick.
using System;
using Android.Content;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        private int m_nLeft;
        private int m_nTop;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public float Elevation { get; set; }

        public bool LongClickable { get; set; }

        public bool NestedScrollingEnabled { get; set; }

        public StatusBarVisibility SystemUiVisibility { get; set; }

        public Android.Graphics.Drawables.Drawable Background { get; private set; }

        public int MeasuredWidth { get; private set; }

        public int MeasuredHeight { get; private set; }

        public event EventHandler<TouchEventArgs> Touch;

        public event EventHandler<LongClickEventArgs> LongClick;

        public void SetBackground(Android.Graphics.Drawables.Drawable background)
        {
            Background = background;
        }

        /// <summary>Places the view on the screen (pixels); GetLocationOnScreen reports the top-left corner.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            // The r and b arguments are dropped, so layout gives the view no width or height in
            // this stub. Android records all four edges.
            m_nLeft = l;
            m_nTop = t;
        }

        public void GetLocationOnScreen(int[] location)
        {
            location[0] = m_nLeft;
            location[1] = m_nTop;
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // The arguments are stored unchanged as the measured sizes. Android reads them as
            // MeasureSpec values, each packing a mode and a size, and lets OnMeasure pick the
            // sizes.
            MeasuredWidth = widthMeasureSpec;
            MeasuredHeight = heightMeasureSpec;
        }

        /// <summary>Delivers a touch to the view's Touch handlers; true if one handled it.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            TouchEventArgs aArgs = new TouchEventArgs(true, e);
            EventHandler<TouchEventArgs> aHandler = Touch;
            // With no Touch handler this stub reports the touch as unhandled. Android would still
            // offer it to the view's own OnTouchEvent.
            if (aHandler == null)
            {
                return false;
            }
            aHandler(this, aArgs);
            return aArgs.Handled;
        }

        /// <summary>A long press on a long-clickable view; true if a LongClick handler handled it.</summary>
        public bool PerformLongClick()
        {
            EventHandler<LongClickEventArgs> aHandler = LongClick;
            if (!LongClickable || aHandler == null)
            {
                return false;
            }
            LongClickEventArgs aArgs = new LongClickEventArgs(true);
            aHandler(this, aArgs);
            return aArgs.Handled;
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }

        public bool ClipChildren { get; private set; } = true;

        public void SetClipChildren(bool clipChildren)
        {
            ClipChildren = clipChildren;
        }

        public virtual void ChildDrawableStateChanged(View child)
        {
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
    }

    /// <summary>One touch event (single pointer), coordinates in pixels relative to the view.</summary>
    public sealed class MotionEvent : Java.Lang.Object
    {
        private readonly float m_fX;
        private readonly float m_fY;

        private MotionEvent(MotionEventActions action, float x, float y)
        {
            ActionMasked = action;
            m_fX = x;
            m_fY = y;
        }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            // downTime, eventTime and metaState are ignored. The event has one pointer only, so
            // ActionIndex is always 0 and GetX/GetY ignore their index.
            return new MotionEvent(action, x, y);
        }

        public MotionEventActions ActionMasked { get; }

        public int ActionIndex => 0;

        public float GetX(int pointerIndex) => m_fX;

        public float GetY(int pointerIndex) => m_fY;
    }

    [Flags]
    public enum WindowManagerFlags
    {
        TranslucentStatus = 0x04000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    [Flags]
    public enum StatusBarVisibility
    {
        Visible = 0,
    }

    /// <summary>The activity's window: its flags, status-bar colour and the root (decor) view.</summary>
    public class Window : Java.Lang.Object
    {
        internal Window(Context context)
        {
            DecorView = new ViewGroup(context);
        }

        public View DecorView { get; }

        public WindowManagerFlags Flags { get; private set; }

        public Android.Graphics.Color StatusBarColor { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Flags &= ~flags;
        }

        public void SetStatusBarColor(Android.Graphics.Color color)
        {
            StatusBarColor = color;
        }
    }
}

namespace Android.Views.InputMethods
{
    /// <summary>Only here so that src's stray `using Android.Views.InputMethods;` compiles.</summary>
    public sealed class InputMethodManager : Java.Lang.Object
    {
    }
}
