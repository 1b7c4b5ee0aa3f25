/*
 * Callback signature that reports an internet status change as a sender plus a connected flag.
 */
namespace VTA
{
    public delegate void CCheckInternet_StatusChanged(object sender, bool bConnected);
}
