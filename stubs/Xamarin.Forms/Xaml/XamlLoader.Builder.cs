// Stand-in for Xamarin.Forms (Xaml): the runtime XAML loader's tree builder - creates the elements, sets attributes,
// property elements and content, resources, names, bindings and event handlers onto the object being loaded.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    internal static partial class XamlLoader
    {
        /// <summary>A member an attribute or property element sets: event, bindable property and/or CLR property.</summary>
        sealed class MemberInfoSet
        {
            public EventInfo Event;
            public BindableProperty Property;
            public PropertyInfo Clr;
        }

        static readonly ConcurrentDictionary<(Type, string), MemberInfoSet> s_Members = new ConcurrentDictionary<(Type, string), MemberInfoSet>();

        static MemberInfoSet GetMember(Type type, string name) => s_Members.GetOrAdd((type, name), k =>
        {
            MemberInfoSet m = new MemberInfoSet { Event = type.GetEvent(name, BindingFlags.Public | BindingFlags.Instance) };
            m.Property = FindBindableProperty(type, name);
            for (Type t = type; t != null && m.Clr == null; t = t.BaseType)
            {
                PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (pi != null && pi.GetIndexParameters().Length == 0) m.Clr = pi;
            }
            return m;
        });

        /// <summary>The public static field "NameProperty" on the type or a base type (the XF naming convention).</summary>
        static BindableProperty FindBindableProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo fi = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (fi != null && fi.FieldType == typeof(BindableProperty)) return (BindableProperty)fi.GetValue(null);
            }
            return null;
        }

        static void Rethrow(TargetInvocationException ex)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException ?? ex).Throw();
        }

        /// <summary>Builds one XAML tree (a whole file, or one instance of a DataTemplate's content).</summary>
        sealed class Builder : IServiceProvider, IProvideValueTarget, IRootObjectProvider, IXamlTypeResolver, IResourceLookup, IReferenceProvider
        {
            readonly string m_sFile;
            readonly object m_Root;             // the x:Class object: event handlers live here
            readonly Assembly m_Assembly;
            readonly Builder m_Outer;           // for a template: the load it was defined in (outer names)
            readonly List<object> m_Stack;      // objects being built, outermost first (resource lookup)
            readonly List<Action> m_Deferred = new List<Action>();
            INameScope m_Scope;
            IXmlLineInfo m_LineInfo;
            XElement m_Element;                 // element whose prefixes are in scope
            object m_TargetObject;
            object m_TargetProperty;

            public Builder(string sFile, object root, Assembly assembly, Builder outer, List<object> stack)
            {
                m_sFile = sFile;
                m_Root = root;
                m_Assembly = assembly;
                m_Outer = outer;
                m_Stack = stack;
            }

            #region Loading
            /// <summary>Applies the root element's attributes and children onto the existing root object.</summary>
            public void LoadRoot(XElement el)
            {
                BindableObject bo = m_Root as BindableObject;
                m_Scope = bo != null ? NameScope.GetNameScope(bo) : null;
                if (m_Scope == null)
                {
                    m_Scope = new NameScope();
                    if (bo != null) NameScope.SetNameScope(bo, m_Scope);
                }
                m_Element = el;
                m_LineInfo = el;
                RegisterName(el, m_Root);
                Fill(el, m_Root);
                RunDeferred();
            }

            /// <summary>Makes a new copy of a DataTemplate's content, with its own name scope.</summary>
            public object LoadTemplate(XElement content)
            {
                m_Scope = new NameScope();
                object item = CreateValue(content);
                if (item is BindableObject bo) NameScope.SetNameScope(bo, m_Scope);
                RunDeferred();
                return item;
            }

            void RunDeferred()
            {
                for (int i = 0; i < m_Deferred.Count; i++) m_Deferred[i]();
                m_Deferred.Clear();
            }

            /// <summary>Sets the attributes, property elements and content of an element onto its object.</summary>
            void Fill(XElement el, object target)
            {
                m_Stack.Add(target);
                try
                {
                    // Resources first: the element's own attributes and children may use them.
                    foreach (XElement child in el.Elements())
                    {
                        if (!IsResourcesElement(child)) continue;
                        m_Element = el;
                        m_LineInfo = child;
                        SetPropertyElement(target, child);
                    }
                    foreach (XAttribute attr in el.Attributes())
                    {
                        m_Element = el;
                        m_LineInfo = attr;
                        SetAttribute(el, target, attr);
                    }
                    // Non-blank text inside an element is rejected below, so setting a content
                    // property from inner text, as with a Label that holds its text, fails here;
                    // Xamarin.Forms assigns such text to the type's [ContentProperty].
                    foreach (XNode node in el.Nodes())
                    {
                        m_Element = el;
                        m_LineInfo = node;
                        if (node is XElement child)
                        {
                            if (IsResourcesElement(child)) continue;
                            if (child.Name.LocalName.IndexOf('.') >= 0) SetPropertyElement(target, child);
                            else AddContent(target, child);
                        }
                        else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                            throw Error($"Unexpected text content in <{el.Name.LocalName}>");
                    }
                }
                finally
                {
                    m_Stack.RemoveAt(m_Stack.Count - 1);
                }
            }

            static bool IsResourcesElement(XElement el) => el.Name.LocalName.EndsWith(".Resources", StringComparison.Ordinal);

            /// <summary>Creates the value an element stands for (object, text value, markup extension, template).</summary>
            object CreateValue(XElement el)
            {
                m_Element = el;
                m_LineInfo = el;
                Type type = ResolveElementType(el);
                // Only DataTemplate keeps its content for later; a ControlTemplate is built like
                // any other object, whereas Xamarin.Forms defers the content of both template
                // kinds.
                if (type == typeof(DataTemplate)) return CreateTemplate(el);

                bool bHasChildren = el.Elements().Any();
                bool bHasMembers = el.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name.Namespace != XNs);
                if (!bHasChildren && !bHasMembers && IsTextValueType(type))
                {
                    string text = el.Value.Trim();
                    object value = text.Length == 0 && type != typeof(string) ? (type.IsValueType ? Activator.CreateInstance(type) : null) : Convert(text, type);
                    RegisterName(el, value);
                    return value;
                }

                object obj;
                if (type == typeof(Style))
                {
                    string sTarget = (string)el.Attribute("TargetType") ?? throw Error("Style needs a TargetType");
                    obj = new Style(ResolveTypeName(el, sTarget));
                }
                else
                {
                    // Only a public parameterless constructor is used, and x:FactoryMethod is
                    // skipped along with the other x: attributes, while Xamarin.Forms can build
                    // objects through a factory method or constructor arguments.
                    try
                    {
                        obj = Activator.CreateInstance(type);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Rethrow(ex);
                        throw;
                    }
                    catch (MissingMethodException)
                    {
                        throw Error($"{type.FullName} has no public parameterless constructor");
                    }
                }
                if (obj is BindableObject bo) ApplyImplicitStyle(bo);
                RegisterName(el, obj);
                Fill(el, obj);
                m_Element = el;
                m_LineInfo = el;

                // Values that only get their type from the parent.
                if (obj is Setter setter && setter.Property != null && setter.Value is string sValue)
                    setter.Value = Convert(sValue, setter.Property.ReturnType);
                if (obj is On on && on.Value != null && StackTop is object parent && IsOnPlatform(parent.GetType()))
                    on.Value = Convert(on.Value, parent.GetType().GetGenericArguments()[0]);

                if (obj is IMarkupExtension me)
                {
                    m_TargetObject = StackTop;
                    m_TargetProperty = null;
                    return ProvideWith(me);
                }
                return obj;
            }

            static bool IsTextValueType(Type t) =>
                t == typeof(string) || t.IsValueType || t == typeof(Uri) || TypeConverters.GetConverter(t) != null;

            static bool IsOnPlatform(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(OnPlatform<>);

            object StackTop => m_Stack.Count > 0 ? m_Stack[m_Stack.Count - 1] : null;

            Type ResolveElementType(XElement el)
            {
                Type type = ResolveType(el.Name.Namespace, el.Name.LocalName, m_Assembly);
                string sArgs = (string)el.Attribute(XName.Get("TypeArguments", XNs));
                if (sArgs != null)
                {
                    Type[] args = sArgs.Split(',').Select(a => ResolveTypeName(el, a.Trim())).ToArray();
                    Type generic = ResolveType(el.Name.Namespace, el.Name.LocalName + "`" + args.Length, m_Assembly);
                    if (generic == null) throw Error($"Type {el.Name.LocalName}<{sArgs}> not found in xmlns {el.Name.NamespaceName}");
                    return generic.MakeGenericType(args);
                }
                if (type == null) throw Error($"Type {PrefixedName(el)} not found in xmlns {el.Name.NamespaceName}");
                return type;
            }

            static string PrefixedName(XElement el)
            {
                string prefix = el.GetPrefixOfNamespace(el.Name.Namespace);
                return string.IsNullOrEmpty(prefix) ? el.Name.LocalName : prefix + ":" + el.Name.LocalName;
            }

            /// <summary>Resolves "prefix:Name" (or "Name" in the default xmlns) in the prefixes of an element.</summary>
            Type ResolveTypeName(XElement el, string qualified)
            {
                Type t = TryResolveTypeName(el, qualified);
                return t ?? throw Error($"Type {qualified} not found");
            }

            Type TryResolveTypeName(XElement el, string qualified)
            {
                if (string.IsNullOrWhiteSpace(qualified) || el == null) return null;
                qualified = qualified.Trim();
                int colon = qualified.IndexOf(':');
                XNamespace ns = colon < 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(qualified.Substring(0, colon));
                if (ns == null) return null;
                return ResolveType(ns, colon < 0 ? qualified : qualified.Substring(colon + 1), m_Assembly);
            }

            void RegisterName(XElement el, object obj)
            {
                string name = (string)el.Attribute(XName.Get("Name", XNs));
                if (name == null) return;
                try
                {
                    m_Scope.RegisterName(name, obj);
                }
                catch (ArgumentException ex)
                {
                    throw Error(ex.Message);
                }
                if (obj is Element e && e.StyleId == null) e.StyleId = name;
            }
            #endregion

            #region Styles and templates
            /// <summary>A Style without x:Key in the resources applies to elements of exactly its TargetType (set before the attributes).</summary>
            void ApplyImplicitStyle(BindableObject bo)
            {
                // Implicit styles are applied once, at creation, from resources already reachable
                // on the stack or in the application, and only their setters on properties not yet
                // set. Xamarin.Forms keeps implicit styles live as the element moves in the tree,
                // can apply them to derived types through ApplyToDerivedTypes, and also applies
                // their triggers and behaviors.
                if (!(bo is VisualElement) || !TryGetResource(bo.GetType().FullName, out object o) || !(o is Style style) || style.TargetType != bo.GetType())
                    return;
                for (Style s = style; s != null; s = s.BasedOn)
                    foreach (Setter setter in s.Setters)
                        if (setter.Property != null && !bo.IsSet(setter.Property))
                            bo.SetValueCore(setter.Property, setter.Value, false);
            }

            /// <summary>A DataTemplate keeps its content element; each CreateContent builds it anew.</summary>
            DataTemplate CreateTemplate(XElement el)
            {
                DataTemplate dt = new DataTemplate();
                RegisterName(el, dt);
                List<XElement> content = el.Elements().ToList();
                if (content.Count > 1) throw Error("A DataTemplate can only have one child element");
                if (content.Count == 1)
                {
                    XElement root = content[0];
                    List<object> stack = new List<object>(m_Stack);
                    ((IDataTemplate)dt).LoadTemplate = () => new Builder(m_sFile, m_Root, m_Assembly, this, new List<object>(stack)).LoadTemplate(root);
                }
                return dt;
            }
            #endregion

            #region Attributes
            void SetAttribute(XElement el, object target, XAttribute attr)
            {
                if (attr.IsNamespaceDeclaration) return;
                XNamespace ns = attr.Name.Namespace;
                string name = attr.Name.LocalName;
                if (ns == XNs) return;                                              // x:Class, x:Name, x:Key, x:TypeArguments ...
                int dot = name.IndexOf('.');
                if (ns != XNamespace.None && dot < 0) return;                       // design-time attributes (d:, mc:)
                if (target is Style && name == "TargetType") return;                // used to create the Style

                if (dot >= 0)
                {
                    // Attached property Owner.Prop (owner by the attribute's prefix, else the default xmlns).
                    string sOwner = name.Substring(0, dot), sProp = name.Substring(dot + 1);
                    Type owner = ResolveType(ns == XNamespace.None ? el.GetDefaultNamespace() : ns, sOwner, m_Assembly)
                        ?? throw Error($"Type {sOwner} not found");
                    BindableProperty bp = FindBindableProperty(owner, sProp);
                    if (bp != null && target is BindableObject)
                    {
                        AssignString(target, bp, null, attr.Value);
                        return;
                    }
                    if (!owner.IsInstanceOfType(target)) throw Error($"No property, bindable property, or event found for '{name}'");
                    name = sProp;
                }
                SetMember(target, name, attr.Value);
            }

            void SetMember(object target, string name, string value)
            {
                MemberInfoSet m = GetMember(target.GetType(), name);
                if (m.Event != null && !IsMarkup(value))
                {
                    ConnectEvent(target, m.Event, value);
                    return;
                }
                BindableProperty bp = target is BindableObject ? m.Property : null;
                if (bp == null && m.Clr == null) throw Error($"No property, bindable property, or event found for '{name}'");
                AssignString(target, bp, m.Clr, value);
            }

            /// <summary>Wires a method of the root object (any accessibility) to the event.</summary>
            void ConnectEvent(object target, EventInfo ev, string sHandler)
            {
                Delegate d = null;
                for (Type t = m_Root.GetType(); t != null && d == null; t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (mi.Name != sHandler) continue;
                        d = mi.IsStatic ? Delegate.CreateDelegate(ev.EventHandlerType, mi, false) : Delegate.CreateDelegate(ev.EventHandlerType, m_Root, mi, false);
                        if (d != null) break;
                    }
                }
                if (d == null) throw Error($"No method {sHandler} with correct signature found on type {m_Root.GetType().FullName}");
                ev.AddEventHandler(target, d);
            }

            /// <summary>Sets an attribute value (literal or markup extension) onto a bindable or CLR property.</summary>
            void AssignString(object target, BindableProperty bp, PropertyInfo pi, string raw)
            {
                if (!IsMarkup(raw))
                {
                    AssignValue(target, bp, pi, Unescape(raw));
                    return;
                }
                Markup m;
                try { m = ParseMarkup(raw); }
                catch (FormatException ex) { throw Error(ex.Message); }
                Type type = bp?.ReturnType ?? pi.PropertyType;
                switch (Kind(m, out _))
                {
                    case "Binding":
                        BindingBase binding = CreateBinding(m, out string sRef);
                        if (type.IsAssignableFrom(typeof(BindingBase)) && type != typeof(object))
                        {
                            AssignValue(target, bp, pi, binding);
                            return;
                        }
                        if (bp == null) throw Error($"Cannot assign a Binding to the non-bindable property {pi.Name}");
                        if (sRef == null)
                        {
                            ((BindableObject)target).SetBinding(bp, binding);
                            return;
                        }
                        IXmlLineInfo li = m_LineInfo;
                        m_Deferred.Add(() =>
                        {
                            m_LineInfo = li;
                            ((Binding)binding).Source = FindNameOrThrow(sRef);
                            ((BindableObject)target).SetBinding(bp, binding);
                        });
                        return;
                    case "Reference":
                        string sName = (string)PositionalOr(m, "Name");
                        IXmlLineInfo liRef = m_LineInfo;
                        m_Deferred.Add(() =>
                        {
                            m_LineInfo = liRef;
                            AssignValue(target, bp, pi, FindNameOrThrow(sName));
                        });
                        return;
                    case "DynamicResource":
                        if (bp == null || !(target is Element element)) throw Error("DynamicResource needs a bindable property of an Element");
                        element.SetDynamicResource(bp, (string)PositionalOr(m, "Key"));
                        return;
                }
                m_TargetObject = target;
                m_TargetProperty = (object)bp ?? pi;
                AssignValue(target, bp, pi, Provide(m));
            }

            /// <summary>Converts the value to the property type and sets it (x:Null on a value type clears it).</summary>
            void AssignValue(object target, BindableProperty bp, PropertyInfo pi, object value)
            {
                Type type = bp?.ReturnType ?? pi.PropertyType;
                if (value == null && bp != null && type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                {
                    ((BindableObject)target).ClearValue(bp);
                    return;
                }
                object converted = Convert(value, type);
                if (bp != null)
                {
                    ((BindableObject)target).SetValue(bp, converted);
                    return;
                }
                if (pi.SetMethod == null || !pi.SetMethod.IsPublic) throw Error($"Property {pi.Name} has no public setter");
                try
                {
                    pi.SetValue(target, converted);
                }
                catch (TargetInvocationException ex)
                {
                    Rethrow(ex);
                }
            }

            /// <summary>String/value to the target type: type converters, enums, numbers, implicit operators (OnPlatform), Type, BindableProperty.</summary>
            object Convert(object value, Type type)
            {
                if (value is string s)
                {
                    if (type == typeof(Type)) return ResolveTypeName(m_Element, s);
                    if (type == typeof(BindableProperty)) return ResolveBindableProperty(s);
                }
                if (BindableProperty.TryConvertValue(value, type, out object result)) return result;
                throw Error($"Cannot convert \"{value}\" ({value?.GetType().Name ?? "null"}) into {type.FullName}");
            }

            /// <summary>Setter.Property: "Prop" of the Style's TargetType, or "Owner.Prop".</summary>
            BindableProperty ResolveBindableProperty(string s)
            {
                s = s.Trim();
                int dot = s.LastIndexOf('.');
                Type owner = dot >= 0 ? ResolveTypeName(m_Element, s.Substring(0, dot)) : (m_Stack.LastOrDefault(o => o is Style) as Style)?.TargetType;
                if (owner == null) throw Error($"Cannot resolve the bindable property {s} (no Style TargetType)");
                return FindBindableProperty(owner, dot >= 0 ? s.Substring(dot + 1) : s) ?? throw Error($"No bindable property {s} found on {owner.FullName}");
            }
            #endregion

            #region Property elements and content
            /// <summary>&lt;Owner.Prop&gt;: one assignable child is set, otherwise the children are added to the property's collection.</summary>
            void SetPropertyElement(object target, XElement propEl)
            {
                string local = propEl.Name.LocalName;
                int dot = local.IndexOf('.');
                string sProp = local.Substring(dot + 1);
                Type owner = ResolveType(propEl.Name.Namespace, local.Substring(0, dot), m_Assembly);
                BindableProperty bp;
                PropertyInfo pi = null;
                if (owner != null && !owner.IsInstanceOfType(target))
                    bp = target is BindableObject ? FindBindableProperty(owner, sProp) : null;     // attached
                else
                {
                    MemberInfoSet m = GetMember(target.GetType(), sProp);
                    bp = target is BindableObject ? m.Property : null;
                    pi = m.Clr;
                }
                if (bp == null && pi == null) throw Error($"No property or bindable property found for <{PrefixedName(propEl)}>");
                Type type = bp?.ReturnType ?? pi.PropertyType;

                List<XElement> children = propEl.Elements().ToList();
                if (children.Count == 0)
                {
                    string text = propEl.Value.Trim();
                    if (text.Length > 0) AssignValue(target, bp, pi, text);
                    return;
                }
                object first = CreateValue(children[0]);
                m_LineInfo = propEl;
                bool bSettable = bp != null || (pi.SetMethod != null && pi.SetMethod.IsPublic);
                if (children.Count == 1 && bSettable && (first == null || type.IsInstanceOfType(first)))
                {
                    AssignValue(target, bp, pi, first);
                    return;
                }
                object collection = bp != null ? ((BindableObject)target).GetValue(bp) : pi.GetValue(target);
                if (collection == null) throw Error($"Property {sProp} is null and can't take children");
                for (int i = 0; i < children.Count; i++)
                {
                    object value = i == 0 ? first : CreateValue(children[i]);
                    m_LineInfo = children[i];
                    AddToCollection(collection, value, children[i]);
                }
            }

            void AddToCollection(object collection, object value, XElement el)
            {
                if (collection is ResourceDictionary rd)
                {
                    AddResource(rd, value, el);
                    return;
                }
                if (collection is IList list && !(collection is Array))
                {
                    list.Add(value);
                    return;
                }
                foreach (MethodInfo mi in collection.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (mi.Name != "Add") continue;
                    ParameterInfo[] p = mi.GetParameters();
                    if (p.Length == 1 && (value == null ? !p[0].ParameterType.IsValueType : p[0].ParameterType.IsInstanceOfType(value)))
                    {
                        try { mi.Invoke(collection, new[] { value }); }
                        catch (TargetInvocationException ex) { Rethrow(ex); }
                        return;
                    }
                }
                throw Error($"Cannot add {value?.GetType().Name ?? "null"} to {collection.GetType().Name}");
            }

            void AddResource(ResourceDictionary rd, object value, XElement el)
            {
                string key = (string)el.Attribute(XName.Get("Key", XNs));
                try
                {
                    if (key != null) rd.Add(key, value);
                    else if (value is Style style) rd.Add(style);
                    else if (value is ResourceDictionary merged) rd.MergedDictionaries.Add(merged);
                    else throw Error("Resources in a ResourceDictionary need an x:Key");
                }
                catch (ArgumentException ex)
                {
                    throw Error(ex.Message);
                }
            }

            /// <summary>A child element without a dot: the content of its parent (Children, Content, View, Setters ...).</summary>
            void AddContent(object target, XElement childEl)
            {
                object value = CreateValue(childEl);
                m_LineInfo = childEl;
                // Content is placed by a fixed list of types, then a writable property named
                // Content, then IList. Xamarin.Forms reads the [ContentProperty] attribute
                // instead, so a custom type that names another content property is not handled
                // here unless it is itself an IList.
                switch (target)
                {
                    case ResourceDictionary rd:
                        AddResource(rd, value, childEl);
                        return;
                    case Layout<View> layout:
                        layout.Children.Add(As<View>(value, "Children"));
                        return;
                    case ContentView cv:
                        cv.Content = As<View>(value, "Content");
                        return;
                    case ContentPage cp:
                        cp.Content = As<View>(value, "Content");
                        return;
                    case ScrollView sv:
                        sv.Content = As<View>(value, "Content");
                        return;
                    case ViewCell cell:
                        cell.View = As<View>(value, "View");
                        return;
                    case Style style:
                        style.Setters.Add(As<Setter>(value, "Setters"));
                        return;
                    case FormattedString fs:
                        fs.Spans.Add(As<Span>(value, "Spans"));
                        return;
                }
                if (IsOnPlatform(target.GetType()))
                {
                    ((IList<On>)target.GetType().GetProperty("Platforms").GetValue(target)).Add(As<On>(value, "Platforms"));
                    return;
                }
                MemberInfoSet content = GetMember(target.GetType(), "Content");
                if (content.Clr != null && content.Clr.CanWrite)
                {
                    AssignValue(target, target is BindableObject ? content.Property : null, content.Clr, value);
                    return;
                }
                if (target is IList)
                {
                    AddToCollection(target, value, childEl);
                    return;
                }
                throw Error($"<{target.GetType().Name}> has no content property for <{PrefixedName(childEl)}>");
            }

            T As<T>(object value, string sProp)
            {
                if (value is T t) return t;
                throw Error($"Cannot add {value?.GetType().Name ?? "null"} to {sProp} (needs {typeof(T).Name})");
            }
            #endregion

            #region Markup extensions
            /// <summary>Canonical name of a markup extension (by its xmlns), or null with the type of a custom extension.</summary>
            string Kind(Markup m, out Type extType)
            {
                extType = null;
                int colon = m.Name.IndexOf(':');
                XNamespace ns = colon < 0 ? m_Element.GetDefaultNamespace() : m_Element.GetNamespaceOfPrefix(m.Name.Substring(0, colon));
                string local = colon < 0 ? m.Name : m.Name.Substring(colon + 1);
                if (local.EndsWith("Extension", StringComparison.Ordinal)) local = local.Substring(0, local.Length - 9);
                if (ns == XNs && (local == "Null" || local == "Static" || local == "Reference" || local == "Type")) return local;
                if (ns == FormsNs && (local == "StaticResource" || local == "DynamicResource" || local == "Binding")) return local;
                if (ns != null)
                    extType = ResolveType(ns, local + "Extension", m_Assembly) ?? ResolveType(ns, local, m_Assembly);
                if (extType == null || !typeof(IMarkupExtension).IsAssignableFrom(extType))
                    throw Error($"Markup extension {m.Name} not found");
                return null;
            }

            object PositionalOr(Markup m, string key)
            {
                foreach (KeyValuePair<string, object> kv in m.Args)
                    if (kv.Key == null || kv.Key == key) return kv.Value is Markup nested ? Provide(nested) : kv.Value;
                return null;
            }

            /// <summary>The value of a markup extension (StaticResource, x:Null, x:Static, x:Type, custom IMarkupExtension).</summary>
            object Provide(Markup m)
            {
                switch (Kind(m, out Type extType))
                {
                    case "Null":
                        return null;
                    case "StaticResource":
                        string key = (string)PositionalOr(m, "Key");
                        if (key == null) throw Error("StaticResource needs a key");
                        if (TryGetResource(key, out object value)) return value;
                        throw Error($"StaticResource not found for key {key}");
                    case "Static":
                        return ProvideWith(new StaticExtension { Member = (string)PositionalOr(m, "Member") });
                    case "Type":
                        return ResolveTypeName(m_Element, (string)PositionalOr(m, "TypeName"));
                    case "Binding":
                        return CreateBinding(m, out _);
                    case "Reference":
                        return FindNameOrThrow((string)PositionalOr(m, "Name"));
                    case "DynamicResource":
                        throw Error("DynamicResource is only allowed as an attribute value");
                }
                object ext;
                try { ext = Activator.CreateInstance(extType); }
                catch (TargetInvocationException ex) { Rethrow(ex); throw; }
                foreach (KeyValuePair<string, object> kv in m.Args)
                {
                    if (kv.Key == null) throw Error($"{m.Name} takes no positional argument");
                    PropertyInfo pi = GetMember(extType, kv.Key).Clr ?? throw Error($"{m.Name} has no property {kv.Key}");
                    object v = kv.Value is Markup nested ? Provide(nested) : kv.Value;
                    pi.SetValue(ext, Convert(v, pi.PropertyType));
                }
                return ProvideWith((IMarkupExtension)ext);
            }

            object ProvideWith(IMarkupExtension ext)
            {
                try
                {
                    return ext.ProvideValue(this);
                }
                catch (XamlParseException ex) when (!ex.Message.StartsWith(m_sFile, StringComparison.Ordinal))
                {
                    throw Error(ex.Message);
                }
            }

            /// <summary>{Binding path, Path=, Mode=, Source=, Converter=, ConverterParameter=, StringFormat=}; an x:Reference source is returned by name.</summary>
            BindingBase CreateBinding(Markup m, out string sSourceRef)
            {
                sSourceRef = null;
                Binding b = new Binding(Binding.SelfPath);
                foreach (KeyValuePair<string, object> kv in m.Args)
                {
                    object v = kv.Value;
                    if (kv.Key == "Source" && v is Markup src && Kind(src, out _) == "Reference")
                    {
                        sSourceRef = (string)PositionalOr(src, "Name");
                        continue;
                    }
                    if (v is Markup nested) v = Provide(nested);
                    switch (kv.Key)
                    {
                        case null:
                        case "Path": b.Path = (string)v; break;
                        case "Mode": b.Mode = (BindingMode)Convert(v, typeof(BindingMode)); break;
                        case "Source": b.Source = v; break;
                        case "Converter": b.Converter = (IValueConverter)Convert(v, typeof(IValueConverter)); break;
                        case "ConverterParameter": b.ConverterParameter = v; break;
                        case "StringFormat": b.StringFormat = (string)v; break;
                        case "FallbackValue": b.FallbackValue = v; break;
                        case "TargetNullValue": b.TargetNullValue = v; break;
                        case "UpdateSourceEventName": break;
                        default: throw Error($"Binding has no property {kv.Key}");
                    }
                }
                return b;
            }
            #endregion

            #region Names and resources
            object FindName(string name)
            {
                for (Builder b = this; b != null; b = b.m_Outer)
                {
                    object o = b.m_Scope?.FindByName(name);
                    if (o != null) return o;
                }
                return null;
            }

            object FindNameOrThrow(string name) =>
                FindName(name) ?? throw Error($"Can not find the object referenced by `{name}`");

            /// <summary>Resources of the objects being built (innermost first: dictionaries and elements' Resources), then the application's.</summary>
            public bool TryGetResource(string key, out object value)
            {
                for (int i = m_Stack.Count - 1; i >= 0; i--)
                {
                    object o = m_Stack[i];
                    if (o is ResourceDictionary rd && rd.TryGetValue(key, out value)) return true;
                    if (o is IResourcesProvider rp && rp.IsResourcesCreated && rp.Resources.TryGetValue(key, out value)) return true;
                }
                Application app = Application.Current;
                if (app != null && ((IResourcesProvider)app).IsResourcesCreated && app.Resources.TryGetValue(key, out value)) return true;
                value = null;
                return false;
            }
            #endregion

            #region Services for markup extensions
            public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
            object IProvideValueTarget.TargetObject => m_TargetObject;
            object IProvideValueTarget.TargetProperty => m_TargetProperty;
            object IRootObjectProvider.RootObject => m_Root;
            object IReferenceProvider.FindByName(string name) => FindName(name);

            Type IXamlTypeResolver.Resolve(string qualifiedTypeName, IServiceProvider serviceProvider) => ResolveTypeName(m_Element, qualifiedTypeName);

            bool IXamlTypeResolver.TryResolve(string qualifiedTypeName, out Type type)
            {
                type = TryResolveTypeName(m_Element, qualifiedTypeName);
                return type != null;
            }
            #endregion

            XamlParseException Error(string message)
            {
                IXmlLineInfo li = m_LineInfo;
                string pos = li != null && li.HasLineInfo() ? $"Position {li.LineNumber}:{li.LinePosition}. " : "";
                return new XamlParseException($"{m_sFile}: {pos}{message}");
            }
        }
    }
}
