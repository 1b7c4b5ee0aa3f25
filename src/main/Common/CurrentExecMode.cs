/*
 * Current exercise mode; None is -1, so a default of 0 means WarmUp, not None.
 */
namespace VTA
{
    public enum CurrentExecMode
    {
        None = -1,
        WarmUp = 0,
        Training = 1,
        Battle = 2,
    }
}
