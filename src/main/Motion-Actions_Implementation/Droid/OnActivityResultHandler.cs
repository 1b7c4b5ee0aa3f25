/*
 * Callback type receiving a path string and an activity request code.
 */
using System;

namespace VTA.Droid
{
    public delegate void OnActivityResultHandler(String sPath, int nRequestCode);
}
