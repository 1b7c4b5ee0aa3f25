/*
 * Callback that passes the sender, the header element type that acted, and an untyped parameter.
 */
using System;

namespace VTA_UserControl
{
    public delegate void OnActionDone(Object sender, VTA.HeaderElementTypes type, Object param);
}
