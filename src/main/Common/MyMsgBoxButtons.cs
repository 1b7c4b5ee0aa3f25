/*
 * Message box button flags; the combined members are OKCancel = 3 and YesNo = 12.
 */
using System;

namespace VTA
{
    [Flags]
    public enum MyMsgBoxButtons
    {
        OK = 1,
        Cancel = 2,
        OKCancel = OK + Cancel,
        Yes = 4,
        No = 8,
        YesNo = Yes + No,
    };
}
