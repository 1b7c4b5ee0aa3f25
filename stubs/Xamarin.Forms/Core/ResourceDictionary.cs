// Stand-in for Xamarin.Forms (Core): ResourceDictionary with merged dictionaries and implicit styles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms
{
    public class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> m_Inner = new Dictionary<string, object>();
        readonly ObservableCollection<ResourceDictionary> m_Merged = new ObservableCollection<ResourceDictionary>();

        public ResourceDictionary() { }

        /// <summary>Dictionaries searched after this one (the last added wins).</summary>
        public ICollection<ResourceDictionary> MergedDictionaries => m_Merged;

        /// <summary>
        /// Source is a plain property here and lookups never read it, whereas Xamarin.Forms also
        /// searches the dictionary loaded from Source.
        /// </summary>
        public Uri Source { get; set; }

        /// <summary>Looks in this dictionary, then in the merged ones; a missing key throws like XF.</summary>
        public object this[string index]
        {
            get
            {
                if (TryGetValue(index, out object value)) return value;
                throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            }
            set => m_Inner[index] = value;
        }

        public int Count => m_Inner.Count;
        public bool IsReadOnly => false;
        public ICollection<string> Keys => m_Inner.Keys;
        public ICollection<object> Values => m_Inner.Values;

        public void Add(string key, object value)
        {
            if (m_Inner.ContainsKey(key))
                throw new ArgumentException($"A resource with the key '{key}' is already present in the ResourceDictionary.");
            m_Inner.Add(key, value);
        }

        /// <summary>An implicit style, keyed by its TargetType's full name.</summary>
        public void Add(Style style)
        {
            if (style == null) throw new ArgumentNullException(nameof(style));
            // Unlike Xamarin.Forms, a second implicit style for the same TargetType replaces the
            // first instead of throwing. Class is ignored, so every style is stored under its
            // type's full name.
            m_Inner[style.TargetType.FullName] = style;
        }

        public void Add(ResourceDictionary mergedResourceDictionary) => m_Merged.Add(mergedResourceDictionary);

        public bool ContainsKey(string key) => TryGetValue(key, out _);

        public bool TryGetValue(string key, out object value)
        {
            if (key != null && m_Inner.TryGetValue(key, out value)) return true;
            List<ResourceDictionary> merged = new List<ResourceDictionary>(m_Merged);
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i] != null && merged[i].TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        public bool Remove(string key) => m_Inner.Remove(key);
        public void Clear() => m_Inner.Clear();

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)m_Inner).Contains(item);
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)m_Inner).CopyTo(array, arrayIndex);
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)m_Inner).Remove(item);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_Inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_Inner.GetEnumerator();
    }
}
