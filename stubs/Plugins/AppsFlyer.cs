// Stand-in for the AppsFlyer SDK binding (Com.Appsflyer): attribution events. The stand-in device sends nothing.
using System.Collections.Generic;

namespace Com.Appsflyer
{
    public class AppsFlyerLib
    {
        public static AppsFlyerLib Instance { get; } = new AppsFlyerLib();

        public void LogEvent(Android.Content.Context context, string eventName, IDictionary<string, Java.Lang.Object> eventValues)
        {
        }
    }
}
