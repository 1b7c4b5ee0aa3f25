/*
 * Click callback that returns a Task so it can be awaited; invoking it with several handlers
 * attached yields only the last handler's Task.
 */
using System;

namespace VTA_UserControl
{
    public delegate System.Threading.Tasks.Task ProductBoxControlClicked(Object sender, Object aParam);
}
