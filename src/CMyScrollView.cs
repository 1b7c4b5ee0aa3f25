/*
 * A ScrollView that shows a long list by keeping only enough template views to cover the visible
 * width or height plus one extra row or column, placing them inside a CMyGrid by translation and
 * rebinding them to other items as the user scrolls. Render is the entry point, reached from
 * ItemsSource changes, collection change events, layout property changes and size changes; it
 * chooses RenderHorizontal or RenderVertical by Orientation and then schedules RenderTimer through
 * App's timer to restore the saved horizontal offset. The Scrolled handlers only reuse children
 * that Render has already built. Scroll offsets are stored in App.ListPosData under Caption
 * (horizontal) or ID (vertical) and read back by Render, DoScrollTo and DoUpdateScrollTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using VTA_UserControl;

namespace VTA
{
    /// <summary>
    /// Children of the content grid are either template views (horizontal) or the views of
    /// CMyViewCellProductLinesList cells (vertical), with an optional footer grid kept as the last
    /// child in vertical mode.
    /// </summary>
    public class CMyScrollView : ScrollView
    {
        /// <summary>
        /// Arbitrary object slot; nothing in this class reads it.
        /// </summary>
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create(nameof(MyTag), typeof(object), typeof(CMyScrollView), null, BindingMode.OneWay);
        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        /// <summary>
        /// Key under which the vertical scroll offset is saved and read back in App.ListPosData;
        /// the vertical handler saves only when it is non-empty.
        /// </summary>
        public static readonly BindableProperty IDProperty = BindableProperty.Create(nameof(ID), typeof(string), typeof(CMyScrollView), null, BindingMode.OneWay);
        public string ID
        {
            get { return (string)GetValue(IDProperty); }
            set { SetValue(IDProperty, value); }
        }

        /// <summary>
        /// Gap between rows or columns. Vertically it is added to each step (CellHeight 100,
        /// Spacing 8 gives a 108 step with 100-high views); horizontally it is taken out of each
        /// view's width inside a CellWidth step. It has no change callback, so changing it does not
        /// re-render.
        /// </summary>
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(object), typeof(CMyScrollView), (double)0, BindingMode.Default);
        public double Spacing
        {
            get { return (double)GetValue(SpacingProperty); }
            set { SetValue(SpacingProperty, value); }
        }

        /// <summary>
        /// Horizontal step per item. A change re-renders once ItemsSource is set.
        /// </summary>
        public static readonly BindableProperty CellWidthProperty = BindableProperty.Create(nameof(CellWidth), typeof(object), typeof(CMyScrollView), defaultValue: 200, defaultBindingMode: BindingMode.Default, propertyChanged: HandleBindingDoublePropertyChangedDelegate);
        public double CellWidth
        {
            get { return (double)GetValue(CellWidthProperty); }
            set { SetValue(CellWidthProperty, value); }
        }

        /// <summary>
        /// Vertical row height without Spacing; -1 makes RenderVertical measure the template and
        /// replace it.
        /// </summary>
        public static readonly BindableProperty CellHeightProperty = BindableProperty.Create(nameof(CellHeight), typeof(double), typeof(CMyScrollView), defaultValue: (double)-1, defaultBindingMode: BindingMode.Default, propertyChanged: HandleBindingDoublePropertyChangedDelegate);
        public double CellHeight
        {
            get { return (double)GetValue(CellHeightProperty); }
            set { SetValue(CellHeightProperty, value); }
        }
        /// <summary>
        /// Vertical step for a normal item row.
        /// </summary>
        double _CellHeight()
        {
            return CellHeight + Spacing;
        }

        /// <summary>
        /// Row height for header items (items whose Count is 0); filled in by measurement when
        /// CellHeight is -1.
        /// </summary>
        public static readonly BindableProperty HeaderHeightProperty = BindableProperty.Create(nameof(HeaderHeight), typeof(double), typeof(CMyScrollView), defaultValue: (double)-1, defaultBindingMode: BindingMode.Default, propertyChanged: HandleBindingDoublePropertyChangedDelegate);
        public double HeaderHeight
        {
            get { return (double)GetValue(HeaderHeightProperty); }
            set { SetValue(HeaderHeightProperty, value); }
        }
        /// <summary>
        /// Vertical step for a header row.
        /// </summary>
        double _HeaderHeight()
        {
            return HeaderHeight + Spacing;
        }


        /// <summary>
        /// Space before the first horizontal cell; it is included in the content width and in every
        /// cell's X position.
        /// </summary>
        public static readonly BindableProperty LeftPaddingProperty = BindableProperty.Create(nameof(LeftPadding), typeof(double), typeof(CMyScrollView), defaultValue: (double)0, defaultBindingMode: BindingMode.Default, propertyChanged: HandleBindingDoublePropertyChangedDelegate);
        public double LeftPadding
        {
            get { return (double)GetValue(LeftPaddingProperty); }
            set { SetValue(LeftPaddingProperty, value); }
        }

        /// <summary>
        /// Space above the first vertical row; it is included in the content height and in every
        /// row's Y position.
        /// </summary>
        public static readonly BindableProperty TopPaddingProperty = BindableProperty.Create(nameof(TopPadding), typeof(double), typeof(CMyScrollView), defaultValue: (double)0, defaultBindingMode: BindingMode.Default, propertyChanged: HandleBindingDoublePropertyChangedDelegate);
        public double TopPadding
        {
            get { return (double)GetValue(TopPaddingProperty); }
            set { SetValue(TopPaddingProperty, value); }
        }


        /// <summary>
        /// Shared change callback for the layout numbers. It re-renders only once a source list
        /// exists, so values set in the constructor or before binding do not build anything.
        /// RenderVertical itself sets CellHeight and HeaderHeight, which lands here and calls
        /// Render again; the 50 ms guard in Render turns that away when it comes within 50 ms of
        /// the outer render.
        /// </summary>
        private static void HandleBindingDoublePropertyChangedDelegate(BindableObject aBindable, object oldValue, object newValue)
        {
            var qWidget = (CMyScrollView)aBindable;

            if (oldValue != newValue && aBindable.GetValue(ItemsSourceProperty) != null)
            {
                qWidget.Render();
            }
        }

        /// <summary>
        /// List of items to display. Code that assigns through this setter renders twice, once from
        /// the change callback and once from Update; bindings go through SetValue and only trigger
        /// the callback.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(CMyScrollView), null, propertyChanged: HandleBindingPropertyChangedDelegate);
        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set
            {
                SetValue(ItemsSourceProperty, value);
                Update(this);
            }
        }

        /// <summary>
        /// Horizontal mode expects it to create a View; vertical mode expects a
        /// CMyViewCellProductLinesList.
        /// </summary>
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CMyScrollView), null, defaultBindingMode: BindingMode.OneWay);
        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// Used only in vertical mode, where it must create a CMyGrid; the footer is built once,
        /// when the content grid is first created.
        /// </summary>
        public static readonly BindableProperty FooterTemplateProperty = BindableProperty.Create(nameof(FooterTemplate), typeof(DataTemplate), typeof(CMyScrollView), null, defaultBindingMode: BindingMode.OneWay);
        public DataTemplate FooterTemplate
        {
            get { return (DataTemplate)GetValue(FooterTemplateProperty); }
            set { SetValue(FooterTemplateProperty, value); }
        }

        /// <summary>
        /// Stored for binding; this class never invokes it.
        /// </summary>
        public static readonly BindableProperty SelectedCommandProperty = BindableProperty.Create(nameof(SelectedCommand), typeof(System.Windows.Input.ICommand), typeof(CMyScrollView), null, defaultBindingMode: BindingMode.OneWay);
        public System.Windows.Input.ICommand SelectedCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(SelectedCommandProperty); }
            set { SetValue(SelectedCommandProperty, value); }
        }

        public static readonly BindableProperty SelectedCommandParameterProperty = BindableProperty.Create(nameof(SelectedCommandParameter), typeof(object), typeof(CMyScrollView), null, defaultBindingMode: BindingMode.OneWay);
        public object SelectedCommandParameter
        {
            get { return GetValue(SelectedCommandParameterProperty); }
            set { SetValue(SelectedCommandParameterProperty, value); }
        }

        /// <summary>
        /// Static helper used by the ItemsSource setter to re-render the given instance.
        /// </summary>
        static void Update(BindableObject aBindable)
        {
            var _Cell = (CMyScrollView)aBindable;
            _Cell.Render();
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old list to the new one, so edits to
        /// the list re-render and the old list no longer holds this view through its handler. It
        /// then re-renders if the list reference changed. Errors go to App.HandleError rather than
        /// out of the property system.
        /// </summary>
        private static void HandleBindingPropertyChangedDelegate(BindableObject aBindable, object oldValue, object newValue)
        {
            try
            {

                // Null when the old value is null; GetValueOrDefault below turns that into false,
                // so a null list is never subscribed or unsubscribed.
                var oldValueNCC = oldValue?.GetType()
                .GetTypeInfo()
                .ImplementedInterfaces
                .Any(i => i == typeof(INotifyCollectionChanged));
                var newValueNCC = newValue?.GetType()
                .GetTypeInfo()
                .ImplementedInterfaces
                .Any(i => i == typeof(INotifyCollectionChanged));

                var _Grid = (CMyScrollView)aBindable;

                if (oldValueNCC.GetValueOrDefault(false))
                    ((INotifyCollectionChanged)oldValue).CollectionChanged -= _Grid.HandleCollectionChanged;
                if (newValueNCC.GetValueOrDefault(false))
                    ((INotifyCollectionChanged)newValue).CollectionChanged += _Grid.HandleCollectionChanged;

                if (oldValue != newValue)
                    _Grid.Render();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        /// <summary>
        /// Any add, remove or reset on the bound list triggers a full Render, subject to its 50 ms
        /// guard.
        /// </summary>
        private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Render();
        }

        /// <summary>
        /// Stored for callers; nothing in this class reads it.
        /// </summary>
        int m_nListIdx = -1;
        public int ListIndex
        {
            get { return m_nListIdx; }
            set { m_nListIdx = value; }
        }

        /// <summary>
        /// Key for the saved horizontal offset in App.ListPosData. Render also compares it with the
        /// previous Caption to detect a group change.
        /// </summary>
        string m_sCaption;
        public string Caption
        {
            get { return m_sCaption; }
            set { m_sCaption = value; }
        }

        /// <summary>
        /// -1 until the first horizontal Scrolled event, which only scrolls to the origin; later
        /// events rebind cells.
        /// </summary>
        int m_nOldStartPos = -1;
        /// <summary>
        /// Cached viewport size used to decide how many cells to build; -1 means not yet measured.
        /// </summary>
        double m_dblThisWidth = -1;
        double m_dblThisHeight = -1;
        /// <summary>
        /// Previous vertical offset, used for scroll direction and jump distance.
        /// </summary>
        double m_dblOldScrollY = 0;
        /// <summary>
        /// Vertical cells, kept at the same indices as their views in the grid's children (the
        /// footer, if present, is last).
        /// </summary>
        List<CMyViewCellProductLinesList> m_VCellList = new List<CMyViewCellProductLinesList>();
        /// <summary>
        /// Measured footer height; a value above 0 also means the last grid child is the footer and
        /// not a cell.
        /// </summary>
        double m_dblFooterHeight = 0;
        /// <summary>
        /// Environment.TickCount at the last Render that passed its guard.
        /// </summary>
        int m_nOldTicks = -1;
        /// <summary>
        /// Caption seen at the previous Render.
        /// </summary>
        string m_sOldGroupName = "";
        /// <summary>
        /// Set by the orientation handler so the next RenderTimer run scrolls to 0 instead of the
        /// saved offset.
        /// </summary>
        bool m_bOrientationChanged = false;

        /// <summary>
        /// Sets m_dblThisWidth. On tablets it walks up the parent chain to the first VisualElement
        /// whose Width is above -1 and subtracts this view's horizontal margin (parent 800 wide,
        /// margins 10 and 10 gives 780). On phones, or if the result is still 0 or less, it falls
        /// back to App.RootFrame.Width. The field is not reset before the walk, so if no ancestor
        /// qualifies, a previous positive value is kept.
        /// </summary>
        void GetParentWidth()
        {
            try
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    var aa = this.Parent;
                    while (aa != null)
                    {
                        if (aa is VisualElement && ((VisualElement)aa).Width > -1)
                        {
                            m_dblThisWidth = ((VisualElement)aa).Width - this.Margin.HorizontalThickness;
                            break;
                        }
                        else
                        {
                            aa = aa.Parent;
                        }
                    }
                }
                if (m_dblThisWidth <= 0f)
                {
                    m_dblThisWidth = App.RootFrame.Width;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
        /// <summary>
        /// Sets m_dblThisHeight in the same way from the first laid-out ancestor's Height minus the
        /// vertical margin, with App.RootFrame.Height as the fallback.
        /// </summary>
        void GetParentHeight()
        {
            try
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    var aa = this.Parent;
                    while (aa != null)
                    {
                        if (aa is VisualElement && ((VisualElement)aa).Height > -1)
                        {
                            m_dblThisHeight = ((VisualElement)aa).Height - this.Margin.VerticalThickness;
                            break;
                        }
                        else
                        {
                            aa = aa.Parent;
                        }
                    }
                }
                if (m_dblThisHeight <= 0f)
                {
                    m_dblThisHeight = App.RootFrame.Height;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Timer callback scheduled by Render. nID is the saved horizontal offset plus one, so nID
        /// - 1 restores it. After an orientation change nID is forced to 1, giving offset 0. The
        /// horizontal scroll handler is then called directly so the cells are rebound for that
        /// offset without waiting for a Scrolled event. Vertical views return at once.
        /// </summary>
        void RenderTimer(int nID)
        {
            if (this.Orientation != ScrollOrientation.Horizontal) return;
            if (m_bOrientationChanged)
            {
                m_bOrientationChanged = false;
                nID = 1;
            }
            this.ScrollToAsync(nID - 1, ScrollY, false);
            if (this.Content != null) CMyScrollView_Scrolled_Horizontal(this, new ScrolledEventArgs(nID - 1, ScrollY));
        }
        public void Render()
        {
            try
            {
                // Throttle: a call within 50 ms of the last accepted one is dropped (accepted at
                // tick 1000, a call at 1030 returns, one at 1051 runs). This return also skips the
                // update of m_sOldGroupName at the end.
                if (m_nOldTicks + 50 > Environment.TickCount) return;
                m_nOldTicks = Environment.TickCount;

                // Saved horizontal offset for this Caption, clamped to at least 0.
                var nIndex = Math.Max(0, App.ListPosData.GetLastIndex(Caption));
                
                // When Caption has changed, the view jumps back to x = 0 before rebuilding so that
                // the previous group's offset is not kept.
                if (m_sOldGroupName != Caption)
                {
                    this.ScrollToAsync(0f, ScrollY, false);
                }
                Task.Delay(10);
                if (this.Orientation == ScrollOrientation.Horizontal)
                {
                    RenderHorizontal();
                }
                else if (this.Orientation == ScrollOrientation.Vertical)
                {
                    RenderVertical();
                }

                // The offset plus one becomes the timer ID that RenderTimer receives; this is
                // scheduled for both orientations, but only horizontal views act on it.
                App.TimerAddObject(this, new MyTimerEvent(RenderTimer), (double)5, true, Convert.ToInt32(nIndex) + 1);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            // Recorded even when rendering threw, so the next Render does not reset the scroll
            // again for the same Caption.
            m_sOldGroupName = Caption;
        }

        /// <summary>
        /// Builds or refreshes the horizontal content: one CMyGrid whose width covers every item,
        /// holding enough views to cover the viewport plus one cell, each moved by TranslationX to
        /// its item's position.
        /// </summary>
        public void RenderHorizontal()
        {
            try
            {
                // Without a parent the width cannot be measured, so the existing content is left
                // as it is.
                if (this.Parent == null) return;
                if (m_dblThisWidth <= 0) GetParentWidth();
                // Nothing can be shown, so the content is removed; the next render then starts
                // with Created set to true.
                if (this.ItemTemplate == null || this.ItemsSource == null || m_dblThisWidth <= 0)
                {
                    this.Content = null;
                    return;
                }

                var Created = this.Content == null;

                View _Cell = null;
                // Existing content is assumed to be the CMyGrid this method created.
                CMyGrid _Grid = (CMyGrid)this.Content;
                if (Created)
                {
                    _Grid = new CMyGrid();
                    _Grid.HorizontalOptions = LayoutOptions.StartAndExpand;
                    this.Content = _Grid;
                }
                // Full scrollable width, for example 30 items × 200 + LeftPadding 10 = 6010.
                var xContentWidth = this.ItemsSource.Count * CellWidth + LeftPadding;
                if (xContentWidth != this.Content.WidthRequest)
                {
                    this.Content.WidthRequest = xContentWidth;
                    this.ForceLayout();
                }

                // Android-only step: the renderer is measured at the content size and nested
                // scrolling is switched off. Any exception from this step is ignored so that
                // rendering continues.
                try
                {
                    var renderer = Platform.GetRenderer(this);
                    if (renderer != null)
                    {
                        ScrollViewRenderer aRenderer = (ScrollViewRenderer)renderer;
                        if (aRenderer != null)
                        {
                            if (this.Content.Width > -1 && this.Content.Height > -1)
                            {
                                aRenderer.Measure((int)this.Content.Width, (int)this.Content.Height);
                            }

                            aRenderer.NestedScrollingEnabled = false;
                        }
                    }
                }
                catch { }

                int n = 0;
                // Covers the viewport plus one cell; on phones it also covers 2 × LeftPadding.
                // Tablet width 800 with CellWidth 200 runs for i = 0..800 (5 slots); a phone with
                // LeftPadding 10 runs up to a limit of 1020 (6 slots).
                for (double i = 0; i < (Device.Idiom == TargetIdiom.Tablet ? m_dblThisWidth + this.CellWidth : m_dblThisWidth + 2 * LeftPadding + this.CellWidth); i += CellWidth)
                {
                    // A new view is created on a first build, or when the grid has fewer children
                    // than the slots now needed (for example after the width grew). Surplus
                    // children are kept.
                    if (Created || n >= _Grid.Children.Count)
                    {
                        _Cell = (View)ItemTemplate.CreateContent();
                        _Cell.HorizontalOptions = LayoutOptions.Start;
                        _Cell.WidthRequest = CellWidth - Spacing;
                        _Cell.HeightRequest = CellHeight;
                        _Grid.Children.Add(_Cell);
                    }
                    else
                    {
                        _Cell = _Grid.Children[n];
                    }

                    // The first render places slot n on item n; later scrolls move slots to other
                    // items.
                    if (n < this.ItemsSource.Count)
                    {
                        _Cell.TranslationX = CellWidth * n + LeftPadding;
                        // Only slots that start inside the viewport limit are bound, so the last,
                        // partly hidden slot may keep its old context.
                        if (_Cell.TranslationX < (Device.Idiom == TargetIdiom.Tablet ? m_dblThisWidth : m_dblThisWidth + 2 * LeftPadding))
                        {
                            _Cell.BindingContext = this.ItemsSource[n];
                            // SetData is called only for these two exact control types; subclasses
                            // are not matched.
                            if (_Cell.GetType() == typeof(VTA_UserControl.ProductBoxControl))
                            {
                                ((VTA_UserControl.ProductBoxControl)_Cell).SetData();
                            }
                            else if (_Cell.GetType() == typeof(VTA_UserControl.ProductBoxControl_Light))
                            {
                                ((VTA_UserControl.ProductBoxControl_Light)_Cell).SetData();
                            }
                        }
                    }
                    else
                    {
                        // A slot with no item is unbound and moved out of sight at x = -1000.
                        _Cell.BindingContext = null;
                        _Cell.TranslationX = -1000;
                    }
                    n++;
                }
                // Lays the grid out again after the translations have changed.
                this.ForceLayout();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Builds or refreshes the vertical content. Items whose Count is 0 are headers with step
        /// HeaderHeight + Spacing, and the others are rows with step CellHeight + Spacing. The
        /// content height covers every item, and only enough cells to fill the viewport plus one
        /// row are created. ItemsSource must be a List&lt;CVTA_ShopPageLogicProductLines&gt;, and
        /// the template must produce CMyViewCellProductLinesList.
        /// </summary>
        public void RenderVertical()
        {
            try
            {
                if (this.Parent == null) return;
                if (m_dblThisHeight <= 0) GetParentHeight();
                // Clearing the content makes the next render rebuild the grid and the footer.
                if (this.ItemTemplate == null || this.ItemsSource == null || m_dblThisHeight <= 0)
                {
                    this.Content = null;
                    return;
                }

                var Created = this.Content == null;

                CMyViewCellProductLinesList _Cell = null;
                CMyGrid _Grid = (CMyGrid)this.Content;
                CMyGrid _GridFooter = null;
                if (Created)
                {
                    _Grid = new CMyGrid();
                    _Grid.VerticalOptions = LayoutOptions.StartAndExpand;
                    this.Content = _Grid;

                    // The footer is added as the first child. Because every later cell is inserted
                    // before the last child, the footer stays last. Its measured height is added
                    // to the content height.
                    if (this.FooterTemplate != null)
                    {
                        _GridFooter = this.FooterTemplate.CreateContent() as CMyGrid;
                        _GridFooter.VerticalOptions = LayoutOptions.End;
                        _GridFooter.BackgroundColor = this.BackgroundColor;
                        _Grid.Children.Add(_GridFooter);
                        m_dblFooterHeight = _GridFooter.Measure(1000f, 1000f, MeasureFlags.IncludeMargins).Request.Height;
                    }
                }

                // When no row height is set, a throwaway template instance is placed far off to
                // the right, measured inside the grid and removed again. The minimum height
                // becomes the header height and request + minimum becomes the row height (minimum
                // 40, request 120 gives headers 40 and rows 160). CellHeight then no longer equals
                // -1, so later renders skip this.
                if (CellHeight == -1)
                {
                    var _Temp = ItemTemplate.CreateContent() as CMyViewCellProductLinesList;
                    _Temp.View.VerticalOptions = LayoutOptions.Start;
                    _Temp.View.TranslationX = 5000f;
                    _Grid.Children.Add(_Temp.View);
                    var SizeSelection = _Temp.View.Measure(2000, (double)1000, MeasureFlags.IncludeMargins);
                    _Grid.Children.Remove(_Temp.View);
                    this.HeaderHeight = SizeSelection.Minimum.Height;
                    this.CellHeight = SizeSelection.Request.Height + SizeSelection.Minimum.Height;
                }

                // This cast is where the List<CVTA_ShopPageLogicProductLines> requirement comes
                // from; any other list type throws, and the render ends in the catch.
                var _Headers = ((List<CVTA_ShopPageLogicProductLines>)ItemsSource).Where(x => x.Count == 0).ToList().Count;
                var _Cells = ItemsSource.Count - _Headers;
                // Example: 10 items with 2 headers, CellHeight 100, HeaderHeight 40, Spacing 8,
                // TopPadding 5, footer 60 gives 8×108 + 2×48 + 5 + 60 = 1025.
                var xContentHeight = (_Cells) * _CellHeight() + _Headers * _HeaderHeight() + TopPadding + m_dblFooterHeight;
                // Layout and renderer measurement are redone only when the total height actually
                // changes.
                if (xContentHeight != this.Content.HeightRequest)
                {
                    this.Content.HeightRequest = xContentHeight;
                    this.ForceLayout();
                    if (this.Content.Width > -1 && this.Content.Height > -1)
                    {
                        var renderer = Platform.GetRenderer(this);
                        if (renderer != null)
                        {
                            ScrollViewRenderer aRenderer = (ScrollViewRenderer)renderer;
                            if (aRenderer != null)
                            {
                                aRenderer.Measure((int)this.Content.Width, (int)this.Content.Height);
                            }
                        }
                    }
                }

                int n = 0;
                double i = 0;
                bool IsHeader = false;
                // Fills until the accumulated row heights pass the viewport height plus one row,
                // or the items run out.
                while (i < m_dblThisHeight + _CellHeight() && n < ItemsSource.Count)
                {
                    // Each new cell is appended to m_VCellList at the same time as its view joins
                    // the grid, so the two stay index-aligned.
                    if (Created || n >= _Grid.Children.Count)
                    {
                        _Cell = ItemTemplate.CreateContent() as CMyViewCellProductLinesList;
                        m_VCellList.Add(_Cell);
                        _Cell.View.VerticalOptions = LayoutOptions.Start;
                        // The view gets the unspaced height (a header or a normal row), decided by
                        // the item it is first created for.
                        _Cell.View.HeightRequest = ((CVTA_ShopPageLogicProductLines)ItemsSource[n]).Count > 0 ? _CellHeight() - Spacing : _HeaderHeight() - Spacing;
                        _Cell.Parent = this;

                        // With a footer present the cell goes just before it; otherwise it is
                        // appended.
                        _Grid.Children.Insert(m_dblFooterHeight > 0 ? Math.Max(0, _Grid.Children.Count - 1) : _Grid.Children.Count, _Cell.View);
                    }
                    else
                    {
                        // Reused cell: its view is read back from the grid at the same index.
                        _Cell = m_VCellList[n];
                        _Cell.View = _Grid.Children[n];
                    }

                    // The Y position comes from counting headers and rows among the items before
                    // n. For example, a header and two rows before it give 2×108 + 1×48 +
                    // TopPadding.
                    var _oldSelections = ((List<CVTA_ShopPageLogicProductLines>)ItemsSource).GetRange(0, n);
                    _Headers = _oldSelections.Cast<CVTA_ShopPageLogicProductLines>().Where(x => x.Count == 0).ToList().Count;
                    _Cells = _oldSelections.Count - _Headers;

                    _Cell.View.TranslationY = _Cells * _CellHeight() + _Headers * _HeaderHeight() + TopPadding;
                    _Cell.BindingContext = ItemsSource[n];
                    _Cell.SetData(1);
                    IsHeader = ((CVTA_ShopPageLogicProductLines)_Cell.BindingContext).Count == 0;
                    n++;
                    // Advances by the step of the row just placed, so headers use less of the
                    // viewport.
                    i += IsHeader ? _HeaderHeight() : _CellHeight();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Scrolled handler; routes to the handler for the current orientation.
        /// </summary>
        void CMyScrollView_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (Orientation == ScrollOrientation.Horizontal)
            {
                CMyScrollView_Scrolled_Horizontal(sender, e);
            }
            else if (Orientation == ScrollOrientation.Vertical)
            {
                CMyScrollView_Scrolled_Vertical(sender, e);
            }
        }

        /// <summary>
        /// Recycles horizontal cells after a scroll. It saves ScrollX under Caption, finds the
        /// first visible item, and maps each slot i (item StartPos + i) to a grid child. A child
        /// already bound to that exact item keeps it; the remaining slots take the children after
        /// the last match. Each mapped child is then moved to its item's X and rebound only when
        /// its item changed.
        /// </summary>
        void CMyScrollView_Scrolled_Horizontal(object sender, ScrolledEventArgs e)
        {
	        try
	        {
                // The first event after construction only resets to the origin.
                if (m_nOldStartPos == -1)
                {
                    m_nOldStartPos = 0;
                    this.ScrollToAsync(0f, 0f, false);
                }
                else
                {
                    App.ListPosData.SetLastIndex(Caption, (int)e.ScrollX);

                    // First visible item, for example (1010 - 10) / 200 = 5.
                    var StartPos = (int)((e.ScrollX - LeftPadding) / CellWidth);
                    View _Cell = null;
                    CMyGrid _Grid = (CMyGrid)this.Content;

                    m_nOldStartPos = StartPos;

                    // One entry per child; -1 means the slot has no child yet.
                    List<int> AlreadyUsedPos = new List<int>();
                    for (int i = 0; i < _Grid.Children.Count; i++) AlreadyUsedPos.Add(-1);

                    var nCurrentFound = 0;
                    for (int i = 0; i < _Grid.Children.Count; i++)
                    {
                        if (StartPos + i < this.ItemsSource.Count)
                        {
                            // Matches by reference on BindingContext, so a child already showing
                            // this exact item object is reused without rebinding.
                            var FoundChild = _Grid.Children.FirstOrDefault(x => x.BindingContext == this.ItemsSource[StartPos + i]);
                            if (FoundChild != null)
                            {
                                nCurrentFound = _Grid.Children.IndexOf(FoundChild);
                                AlreadyUsedPos[i] = nCurrentFound;
                            }
                        }
                    }
                    // If the last match was the final child, filling starts again from child 0.
                    if (nCurrentFound == _Grid.Children.Count - 1) nCurrentFound = -1;
                    // Example: 5 children, with slots 0 to 2 matched to children 3, 4 and 0;
                    // nCurrentFound ends at 0, so slots 3 and 4 get children 1 and 2. Indices past
                    // the last child are skipped by the check below.
                    for (int i = 0; i < _Grid.Children.Count; i++)
                    {
                        if (AlreadyUsedPos[i] == -1)
                        {
                            AlreadyUsedPos[i] = nCurrentFound + 1;
                            nCurrentFound++;
                        }
                    }
                    for (int i = 0; i < AlreadyUsedPos.Count; i++)
                    {
                        if (AlreadyUsedPos[i] < _Grid.Children.Count)
                        {
                            _Cell = _Grid.Children[AlreadyUsedPos[i]];

                            if (StartPos + i < this.ItemsSource.Count)
                            {
                                _Cell.TranslationX = CellWidth * (StartPos + i) + LeftPadding;
                                if (_Cell.TranslationX < (Device.Idiom == TargetIdiom.Tablet ? CellWidth * (StartPos + i) + LeftPadding + 40 + m_dblThisWidth : CellWidth * (StartPos + i) + LeftPadding + m_dblThisWidth))
                                {
                                    // SetData runs only when the item actually changed, so cells
                                    // that keep their item are not refilled.
                                    if (_Cell.BindingContext != this.ItemsSource[StartPos + i])
                                    {
                                        _Cell.BindingContext = this.ItemsSource[StartPos + i];

                                        if (_Cell.GetType() == typeof(VTA_UserControl.ProductBoxControl))
                                        {
                                            ((VTA_UserControl.ProductBoxControl)_Cell).SetData();
                                        }
                                        else if (_Cell.GetType() == typeof(VTA_UserControl.ProductBoxControl_Light))
                                        {
                                            ((VTA_UserControl.ProductBoxControl_Light)_Cell).SetData();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Slots past the end of the list are moved out of sight but keep
                                // their binding.
                                _Cell.TranslationX = -1000;
                            }
                        }
                    }

                    ((Grid)this.Content).ForceLayout();
                }
	        }
	        catch (Exception ex)
	        {
            	App.HandleError(ex);
            }
        }

        /// <summary>
        /// Deferred fill scheduled by the vertical scroll handler, with nID as the item index. It
        /// looks up the cell still bound to that exact item and calls SetData(1); if the cell has
        /// been rebound since, nothing matches and nothing happens.
        /// </summary>
        void OnVScrollTimer(int nID)
        {
	        try
	        {
                var qCurrentCell = m_VCellList.FirstOrDefault(x => x.BindingContext == this.ItemsSource[nID]);
                if (qCurrentCell != null) qCurrentCell.SetData(1);
	        } catch (Exception ex)
	        {
            	App.HandleError(ex);
            }
    	}

        /// <summary>
        /// Recycles vertical cells after a scroll. A jump of more than one row, or reaching the end
        /// of the list, repositions every cell consecutively from the first visible item. Smaller
        /// moves wrap cells that left the top to the bottom (scrolling down) or the other way,
        /// shifting them by VisibleCells rows. Positions here use the normal row step for every
        /// item, and data fills are deferred to OnVScrollTimer.
        /// </summary>
        void CMyScrollView_Scrolled_Vertical(object sender, ScrolledEventArgs e)
        {
        	try
        	{
                    if (!string.IsNullOrEmpty(ID)) App.ListPosData.SetLastIndex(ID, (int)e.ScrollY);

	                // Whole-pixel movement since the last event; 300 to 520 gives Diff 220, moving
	                // down.
	                int Diff = (int)Math.Abs(((int)e.ScrollY) - m_dblOldScrollY);
	                bool IsDown = ((int)e.ScrollY) > m_dblOldScrollY;
	                m_dblOldScrollY = (int)e.ScrollY;
	                double FirstVisiblePos = (int)e.ScrollY - TopPadding;
	                int _StartPos = 0;
	                // First visible row, for example (520 - 10) / 108 = 4.
	                _StartPos = (int)(FirstVisiblePos / _CellHeight());
	                CMyViewCellProductLinesList _Cell = null;
	                CMyGrid _Grid = (CMyGrid)this.Content;
	
	                var CellHeight1 = _CellHeight();
	
	                int Pos = -1;
	                int PosNew = -1;
	
	                // Number of recyclable cells: grid children minus the footer.
	                var VisibleCells = m_dblFooterHeight > 0 ? _Grid.Children.Count-1 : _Grid.Children.Count;
	                var nListIDX = 100;

                bool IsLastOne = false;
                // Near the end the start is pulled back so the last VisibleCells items are covered
                // (20 items, 8 cells, start 15 becomes 12), and IsLastOne forces a full
                // reposition.
                if ((_StartPos + VisibleCells) > ItemsSource.Count)
                {
                    _StartPos = Math.Max(0, ItemsSource.Count - VisibleCells);
                    IsLastOne = true;
                }
                for (int i = 0; i < VisibleCells; i++)
	                {
	                    if ((_StartPos + i) < this.ItemsSource.Count)
	                    {
	                        _Cell = m_VCellList[i];
	                        _Cell.View = _Grid.Children[i];
	                        
		                    // Full reposition: pending fills for the cell are cancelled, the cell
		                    // is placed at its row and bound, and a new fill is scheduled for its
		                    // item.
		                    if (Diff > CellHeight1 || IsLastOne)
		                    {
		                        App.TimerRemoveAll(_Cell);
		                        _Cell.View.TranslationY = ((_StartPos + i) * CellHeight1) + TopPadding;
		                        _Cell.View.TranslationX = 0;
		                        _Cell.BindingContext = ItemsSource[_StartPos + i];
                                    App.TimerAddObject(_Cell, new MyTimerEvent(OnVScrollTimer), nListIDX, true, _StartPos + i);
		                    }
		                    else if (IsDown)
		                    {
		                            // The cell lies completely above the visible top, so it moves
		                            // one full cycle of VisibleCells rows down and takes the item
		                            // that many positions later.
		                            if ((_Cell.View.TranslationY + CellHeight1) < FirstVisiblePos)
		                            {
		                                _Cell.View.TranslationY += VisibleCells * CellHeight1;
		                                Pos = ItemsSource.IndexOf(_Cell.BindingContext);
		                                PosNew = Pos + VisibleCells;
		                                // No item that far down, so the cell is unbound and moved
		                                // out of sight at x = 10000.
		                                if (PosNew > ItemsSource.Count - 1)
		                                {
		                                PosNew = ItemsSource.Count;
		                                    _Cell.View.TranslationX = 10000;
		                                    _Cell.BindingContext = null;
		                                }
		                                else
		                                {
		                                    App.TimerRemoveAll(_Cell);
		                                    _Cell.View.TranslationX = 0;
		                                    _Cell.BindingContext = ItemsSource[PosNew];

                                            App.TimerAddObject(_Cell, new MyTimerEvent(OnVScrollTimer), nListIDX, true, PosNew);
		                                }
		                            }
		                            else if (_Cell.BindingContext != null)
		                            {
		                                _Cell.View.TranslationX = 0;
		                            }
		                    }
		                    else
		                    {
		                            // The cell lies below the visible bottom, so it moves one
		                            // cycle up and takes the item VisibleCells positions earlier.
		                            if (_Cell.View.TranslationY > (FirstVisiblePos + m_dblThisHeight))
		                            {
		                                _Cell.View.TranslationY -= VisibleCells * CellHeight1;
		                                Pos = ItemsSource.IndexOf(_Cell.BindingContext);
		                                PosNew = Pos - VisibleCells;
		                                // No item that far up, so the cell is unbound and hidden.
		                                if (PosNew < 0)
		                                {
		                                    PosNew = 0;
		                                    _Cell.View.TranslationX = 10000;
		                                    _Cell.BindingContext = null;
		                                }
		                                else
		                                {
		                                    App.TimerRemoveAll(_Cell);
		                                    _Cell.View.TranslationX = 0;
		                                    _Cell.BindingContext = ItemsSource[PosNew];
                                            App.TimerAddObject(_Cell, new MyTimerEvent(OnVScrollTimer), nListIDX, true, PosNew);
		                                }
		                            }
		                            else if (_Cell.BindingContext != null)
		                            {
		                                _Cell.View.TranslationX = 0;
		                            }
		                    }
	                    }
	                }
	            }
	            catch (Exception ex)
	            {
	                App.HandleError(ex);
	            }
        }

        /// <summary>
        /// Re-measures the extent that matters for the current orientation and re-renders only when
        /// it changed, so repeated size events with the same size do no work.
        /// </summary>
        private void CMyScrollView_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                if (this.Orientation == ScrollOrientation.Horizontal)
                {
                    var qOldWidth = m_dblThisWidth;
                    GetParentWidth();
                    if (qOldWidth != m_dblThisWidth) this.Render();
                }
                else if (this.Orientation == ScrollOrientation.Vertical)
                {
                    var qOldHeight = m_dblThisHeight;
                    GetParentHeight();
                    if (qOldHeight != m_dblThisHeight) this.Render();
                }
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Defaults match horizontal mode. Setting CellWidth and CellHeight here does not render,
        /// because ItemsSource is still null. The view also registers with App for orientation
        /// changes and app-object tracking.
        /// </summary>
        public CMyScrollView() : base()
        {
            try
            {
                this.IsClippedToBounds = false;

                CellWidth = 200;
                CellHeight = -1;
                Scrolled += CMyScrollView_Scrolled;
                this.SizeChanged += CMyScrollView_SizeChanged;
                this.PropertyChanged += CMyScrollView_PropertyChanged;

                App.AddOrientationChangedHandler(CMyScrollView_OnOrientationChanged);
                App.DoHandleAppObjects(App.AppObjects.SV, true);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Undoes the constructor's subscriptions and App registrations and removes bindings when
        /// the object is finalized.
        /// </summary>
        ~CMyScrollView()
        {
            try
            {
                App.RemoveOrientationChangedHandler(CMyScrollView_OnOrientationChanged);
                Scrolled -= CMyScrollView_Scrolled;
                this.SizeChanged -= CMyScrollView_SizeChanged;
                this.PropertyChanged -= CMyScrollView_PropertyChanged;


                UnapplyBindings();
                App.DoHandleAppObjects(App.AppObjects.SV, false);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Cancels this view's pending timer entry through App.TimerRemoveObject, and in horizontal
        /// mode flags the next RenderTimer run to scroll to 0 instead of the saved offset.
        /// </summary>
        private void CMyScrollView_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                App.TimerRemoveObject(this, 1);
                if (this.Orientation == ScrollOrientation.Horizontal)
                {
                    m_bOrientationChanged = true;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Tears the view down on the main thread: it removes bindings, drops the vertical cell
        /// list, lets product box children clean up, clears the grid, and then releases the
        /// content, sources, templates and context. Any exception is discarded.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() => {
                    try
                    {
                        App.DebugOut(this, "CleanUp()");
                        this.UnapplyBindings();
                        if (m_VCellList != null) m_VCellList.Clear();
                        m_VCellList = null;


                        if (this.Content != null)
                        {
                            for(var i=0; i<((CMyGrid)this.Content).Children.Count; i++)
                            {
                                if (((CMyGrid)this.Content).Children[i].GetType() == typeof(VTA_UserControl.ProductBoxControl))
                                {
                                    ((VTA_UserControl.ProductBoxControl)((CMyGrid)this.Content).Children[i]).CleanUp();
                                }
                                else if (((CMyGrid)this.Content).Children[i].GetType() == typeof(VTA_UserControl.ProductBoxControl_Light))
                                {
                                    ((VTA_UserControl.ProductBoxControl_Light)((CMyGrid)this.Content).Children[i]).CleanUp();
                                }
                            }
                            ((CMyGrid)this.Content).Children.Clear();
                        }
                        this.Content = null;
                        // Assigning null through the setter runs the property callback, which
                        // unsubscribes from the old list's CollectionChanged.
                        this.ItemsSource = null;
                        this.ItemTemplate = null;
                        this.FooterTemplate = null;
                        this.BindingContext = null;
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switching orientation resets the cell sizes: horizontal uses 200-wide cells with a
        /// measured height, and vertical uses a fixed 200-high row. Each assignment re-renders
        /// through the change callback when a list is bound.
        /// </summary>
        private void CMyScrollView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "Orientation")
                {
                    if (this.Orientation == ScrollOrientation.Horizontal)
                    {
                        CellWidth = 200;
                        CellHeight = -1;
                    }
                    else if (this.Orientation == ScrollOrientation.Vertical)
                    {
                        CellWidth = -1;
                        CellHeight = 200;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Scrolls straight to the vertical offset saved under ID by the vertical scroll handler.
        /// </summary>
        public async void DoScrollTo()
        {
            var IndexToShow = App.ListPosData.GetLastIndex(ID);
            await this.ScrollToAsync(0, IndexToShow, false);
        }

        /// <summary>
        /// Same as DoScrollTo but one pixel further (a saved 340 scrolls to 341), which makes the
        /// position differ from the current one.
        /// </summary>
        public async void DoUpdateScrollTo()
        {
            var IndexToShow = App.ListPosData.GetLastIndex(ID) + 1;
            await this.ScrollToAsync(0, IndexToShow, false);
        }
    }
}
