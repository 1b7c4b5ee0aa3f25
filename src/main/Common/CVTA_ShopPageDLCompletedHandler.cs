/*
 * Completion callback for the shop page that gives the product type and the finished download
 * kind.
 */
using System;

namespace VTA
{
    public delegate void CVTA_ShopPageDLCompletedHandler(String sProductType, DownloadType aDLType);
}
