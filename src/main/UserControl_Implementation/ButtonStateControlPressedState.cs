/*
 * Handler signature that passes the sender and an integer pressed state.
 */
using System;

namespace VTA_UserControl
{
    public delegate void ButtonStateControlPressedState(Object sender, int nState);
}
