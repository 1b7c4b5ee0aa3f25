/*
 * Bit flags for header elements, so several can be set in one value.
 */
using System;

namespace VTA
{
    /// <summary>
    /// Each member is a distinct power of two, so values are combined with | and tested with &amp;;
    /// for example, Back | Close gives 1 + 64 = 65.
    /// </summary>
    [Flags]
    public enum HeaderElementTypes
    {
        None = 0,
        Back = 1,
        Search = 2,
        SearchText = 4,
        SearchPressed = 8,
        HideMenu = 16,
        Menu = 32,
        Close = 64,
        Shop = 128,
        Home = 256,
        MenuWheel = 512,
        HideHeader = 1024,
        BackHome = 2048,
        InvisibleMenu = 4096
    }
}
