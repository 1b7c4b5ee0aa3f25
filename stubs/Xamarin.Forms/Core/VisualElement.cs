// Stand-in for Xamarin.Forms (Core): VisualElement and View - visual properties, bounds, measure/layout entry points,
// focus, resources, gesture recognizers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Xamarin.Forms
{
    /// <summary>
    /// Imitates the Xamarin.Forms VisualElement and View: bindable visual properties, bounds, a
    /// Measure that lays size requests over OnMeasure, Layout, focus, resources and gesture
    /// recognizers. A change to a size request, visibility, margin or layout options sets
    /// NeedsLayout on the element and on each visual ancestor. The topmost of them is then handed
    /// to LayoutScheduler. A later Layout call reads that flag to decide whether to re-arrange
    /// children at an unchanged size.
    /// </summary>
    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused)
        {
            VisualElement = visualElement;
            IsFocused = isFocused;
        }
        public VisualElement VisualElement { get; }
        public bool IsFocused { get; }
    }

    public class VisualElement : NavigableElement, IResourcesProvider, IAnimatable
    {
        #region Bindable properties
        public static readonly BindableProperty XProperty = BindableProperty.Create(nameof(X), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty YProperty = BindableProperty.Create(nameof(Y), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d, propertyChanged: OnRequestChanged);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d, propertyChanged: OnRequestChanged);
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1d, propertyChanged: OnRequestChanged);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1d, propertyChanged: OnRequestChanged);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true, propertyChanged: OnRequestChanged);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty ScaleXProperty = BindableProperty.Create(nameof(ScaleX), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty ScaleYProperty = BindableProperty.Create(nameof(ScaleY), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty RotationXProperty = BindableProperty.Create(nameof(RotationX), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty RotationYProperty = BindableProperty.Create(nameof(RotationY), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty AnchorXProperty = BindableProperty.Create(nameof(AnchorX), typeof(double), typeof(VisualElement), 0.5d);
        public static readonly BindableProperty AnchorYProperty = BindableProperty.Create(nameof(AnchorY), typeof(double), typeof(VisualElement), 0.5d);
        public static readonly BindableProperty IsTabStopProperty = BindableProperty.Create(nameof(IsTabStop), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty TabIndexProperty = BindableProperty.Create(nameof(TabIndex), typeof(int), typeof(VisualElement), 0);
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty FlowDirectionProperty = BindableProperty.Create(nameof(FlowDirection), typeof(FlowDirection), typeof(VisualElement), FlowDirection.MatchParent);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement), null, propertyChanged: OnStyleChanged);
        #endregion

        ResourceDictionary m_Resources;
        int m_nBatched;

        public VisualElement() { }

        public double X { get => (double)GetValue(XProperty); private set => SetValueCore(XProperty, value, false); }
        public double Y { get => (double)GetValue(YProperty); private set => SetValueCore(YProperty, value, false); }
        public double Width { get => (double)GetValue(WidthProperty); private set => SetValueCore(WidthProperty, value, false); }
        public double Height { get => (double)GetValue(HeightProperty); private set => SetValueCore(HeightProperty, value, false); }

        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public double ScaleX { get => (double)GetValue(ScaleXProperty); set => SetValue(ScaleXProperty, value); }
        public double ScaleY { get => (double)GetValue(ScaleYProperty); set => SetValue(ScaleYProperty, value); }
        public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
        public double RotationX { get => (double)GetValue(RotationXProperty); set => SetValue(RotationXProperty, value); }
        public double RotationY { get => (double)GetValue(RotationYProperty); set => SetValue(RotationYProperty, value); }
        public double AnchorX { get => (double)GetValue(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
        public double AnchorY { get => (double)GetValue(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
        public bool IsTabStop { get => (bool)GetValue(IsTabStopProperty); set => SetValue(IsTabStopProperty, value); }
        public int TabIndex { get => (int)GetValue(TabIndexProperty); set => SetValue(TabIndexProperty, value); }
        public bool IsFocused { get => (bool)GetValue(IsFocusedProperty); private set => SetValueCore(IsFocusedProperty, value, false); }
        public FlowDirection FlowDirection { get => (FlowDirection)GetValue(FlowDirectionProperty); set => SetValue(FlowDirectionProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        public Rectangle Bounds
        {
            get => new Rectangle(X, Y, Width, Height);
            private set
            {
                if (value.X == X && value.Y == Y && value.Width == Width && value.Height == Height) return;
                BatchBegin();
                double oldWidth = Width, oldHeight = Height;
                X = value.X;
                Y = value.Y;
                Width = value.Width;
                Height = value.Height;
                BatchCommit();
                if (oldWidth != value.Width || oldHeight != value.Height)
                    SizeAllocated(value.Width, value.Height);
            }
        }

        #region Resources
        public ResourceDictionary Resources
        {
            get => m_Resources ?? (m_Resources = new ResourceDictionary());
            set
            {
                if (m_Resources == value) return;
                OnPropertyChanging();
                m_Resources = value;
                OnPropertyChanged();
                ApplyDynamicResourcesDeep();
            }
        }

        bool IResourcesProvider.IsResourcesCreated => m_Resources != null;
        #endregion

        #region Events
        public event EventHandler SizeChanged;
        public event EventHandler MeasureInvalidated;
        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;
        public event EventHandler ChildrenReordered;
        #endregion

        #region Measure / layout
        /// <summary>Size this element asks for; OnMeasure gives the content size, requests and minimums override it.</summary>
        public virtual SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
        {
            bool bIncludeMargins = (flags & MeasureFlags.IncludeMargins) != 0;
            Thickness margin = default(Thickness);
            if (bIncludeMargins && this is View view)
            {
                margin = view.Margin;
                widthConstraint = Math.Max(0, widthConstraint - margin.HorizontalThickness);
                heightConstraint = Math.Max(0, heightConstraint - margin.VerticalThickness);
            }
            if (!IsVisible)
                return new SizeRequest(new Size(0, 0));

            SizeRequest result = OnMeasure(widthConstraint, heightConstraint);
            Size request = result.Request;
            Size minimum = result.Minimum;
            if (WidthRequest >= 0) request.Width = WidthRequest;
            if (HeightRequest >= 0) request.Height = HeightRequest;
            if (MinimumWidthRequest >= 0) minimum.Width = MinimumWidthRequest;
            else if (WidthRequest >= 0) minimum.Width = WidthRequest;
            if (MinimumHeightRequest >= 0) minimum.Height = MinimumHeightRequest;
            else if (HeightRequest >= 0) minimum.Height = HeightRequest;
            minimum.Width = Math.Min(minimum.Width, request.Width);
            minimum.Height = Math.Min(minimum.Height, request.Height);
            if (bIncludeMargins)
            {
                request = new Size(request.Width + margin.HorizontalThickness, request.Height + margin.VerticalThickness);
                minimum = new Size(minimum.Width + margin.HorizontalThickness, minimum.Height + margin.VerticalThickness);
            }
            return new SizeRequest(request, minimum);
        }

        /// <summary>Content size of the element; plain elements have none (layouts and text views override).</summary>
        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // This stub returns a zero size and never reaches OnSizeRequest or a platform
            // renderer. In Xamarin.Forms, the default OnMeasure goes through OnSizeRequest to the
            // native size of the platform control.
            return new SizeRequest(new Size(0, 0));
        }

        [Obsolete("Use OnMeasure")]
        protected virtual SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint) => OnMeasure(widthConstraint, heightConstraint);

        public SizeRequest GetSizeRequest(double widthConstraint, double heightConstraint) => Measure(widthConstraint, heightConstraint);

        /// <summary>Places the element; a size change raises SizeChanged (and lets layouts arrange their children).</summary>
        public void Layout(Rectangle bounds)
        {
            // Xamarin.Forms Layout only sets Bounds. The NeedsLayout and LayoutScheduler checks
            // that follow exist only in this stub.
            bool bSameSize = bounds.Width == Width && bounds.Height == Height;
            // at the same size only the scheduled pass goes down to invalidated children (an app's ForceLayout does not);
            // the flag is cleared first: handlers of SizeChanged may ask for a new pass (that request must stay)
            bool bDeep = bSameSize && NeedsLayout && LayoutScheduler.IsRunning;
            if (LayoutScheduler.IsRunning) NeedsLayout = false;
            Bounds = bounds;
            if (bDeep) ForceLayoutCore();
        }

        /// <summary>Set when this element or a descendant changed its size request since the last layout pass.</summary>
        internal bool NeedsLayout { get; set; }

        void SizeAllocated(double width, double height)
        {
            OnSizeAllocated(width, height);
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnSizeAllocated(double width, double height) { }

        /// <summary>Re-runs the arrangement at the current size (layouts override).</summary>
        internal virtual void ForceLayoutCore()
        {
            if (Width >= 0 && Height >= 0) OnSizeAllocated(Width, Height);
        }

        protected virtual void InvalidateMeasure()
        {
            InvalidateMeasureInternal();
        }

        /// <summary>Raises MeasureInvalidated and asks for a new layout pass of the tree this element is in.</summary>
        internal void InvalidateMeasureInternal()
        {
            // In Xamarin.Forms, the parent reacts to MeasureInvalidated. This stub instead marks
            // the element and every visual ancestor, then asks LayoutScheduler for a pass on the
            // topmost one.
            MeasureInvalidated?.Invoke(this, EventArgs.Empty);
            VisualElement root = this;
            for (Element e = this; e != null; e = e.Parent)
            {
                if (e is VisualElement ve)
                {
                    ve.NeedsLayout = true;
                    root = ve;
                }
            }
            LayoutScheduler.Request(root);
        }

        static void OnRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((VisualElement)bindable).InvalidateMeasureInternal();
        }

        public void BatchBegin() { m_nBatched++; }
        public void BatchCommit() { m_nBatched = Math.Max(0, m_nBatched - 1); }
        public bool Batched => m_nBatched > 0;
        #endregion

        #region Focus
        public bool Focus()
        {
            // Xamarin.Forms Focus sends a focus request to the platform and returns false when
            // nothing handles it. This stub sets IsFocused and raises Focused by itself, refusing
            // only elements that are disabled or hidden.
            if (IsFocused) return true;
            if (!IsEnabled || !IsVisible) return false;
            IsFocused = true;
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        public void Unfocus()
        {
            // Like Focus, the Xamarin.Forms version hands the request to the platform. This stub
            // clears IsFocused and raises Unfocused directly.
            if (!IsFocused) return;
            IsFocused = false;
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }
        #endregion

        static void OnStyleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (oldValue as Style)?.UnApply(bindable);
            (newValue as Style)?.Apply(bindable);
        }
    }

    public interface IGestureRecognizer { }

    public class View : VisualElement
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness), propertyChanged: OnLayoutPropertyChanged);
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill, propertyChanged: OnLayoutPropertyChanged);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill, propertyChanged: OnLayoutPropertyChanged);

        readonly ObservableCollection<IGestureRecognizer> m_GestureRecognizers = new ObservableCollection<IGestureRecognizer>();

        public View()
        {
            m_GestureRecognizers.CollectionChanged += OnGestureRecognizersChanged;
        }

        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }

        public IList<IGestureRecognizer> GestureRecognizers => m_GestureRecognizers;

        void OnGestureRecognizersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (object o in e.OldItems)
                    if (o is Element el) RemoveLogicalChild(el);
            if (e.NewItems != null)
                foreach (object o in e.NewItems)
                    if (o is Element el) AddLogicalChild(el);
        }

        static void OnLayoutPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((VisualElement)bindable).InvalidateMeasureInternal();
        }
    }
}
