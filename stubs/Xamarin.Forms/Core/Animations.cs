// Stand-in for Xamarin.Forms (Core): ViewExtensions (FadeTo, TranslateTo, ...) and AnimationExtensions.Animate.
// Animations do not run over time: they end at their end value, posted through Device.BeginInvokeOnMainThread
// (so code right after the call runs first, as with a real animation), and their tasks complete then.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface IAnimatable
    {
        void BatchBegin();
        void BatchCommit();
    }

    public static class ViewExtensions
    {
        static Task<bool> Finish(VisualElement view, Action setEnd)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    setEnd();
                    // The result is always false here, because nothing can interrupt the end
                    // value; in Xamarin.Forms these tasks give true when the animation was
                    // cancelled.
                    tcs.SetResult(false);
                }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.Opacity = opacity);

        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null) =>
            Finish(view, () => { view.TranslationX = x; view.TranslationY = y; });

        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.Scale = scale);

        public static Task<bool> ScaleXTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.ScaleX = scale);

        public static Task<bool> ScaleYTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.ScaleY = scale);

        public static Task<bool> RelScaleTo(this VisualElement view, double dscale, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.Scale += dscale);

        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.Rotation = rotation);

        public static Task<bool> RelRotateTo(this VisualElement view, double drotation, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.Rotation += drotation);

        public static Task<bool> RotateXTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.RotationX = rotation);

        public static Task<bool> RotateYTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.RotationY = rotation);

        public static Task<bool> LayoutTo(this VisualElement view, Rectangle bounds, uint length = 250, Easing easing = null) =>
            Finish(view, () => view.Layout(bounds));

        /// <summary>
        /// Empty in this stub, whereas Xamarin.Forms aborts the view's running animations here;
        /// because every animation above is already posted to end on the main thread, a pending one
        /// still applies its end value and completes after this call.
        /// </summary>
        public static void CancelAnimations(this VisualElement view) { }
    }

    public static class AnimationExtensions
    {
        static readonly HashSet<string> s_Running = new HashSet<string>();

        static string Key(IAnimatable self, string name) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(self) + ":" + name;

        /// <summary>Calls callback with the end value, then finished(end, false); repeat is asked once and ignored (no endless loops).</summary>
        public static void Animate(this IAnimatable self, string name, Action<double> callback, double start, double end, uint rate = 16,
            uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
        {
            string key = Key(self, name);
            s_Running.Add(key);
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!s_Running.Contains(key)) return;
                s_Running.Remove(key);
                callback?.Invoke(end);
                finished?.Invoke(end, false);
            });
        }

        public static void Animate(this IAnimatable self, string name, Action<double> callback, uint rate = 16, uint length = 250,
            Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null) =>
            Animate(self, name, callback, 0d, 1d, rate, length, easing, finished, repeat);

        public static bool AbortAnimation(this IAnimatable self, string handle) => s_Running.Remove(Key(self, handle));

        public static bool AnimationIsRunning(this IAnimatable self, string handle) => s_Running.Contains(Key(self, handle));
    }
}
