/*
 * Callback that passes the sender and the index of the first visible item.
 */
using System;

namespace VTA
{
    public delegate void GetFirstVisibleIndex(Object sender, int nIdx);
}
