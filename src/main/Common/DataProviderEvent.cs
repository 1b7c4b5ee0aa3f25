/*
 * Event signature for data provider notifications; DataProviderEventFlags values are consecutive,
 * not bit flags, so match them by equality.
 */
namespace VTA
{
    public delegate void DataProviderEvent(object sender, DataProviderEventFlags EventType);
    
    public enum DataProviderEventFlags
    {
        None = 0,
        CatalogAvailable = 1,
        StoreListAvailableChanged = 2,
        StoreListPurchasedChanged = 3,
        ConnectivityChanged = 4,
        DownloadListChanged = 5,
    }
}
