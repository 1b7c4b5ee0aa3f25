/*
 * Download completion callback with the sender, product ID, download kind and a success flag.
 */
using System;

namespace VTA
{
    public delegate void DownloadCompletedHandler(Object sender, String sProductID, DownloadType DLType, bool bSuccess);
}
