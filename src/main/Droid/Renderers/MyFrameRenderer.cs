/*
 * Android renderer for CMyFrame, registered through the ExportRenderer attribute. It always turns
 * off child clipping when the element changes. On API 21 to 23 only, it also paints the background
 * as a rounded GradientDrawable and sets elevation from HasShadow, first when the element attaches
 * and again whenever BackgroundColor or HasShadow changes.
 */
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.FastRenderers;

[assembly: ExportRenderer(typeof(VTA.CMyFrame), typeof(VTA.Droid.MyFrameRenderer))]
namespace VTA.Droid
{
    public class MyFrameRenderer : Xamarin.Forms.Platform.Android.FastRenderers.FrameRenderer
    {
        private Context               m_Context;
        private Frame                 m_Frame;
        /// <summary>
        /// Read once per renderer; outside API 21 to 23, the background and elevation updates are
        /// skipped entirely.
        /// </summary>
        private readonly bool         m_bEnabled = Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop && Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.N;

        public MyFrameRenderer (Android.Content.Context context) : base(context)
        {
            m_Context = context;
        }

        protected override void OnElementChanged (ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);
            m_Frame = e.NewElement;
            // Runs on every element change at any API level, so children may draw past the frame's
            // bounds.
            SetClipChildren(false);
            if (m_bEnabled)
            {
                UpdateBackground();
                UpdateElevation();
            }
        }

        protected override void OnElementPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (m_bEnabled)
            {
                if (string.Equals(e.PropertyName, VisualElement.BackgroundColorProperty.PropertyName))
                    UpdateBackground();
                else if (string.Equals(e.PropertyName, Frame.HasShadowProperty.PropertyName))
                    UpdateElevation();
            }
        }

        private void UpdateBackground ()
        {
            // Both gradient stops use the same color, so the drawable is a solid fill with rounded
            // corners.
            int[] colors = new int[] { Element.BackgroundColor.ToAndroid(), Element.BackgroundColor.ToAndroid() };
            var gd = new GradientDrawable(GradientDrawable.Orientation.LeftRight, colors);
            gd.SetCornerRadius(Element.CornerRadius * 2); //Double the corner-radius to add "roundness" to shadow
            this.SetBackground(gd);
        }

        private void UpdateElevation ()
        {
            Elevation = Element.HasShadow ? 5 : 0;
        }
    }
}
