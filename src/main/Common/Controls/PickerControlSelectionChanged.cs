/*
 * Handler signature that passes the sender and the newly selected item as an untyped object.
 */
using System;

namespace VTA_UserControl
{
    public delegate void PickerControlSelectionChanged(Object sender, Object aItem);
}
