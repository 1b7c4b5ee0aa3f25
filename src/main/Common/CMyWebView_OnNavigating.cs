/*
 * Callback signature for a web view navigation that passes only the target URL string.
 */
using System;

namespace VTA
{
    public delegate void CMyWebView_OnNavigating(String sURL);
}
