/*
 * Download progress callback with the sender, product ID and progress as a double.
 */
using System;

namespace VTA
{
    public delegate void DownloadProgressHandler(Object sender, string sProductID, double dblProgress);
}
