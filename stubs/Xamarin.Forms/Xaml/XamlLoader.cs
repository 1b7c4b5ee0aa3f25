// Stand-in for Xamarin.Forms (Xaml): the runtime XAML loader behind Extensions.LoadFromXaml - finds the embedded
// .xaml of a class, resolves element types by xmlns and parses markup-extension attribute values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    internal static partial class XamlLoader
    {
        internal const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        internal const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";

        /// <summary>Per assembly: x:Class -> manifest resource name of its .xaml.</summary>
        static readonly ConcurrentDictionary<Assembly, Dictionary<string, string>> s_ClassMaps = new ConcurrentDictionary<Assembly, Dictionary<string, string>>();
        /// <summary>Parsed documents by "assembly|resource" (the tree is only read, so it is shared between loads).</summary>
        static readonly ConcurrentDictionary<string, XElement> s_Documents = new ConcurrentDictionary<string, XElement>();
        static readonly ConcurrentDictionary<string, Type> s_Types = new ConcurrentDictionary<string, Type>();

        #region Entry points
        /// <summary>Extensions.Loader: fills view from the embedded XAML whose x:Class is callingType.</summary>
        public static void Load(object view, Type callingType)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (callingType == null) throw new ArgumentNullException(nameof(callingType));
            Assembly asm = callingType.Assembly;
            Dictionary<string, string> map = s_ClassMaps.GetOrAdd(asm, BuildClassMap);
            if (!map.TryGetValue(callingType.FullName, out string sResource))
                throw new XamlParseException($"No embedded XAML resource found for {callingType.FullName}");
            XElement root = s_Documents.GetOrAdd(asm.FullName + "|" + sResource, k =>
            {
                using (Stream s = asm.GetManifestResourceStream(sResource))
                    return Parse(s, null, sResource);
            });
            new Builder(sResource, view, asm, null, new List<object>()).LoadRoot(root);
        }

        /// <summary>Extensions.StringLoader: fills view from XAML text.</summary>
        public static void LoadString(object view, string xaml)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            XElement root = Parse(null, xaml ?? "", "XAML string");
            new Builder("XAML string", view, view.GetType().Assembly, null, new List<object>()).LoadRoot(root);
        }

        static XElement Parse(Stream stream, string text, string sFile)
        {
            try
            {
                XDocument doc = stream != null ? XDocument.Load(stream, LoadOptions.SetLineInfo) : XDocument.Parse(text, LoadOptions.SetLineInfo);
                return doc.Root;
            }
            catch (XmlException ex)
            {
                throw new XamlParseException($"{sFile}: Position {ex.LineNumber}:{ex.LinePosition}. {ex.Message}", ex);
            }
        }

        static Dictionary<string, string> BuildClassMap(Assembly asm)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using (Stream s = asm.GetManifestResourceStream(name))
                    using (XmlReader r = XmlReader.Create(s))
                    {
                        if (r.MoveToContent() != XmlNodeType.Element) continue;
                        string cls = r.GetAttribute("Class", XNs)?.Trim();
                        if (!string.IsNullOrEmpty(cls) && !map.ContainsKey(cls)) map.Add(cls, name);
                    }
                }
                catch (XmlException)
                {
                    // not well-formed: it can't be the XAML of any class
                }
            }
            return map;
        }
        #endregion

        #region Types
        /// <summary>The type an XML name stands for (x: language types, Forms types, clr-namespace/using: types); null if none.</summary>
        internal static Type ResolveType(XNamespace ns, string localName, Assembly calling)
        {
            string uri = ns?.NamespaceName ?? "";
            return s_Types.GetOrAdd(uri + "|" + localName, k => FindType(uri, localName, calling));
        }

        static Type FindType(string uri, string localName, Assembly calling)
        {
            if (uri == XNs)
            {
                switch (localName)
                {
                    case "String": return typeof(string);
                    case "Object": return typeof(object);
                    case "Boolean": return typeof(bool);
                    case "Char": return typeof(char);
                    case "Byte": return typeof(byte);
                    case "Int16": return typeof(short);
                    case "Int32": return typeof(int);
                    case "Int64": return typeof(long);
                    case "Single": return typeof(float);
                    case "Double": return typeof(double);
                    case "Decimal": return typeof(decimal);
                    case "TimeSpan": return typeof(TimeSpan);
                    case "Uri": return typeof(Uri);
                    case "Null": case "NullExtension": return typeof(NullExtension);
                    case "Static": case "StaticExtension": return typeof(StaticExtension);
                    case "Reference": case "ReferenceExtension": return typeof(ReferenceExtension);
                    case "Type": case "TypeExtension": return typeof(TypeExtension);
                    // Any other x: name, such as x:Array, resolves to null in this stub, unlike
                    // Xamarin.Forms, which maps x:Array to its ArrayExtension markup extension.
                    default: return null;
                }
            }
            List<string> namespaces = new List<string>();
            List<Assembly> assemblies = new List<Assembly>();
            if (uri == FormsNs)
            {
                namespaces.Add("Xamarin.Forms");
                namespaces.Add("Xamarin.Forms.Xaml");
                assemblies.Add(typeof(Element).Assembly);
            }
            else
            {
                string clrNs;
                if (uri.StartsWith("clr-namespace:", StringComparison.Ordinal)) clrNs = uri.Substring(14).Split(';')[0].Trim();
                else if (uri.StartsWith("using:", StringComparison.Ordinal)) clrNs = uri.Substring(6).Trim();
                else return null;
                namespaces.Add(clrNs);
                // The assembly part may name an assembly that is called differently here (Lottie.Forms, SkiaSharp.Views.Forms
                // live in the Plugins stand-in): search the calling assembly, what it references, and everything loaded.
                assemblies.Add(calling);
                foreach (AssemblyName an in calling.GetReferencedAssemblies())
                {
                    try { assemblies.Add(Assembly.Load(an)); }
                    catch (Exception) { }
                }
                assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            }
            foreach (string n in namespaces)
            {
                string full = n.Length == 0 ? localName : n + "." + localName;
                foreach (Assembly a in assemblies)
                {
                    Type t = a.GetType(full, false);
                    if (t != null && (t.IsPublic || t.IsNestedPublic || a == calling || a == typeof(Element).Assembly)) return t;
                }
            }
            return null;
        }
        #endregion

        #region Markup extensions
        /// <summary>A parsed "{Name arg, Key=Value, Key={Nested}}"; argument values are strings or nested Markups.</summary>
        internal sealed class Markup
        {
            public string Name;
            public readonly List<KeyValuePair<string, object>> Args = new List<KeyValuePair<string, object>>();
        }

        /// <summary>True if the attribute value is a markup extension ("{}" escapes a literal).</summary>
        internal static bool IsMarkup(string value) =>
            value != null && value.StartsWith("{", StringComparison.Ordinal) && !value.StartsWith("{}", StringComparison.Ordinal);

        internal static string Unescape(string value) =>
            value != null && value.StartsWith("{}", StringComparison.Ordinal) ? value.Substring(2) : value;

        internal static Markup ParseMarkup(string text)
        {
            int i = 0;
            Markup m = ParseMarkup(text, ref i);
            SkipWhite(text, ref i);
            if (i != text.Length) throw new FormatException($"Unexpected text after markup extension: {text.Substring(i)}");
            return m;
        }

        static Markup ParseMarkup(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '{') throw new FormatException("Markup extension must start with '{'");
            i++;
            SkipWhite(s, ref i);
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '}' && s[i] != ',') i++;
            Markup m = new Markup { Name = s.Substring(start, i - start) };
            if (m.Name.Length == 0) throw new FormatException("Markup extension without a name");
            while (true)
            {
                SkipWhite(s, ref i);
                if (i >= s.Length) throw new FormatException("Markup extension is not closed with '}'");
                if (s[i] == '}') { i++; return m; }
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '{') { m.Args.Add(new KeyValuePair<string, object>(null, ParseMarkup(s, ref i))); continue; }
                string token = ReadToken(s, ref i, true);
                SkipWhite(s, ref i);
                if (i < s.Length && s[i] == '=')
                {
                    i++;
                    SkipWhite(s, ref i);
                    object value = i < s.Length && s[i] == '{' ? (object)ParseMarkup(s, ref i) : ReadToken(s, ref i, false);
                    m.Args.Add(new KeyValuePair<string, object>(token.Trim(), value));
                }
                else
                    m.Args.Add(new KeyValuePair<string, object>(null, token.Trim()));
            }
        }

        /// <summary>Reads up to ',' or '}' (or '=' for a key); 'quoted' text may hold any of them.</summary>
        static string ReadToken(string s, ref int i, bool bStopAtEquals)
        {
            StringBuilder sb = new StringBuilder();
            SkipWhite(s, ref i);
            if (i < s.Length && (s[i] == '\'' || s[i] == '"'))
            {
                char q = s[i++];
                while (i < s.Length && s[i] != q)
                {
                    if (s[i] == '\\' && i + 1 < s.Length) i++;
                    sb.Append(s[i++]);
                }
                if (i >= s.Length) throw new FormatException("Quoted text in markup extension is not closed");
                i++;
                return sb.ToString();
            }
            while (i < s.Length && s[i] != ',' && s[i] != '}' && !(bStopAtEquals && s[i] == '='))
            {
                if (s[i] == '\\' && i + 1 < s.Length) i++;
                sb.Append(s[i++]);
            }
            return sb.ToString().Trim();
        }

        static void SkipWhite(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
        #endregion
    }
}
