/*
 * Completion callback that gives the product ID and the download type that finished.
 */
using System;

namespace VTA
{
    public delegate void DataProviderCompletedHandler(String sProductID, DownloadType aDLT);
}
