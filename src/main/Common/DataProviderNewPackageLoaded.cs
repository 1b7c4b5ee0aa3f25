/*
 * Callback that gives the ID of a product whose new package was loaded.
 */
namespace VTA
{
    public delegate void DataProviderNewPackageLoaded(string sProductID);
}
