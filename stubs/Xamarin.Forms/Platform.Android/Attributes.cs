// Stand-in for Xamarin.Forms (Platform.Android registration attributes): assembly attributes that name renderers and
// effects. Nothing registers them here; the platform (Launcher) reads them by reflection.
using System;

namespace Xamarin.Forms
{
    /// <summary>[assembly: ExportRenderer(typeof(FormsElement), typeof(Renderer))]</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Handler = handler;
            Target = target;
        }

        /// <summary>The Forms element type.</summary>
        public Type Handler { get; }

        /// <summary>The renderer type.</summary>
        public Type Target { get; }
    }

    /// <summary>[assembly: ExportEffect(typeof(PlatformEffect), "Name")]: the effect resolves as ResolutionGroupName + "." + Name.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportEffectAttribute : Attribute
    {
        public ExportEffectAttribute(Type effectType, string uniqueName)
        {
            Type = effectType;
            Id = uniqueName;
        }

        public Type Type { get; }

        public string Id { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class ResolutionGroupNameAttribute : Attribute
    {
        public ResolutionGroupNameAttribute(string name)
        {
            ShortName = name;
        }

        public string ShortName { get; }
    }
}
