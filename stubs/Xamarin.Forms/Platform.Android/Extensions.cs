// Stand-in for Xamarin.Forms (Platform.Android): the colour and pixel conversions VTA's renderers and effect use.
using System;
using Android.Content;

namespace Xamarin.Forms.Platform.Android
{
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return global::Android.Graphics.Color.Argb(ToByte(self.A), ToByte(self.R), ToByte(self.G), ToByte(self.B));
        }

        // Color.Default has -1 components: they give 0
        private static int ToByte(double value)
        {
            return (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
        }
    }

    public static class ContextExtensions
    {
        /// <summary>Device pixels to density-independent pixels.</summary>
        public static double FromPixels(this Context self, double pixels)
        {
            return pixels / self.Resources.DisplayMetrics.Density;
        }
    }
}
