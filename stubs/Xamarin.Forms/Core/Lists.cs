// Stand-in for Xamarin.Forms (Core): ListView, ItemsView<T>, Cell, ViewCell and their event args.
// Cells are made from ItemTemplate by the platform (or a Launcher) through CreateCell.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item) : this(group, item, -1) { }
        public ItemTappedEventArgs(object group, object item, int itemIndex)
        {
            Group = group;
            Item = item;
            ItemIndex = itemIndex;
        }
        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem) : this(selectedItem, -1) { }
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex)
        {
            SelectedItem = selectedItem;
            SelectedItemIndex = selectedItemIndex;
        }
        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public class ItemVisibilityEventArgs : EventArgs
    {
        public ItemVisibilityEventArgs(object item, int itemIndex) { Item = item; ItemIndex = itemIndex; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public abstract class ItemsView<TVisual> : View where TVisual : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView<TVisual>), null,
            propertyChanged: (b, o, n) => ((ItemsView<TVisual>)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView<TVisual>), null);

        internal ItemsView() { }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }

        internal virtual void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue) { }

        /// <summary>Makes the visual for one item from ItemTemplate (or a default) with the item as BindingContext.</summary>
        public TVisual CreateItemVisual(object item)
        {
            DataTemplate template = ItemTemplate;
            if (template is DataTemplateSelector sel) template = sel.SelectTemplate(item, this);
            TVisual visual = (template?.CreateContent() as TVisual) ?? CreateDefault(item);
            if (visual is Element e) AddLogicalChild(e);
            visual.BindingContext = item;
            return visual;
        }

        protected abstract TVisual CreateDefault(object item);
    }

    public class ListView : ItemsView<Cell>
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView), null, propertyChanged: OnHeaderFooterChanged);
        public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ListView), null, propertyChanged: OnHeaderFooterChanged);
        public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create(nameof(HeaderTemplate), typeof(DataTemplate), typeof(ListView), null);
        public static readonly BindableProperty FooterTemplateProperty = BindableProperty.Create(nameof(FooterTemplate), typeof(DataTemplate), typeof(ListView), null);
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);
        public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create(nameof(SeparatorColor), typeof(Color), typeof(ListView), Color.Default);
        public static readonly BindableProperty IsGroupingEnabledProperty = BindableProperty.Create(nameof(IsGroupingEnabled), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            propertyChanged: OnSelectedItemChanged);
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ListView), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ListView), ScrollBarVisibility.Default);

        public ListView() : this(ListViewCachingStrategy.RetainElement) { }

        public ListView(ListViewCachingStrategy strategy)
        {
            CachingStrategy = strategy;
            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
        }

        public ListViewCachingStrategy CachingStrategy { get; }

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
        public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
        public DataTemplate FooterTemplate { get => (DataTemplate)GetValue(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
        public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
        public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public SeparatorVisibility SeparatorVisibility { get => (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); set => SetValue(SeparatorVisibilityProperty, value); }
        public Color SeparatorColor { get => (Color)GetValue(SeparatorColorProperty); set => SetValue(SeparatorColorProperty, value); }
        public bool IsGroupingEnabled { get => (bool)GetValue(IsGroupingEnabledProperty); set => SetValue(IsGroupingEnabledProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public bool IsPullToRefreshEnabled { get => (bool)GetValue(IsPullToRefreshEnabledProperty); set => SetValue(IsPullToRefreshEnabledProperty, value); }
        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemVisibilityEventArgs> ItemAppearing;
        public event EventHandler<ItemVisibilityEventArgs> ItemDisappearing;
        public event EventHandler<ScrolledEventArgs> Scrolled;
        public event EventHandler Refreshing;

        protected override Cell CreateDefault(object item) => new TextCell { Text = item?.ToString() };

        /// <summary>The platform's row layout: places header, rows and footer when the list is laid out.</summary>
        internal static Action<ListView> RowLayoutHook;

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            RowLayoutHook?.Invoke(this);
        }

        /// <summary>The platform calls this for a tap on a row: selects the item, then raises ItemTapped.</summary>
        public void NotifyRowTapped(object item, int index = -1)
        {
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, index));
        }

        public void SendItemAppearing(object item, int index) => ItemAppearing?.Invoke(this, new ItemVisibilityEventArgs(item, index));
        public void SendItemDisappearing(object item, int index) => ItemDisappearing?.Invoke(this, new ItemVisibilityEventArgs(item, index));
        public void SendScrolled(double x, double y) => Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
        public void SendRefreshing() => Refreshing?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// This stub only sets IsRefreshing; the Xamarin.Forms BeginRefresh also raises Refreshing
        /// when a refresh is allowed.
        /// </summary>
        public void BeginRefresh() => IsRefreshing = true;
        public void EndRefresh() => IsRefreshing = false;

        public event EventHandler<ScrollToRequestedEventArgs> ScrollToRequested;

        public void ScrollTo(object item, ScrollToPosition position, bool animated) =>
            ScrollToRequested?.Invoke(this, new ScrollToRequestedEventArgs(item, position, animated));

        static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ListView lv = (ListView)bindable;
            int index = -1;
            if (newValue != null && lv.ItemsSource is IList list) index = list.IndexOf(newValue);
            lv.ItemSelected?.Invoke(lv, new SelectedItemChangedEventArgs(newValue, index));
        }

        static void OnHeaderFooterChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ListView lv = (ListView)bindable;
            if (oldValue is Element o) lv.RemoveLogicalChild(o);
            if (newValue is Element n) lv.AddLogicalChild(n);
        }
    }

    public class ScrollToRequestedEventArgs : EventArgs
    {
        public ScrollToRequestedEventArgs(object item, ScrollToPosition position, bool shouldAnimate)
        {
            Item = item;
            Position = position;
            ShouldAnimate = shouldAnimate;
        }
        public object Item { get; }
        public ScrollToPosition Position { get; }
        public bool ShouldAnimate { get; }
    }

    public abstract class Cell : Element
    {
        public const int DefaultCellHeight = 40;
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);

        double m_dHeight = -1;

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

        public double Height
        {
            get => m_dHeight;
            set
            {
                if (m_dHeight == value) return;
                OnPropertyChanging();
                m_dHeight = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// In this stub a positive Height wins even if HasUnevenRows is false, and a RowHeight of
        /// -1 (the default) falls back to 40. Xamarin.Forms, for a cell in a ListView, uses Height
        /// only with uneven rows and otherwise returns the list's RowHeight as it is. Example:
        /// Height -1 and RowHeight -1 give 40 here.
        /// </summary>
        public double RenderHeight
        {
            get
            {
                ListView lv = Parent as ListView;
                if (Height > 0) return Height;
                if (lv != null && lv.RowHeight > 0) return lv.RowHeight;
                return DefaultCellHeight;
            }
        }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;
        public event EventHandler Tapped;
        public event EventHandler ForceUpdateSizeRequested;

        protected virtual void OnAppearing() => Appearing?.Invoke(this, EventArgs.Empty);
        protected virtual void OnDisappearing() => Disappearing?.Invoke(this, EventArgs.Empty);
        protected virtual void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);

        /// <summary>The platform calls these when the cell's row is shown / hidden / tapped.</summary>
        public void SendAppearing() => OnAppearing();
        public void SendDisappearing() => OnDisappearing();
        public void SendTapped() => OnTapped();

        /// <summary>
        /// This stub raises ForceUpdateSizeRequested on every call. Xamarin.Forms raises it only
        /// when the parent ListView has HasUnevenRows set.
        /// </summary>
        public void ForceUpdateSize() => ForceUpdateSizeRequested?.Invoke(this, EventArgs.Empty);
    }

    public class ViewCell : Cell
    {
        View m_View;

        public View View
        {
            get => m_View;
            set
            {
                if (m_View == value) return;
                OnPropertyChanging();
                if (m_View != null) RemoveLogicalChild(m_View);
                m_View = value;
                if (m_View != null) AddLogicalChild(m_View);
                OnPropertyChanged();
            }
        }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    }
}
