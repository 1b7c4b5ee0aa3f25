/*
 * Handler signature that passes the sender and whether the search is now visible.
 */
using System;

namespace VTA_UserControl
{
    public delegate void OnSearchShowHide(Object sender, bool IsVisible);
}
