/*
 * Android label renderer registered for CMyLabel; it keeps the base rendering and only adds a text
 * refresh when a child's drawable state changes.
 */
using System;
using Android.Content;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Views;

[assembly: ExportRenderer(typeof(VTA.CMyLabel), typeof(VTA.Droid.LabelRenderer))]
namespace VTA.Droid
{
    public class LabelRenderer : Xamarin.Forms.Platform.Android.LabelRenderer
    {
        public LabelRenderer(Context context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            Label label = e.NewElement;
        }

        void Element_SizeChanged(object sender, EventArgs e)
        {
        }

        public override void ChildDrawableStateChanged(Android.Views.View child)
        {
            base.ChildDrawableStateChanged(child);
            // Assigning the native TextView's text to itself sets it again, which prompts a fresh
            // layout and redraw.
            Control.Text = Control.Text;
        }
    }
}
