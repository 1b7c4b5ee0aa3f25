// Stand-in for Plugin.CurrentActivity: the activity the app currently runs in.
using Android.App;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }

        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        private sealed class CurrentActivityImplementation : ICurrentActivity
        {
            public Activity Activity { get; set; }

            /// <summary>
            /// The bundle is ignored, and unlike the plugin, later activities are not tracked.
            /// </summary>
            public void Init(Activity activity, Bundle bundle)
            {
                Activity = activity;
            }
        }
    }
}
