// Stand-in for Xamarin.Forms (Core): Binding, BindingBase, IValueConverter - reflection property paths, OneWay/TwoWay.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; } = BindingMode.Default;
        public string StringFormat { get; set; }
        public object FallbackValue { get; set; }
        public object TargetNullValue { get; set; }

        internal BindingMode GetRealizedMode(BindableProperty property) =>
            Mode == BindingMode.Default ? property.DefaultBindingMode : Mode;

        internal abstract void Apply(BindableObject target, BindableProperty property);
        internal abstract void Unapply();
        internal abstract void OnContextChanged();
        internal abstract void PushToSource(object value);
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        BindableObject m_Target;
        BindableProperty m_Property;
        readonly List<INotifyPropertyChanged> m_Listened = new List<INotifyPropertyChanged>();
        bool m_bUpdating;

        public Binding() { }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }

        object CurrentSource => Source ?? m_Target?.BindingContext;

        /// <summary>
        /// Path is split only on dots, and FindProperty skips indexed properties, so an indexer
        /// step such as "Items[0]" is never found and the binding falls back to FallbackValue or
        /// the default; Xamarin.Forms bindings do resolve indexer steps.
        /// </summary>
        string[] Parts
        {
            get
            {
                string p = (Path ?? "").Trim();
                if (p.Length == 0 || p == SelfPath) return new string[0];
                return p.Split('.');
            }
        }

        internal override void Apply(BindableObject target, BindableProperty property)
        {
            Unapply();
            m_Target = target;
            m_Property = property;
            Listen();
            BindingMode mode = GetRealizedMode(property);
            if (mode == BindingMode.OneWayToSource)
                PushToSource(target.GetValue(property));
            else
                UpdateTarget();
        }

        internal override void Unapply()
        {
            foreach (INotifyPropertyChanged npc in m_Listened)
                npc.PropertyChanged -= OnSourcePropertyChanged;
            m_Listened.Clear();
            m_Target = null;
            m_Property = null;
        }

        internal override void OnContextChanged()
        {
            if (m_Target == null || Source != null) return;
            Apply(m_Target, m_Property);
        }

        void Listen()
        {
            foreach (INotifyPropertyChanged npc in m_Listened)
                npc.PropertyChanged -= OnSourcePropertyChanged;
            m_Listened.Clear();
            if (GetRealizedMode(m_Property) == BindingMode.OneTime) return;
            object current = CurrentSource;
            string[] parts = Parts;
            for (int i = 0; i < parts.Length && current != null; i++)
            {
                if (current is INotifyPropertyChanged npc)
                {
                    npc.PropertyChanged += OnSourcePropertyChanged;
                    m_Listened.Add(npc);
                }
                if (i < parts.Length - 1)
                    current = ReadMember(current, parts[i], out _);
            }
        }

        void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (m_Target == null) return;
            string[] parts = Parts;
            string name = e.PropertyName;
            bool bRelevant = string.IsNullOrEmpty(name);
            if (!bRelevant)
                foreach (string part in parts)
                    if (part == name) { bRelevant = true; break; }
            if (!bRelevant) return;
            BindingMode mode = GetRealizedMode(m_Property);
            if (mode == BindingMode.OneWayToSource) return;
            if (parts.Length > 1) Listen();
            UpdateTarget();
        }

        bool TryReadSource(out object value)
        {
            value = CurrentSource;
            if (value == null) return false;
            foreach (string part in Parts)
            {
                value = ReadMember(value, part, out bool bFound);
                if (!bFound) return false;
                if (value == null) return true;
            }
            return true;
        }

        void UpdateTarget()
        {
            if (m_Target == null || m_bUpdating) return;
            object value;
            if (!TryReadSource(out value))
                value = FallbackValue ?? m_Property.DefaultValue;
            else
            {
                if (value == null && TargetNullValue != null) value = TargetNullValue;
                if (Converter != null)
                    value = Converter.Convert(value, m_Property.ReturnType, ConverterParameter, CultureInfo.CurrentUICulture);
                if (StringFormat != null)
                    value = string.Format(StringFormat, value);
                if (!BindableProperty.TryConvertValue(value, m_Property.ReturnType, out value))
                    value = m_Property.DefaultValue;
            }
            m_bUpdating = true;
            try { m_Target.SetValueCore(m_Property, value, false); }
            finally { m_bUpdating = false; }
        }

        internal override void PushToSource(object value)
        {
            if (m_Target == null || m_bUpdating) return;
            BindingMode mode = GetRealizedMode(m_Property);
            if (mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource) return;
            object current = CurrentSource;
            string[] parts = Parts;
            if (current == null || parts.Length == 0) return;
            for (int i = 0; i < parts.Length - 1 && current != null; i++)
                current = ReadMember(current, parts[i], out _);
            if (current == null) return;
            PropertyInfo pi = FindProperty(current.GetType(), parts[parts.Length - 1]);
            if (pi == null || !pi.CanWrite || pi.SetMethod == null || !pi.SetMethod.IsPublic) return;
            if (Converter != null)
                value = Converter.ConvertBack(value, pi.PropertyType, ConverterParameter, CultureInfo.CurrentUICulture);
            if (!BindableProperty.TryConvertValue(value, pi.PropertyType, out value)) return;
            m_bUpdating = true;
            try { pi.SetValue(current, value); }
            finally { m_bUpdating = false; }
        }

        static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (pi != null && pi.GetIndexParameters().Length == 0) return pi;
            }
            return null;
        }

        static object ReadMember(object obj, string name, out bool bFound)
        {
            bFound = false;
            if (obj == null) return null;
            PropertyInfo pi = FindProperty(obj.GetType(), name);
            if (pi != null && pi.GetMethod != null && pi.GetMethod.IsPublic)
            {
                bFound = true;
                return pi.GetValue(obj);
            }
            FieldInfo fi = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (fi != null)
            {
                bFound = true;
                return fi.GetValue(obj);
            }
            return null;
        }
    }
}
