/*
 * Handler signature that takes only the sender once an update is done.
 */
using System;

namespace VTA
{
    public delegate void UpdateDone(Object sender);
}
