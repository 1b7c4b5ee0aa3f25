/*
 * Callback that gives the ID of a product whose package was updated.
 */
using System;

namespace VTA
{
    public delegate void DataProviderPackageupdatedHandler(String sProductID);
}
