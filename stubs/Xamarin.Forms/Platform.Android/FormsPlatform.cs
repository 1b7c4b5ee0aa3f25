// Stand-in for Xamarin.Forms (Platform.Android): the platform of a FormsAppCompatActivity. It shows the application's
// MainPage on the activity's screen: raises Appearing when the page is attached and lays it out at the screen size,
// gives every element of the page its renderer (the one registered with ExportRenderer, else the built-in one),
// attaches the platform effects registered with ExportEffect, and fills ListViews: one cell per item from ItemTemplate,
// given to the cell renderer (GetCell -> GetCellCore), then Cell.Appearing; header and footer from their templates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.Content;

namespace Xamarin.Forms.Platform.Android
{
    public sealed class FormsPlatform
    {
        /// <summary>The rows the platform made for a ListView.</summary>
        private sealed class ListState
        {
            public readonly List<Cell> Cells = new List<Cell>();
            public View Header;
            public bool HeaderFromTemplate;
            public View Footer;
            public bool FooterFromTemplate;
            public bool Pending;
            public INotifyCollectionChanged Source;
            public NotifyCollectionChangedEventHandler SourceHandler;
        }

        private static Dictionary<Type, Type> s_Renderers;
        private static Dictionary<string, Type> s_Effects;

        private readonly Context m_Context;
        private readonly HashSet<Element> m_Attached = new HashSet<Element>();
        private readonly Dictionary<Element, List<KeyValuePair<Effect, PlatformEffect>>> m_Effects = new Dictionary<Element, List<KeyValuePair<Effect, PlatformEffect>>>();
        private readonly ConditionalWeakTable<ListView, ListState> m_Lists = new ConditionalWeakTable<ListView, ListState>();
        private readonly Dictionary<Type, CellRenderer> m_CellRenderers = new Dictionary<Type, CellRenderer>();
        private int m_nSuppress;

        public FormsPlatform(Context context)
        {
            m_Context = context;
            LoadRegistrations();
            LayoutScheduler.Reset();
            Effect.Resolver = ResolveEffect;
            Element.EffectsChangedHook = OnEffectsChanged;
            ListView.RowLayoutHook = LayoutRows;
        }

        /// <summary>The page shown on the screen.</summary>
        public Page Page { get; private set; }

        /// <summary>The screen in density-independent pixels.</summary>
        public Size ScreenSize
        {
            get
            {
                global::Android.Util.DisplayMetrics aMetrics = m_Context.Resources.DisplayMetrics;
                return new Size(aMetrics.WidthPixels / aMetrics.Density, aMetrics.HeightPixels / aMetrics.Density);
            }
        }

