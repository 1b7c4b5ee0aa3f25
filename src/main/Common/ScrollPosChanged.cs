/*
 * Callback that passes the sender and the horizontal and vertical scroll positions as doubles.
 */
using System;

namespace VTA
{
    public delegate void ScrollPosChanged(Object sender, double nPosX, double nPosY);
}
