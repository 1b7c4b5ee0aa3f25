// Stand-in for Xamarin.Forms (Platform.Android): the renderer base classes VTA's renderers derive from
// (VisualElementRenderer, ViewRenderer, LabelRenderer, ScrollViewRenderer, FastRenderers.FrameRenderer,
// ViewCellRenderer) and Platform.GetRenderer. A renderer is the native view of a Forms element; the platform
// (Launcher) creates it, calls SetElement, and registers it with Platform.SetRenderer.
using System;
using System.ComponentModel;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }

        global::Android.Views.View View { get; }

        void SetElement(VisualElement element);
    }

    /// <summary>The platform's view of a renderer: its native control, if it has one apart from the renderer's own view.</summary>
    internal interface INativeControlProvider
    {
        global::Android.Views.View NativeControl { get; }
    }

    public static class Platform
    {
        /// <summary>Attached property "Renderer": the element's renderer (elements see it as a "Renderer" property change).</summary>
        public static readonly BindableProperty RendererProperty = BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Platform), null);

        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            return (IVisualElementRenderer)element.GetValue(RendererProperty);
        }

        public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
        {
            element.SetValue(RendererProperty, renderer);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : ViewGroup, IVisualElementRenderer, INativeControlProvider where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public global::Android.Views.View View => this;

        global::Android.Views.View INativeControlProvider.NativeControl => NativeControl;

        internal virtual global::Android.Views.View NativeControl => null;

        public void SetElement(VisualElement element)
        {
            TElement aOld = Element;
            if (aOld != null)
            {
                aOld.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = (TElement)element;
            if (Element != null)
            {
                Element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(aOld, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        internal override global::Android.Views.View NativeControl => Control;

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }
    }

    /// <summary>A Label shown as a native TextView holding the label's text.</summary>
    public class LabelRenderer : ViewRenderer<Label, TextView>
    {
        /// <summary>Renderers made without a context use the activity Forms runs in.</summary>
        public LabelRenderer() : base(Forms.Context)
        {
        }

        public LabelRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new TextView(Context));
            }
            Control.Text = e.NewElement?.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Label.TextProperty.PropertyName && Control != null)
            {
                Control.Text = Element.Text;
            }
        }
    }

    public class ScrollViewRenderer : VisualElementRenderer<ScrollView>
    {
        public ScrollViewRenderer(Context context) : base(context)
        {
        }
    }

    /// <summary>A ListView shown as a native ListView (the parent the cell renderers get).</summary>
    public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.ListView>
    {
        public ListViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new global::Android.Widget.ListView(Context));
            }
        }
    }

    /// <summary>The renderer of elements that have no renderer of their own: a plain native view group.</summary>
    internal sealed class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context)
        {
        }
    }

    /// <summary>Turns a Cell into the native list item view.</summary>
    public class CellRenderer
    {
        /// <summary>What the native list calls for each item it shows.</summary>
        public global::Android.Views.View GetCell(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            return GetCellCore(item, convertView, parent, context);
        }

        protected virtual global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            return convertView ?? new global::Android.Views.View(context);
        }
    }

    public class ViewCellRenderer : CellRenderer
    {
        /// <summary>The container that hosts the ViewCell's View (reused when the list passes it back).</summary>
        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            return convertView as ViewGroup ?? new ViewGroup(context);
        }
    }
}

namespace Xamarin.Forms.Platform.Android.FastRenderers
{
    public class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer(Context context) : base(context)
        {
        }
    }
}