        #region Page
        /// <summary>Shows <paramref name="page"/>: the old page disappears; the new one is attached (Appearing) and laid out on the next turn of the main loop.</summary>
        public void SetPage(Page page)
        {
            Page aOld = Page;
            if (aOld == page)
            {
                return;
            }
            Page = page;
            if (aOld != null && m_Attached.Contains(aOld))
            {
                aOld.DescendantAdded -= OnDescendantAdded;
                aOld.DescendantRemoved -= OnDescendantRemoved;
                Detach(aOld);
                aOld.SendDisappearing();
            }
            if (page == null)
            {
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Page != page)
                {
                    return;
                }
                page.DescendantAdded += OnDescendantAdded;
                page.DescendantRemoved += OnDescendantRemoved;
                Attach(page);
                page.SendAppearing();
                Size aScreen = ScreenSize;
                page.Layout(new Rectangle(0, 0, aScreen.Width, aScreen.Height));
            });
        }

        private void OnDescendantAdded(object sender, ElementEventArgs e)
        {
            if (m_nSuppress == 0 && e.Element.Parent != null && m_Attached.Contains(e.Element.Parent))
            {
                Attach(e.Element);
            }
        }

        private void OnDescendantRemoved(object sender, ElementEventArgs e)
        {
            if (e.Element.Parent == null || !m_Attached.Contains(e.Element.Parent))
            {
                Detach(e.Element);
            }
        }
        #endregion

        #region Attach / detach
        /// <summary>An element enters the shown tree: renderer, effects, list rows; then its children.</summary>
        private void Attach(Element element)
        {
            if (!m_Attached.Add(element))
            {
                return;
            }
            if (element is VisualElement aVisual && Platform.GetRenderer(aVisual) == null)
            {
                CreateRenderer(aVisual);
            }
            SyncEffects(element);
            if (element is ListView aList)
            {
                WatchList(aList);
            }
            foreach (Element aChild in element.LogicalChildren.ToArray())
            {
                Attach(aChild);
            }
        }

        private void Detach(Element element)
        {
            if (!m_Attached.Remove(element))
            {
                return;
            }
            foreach (Element aChild in element.LogicalChildren.ToArray())
            {
                Detach(aChild);
            }
            if (m_Effects.TryGetValue(element, out List<KeyValuePair<Effect, PlatformEffect>> aEffects))
            {
                foreach (KeyValuePair<Effect, PlatformEffect> aPair in aEffects)
                {
                    aPair.Value?.SendDetached();
                }
                m_Effects.Remove(element);
            }
            if (element is ListView aList)
            {
                UnwatchList(aList);
            }
            if (element is VisualElement aVisual)
            {
                Platform.SetRenderer(aVisual, null);
            }
        }

        /// <summary>True while the element is in the tree of the shown page.</summary>
        public bool IsAttached(Element element) => element != null && m_Attached.Contains(element);
        #endregion

        #region Renderers
        private static void LoadRegistrations()
        {
            if (s_Renderers != null)
            {
                return;
            }
            Dictionary<Type, Type> aRenderers = new Dictionary<Type, Type>();
            Dictionary<string, Type> aEffects = new Dictionary<string, Type>();
            string sForms = typeof(FormsPlatform).Assembly.GetName().Name;
            foreach (Assembly aAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (aAssembly.IsDynamic || !aAssembly.GetReferencedAssemblies().Any(a => a.Name == sForms))
                {
                    continue;
                }
                foreach (ExportRendererAttribute aAttr in aAssembly.GetCustomAttributes<ExportRendererAttribute>())
                {
                    aRenderers[aAttr.Handler] = aAttr.Target;
                }
                string sGroup = aAssembly.GetCustomAttribute<ResolutionGroupNameAttribute>()?.ShortName;
                foreach (ExportEffectAttribute aAttr in aAssembly.GetCustomAttributes<ExportEffectAttribute>())
                {
                    aEffects[string.IsNullOrEmpty(sGroup) ? aAttr.Id : sGroup + "." + aAttr.Id] = aAttr.Type;
                }
            }
            s_Effects = aEffects;
            s_Renderers = aRenderers;
        }

        /// <summary>The registered handler type for <paramref name="type"/> or its nearest registered base type.</summary>
        private static Type FindRegistered(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (s_Renderers.TryGetValue(t, out Type aRenderer))
                {
                    return aRenderer;
                }
            }
            return null;
        }

        private void CreateRenderer(VisualElement element)
        {
            Type aType = FindRegistered(element.GetType());
            if (aType == null)
            {
                if (element is Label)
                {
                    aType = typeof(LabelRenderer);
                }
                else if (element is ScrollView)
                {
                    aType = typeof(ScrollViewRenderer);
                }
                else if (element is Frame)
                {
                    aType = typeof(FastRenderers.FrameRenderer);
                }
                else if (element is ListView)
                {
                    aType = typeof(ListViewRenderer);
                }
                else
                {
                    // Only Label, ScrollView, Frame and ListView get a built-in renderer in this
                    // stub. Any other element without an ExportRenderer registration gets a
                    // DefaultRenderer, which is a plain native view group. Xamarin.Forms, unlike
                    // this stub, ships its own renderers for its other controls, such as Button
                    // and Entry.
                    aType = typeof(DefaultRenderer);
                }
            }
            IVisualElementRenderer aRenderer = (IVisualElementRenderer)Create(aType);
            aRenderer.SetElement(element);
            Platform.SetRenderer(element, aRenderer);
        }

        private object Create(Type type)
        {
            ConstructorInfo aCtor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context) }, null);
            return aCtor != null ? aCtor.Invoke(new object[] { m_Context }) : Activator.CreateInstance(type, true);
        }

        /// <summary>The element's native view that receives touches: its renderer's control, else the renderer's own view.</summary>
        public global::Android.Views.View GetNativeView(VisualElement element)
        {
            IVisualElementRenderer aRenderer = element != null ? Platform.GetRenderer(element) : null;
            if (aRenderer == null)
            {
                return null;
            }
            return (aRenderer as INativeControlProvider)?.NativeControl ?? aRenderer.View;
        }
        #endregion

        #region Effects
        private static Effect ResolveEffect(string sId)
        {
            if (sId == null || s_Effects == null || !s_Effects.TryGetValue(sId, out Type aType))
            {
                return null;
            }
            Effect aEffect = (Effect)Activator.CreateInstance(aType, true);
            aEffect.ResolveId = sId;
            return aEffect;
        }

        private void OnEffectsChanged(Element element)
        {
            if (m_Attached.Contains(element))
            {
                SyncEffects(element);
            }
        }

        /// <summary>Detaches the platform half of removed effects; resolves and attaches added ones to the element's native views.</summary>
        private void SyncEffects(Element element)
        {
            if (!(element is VisualElement aVisual))
            {
                return;
            }
            m_Effects.TryGetValue(element, out List<KeyValuePair<Effect, PlatformEffect>> aList);
            IList<Effect> aCurrent = element.Effects;
            if (aList != null)
            {
                foreach (KeyValuePair<Effect, PlatformEffect> aPair in aList.ToArray())
                {
                    if (!aCurrent.Contains(aPair.Key))
                    {
                        aPair.Value?.SendDetached();
                        aList.Remove(aPair);
                    }
                }
            }
            foreach (Effect aEffect in aCurrent.ToArray())
            {
                if (aList != null && aList.Any(p => p.Key == aEffect))
                {
                    continue;
                }
                if (aList == null)
                {
                    aList = new List<KeyValuePair<Effect, PlatformEffect>>();
                    m_Effects[element] = aList;
                }
                PlatformEffect aPlatform = aEffect as PlatformEffect ?? Effect.Resolver?.Invoke(aEffect.ResolveId) as PlatformEffect;
                aList.Add(new KeyValuePair<Effect, PlatformEffect>(aEffect, aPlatform));
                if (aPlatform != null)
                {
                    IVisualElementRenderer aRenderer = Platform.GetRenderer(aVisual);
                    aPlatform.AttachTo(element, aRenderer?.View as global::Android.Views.ViewGroup, (aRenderer as INativeControlProvider)?.NativeControl);
                }
            }
        }

        /// <summary>The attached platform effects of an element.</summary>
        public IEnumerable<PlatformEffect> GetPlatformEffects(Element element)
        {
            if (element != null && m_Effects.TryGetValue(element, out List<KeyValuePair<Effect, PlatformEffect>> aList))
            {
                return aList.Where(p => p.Value != null && p.Value.IsAttached).Select(p => p.Value).ToArray();
            }
            return Array.Empty<PlatformEffect>();
        }
        #endregion

        #region ListView
        private void WatchList(ListView list)
        {
            ListState aState = m_Lists.GetOrCreateValue(list);
            list.PropertyChanged += OnListPropertyChanged;
            WatchSource(list, aState);
            RequestRealize(list);
        }

        private void UnwatchList(ListView list)
        {
            list.PropertyChanged -= OnListPropertyChanged;
            if (m_Lists.TryGetValue(list, out ListState aState) && aState.Source != null)
            {
                aState.Source.CollectionChanged -= aState.SourceHandler;
                aState.Source = null;
            }
        }

        private void WatchSource(ListView list, ListState state)
        {
            if (state.Source != null)
            {
                state.Source.CollectionChanged -= state.SourceHandler;
            }
            state.Source = list.ItemsSource as INotifyCollectionChanged;
            if (state.Source != null)
            {
                state.SourceHandler = (s, e) => RequestRealize(list);
                state.Source.CollectionChanged += state.SourceHandler;
            }
        }

        private void OnListPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ListView aList = (ListView)sender;
            switch (e.PropertyName)
            {
                case "ItemsSource":
                    WatchSource(aList, m_Lists.GetOrCreateValue(aList));
                    RequestRealize(aList);
                    break;
                case "ItemTemplate":
                case "Header":
                case "Footer":
                case "HeaderTemplate":
                case "FooterTemplate":
                    RequestRealize(aList);
                    break;
                case "HasUnevenRows":
                case "RowHeight":
                    LayoutRows(aList);
                    break;
            }
        }

        /// <summary>Like the native list after a data change: the rows are made again on the next turn of the main loop.</summary>
        private void RequestRealize(ListView list)
        {
            ListState aState = m_Lists.GetOrCreateValue(list);
            if (aState.Pending)
            {
                return;
            }
            aState.Pending = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                aState.Pending = false;
                if (m_Attached.Contains(list))
                {
                    Realize(list, aState);
                }
            });
        }

        private void Realize(ListView list, ListState state)
        {
            foreach (Cell aCell in state.Cells)
            {
                aCell.SendDisappearing();
                Detach(aCell);
                list.RemoveLogicalChild(aCell);
                aCell.BindingContext = null; // a cell taken off the list lets go of its item: its bindings stop listening
            }
            state.Cells.Clear();
            RemoveDecoration(list, ref state.Header, state.HeaderFromTemplate);
            RemoveDecoration(list, ref state.Footer, state.FooterFromTemplate);

            state.Header = MakeDecoration(list, list.Header, list.HeaderTemplate, out state.HeaderFromTemplate);
            global::Android.Views.ViewGroup aNative = GetNativeView(list) as global::Android.Views.ViewGroup;
            List<object> aItems = list.ItemsSource != null ? list.ItemsSource.Cast<object>().ToList() : new List<object>();
            // Every item gets its cell at once, and GetCell always receives a null convertView, so
            // no row view is recycled and SendItemAppearing is called for each item. Xamarin.Forms
            // instead builds cells through a native list adapter, only for rows that come on
            // screen, and passes recycled views back as convertView.
            for (int i = 0; i < aItems.Count; i++)
            {
                Cell aCell;
                m_nSuppress++;
                try
                {
                    aCell = list.CreateItemVisual(aItems[i]);
                }
                finally
                {
                    m_nSuppress--;
                }
                state.Cells.Add(aCell);
                GetCellRenderer(aCell.GetType()).GetCell(aCell, null, aNative, m_Context);
                Attach(aCell);
                aCell.SendAppearing();
                list.SendItemAppearing(aItems[i], i);
            }
            state.Footer = MakeDecoration(list, list.Footer, list.FooterTemplate, out state.FooterFromTemplate);
            LayoutRows(list);
        }

        /// <summary>Header or footer: made from its template (BindingContext = the header/footer object), else the object itself if it is a View.</summary>
        private View MakeDecoration(ListView list, object value, DataTemplate template, out bool bFromTemplate)
        {
            bFromTemplate = false;
            if (template != null)
            {
                object aContent = template.CreateContent();
                View aView = aContent as View ?? (aContent as ViewCell)?.View;
                if (aView == null)
                {
                    return null;
                }
                aView.BindingContext = value;
                bFromTemplate = true;
                list.AddLogicalChild(aView);
                return aView;
            }
            return value as View;
        }

        private void RemoveDecoration(ListView list, ref View view, bool bFromTemplate)
        {
            if (view != null && bFromTemplate)
            {
                Detach(view);
                list.RemoveLogicalChild(view);
            }
            view = null;
        }

        private CellRenderer GetCellRenderer(Type cellType)
        {
            if (!m_CellRenderers.TryGetValue(cellType, out CellRenderer aRenderer))
            {
                // A cell type with no registration gets ViewCellRenderer if it is a ViewCell, else
                // the bare CellRenderer, whose GetCellCore gives an empty native view.
                // Xamarin.Forms, unlike this stub, has built-in renderers for TextCell, ImageCell,
                // SwitchCell and EntryCell.
                Type aType = FindRegistered(cellType) ?? (typeof(ViewCell).IsAssignableFrom(cellType) ? typeof(ViewCellRenderer) : typeof(CellRenderer));
                aRenderer = (CellRenderer)Create(aType);
                m_CellRenderers[cellType] = aRenderer;
            }
            return aRenderer;
        }

        /// <summary>The cells the platform made for a list, in row order.</summary>
        public IReadOnlyList<Cell> GetCells(ListView list)
        {
            return m_Lists.TryGetValue(list, out ListState aState) ? aState.Cells.ToArray() : Array.Empty<Cell>();
        }

        /// <summary>A click on a row of the native list: the item is selected, the cell and the list report the tap.</summary>
        public void PerformRowClick(Cell cell)
        {
            if (!(cell?.Parent is ListView aList) || !m_Lists.TryGetValue(aList, out ListState aState))
            {
                return;
            }
            int nIndex = aState.Cells.IndexOf(cell);
            aList.SelectedItem = cell.BindingContext;
            cell.SendTapped();
            aList.NotifyRowTapped(cell.BindingContext, nIndex);
        }

        /// <summary>Places header, rows and footer one below the other at the list's width (row height: RowHeight, the cell's Height, else measured).</summary>
        private void LayoutRows(ListView list)
        {
            if (list.Width < 0 || !m_Lists.TryGetValue(list, out ListState aState))
            {
                return;
            }
            double dWidth = list.Width;
            double dY = 0;
            List<KeyValuePair<View, Cell>> aRows = new List<KeyValuePair<View, Cell>>();
            if (aState.Header != null)
            {
                aRows.Add(new KeyValuePair<View, Cell>(aState.Header, null));
            }
            foreach (Cell aCell in aState.Cells)
            {
                aRows.Add(new KeyValuePair<View, Cell>((aCell as ViewCell)?.View, aCell));
            }
            if (aState.Footer != null)
            {
                aRows.Add(new KeyValuePair<View, Cell>(aState.Footer, null));
            }
            foreach (KeyValuePair<View, Cell> aRow in aRows)
            {
                View aView = aRow.Key;
                if (aView == null || !aView.IsVisible)
                {
                    continue;
                }
                double dHeight;
                if (aRow.Value != null && !list.HasUnevenRows && list.RowHeight > 0)
                {
                    dHeight = list.RowHeight;
                }
                else if (aRow.Value != null && aRow.Value.Height > 0)
                {
                    dHeight = aRow.Value.Height;
                }
                else
                {
                    dHeight = aView.Measure(dWidth, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                }
                Layout.LayoutChildIntoBoundingRegion(aView, new Rectangle(0, dY, dWidth, dHeight));
                dY += dHeight;
            }
        }
        #endregion
    }
}
