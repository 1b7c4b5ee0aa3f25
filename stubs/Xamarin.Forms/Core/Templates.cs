// Stand-in for Xamarin.Forms (Core): ElementTemplate/DataTemplate, Style/Setter, OnPlatform/On, OnIdiom.
using System;
using System.Collections.Generic;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class ElementTemplate : IDataTemplate
    {
        Func<object> m_LoadTemplate;

        internal ElementTemplate() { }

        internal ElementTemplate(Type type) : this()
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            Type = type;
            m_LoadTemplate = () => Activator.CreateInstance(type);
        }

        internal ElementTemplate(Func<object> loadTemplate) : this()
        {
            m_LoadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate));
        }

        internal Type Type { get; }

        Func<object> IDataTemplate.LoadTemplate
        {
            get => m_LoadTemplate;
            set => m_LoadTemplate = value;
        }

        /// <summary>Builds a new copy of the template's content.</summary>
        public object CreateContent()
        {
            if (m_LoadTemplate == null) throw new InvalidOperationException("LoadTemplate should not be null");
            // Xamarin.Forms refuses CreateContent on a DataTemplateSelector with
            // InvalidOperationException. This stub has no such check, so a selector built with a
            // loader simply runs it.
            object item = m_LoadTemplate();
            OnContentCreated(item);
            return item;
        }

        internal virtual void OnContentCreated(object item) { }
    }

    public class DataTemplate : ElementTemplate
    {
        readonly Dictionary<BindableProperty, BindingBase> m_Bindings = new Dictionary<BindableProperty, BindingBase>();
        readonly Dictionary<BindableProperty, object> m_Values = new Dictionary<BindableProperty, object>();

        public DataTemplate() { }
        public DataTemplate(Type type) : base(type) { }
        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate) { }

        public IDictionary<BindableProperty, BindingBase> Bindings => m_Bindings;
        public IDictionary<BindableProperty, object> Values => m_Values;

        public void SetBinding(BindableProperty property, BindingBase binding) { m_Values.Remove(property); m_Bindings[property] = binding; }
        public void SetValue(BindableProperty property, object value) { m_Bindings.Remove(property); m_Values[property] = value; }

        internal override void OnContentCreated(object item)
        {
            if (!(item is BindableObject bo)) return;
            foreach (KeyValuePair<BindableProperty, object> kv in m_Values) bo.SetValue(kv.Key, kv.Value);
            foreach (KeyValuePair<BindableProperty, BindingBase> kv in m_Bindings)
            {
                Binding b = kv.Value as Binding;
                // Only a Binding is copied for each new item, so every created item shares any
                // other BindingBase, whereas Xamarin.Forms clones each binding per item.
                bo.SetBinding(kv.Key, b != null ? new Binding(b.Path, b.Mode, b.Converter, b.ConverterParameter, b.StringFormat, b.Source) : kv.Value);
            }
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        /// <summary>
        /// Xamarin.Forms throws NotSupportedException when the chosen template is itself a
        /// DataTemplateSelector, but this stub returns whatever OnSelectTemplate gives.
        /// </summary>
        public DataTemplate SelectTemplate(object item, BindableObject container) => OnSelectTemplate(item, container);
        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        public string TargetName { get; set; }
    }

    /// <summary>A set of property values applied to an element (explicitly or as an implicit style by TargetType).</summary>
    public sealed class Style
    {
        readonly Dictionary<BindableObject, List<BindableProperty>> m_Applied = new Dictionary<BindableObject, List<BindableProperty>>();

        public Style(Type targetType)
        {
            TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType));
        }

        public Type TargetType { get; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public Style BasedOn { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public bool CanCascade { get; set; }
        public string BaseResourceKey { get; set; }
        public IList<string> Class { get; set; }

        internal void Apply(BindableObject target)
        {
            BasedOn?.Apply(target);
            List<BindableProperty> applied = new List<BindableProperty>();
            foreach (Setter s in Setters)
            {
                if (s.Property == null || target.IsSet(s.Property)) continue;
                target.SetValueCore(s.Property, s.Value, false);
                applied.Add(s.Property);
            }
            m_Applied[target] = applied;
        }

        internal void UnApply(BindableObject target)
        {
            if (m_Applied.TryGetValue(target, out List<BindableProperty> props))
            {
                foreach (BindableProperty p in props) target.ClearValue(p);
                m_Applied.Remove(target);
            }
            BasedOn?.UnApply(target);
        }
    }

    public class On
    {
        public IList<string> Platform { get; set; } = new List<string>();
        public object Value { get; set; }
    }

    /// <summary>Per-platform value; converts implicitly to the Android value.</summary>
    public class OnPlatform<T>
    {
        public OnPlatform()
        {
            Platforms = new List<On>();
        }

        public IList<On> Platforms { get; private set; }
        public T Default { get; set; }

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            if (onPlatform == null) return default(T);
            foreach (On on in onPlatform.Platforms)
            {
                if (on.Platform == null) continue;
                foreach (string p in on.Platform)
                    if (string.Equals(p?.Trim(), Device.RuntimePlatform, StringComparison.Ordinal))
                        return (T)BindableProperty.ConvertValue(on.Value, typeof(T));
            }
            return onPlatform.Default;
        }
    }

    /// <summary>Per-idiom value; converts implicitly to the value of Device.Idiom.</summary>
    public class OnIdiom<T>
    {
        public T Phone { get; set; }
        public T Tablet { get; set; }
        public T Desktop { get; set; }
        public T TV { get; set; }
        public T Watch { get; set; }
        public T Default { get; set; }

        public static implicit operator T(OnIdiom<T> onIdiom)
        {
            // An idiom whose property was never assigned yields default(T) here, whereas
            // Xamarin.Forms falls back to Default.
            switch (Device.Idiom)
            {
                case TargetIdiom.Phone: return onIdiom.Phone;
                case TargetIdiom.Tablet: return onIdiom.Tablet;
                case TargetIdiom.Desktop: return onIdiom.Desktop;
                case TargetIdiom.TV: return onIdiom.TV;
                case TargetIdiom.Watch: return onIdiom.Watch;
                default: return onIdiom.Default;
            }
        }
    }
}
