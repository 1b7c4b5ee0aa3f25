/*
 * Touch tracking types: the button involved, with None = 0; the phase of a touch action, from
 * Entered to Holding; and the handler signature that receives the args and the button.
 */
namespace TouchTracking
{
    public enum TouchActionButtonType
    {
        None = 0,
        Left = 1,
        Middle = 2,
        Right = 3
    }

    public enum TouchActionType
    {
        None = 0,
        Entered = 1,
        Pressed = 2,
        Moved = 3,
        Released = 4,
        Exited = 5,
        Cancelled = 6,
        Holding = 7
    }

    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args, TouchActionButtonType button);
}
