// Stand-in for Xamarin.Forms (Core): Layout, Layout<T>, Grid (+ definitions, attached Row/Column/Span),
// StackLayout, ScrollView, ContentView, Frame, RelativeLayout.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    /// <summary>Child list of a layout: keeps the children's Parent and the owner's logical children in step.</summary>
    public class ElementCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Element m_Owner;
        readonly Action<T> m_Added;
        readonly Action<T> m_Removed;

        internal ElementCollection(Element owner, Action<T> added, Action<T> removed)
        {
            m_Owner = owner;
            m_Added = added;
            m_Removed = removed;
        }

        protected override void InsertItem(int index, T item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            base.InsertItem(index, item);
            m_Owner.AddLogicalChild(item, index);
            m_Added?.Invoke(item);
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            m_Owner.RemoveLogicalChild(item);
            m_Removed?.Invoke(item);
        }

        protected override void SetItem(int index, T item)
        {
            T old = this[index];
            base.SetItem(index, item);
            m_Owner.RemoveLogicalChild(old);
            m_Removed?.Invoke(old);
            m_Owner.AddLogicalChild(item);
            m_Added?.Invoke(item);
        }

        protected override void ClearItems()
        {
            while (Count > 0)
                RemoveItem(Count - 1);
        }
    }

    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness), propertyChanged: OnLayoutChanged);
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
        public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.Create(nameof(CascadeInputTransparent), typeof(bool), typeof(Layout), true);

        protected Layout() { }

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
        public bool CascadeInputTransparent { get => (bool)GetValue(CascadeInputTransparentProperty); set => SetValue(CascadeInputTransparentProperty, value); }

        public event EventHandler LayoutChanged;

        /// <summary>The views this layout arranges (in order).</summary>
        internal virtual IEnumerable<View> LayoutViews
        {
            get
            {
                foreach (Element e in LogicalChildren)
                    if (e is View v) yield return v;
            }
        }

        public void ForceLayout()
        {
            ForceLayoutCore();
        }

        internal override void ForceLayoutCore()
        {
            if (Width < 0 || Height < 0) return;
            UpdateChildrenLayout();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            UpdateChildrenLayout();
        }

        protected void UpdateChildrenLayout()
        {
            Thickness p = Padding;
            double w = Math.Max(0, Width - p.HorizontalThickness);
            double h = Math.Max(0, Height - p.VerticalThickness);
            List<Rectangle> before = new List<Rectangle>();
            foreach (View v in LayoutViews) before.Add(v.Bounds);
            LayoutChildren(p.Left, p.Top, w, h);
            int i = 0;
            bool bChanged = false;
            foreach (View v in LayoutViews)
            {
                if (i >= before.Count || before[i] != v.Bounds) { bChanged = true; break; }
                i++;
            }
            if (bChanged) LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Arranges the children inside the given area (the concrete layouts override this).</summary>
        protected virtual void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View child in LayoutViews)
                if (child.IsVisible)
                    LayoutChildIntoBoundingRegion(child, new Rectangle(x, y, width, height));
        }

        protected virtual void InvalidateLayout()
        {
            InvalidateMeasureInternal();
        }

        /// <summary>propertyChanged of a single Content (ScrollView, ContentView): re-parents the view and relayouts.</summary>
        protected static void OnContentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Layout layout = (Layout)bindable;
            if (oldValue is View o) layout.RemoveLogicalChild(o);
            if (newValue is View n) layout.AddLogicalChild(n);
            layout.InvalidateLayout();
        }

        /// <summary>Size of the children (each measured in the area inside Padding) plus Padding.</summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            Thickness p = Padding;
            double w = Math.Max(0, widthConstraint - p.HorizontalThickness), h = Math.Max(0, heightConstraint - p.VerticalThickness);
            double rw = 0, rh = 0;
            foreach (View child in LayoutViews)
            {
                if (!child.IsVisible) continue;
                SizeRequest r = child.Measure(w, h, MeasureFlags.IncludeMargins);
                rw = Math.Max(rw, r.Request.Width);
                rh = Math.Max(rh, r.Request.Height);
            }
            return new SizeRequest(new Size(rw + p.HorizontalThickness, rh + p.VerticalThickness));
        }

        protected virtual void OnChildMeasureInvalidated() { }

        /// <summary>Places a child in a region honouring its margin and Horizontal/VerticalOptions.</summary>
        public static void LayoutChildIntoBoundingRegion(VisualElement child, Rectangle region)
        {
            if (!(child is View view))
            {
                child.Layout(region);
                return;
            }
            Thickness m = view.Margin;
            region = new Rectangle(region.X + m.Left, region.Y + m.Top,
                Math.Max(0, region.Width - m.HorizontalThickness), Math.Max(0, region.Height - m.VerticalThickness));
            LayoutOptions ho = view.HorizontalOptions, vo = view.VerticalOptions;
            double w = region.Width, h = region.Height;
            if (ho.Alignment != LayoutAlignment.Fill || vo.Alignment != LayoutAlignment.Fill)
            {
                SizeRequest req = view.Measure(region.Width, region.Height);
                if (ho.Alignment != LayoutAlignment.Fill) w = Math.Min(region.Width, req.Request.Width);
                if (vo.Alignment != LayoutAlignment.Fill) h = Math.Min(region.Height, req.Request.Height);
            }
            double x = region.X + Align(ho.Alignment, region.Width - w);
            double y = region.Y + Align(vo.Alignment, region.Height - h);
            child.Layout(new Rectangle(x, y, w, h));
        }

        static double Align(LayoutAlignment a, double free)
        {
            switch (a)
            {
                case LayoutAlignment.Center: return free / 2;
                case LayoutAlignment.End: return free;
                default: return 0;
            }
        }

        static void OnLayoutChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((Layout)bindable).InvalidateLayout();
        }
    }

    public abstract class Layout<T> : Layout where T : View
    {
        readonly ElementCollection<T> m_Children;

        protected Layout()
        {
            m_Children = CreateChildren();
        }

        internal virtual ElementCollection<T> CreateChildren() =>
            new ElementCollection<T>(this, v => { OnAdded(v); OnChildrenChanged(); }, v => { OnRemoved(v); OnChildrenChanged(); });

        internal ElementCollection<T> ChildList => m_Children;

        public IList<T> Children => m_Children;

        internal override IEnumerable<View> LayoutViews
        {
            get
            {
                foreach (T v in m_Children) yield return v;
            }
        }

        protected virtual void OnAdded(T view) { }
        protected virtual void OnRemoved(T view) { }

        internal void OnChildrenChanged()
        {
            InvalidateLayout();
        }
    }

    #region Grid
    public abstract class DefinitionBase : BindableObject
    {
        public event EventHandler SizeChanged;
        internal void RaiseSizeChanged() => SizeChanged?.Invoke(this, EventArgs.Empty);
        /// <summary>Size given to the row/column by the last layout pass.</summary>
        public double ActualSize { get; internal set; }
    }

    public sealed class RowDefinition : DefinitionBase
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition),
            new GridLength(1, GridUnitType.Star), propertyChanged: (b, o, n) => ((RowDefinition)b).RaiseSizeChanged());

        public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
    }

    public sealed class ColumnDefinition : DefinitionBase
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition),
            new GridLength(1, GridUnitType.Star), propertyChanged: (b, o, n) => ((ColumnDefinition)b).RaiseSizeChanged());

        public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
    }

    public class DefinitionCollection<T> : IList<T> where T : DefinitionBase
    {
        readonly List<T> m_List = new List<T>();

        internal DefinitionCollection() { }

        public event EventHandler ItemSizeChanged;

        void OnItemSizeChanged(object sender, EventArgs e) => ItemSizeChanged?.Invoke(this, EventArgs.Empty);

        public T this[int index]
        {
            get => m_List[index];
            set
            {
                m_List[index].SizeChanged -= OnItemSizeChanged;
                m_List[index] = value;
                value.SizeChanged += OnItemSizeChanged;
                OnItemSizeChanged(this, EventArgs.Empty);
            }
        }

        public int Count => m_List.Count;
        public bool IsReadOnly => false;

        public void Add(T item) => Insert(m_List.Count, item);

        public void Insert(int index, T item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            m_List.Insert(index, item);
            item.SizeChanged += OnItemSizeChanged;
            OnItemSizeChanged(this, EventArgs.Empty);
        }

        public void RemoveAt(int index)
        {
            m_List[index].SizeChanged -= OnItemSizeChanged;
            m_List.RemoveAt(index);
            OnItemSizeChanged(this, EventArgs.Empty);
        }

        public bool Remove(T item)
        {
            int i = m_List.IndexOf(item);
            if (i < 0) return false;
            RemoveAt(i);
            return true;
        }

        public void Clear()
        {
            foreach (T item in m_List) item.SizeChanged -= OnItemSizeChanged;
            m_List.Clear();
            OnItemSizeChanged(this, EventArgs.Empty);
        }

        public bool Contains(T item) => m_List.Contains(item);
        public int IndexOf(T item) => m_List.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => m_List.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => m_List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => m_List.GetEnumerator();
    }

    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition> { }

    public partial class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0, validateValue: (b, v) => (int)v >= 0, propertyChanged: OnCellChanged);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0, validateValue: (b, v) => (int)v >= 0, propertyChanged: OnCellChanged);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1, validateValue: (b, v) => (int)v >= 1, propertyChanged: OnCellChanged);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1, validateValue: (b, v) => (int)v >= 1, propertyChanged: OnCellChanged);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d, propertyChanged: OnGridChanged);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d, propertyChanged: OnGridChanged);
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null,
            propertyChanged: OnDefinitionsChanged, defaultValueCreator: b => ((Grid)b).Hook(new RowDefinitionCollection()));
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null,
            propertyChanged: OnDefinitionsChanged, defaultValueCreator: b => ((Grid)b).Hook(new ColumnDefinitionCollection()));

        public Grid() { }

        public new IGridList<View> Children => (IGridList<View>)ChildList;

        internal override ElementCollection<View> CreateChildren() => new GridElementCollection(this);

        public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
        public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }
        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

        T Hook<T>(T collection) where T : class
        {
            if (collection is RowDefinitionCollection r) r.ItemSizeChanged += OnDefinitionSizeChanged;
            if (collection is ColumnDefinitionCollection c) c.ItemSizeChanged += OnDefinitionSizeChanged;
            return collection;
        }

        void OnDefinitionSizeChanged(object sender, EventArgs e) => InvalidateLayout();

        static void OnDefinitionsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            Grid g = (Grid)bindable;
            if (oldValue is RowDefinitionCollection or) or.ItemSizeChanged -= g.OnDefinitionSizeChanged;
            if (oldValue is ColumnDefinitionCollection oc) oc.ItemSizeChanged -= g.OnDefinitionSizeChanged;
            g.Hook(newValue);
            g.InvalidateLayout();
        }

        static void OnGridChanged(BindableObject bindable, object oldValue, object newValue) => ((Grid)bindable).InvalidateLayout();

        static void OnCellChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is Element e && e.Parent is Grid g) g.InvalidateLayout();
        }

        /// <summary>
        /// Only the single-view AddHorizontal and AddVertical exist here; Xamarin.Forms also offers
        /// overloads that take an IEnumerable of views.
        /// </summary>
        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void Add(View view, int left, int right, int top, int bottom);
            void AddHorizontal(View view);
            void AddVertical(View view);
        }

        sealed class GridElementCollection : ElementCollection<View>, IGridList<View>
        {
            readonly Grid m_Grid;

            public GridElementCollection(Grid grid)
                : base(grid, v => { grid.OnAdded(v); grid.OnChildrenChanged(); }, v => { grid.OnRemoved(v); grid.OnChildrenChanged(); })
            {
                m_Grid = grid;
            }

            public void Add(View view, int left, int top)
            {
                SetRow(view, top);
                SetColumn(view, left);
                Add(view);
            }

            public void Add(View view, int left, int right, int top, int bottom)
            {
                SetRow(view, top);
                SetColumn(view, left);
                // Spans are clamped to at least 1 here, so a right not past left or a bottom not
                // past top still adds the view with a span of 1; Xamarin.Forms throws
                // ArgumentOutOfRangeException for those arguments.
                SetRowSpan(view, Math.Max(1, bottom - top));
                SetColumnSpan(view, Math.Max(1, right - left));
                Add(view);
            }

            public void AddHorizontal(View view)
            {
                int col = 0;
                foreach (View v in this) col = Math.Max(col, GetColumn(v) + GetColumnSpan(v));
                Add(view, col, 0);
            }

            public void AddVertical(View view)
            {
                int row = 0;
                foreach (View v in this) row = Math.Max(row, GetRow(v) + GetRowSpan(v));
                Add(view, 0, row);
            }
        }
    }
    #endregion

    public partial class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical, propertyChanged: OnStackChanged);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d, propertyChanged: OnStackChanged);

        public StackLayout() { }

        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

        static void OnStackChanged(BindableObject bindable, object oldValue, object newValue) => ((StackLayout)bindable).InvalidateLayout();
    }

    public class ScrolledEventArgs : EventArgs
    {
        public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
        public double ScrollX { get; }
        public double ScrollY { get; }
    }

    public partial class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null, propertyChanged: OnContentChanged);
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical, propertyChanged: (b, o, n) => ((ScrollView)b).InvalidateLayout());
        public static readonly BindableProperty ScrollXProperty = BindableProperty.Create(nameof(ScrollX), typeof(double), typeof(ScrollView), 0d);
        public static readonly BindableProperty ScrollYProperty = BindableProperty.Create(nameof(ScrollY), typeof(double), typeof(ScrollView), 0d);
        public static readonly BindableProperty ContentSizeProperty = BindableProperty.Create(nameof(ContentSize), typeof(Size), typeof(ScrollView), default(Size));
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);

        public ScrollView() { }

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public ScrollOrientation Orientation { get => (ScrollOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double ScrollX { get => (double)GetValue(ScrollXProperty); private set => SetValueCore(ScrollXProperty, value, false); }
        public double ScrollY { get => (double)GetValue(ScrollYProperty); private set => SetValueCore(ScrollYProperty, value, false); }
        public Size ContentSize { get => (Size)GetValue(ContentSizeProperty); private set => SetValueCore(ContentSizeProperty, value, false); }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

        public event EventHandler<ScrolledEventArgs> Scrolled;

        internal override IEnumerable<View> LayoutViews
        {
            get
            {
                View c = Content;
                if (c != null) yield return c;
            }
        }


        /// <summary>Scrolls at once (no animation) and raises Scrolled.</summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            // The animated argument is ignored and the position jumps at once with a completed
            // task, unlike Xamarin.Forms, where an animated scroll returns a task that finishes
            // when the animation ends.
            SetScrolledPosition(x, y);
            return Task.CompletedTask;
        }

        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
        {
            double x = 0, y = 0;
            // No check is made that the element lies inside this ScrollView, so an outside element
            // still yields a position built from its parents' offsets; Xamarin.Forms throws
            // ArgumentException for an element that does not belong to the ScrollView.
            if (element is VisualElement ve)
            {
                for (Element e = ve; e != null && e != this; e = e.Parent)
                    if (e is VisualElement v && e != Content) { x += v.X; y += v.Y; }
                if (position == ScrollToPosition.End) { x += ve.Width - Width; y += ve.Height - Height; }
                else if (position == ScrollToPosition.Center) { x += (ve.Width - Width) / 2; y += (ve.Height - Height) / 2; }
            }
            if (Orientation == ScrollOrientation.Vertical) x = ScrollX;
            if (Orientation == ScrollOrientation.Horizontal) y = ScrollY;
            return ScrollToAsync(Math.Max(0, x), Math.Max(0, y), animated);
        }

        /// <summary>Sets the scroll position (the platform calls this when the user scrolls); Scrolled only when it moved and there is content to scroll.</summary>
        public void SetScrolledPosition(double x, double y)
        {
            if (Content == null || (x == ScrollX && y == ScrollY))
                return;
            ScrollX = x;
            ScrollY = y;
            Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
        }

        internal void SetContentSize(Size size) => ContentSize = size;
    }

    /// <summary>
    /// The body is empty, so there is no ControlTemplate property, unlike Xamarin.Forms, where
    /// TemplatedView exposes ControlTemplate and lays out its templated children.
    /// </summary>
    public class TemplatedView : Layout
    {
    }

    public class ContentView : TemplatedView
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null, propertyChanged: OnContentChanged);

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        internal override IEnumerable<View> LayoutViews
        {
            get
            {
                View c = Content;
                if (c != null) yield return c;
            }
        }

    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1.0f);

        public Frame()
        {
            Padding = new Thickness(20);
        }

        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    #region RelativeLayout
    public enum ConstraintType { RelativeToParent, RelativeToView, Constant }

    /// <summary>
    /// Only the Constant and RelativeToParent factories exist, so the RelativeToView value of
    /// ConstraintType has no way to be built; Xamarin.Forms also provides Constraint.RelativeToView
    /// and Constraint.FromExpression.
    /// </summary>
    public sealed class Constraint
    {
        Func<RelativeLayout, double> m_Measure;

        public static Constraint Constant(double size) => new Constraint { m_Measure = p => size };
        public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) => new Constraint { m_Measure = measure };

        internal double Compute(RelativeLayout parent) => m_Measure(parent);
    }

    /// <summary>
    /// Children here is the plain IList from Layout&lt;View&gt;, unlike Xamarin.Forms, where
    /// RelativeLayout.Children is an IRelativeList&lt;View&gt; with Add overloads that take the
    /// constraints or expressions directly.
    /// </summary>
    public class RelativeLayout : Layout<View>
    {
        public static readonly BindableProperty XConstraintProperty = BindableProperty.CreateAttached("XConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty YConstraintProperty = BindableProperty.CreateAttached("YConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty WidthConstraintProperty = BindableProperty.CreateAttached("WidthConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty HeightConstraintProperty = BindableProperty.CreateAttached("HeightConstraint", typeof(Constraint), typeof(RelativeLayout), null);

        public static Constraint GetXConstraint(BindableObject b) => (Constraint)b.GetValue(XConstraintProperty);
        public static Constraint GetYConstraint(BindableObject b) => (Constraint)b.GetValue(YConstraintProperty);
        public static Constraint GetWidthConstraint(BindableObject b) => (Constraint)b.GetValue(WidthConstraintProperty);
        public static Constraint GetHeightConstraint(BindableObject b) => (Constraint)b.GetValue(HeightConstraintProperty);
        public static void SetXConstraint(BindableObject b, Constraint value) => b.SetValue(XConstraintProperty, value);
        public static void SetYConstraint(BindableObject b, Constraint value) => b.SetValue(YConstraintProperty, value);
        public static void SetWidthConstraint(BindableObject b, Constraint value) => b.SetValue(WidthConstraintProperty, value);
        public static void SetHeightConstraint(BindableObject b, Constraint value) => b.SetValue(HeightConstraintProperty, value);

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View child in Children)
            {
                double cx = GetXConstraint(child)?.Compute(this) ?? 0;
                double cy = GetYConstraint(child)?.Compute(this) ?? 0;
                SizeRequest req = child.Measure(width, height);
                double cw = GetWidthConstraint(child)?.Compute(this) ?? req.Request.Width;
                double ch = GetHeightConstraint(child)?.Compute(this) ?? req.Request.Height;
                child.Layout(new Rectangle(x + cx, y + cy, cw, ch));
            }
        }
    }
    #endregion
}
