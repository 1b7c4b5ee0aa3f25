// Stand-in for Lottie.Forms: the animation view (an Xamarin.Forms View) with the bindable properties VTA sets.
// Nothing is drawn; a non-looping animation finishes at once, a looping one runs until paused.
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty = BindableProperty.Create(nameof(Animation), typeof(string), typeof(AnimationView), null,
            propertyChanged: (b, o, n) => ((AnimationView)b).OnAnimationChanged());

        public static readonly BindableProperty LoopProperty = BindableProperty.Create(nameof(Loop), typeof(bool), typeof(AnimationView), false);

        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), true);

        /// <summary>Name of the animation file (a Lottie JSON asset).</summary>
        public string Animation
        {
            get { return (string)GetValue(AnimationProperty); }
            set { SetValue(AnimationProperty, value); }
        }

        public bool Loop
        {
            get { return (bool)GetValue(LoopProperty); }
            set { SetValue(LoopProperty, value); }
        }

        public bool AutoPlay
        {
            get { return (bool)GetValue(AutoPlayProperty); }
            set { SetValue(AutoPlayProperty, value); }
        }

        public bool IsAnimating { get; private set; }

        public void Play()
        {
            IsAnimating = Loop;
        }

        public void Pause()
        {
            IsAnimating = false;
        }

        private void OnAnimationChanged()
        {
            if (AutoPlay)
            {
                Play();
            }
        }
    }
}
