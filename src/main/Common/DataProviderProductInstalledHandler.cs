/*
 * Callback that gives the ID of a product that was installed.
 */
using System;

namespace VTA
{
    public delegate void DataProviderProductInstalledHandler(String sProductID);
}
