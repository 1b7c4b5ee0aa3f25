// Stand-in for Xamarin.Forms (Xaml): LoadFromXaml entry point (the loader plugs in here), compilation attributes,
// markup extensions and the services they ask for.
using System;
using System.Reflection;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath = "") { FilePath = filePath; }
        public string FilePath { get; }
    }

    public static class Extensions
    {
        /// <summary>The XAML loader: (view, callingType) - fills view from the XAML embedded for callingType (XamlLoader by default).</summary>
        public static Action<object, Type> Loader { get; set; } = XamlLoader.Load;

        /// <summary>Loader for a XAML string onto an object (XamlLoader by default).</summary>
        public static Action<object, string> StringLoader { get; set; } = XamlLoader.LoadString;

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            // Nothing is loaded when Loader has been set to null, and the view is returned as it
            // was; Xamarin.Forms has no such settable hook and always runs its own loader here.
            Loader?.Invoke(view, callingType);
            return view;
        }

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            StringLoader?.Invoke(view, xaml);
            return view;
        }
    }

    /// <summary>
    /// This exception keeps only a message and an inner exception, while the Xamarin.Forms class
    /// also carries the XML line info in an XmlInfo property; the builder's errors put the position
    /// into the message text instead.
    /// </summary>
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    #region Markup extensions and services
    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IMarkupExtension<out T> : IMarkupExtension
    {
        new T ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IProvideValueTarget
    {
        object TargetObject { get; }
        object TargetProperty { get; }
    }

    public interface IRootObjectProvider
    {
        object RootObject { get; }
    }

    public interface IReferenceProvider
    {
        object FindByName(string name);
    }

    public interface IXamlTypeResolver
    {
        Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null);
        bool TryResolve(string qualifiedTypeName, out Type type);
    }

    /// <summary>Finds a resource by key from the element being loaded upwards (the loader provides it).</summary>
    public interface IResourceLookup
    {
        bool TryGetResource(string key, out object value);
    }

    public sealed class StaticResourceExtension : IMarkupExtension
    {
        public string Key { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // A null serviceProvider is not rejected here: a null Key still gives
            // XamlParseException, and otherwise the lookup falls through to Application.Current,
            // whereas Xamarin.Forms throws ArgumentNullException for a null provider first.
            if (Key == null) throw new XamlParseException("you must specify a key in {StaticResource}");
            object value;
            if (serviceProvider?.GetService(typeof(IResourceLookup)) is IResourceLookup lookup && lookup.TryGetResource(Key, out value))
                return value;
            if ((serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget)?.TargetObject is Element e && e.TryGetResource(Key, out value))
                return value;
            Application app = Application.Current;
            if (app != null && app.Resources.TryGetValue(Key, out value))
                return value;
            throw new XamlParseException($"StaticResource not found for key {Key}");
        }
    }

    public sealed class BindingExtension : IMarkupExtension<BindingBase>
    {
        public string Path { get; set; } = Binding.SelfPath;
        public BindingMode Mode { get; set; } = BindingMode.Default;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string StringFormat { get; set; }
        public object Source { get; set; }
        public object FallbackValue { get; set; }
        public object TargetNullValue { get; set; }

        public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
            new Binding(Path, Mode, Converter, ConverterParameter, StringFormat, Source) { FallbackValue = FallbackValue, TargetNullValue = TargetNullValue };

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    public sealed class ReferenceExtension : IMarkupExtension
    {
        public string Name { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (serviceProvider?.GetService(typeof(IReferenceProvider)) is IReferenceProvider rp)
            {
                object o = rp.FindByName(Name);
                if (o != null) return o;
            }
            if ((serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject is Element root)
            {
                object o = root.FindByName(Name);
                if (o != null) return o;
            }
            throw new XamlParseException($"Can not find the object referenced by `{Name}`");
        }
    }

    public sealed class StaticExtension : IMarkupExtension
    {
        public string Member { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Member) || Member.IndexOf('.') < 0)
                throw new XamlParseException("Syntax for x:Static is [Member=][prefix:]typeName.staticMemberName");
            int dot = Member.LastIndexOf('.');
            string typeName = Member.Substring(0, dot);
            string memberName = Member.Substring(dot + 1);
            IXamlTypeResolver resolver = serviceProvider?.GetService(typeof(IXamlTypeResolver)) as IXamlTypeResolver;
            Type type = resolver?.Resolve(typeName, serviceProvider);
            if (type == null) throw new XamlParseException($"Type {typeName} not found");
            FieldInfo fi = type.GetField(memberName, BindingFlags.Public | BindingFlags.Static);
            if (fi != null) return fi.GetValue(null);
            PropertyInfo pi = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Static);
            if (pi != null) return pi.GetValue(null);
            throw new XamlParseException($"No static member found for {Member}");
        }
    }

    public sealed class NullExtension : IMarkupExtension
    {
        public object ProvideValue(IServiceProvider serviceProvider) => null;
    }

    public sealed class TypeExtension : IMarkupExtension<Type>
    {
        public string TypeName { get; set; }

        public Type ProvideValue(IServiceProvider serviceProvider)
        {
            IXamlTypeResolver resolver = serviceProvider?.GetService(typeof(IXamlTypeResolver)) as IXamlTypeResolver;
            return resolver?.Resolve(TypeName, serviceProvider) ?? throw new XamlParseException($"Type {TypeName} not found");
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
    #endregion
}

namespace Xamarin.Forms
{
    /// <summary>{ConstraintExpression Type=RelativeToParent, Property=X|Y|Width|Height, Factor=, Constant=} for RelativeLayout.</summary>
    public class ConstraintExpression : Xaml.IMarkupExtension<Constraint>
    {
        public ConstraintExpression() { Factor = 1.0; }

        public double Constant { get; set; }
        public string ElementName { get; set; }
        public double Factor { get; set; }
        public string Property { get; set; }
        public ConstraintType Type { get; set; }

        public Constraint ProvideValue(IServiceProvider serviceProvider)
        {
            switch (Type)
            {
                case ConstraintType.Constant:
                    return Constraint.Constant(Constant);
                case ConstraintType.RelativeToParent:
                    PropertyInfo pi = typeof(VisualElement).GetProperty(Property ?? "", BindingFlags.Public | BindingFlags.Instance);
                    if (pi == null) return null;
                    return Constraint.RelativeToParent(p => (double)pi.GetValue(p) * Factor + Constant);
                // ConstraintType.RelativeToView comes here and yields null, so ElementName is
                // never read; Xamarin.Forms builds a constraint from the named view instead.
                default:
                    return null;
            }
        }

        object Xaml.IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
