// Stand-in for Xamarin.Forms (Internals): NameScope/INameScope (x:Name lookup) and IDataTemplate.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
        void UnregisterName(string name);
    }

    public interface IDataTemplate
    {
        Func<object> LoadTemplate { get; set; }
    }

    /// <summary>Names registered by a XAML root (or by hand); attached to the element that owns the scope.</summary>
    public class NameScope : INameScope
    {
        public static readonly BindableProperty NameScopeProperty = BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope), null);

        readonly Dictionary<string, object> m_Names = new Dictionary<string, object>();

        /// <summary>
        /// A null name gives null here; the real NameScope passes it to its dictionary, which
        /// throws.
        /// </summary>
        public object FindByName(string name) => name != null && m_Names.TryGetValue(name, out object o) ? o : null;

        public void RegisterName(string name, object scopedElement)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            if (m_Names.ContainsKey(name)) throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope", nameof(name));
            m_Names[name] = scopedElement;
        }

        /// <summary>
        /// An unknown name is ignored here, whereas the real NameScope throws ArgumentException.
        /// </summary>
        public void UnregisterName(string name) => m_Names.Remove(name);

        public IEnumerable<string> Names => m_Names.Keys;

        public static INameScope GetNameScope(BindableObject bindable) => (INameScope)bindable.GetValue(NameScopeProperty);

        public static void SetNameScope(BindableObject bindable, INameScope value)
        {
            if (bindable.GetValue(NameScopeProperty) == null) bindable.SetValue(NameScopeProperty, value);
        }
    }
}
