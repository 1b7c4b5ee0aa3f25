/*
 * Handler signature that passes the sender and the search text.
 */
using System;

namespace VTA_UserControl
{
    public delegate void OnSearch(Object sender, string text);
}
