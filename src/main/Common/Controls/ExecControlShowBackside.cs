/*
 * Handler signature that takes only the sender and signals that a control's back side should be
 * shown.
 */
using System;

namespace VTA_UserControl
{
    public delegate void ExecControlShowBackside(Object sender);
}
