// Stand-in for Xamarin.Forms (Core): TypeConverter base and the string converters the XAML loader and the app use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    public abstract class TypeConverter
    {
        public virtual bool CanConvertFrom(Type sourceType) => sourceType == typeof(string);
        public virtual object ConvertFromInvariantString(string value) => throw new NotImplementedException();
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false)]
    public sealed class TypeConverterAttribute : Attribute
    {
        public TypeConverterAttribute(Type type) { ConverterTypeName = type.AssemblyQualifiedName; }
        public TypeConverterAttribute(string typeName) { ConverterTypeName = typeName; }
        public string ConverterTypeName { get; }
    }

    public class GridLengthTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) throw new InvalidOperationException("Cannot convert null into GridLength");
            string s = value.Trim();
            if (string.Equals(s, "auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (s == "*") return new GridLength(1, GridUnitType.Star);
            if (s.EndsWith("*", StringComparison.Ordinal) &&
                double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Number, CultureInfo.InvariantCulture, out double star))
                return new GridLength(star, GridUnitType.Star);
            if (double.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out double abs))
                return new GridLength(abs);
            throw new FormatException($"Cannot convert \"{value}\" into GridLength");
        }
    }

    public class ColorTypeConverter : TypeConverter
    {
        /// <summary>
        /// Only hex strings, "Default" and the named fields declared on this stub's Color are
        /// accepted. The rgb(), rgba(), hsl() and hsla() forms that Xamarin.Forms parses throw
        /// FormatException here, as does any colour name Color does not declare.
        /// </summary>
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) throw new InvalidOperationException("Cannot convert null into Color");
            string s = value.Trim();
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                Color c = Color.FromHex(s);
                if (!c.IsDefault) return c;
            }
            if (s.StartsWith("Color.", StringComparison.Ordinal)) s = s.Substring(6);
            if (string.Equals(s, "Default", StringComparison.OrdinalIgnoreCase)) return Color.Default;
            FieldInfo fi = typeof(Color).GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (fi != null && fi.FieldType == typeof(Color)) return (Color)fi.GetValue(null);
            throw new FormatException($"Cannot convert \"{value}\" into Color");
        }
    }

    public class ThicknessTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) throw new InvalidOperationException("Cannot convert null into Thickness");
            string[] parts = value.Split(',');
            double[] d = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d[i]))
                    throw new FormatException($"Cannot convert \"{value}\" into Thickness");
            switch (d.Length)
            {
                case 1: return new Thickness(d[0]);
                case 2: return new Thickness(d[0], d[1]);
                case 4: return new Thickness(d[0], d[1], d[2], d[3]);
                default: throw new FormatException($"Cannot convert \"{value}\" into Thickness");
            }
        }
    }

    public class LayoutOptionsConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) throw new InvalidOperationException("Cannot convert null into LayoutOptions");
            string s = value.Trim();
            if (s.StartsWith("LayoutOptions.", StringComparison.Ordinal)) s = s.Substring(14);
            FieldInfo fi = typeof(LayoutOptions).GetField(s, BindingFlags.Public | BindingFlags.Static);
            if (fi != null) return (LayoutOptions)fi.GetValue(null);
            throw new FormatException($"Cannot convert \"{value}\" into LayoutOptions");
        }
    }

    public class TextAlignmentConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string s = value?.Trim();
            if (string.Equals(s, "left", StringComparison.OrdinalIgnoreCase)) return TextAlignment.Start;
            if (string.Equals(s, "right", StringComparison.OrdinalIgnoreCase)) return TextAlignment.End;
            if (string.Equals(s, "middle", StringComparison.OrdinalIgnoreCase)) return TextAlignment.Center;
            if (Enum.TryParse(s, true, out TextAlignment ta)) return ta;
            throw new FormatException($"Cannot convert \"{value}\" into TextAlignment");
        }
    }

    public class FlowDirectionConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string s = value?.Trim();
            if (string.Equals(s, "ltr", StringComparison.OrdinalIgnoreCase)) return FlowDirection.LeftToRight;
            if (string.Equals(s, "rtl", StringComparison.OrdinalIgnoreCase)) return FlowDirection.RightToLeft;
            if (Enum.TryParse(s, true, out FlowDirection fd)) return fd;
            throw new FormatException($"Cannot convert \"{value}\" into FlowDirection");
        }
    }

    public class ListStringTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) return null;
            List<string> list = new List<string>();
            foreach (string part in value.Split(','))
                list.Add(part.Trim());
            return list;
        }
    }

    public class BoolTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (bool.TryParse(value?.Trim(), out bool b)) return b;
            throw new FormatException($"Cannot convert \"{value}\" into bool");
        }
    }

    public class TypeTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) =>
            throw new InvalidOperationException("Type names are resolved by the XAML loader");
    }

    /// <summary>The conversions a setter from XAML (or Binding) needs: string to value of a target type.</summary>
    public static class TypeConverters
    {
        static readonly Dictionary<Type, TypeConverter> s_Converters = new Dictionary<Type, TypeConverter>
        {
            { typeof(GridLength), new GridLengthTypeConverter() },
            { typeof(Color), new ColorTypeConverter() },
            { typeof(Thickness), new ThicknessTypeConverter() },
            { typeof(LayoutOptions), new LayoutOptionsConverter() },
            { typeof(TextAlignment), new TextAlignmentConverter() },
            { typeof(FlowDirection), new FlowDirectionConverter() },
            { typeof(IList<string>), new ListStringTypeConverter() },
            { typeof(bool), new BoolTypeConverter() },
            { typeof(Keyboard), new KeyboardTypeConverter() },
        };

        public static TypeConverter GetConverter(Type targetType) =>
            targetType != null && s_Converters.TryGetValue(targetType, out TypeConverter c) ? c : null;

        /// <summary>Converts invariant text into targetType: XF converters, enums, numbers, Uri, TimeSpan, Type.</summary>
        public static bool TryConvertFromString(string value, Type targetType, out object result)
        {
            result = null;
            Type t = Nullable.GetUnderlyingType(targetType) ?? targetType;
            TypeConverter conv = GetConverter(t);
            try
            {
                if (conv != null) { result = conv.ConvertFromInvariantString(value); return true; }
                if (t == typeof(string) || t == typeof(object)) { result = value; return true; }
                if (t.IsEnum) { result = Enum.Parse(t, value.Trim(), true); return true; }
                if (t == typeof(Uri)) { result = new Uri(value, UriKind.RelativeOrAbsolute); return true; }
                if (t == typeof(TimeSpan)) { result = TimeSpan.Parse(value, CultureInfo.InvariantCulture); return true; }
                if (t == typeof(ImageSource)) { result = ImageSource.FromFile(value); return true; }
                if (t.IsPrimitive || t == typeof(decimal))
                {
                    result = Convert.ChangeType(value.Trim(), t, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception)
            {
                result = null;
            }
            return false;
        }
    }
}
