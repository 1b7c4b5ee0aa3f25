/*
 * Handler signature that passes the sender and whether the picker is now open.
 */
using System;

namespace VTA_UserControl
{
    public delegate void PickerControlStateChanged(Object sender, bool bIsOpen);
}
