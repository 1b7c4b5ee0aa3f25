/*
 * Handler signature that takes only the sender for a back action.
 */
using System;

namespace VTA_UserControl
{
    public delegate void OnBack(Object sender);
}
