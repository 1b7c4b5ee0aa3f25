/*
 * Handler signature that passes the sender and the switch's new on state.
 */
using System;

namespace VTA_UserControl
{
    public delegate void ToggleSwitchControlToggled(Object sender, bool bOn);
}
