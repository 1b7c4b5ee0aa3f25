/*
 * Handler signature that takes only the sender when a screenshot is done.
 */
using System;

namespace VTA
{
    public delegate void ScreenShotDone(Object sender);
}
