// Stand-in for Xamarin.Forms (Core): value types and enums (Color, Thickness, GridLength, LayoutOptions,
// Rectangle, Size, SizeRequest, Point, Easing ...).
using System;
using System.Diagnostics;
using System.Globalization;

namespace Xamarin.Forms
{
    #region Enums
    public enum GridUnitType { Absolute, Star, Auto }
    public enum LayoutAlignment { Start, Center, End, Fill }
    public enum TextAlignment { Start, Center, End }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum StackOrientation { Vertical, Horizontal }
    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }
    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }
    public enum FlowDirection { MatchParent, LeftToRight, RightToLeft }
    public enum SeparatorVisibility { Default, None }
    public enum ListViewCachingStrategy { RetainElement = 0, RecycleElement = 1, RecycleElementAndDataTemplate = 3 }
    public enum GestureStatus { Started = 0, Running = 1, Completed = 2, Canceled = 3 }
    [Flags] public enum MeasureFlags { None = 0, IncludeMargins = 1 }
    [Flags] public enum KeyboardFlags { None = 0, CapitalizeSentence = 1, Spellcheck = 2, Suggestions = 4, CapitalizeWord = 8, CapitalizeCharacter = 16, CapitalizeNone = 32, All = -1 }
    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    #endregion

    [DebuggerDisplay("R={R}, G={G}, B={B}, A={A}")]
    public readonly struct Color : IEquatable<Color>
    {
        readonly bool m_bIsSet;   // false for Color.Default
        readonly double m_R, m_G, m_B, m_A;

        public Color(double r, double g, double b, double a)
        {
            m_bIsSet = true;
            m_R = Clamp(r);
            m_G = Clamp(g);
            m_B = Clamp(b);
            m_A = Clamp(a);
        }

        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double value) : this(value, value, value, 1) { }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public double R => m_bIsSet ? m_R : -1;
        public double G => m_bIsSet ? m_G : -1;
        public double B => m_bIsSet ? m_B : -1;
        public double A => m_bIsSet ? m_A : -1;
        public bool IsDefault => !m_bIsSet;

        public static Color Default => default(Color);

        #region HSL
        /// <summary>
        /// Hue, Saturation and Luminosity are recomputed from the clamped RGB on each read, unlike
        /// Xamarin.Forms, which keeps the HSL values a colour was built with. So a grey loses its
        /// hue: FromHsla(0.5, 0, 0.5) is stored as (0.5, 0.5, 0.5) and Hue then reads 0.
        /// WithSaturation(1) therefore gives red (1, 0, 0) rather than the cyan (0, 1, 1)
        /// Xamarin.Forms gives.
        /// </summary>
        public double Hue { get { ToHsl(out double h, out _, out _); return h; } }
        public double Saturation { get { ToHsl(out _, out double s, out _); return s; } }
        public double Luminosity { get { ToHsl(out _, out _, out double l); return l; } }

        void ToHsl(out double h, out double s, out double l)
        {
            double r = R, g = G, b = B;
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            l = (max + min) / 2;
            if (max == min) { h = 0; s = 0; return; }
            double d = max - min;
            s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
            if (max == r) h = (g - b) / d + (g < b ? 6 : 0);
            else if (max == g) h = (b - r) / d + 2;
            else h = (r - g) / d + 4;
            h /= 6;
        }

        public static Color FromHsla(double h, double s, double l, double a = 1)
        {
            if (s == 0) return new Color(l, l, l, a);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            return new Color(HueToRgb(p, q, h + 1.0 / 3), HueToRgb(p, q, h), HueToRgb(p, q, h - 1.0 / 3), a);
        }

        static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        public Color WithHue(double hue) => FromHsla(hue, Saturation, Luminosity, A);
        public Color WithSaturation(double saturation) => FromHsla(Hue, saturation, Luminosity, A);
        public Color WithLuminosity(double luminosity) => FromHsla(Hue, Saturation, luminosity, A);
        public Color AddLuminosity(double delta) => FromHsla(Hue, Saturation, Luminosity + delta, A);
        #endregion

        public Color MultiplyAlpha(double alpha) => new Color(R, G, B, A * alpha);

        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);

        public static Color FromUint(uint argb) =>
            FromRgba((int)((argb >> 16) & 0xff), (int)((argb >> 8) & 0xff), (int)(argb & 0xff), (int)((argb >> 24) & 0xff));

        /// <summary>#RGB, #ARGB, #RRGGBB, #AARRGGBB (the leading # may be missing).</summary>
        public static Color FromHex(string hex)
        {
            if (hex == null) return Default;
            string h = hex.Trim().TrimStart('#');
            uint v;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return Default;
            switch (h.Length)
            {
                case 3: return FromRgb((int)((v >> 8) & 0xf) * 17, (int)((v >> 4) & 0xf) * 17, (int)(v & 0xf) * 17);
                case 4: return FromRgba((int)((v >> 8) & 0xf) * 17, (int)((v >> 4) & 0xf) * 17, (int)(v & 0xf) * 17, (int)((v >> 12) & 0xf) * 17);
                case 6: return FromUint(0xff000000u | v);
                case 8: return FromUint(v);
                default: return Default;
            }
        }

        public string ToHex()
        {
            int a = (int)Math.Round(A * 255), r = (int)Math.Round(R * 255), g = (int)Math.Round(G * 255), b = (int)Math.Round(B * 255);
            return $"#{a:X2}{r:X2}{g:X2}{b:X2}";
        }

        public bool Equals(Color other) =>
            m_bIsSet == other.m_bIsSet && m_R == other.m_R && m_G == other.m_G && m_B == other.m_B && m_A == other.m_A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(m_bIsSet, m_R, m_G, m_B, m_A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public override string ToString() => IsDefault ? "Default" : $"[Color: A={A}, R={R}, G={G}, B={B}]";

        #region Named colours (those used by the app and its XAML)
        /// <summary>
        /// Only these named colours exist here, so ColorTypeConverter resolves no other colour
        /// name, while Xamarin.Forms declares the full named-colour set.
        /// </summary>
        public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
        public static readonly Color Aqua = FromRgb(0, 255, 255);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color Red = FromRgb(255, 0, 0);
        public static readonly Color Green = FromRgb(0, 128, 0);
        public static readonly Color Blue = FromRgb(0, 0, 255);
        public static readonly Color Gray = FromRgb(128, 128, 128);
        public static readonly Color Yellow = FromRgb(255, 255, 0);
        /// <summary>
        /// Accent is a fixed blue in this stub, whereas in Xamarin.Forms the platform sets it.
        /// </summary>
        public static readonly Color Accent = FromRgb(0x1A, 0x73, 0xE8);
        #endregion
    }

    public struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;
        public bool IsDefault => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
        public static implicit operator Thickness(Size size) => new Thickness(size.Width, size.Height);

        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
        public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
        public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
    }

    public readonly struct GridLength : IEquatable<GridLength>
    {
        public GridLength(double width) : this(width, GridUnitType.Absolute) { }

        /// <summary>The first parameter is named "width" because a caller passes it by that name.</summary>
        public GridLength(double width, GridUnitType type)
        {
            if (width < 0 || double.IsNaN(width)) throw new ArgumentException("value is less than 0 or is not a number", nameof(width));
            Value = width;
            GridUnitType = type;
        }

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;

        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);

        public bool Equals(GridLength o) => Value == o.Value && GridUnitType == o.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
        public static bool operator ==(GridLength a, GridLength b) => a.Equals(b);
        public static bool operator !=(GridLength a, GridLength b) => !a.Equals(b);
        public override string ToString() => $"{Value.ToString(CultureInfo.InvariantCulture)}.{GridUnitType}";
    }

    public struct LayoutOptions : IEquatable<LayoutOptions>
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        public bool Equals(LayoutOptions o) => Alignment == o.Alignment && Expands == o.Expands;
        public override bool Equals(object obj) => obj is LayoutOptions l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
        public static bool operator ==(LayoutOptions a, LayoutOptions b) => a.Equals(b);
        public static bool operator !=(LayoutOptions a, LayoutOptions b) => !a.Equals(b);
        public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
    }

    public struct Point : IEquatable<Point>
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static Point Zero => new Point();
        public double Distance(Point other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        public Point Offset(double dx, double dy) => new Point(X + dx, Y + dy);
        public bool Equals(Point o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Point p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public static bool operator ==(Point a, Point b) => a.Equals(b);
        public static bool operator !=(Point a, Point b) => !a.Equals(b);
        public override string ToString() => $"{{X={X} Y={Y}}}";
    }

    public struct Size : IEquatable<Size>
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public static readonly Size Zero = new Size();
        public bool IsZero => Width == 0 && Height == 0;
        public bool Equals(Size o) => Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Size s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public static bool operator ==(Size a, Size b) => a.Equals(b);
        public static bool operator !=(Size a, Size b) => !a.Equals(b);
        public override string ToString() => $"{{Width={Width} Height={Height}}}";
    }

    public struct SizeRequest
    {
        public SizeRequest(Size request, Size minimum) { Request = request; Minimum = minimum; }
        public SizeRequest(Size request) : this(request, request) { }
        public Size Request { get; set; }
        public Size Minimum { get; set; }
        public override string ToString() => $"{{Request={Request} Minimum={Minimum}}}";
    }

    public struct Rectangle : IEquatable<Rectangle>
    {
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public Point Location => new Point(X, Y);
        public Size Size => new Size(Width, Height);
        public Point Center => new Point(X + Width / 2, Y + Height / 2);
        public static readonly Rectangle Zero = new Rectangle();

        public bool Contains(Point pt) => pt.X >= X && pt.X <= Right && pt.Y >= Y && pt.Y <= Bottom;
        public bool Contains(double x, double y) => Contains(new Point(x, y));

        public bool Equals(Rectangle o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Rectangle r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public static bool operator ==(Rectangle a, Rectangle b) => a.Equals(b);
        public static bool operator !=(Rectangle a, Rectangle b) => !a.Equals(b);
        public override string ToString() => $"{{X={X} Y={Y} Width={Width} Height={Height}}}";
    }

    public class Easing
    {
        readonly Func<double, double> m_EasingFunc;

        public Easing(Func<double, double> easingFunc) { m_EasingFunc = easingFunc ?? throw new ArgumentNullException(nameof(easingFunc)); }

        public double Ease(double v) => m_EasingFunc(v);

        public static implicit operator Easing(Func<double, double> func) => func == null ? null : new Easing(func);

        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI * 0.5));
        public static readonly Easing SinIn = new Easing(x => 1.0 - Math.Cos(x * Math.PI * 0.5));
        public static readonly Easing SinInOut = new Easing(x => -Math.Cos(Math.PI * x) / 2.0 + 0.5);
        public static readonly Easing CubicIn = new Easing(x => x * x * x);
        public static readonly Easing CubicOut = new Easing(x => Math.Pow(x - 1.0, 3.0) + 1.0);
        public static readonly Easing CubicInOut = new Easing(x => x < 0.5 ? Math.Pow(x * 2.0, 3.0) / 2.0 : (Math.Pow((x - 1) * 2.0, 3.0) + 2.0) / 2.0);
        public static readonly Easing SpringIn = new Easing(x => x * x * ((1.70158 + 1) * x - 1.70158));
        public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * ((1.70158 + 1) * (x - 1) + 1.70158) + 1);
    }
}
