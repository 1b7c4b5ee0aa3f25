// Stand-in for Mono.Android (Android.Graphics, Android.Graphics.Drawables): the native colour and the gradient
// background the frame renderer uses.
namespace Android.Graphics
{
    /// <summary>An ARGB colour; converts to its packed int as in Android.</summary>
    public struct Color
    {
        private readonly int m_nArgb;

        public Color(int argb)
        {
            m_nArgb = argb;
        }

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color(((alpha & 0xff) << 24) | ((red & 0xff) << 16) | ((green & 0xff) << 8) | (blue & 0xff));
        }

        public static implicit operator int(Color color) => color.m_nArgb;

        public override string ToString() => "#" + ((uint)m_nArgb).ToString("X8");
    }

    /// <summary>Target of a stray `using static` in src; no members.</summary>
    public abstract class ColorSpace : Java.Lang.Object
    {
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }

    public class GradientDrawable : Drawable
    {
        public GradientDrawable(Orientation orientation, int[] colors)
        {
            GradientOrientation = orientation;
            Colors = colors;
        }

        public Orientation GradientOrientation { get; }

        public int[] Colors { get; }

        public float CornerRadius { get; private set; }

        /// <summary>
        /// Only stores the radius; on Android this call also rounds the corners the drawable draws.
        /// </summary>
        public void SetCornerRadius(float radius)
        {
            CornerRadius = radius;
        }

        public enum Orientation
        {
            TopBottom,
            TrBl,
            RightLeft,
            BrTl,
            BottomTop,
            BlTr,
            LeftRight,
            TlBr,
        }
    }
}
