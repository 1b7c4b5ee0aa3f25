/*
 * Timer callback that receives only the integer nID.
 */
namespace VTA
{
    public delegate void MyTimerEvent(int nID);
}
