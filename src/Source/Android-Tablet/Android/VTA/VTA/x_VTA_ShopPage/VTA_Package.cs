using System;

namespace VTA
{
    /// <summary>
    /// Öffnet ein installiertes Produkt aus dem Shop: Paket laden, dann zur Inhaltsauswahl
    /// (wie "open"/"continue" in VTA_MyProductsPage).
    /// </summary>
    public static class VTA_Package
    {
        public static void ActivatePackage(string sProductID, int nOrientation, int nOrientationBefore = 0, bool bContinue = false)
        {
            try
            {
                if (App.DataProvider.LoadPackage(sProductID))
                {
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_PackageSelectedForLearning, sProductID);

                    App.Navigate(App.DataProvider.IsVBTA ? PageType.VTA_Verben_ContentSelectionPage : PageType.VTA_ContentSelectionPage, new CNaviParamsObj() { sItemID = sProductID });
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
    }
}
