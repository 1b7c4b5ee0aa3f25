// Stand-in for Xamarin.Forms (Platform.Android): Forms.Init, called by MainActivity before LoadApplication.
using Android.Content;
using Android.OS;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The activity Forms runs in.</summary>
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            IsInitialized = true;
        }
    }
}
