/*
 * Message box results, with explicit values that are not contiguous: 0, 1, 2, 6, 7.
 */
namespace VTA
{
    public enum MyMsgBoxResults
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }
}
