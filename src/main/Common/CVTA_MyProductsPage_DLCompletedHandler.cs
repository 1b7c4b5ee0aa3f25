/*
 * Completion callback for the my-products page that gives the product type and the finished
 * download kind.
 */
using System;

namespace VTA
{
    public delegate void CVTA_MyProductsPageDLCompletedHandler(String sProductType, DownloadType aDLType);
}
