/*
 * Callback that passes the sender and the new render width and height.
 */
using System;

namespace VTA
{
    public delegate void RenderSizeChanged(Object sender, double dblWidth, double dblHeight);
}
