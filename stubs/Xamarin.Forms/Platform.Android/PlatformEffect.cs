// Stand-in for Xamarin.Forms (Platform.Android): PlatformEffect, the Android half of an effect, working on the
// element's native views; and the platform step that attaches it.
using Android.Views;

namespace Xamarin.Forms.Platform.Android
{
    public abstract class PlatformEffect : Effect
    {
        /// <summary>The native view that holds the element.</summary>
        public ViewGroup Container { get; private set; }

        /// <summary>The element's native control, if it has one apart from the container.</summary>
        public global::Android.Views.View Control { get; private set; }

        /// <summary>What the platform (Launcher) does for an effect it resolved: bind it to the element and its native views, then attach it.</summary>
        public void AttachTo(Element element, ViewGroup container, global::Android.Views.View control)
        {
            Element = element;
            Container = container;
            Control = control;
            SendAttached();
        }
    }
}
