// Stand-in for Xamarin.Forms (Core): the layout pass - scheduling after size-request changes, and the measure/arrange
// rules of Grid (absolute/auto/star), StackLayout (spacing, expand) and ScrollView (content at its full size).
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    /// <summary>Collects trees that need a new layout pass and runs them once, through the main-thread dispatcher.</summary>
    internal static class LayoutScheduler
    {
        static readonly List<VisualElement> s_Roots = new List<VisualElement>();
        static bool s_bPosted;
        static bool s_bRunning;

        /// <summary>True during a scheduled layout pass (on the main thread).</summary>
        public static bool IsRunning => s_bRunning;

        /// <summary>Forgets pending passes: a new platform starts (work posted to an earlier main loop may never have run).</summary>
        public static void Reset()
        {
            lock (s_Roots)
            {
                s_Roots.Clear();
                s_bPosted = false;
                s_bRunning = false;
            }
        }

        public static void Request(VisualElement root)
        {
            if (root == null || root.Width < 0 || root.Height < 0) return;
            lock (s_Roots)
            {
                if (!s_Roots.Contains(root)) s_Roots.Add(root);
                if (s_bRunning || s_bPosted) return;
                s_bPosted = true;
            }
            Device.BeginInvokeOnMainThread(Run);
        }

        static void Run()
        {
            lock (s_Roots)
            {
                s_bPosted = false;
                if (s_bRunning) return;
                s_bRunning = true;
            }
            try
            {
                // handlers of SizeChanged may ask again; a few rounds settle it
                for (int nPass = 0; nPass < 8; nPass++)
                {
                    VisualElement[] roots;
                    lock (s_Roots)
                    {
                        if (s_Roots.Count == 0) break;
                        roots = s_Roots.ToArray();
                        s_Roots.Clear();
                    }
                    foreach (VisualElement root in roots)
                    {
                        if (root.Width < 0 || root.Height < 0) continue;
                        root.NeedsLayout = false;
                        root.ForceLayoutCore();
                    }
                }
            }
            finally
            {
                lock (s_Roots)
                {
                    s_bRunning = false;
                    s_Roots.Clear();
                }
            }
        }
    }

    public partial class Grid
    {
        sealed class GridCell
        {
            public View View;
            public int Row, Column, RowSpan, ColumnSpan;
        }

        List<GridLength> m_ColLengths, m_RowLengths;

        List<GridCell> VisibleCells()
        {
            List<GridCell> cells = new List<GridCell>();
            foreach (View v in Children)
            {
                if (!v.IsVisible) continue;
                cells.Add(new GridCell { View = v, Row = GetRow(v), Column = GetColumn(v), RowSpan = GetRowSpan(v), ColumnSpan = GetColumnSpan(v) });
            }
            return cells;
        }

        /// <summary>Defined lengths, extended with star entries for rows/columns used by children but not defined.</summary>
        static List<GridLength> Lengths<T>(IList<T> defs, Func<T, GridLength> get, int nNeeded) where T : DefinitionBase
        {
            List<GridLength> list = new List<GridLength>();
            foreach (T d in defs) list.Add(get(d));
            while (list.Count < Math.Max(1, nNeeded)) list.Add(new GridLength(1, GridUnitType.Star));
            return list;
        }

        /// <summary>
        /// Sizes of the rows or columns. measure(cell, otherSizes) gives a child's size in this direction.
        /// With bExpand and a finite space, star entries share what absolute and auto entries leave;
        /// otherwise they take their content size (in proportion to their weights).
        /// measureSpan gives the size a child spanning several entries needs (the arrange pass asks for its minimum).
        /// </summary>
        static double[] Sizes(List<GridLength> lengths, List<GridCell> cells, bool bColumns, double available, double spacing, bool bExpand, Func<GridCell, double> measure,
            Func<GridCell, double> measureSpan = null)
        {
            int n = lengths.Count;
            double[] sizes = new double[n];
            for (int i = 0; i < n; i++)
                if (lengths[i].IsAbsolute) sizes[i] = lengths[i].Value;

            bool bStarsAsAuto = !bExpand || double.IsInfinity(available) || double.IsNaN(available);
            double starUnit = 0;
            // children in a single row/column
            foreach (GridCell c in cells)
            {
                int idx = bColumns ? c.Column : c.Row;
                int span = bColumns ? c.ColumnSpan : c.RowSpan;
                if (span != 1 || idx >= n) continue;
                GridLength gl = lengths[idx];
                if (gl.IsAuto)
                    sizes[idx] = Math.Max(sizes[idx], measure(c));
                else if (gl.IsStar && bStarsAsAuto && gl.Value > 0)
                    starUnit = Math.Max(starUnit, measure(c) / gl.Value);
            }
            if (bStarsAsAuto)
                for (int i = 0; i < n; i++)
                    if (lengths[i].IsStar) sizes[i] = starUnit * lengths[i].Value;

            // children spanning several entries: the last auto (or content-sized star) entry takes the shortfall
            foreach (GridCell c in cells)
            {
                int idx = bColumns ? c.Column : c.Row;
                int span = bColumns ? c.ColumnSpan : c.RowSpan;
                if (span <= 1 || idx >= n) continue;
                int end = Math.Min(n, idx + span);
                int grow = -1;
                bool bSpansStar = false;
                double have = spacing * (end - idx - 1);
                for (int i = idx; i < end; i++)
                {
                    have += sizes[i];
                    if (lengths[i].IsAuto || (bStarsAsAuto && lengths[i].IsStar)) grow = i;
                    bSpansStar |= lengths[i].IsStar;
                }
                // with a finite space a spanned star entry takes what the child needs beyond the others
                if (grow < 0 || (!bStarsAsAuto && bSpansStar)) continue;
                double need = (measureSpan ?? measure)(c);
                if (need > have) sizes[grow] += need - have;
            }

            if (!bStarsAsAuto)
            {
                double used = spacing * Math.Max(0, n - 1), weights = 0;
                for (int i = 0; i < n; i++)
                {
                    if (lengths[i].IsStar) weights += lengths[i].Value;
                    else used += sizes[i];
                }
                double rest = Math.Max(0, available - used);
                for (int i = 0; i < n; i++)
                    if (lengths[i].IsStar) sizes[i] = weights > 0 ? rest * lengths[i].Value / weights : 0;
            }
            return sizes;
        }

        static double Span(double[] sizes, int start, int span, double spacing)
        {
            double total = 0;
            int end = Math.Min(sizes.Length, start + span);
            for (int i = start; i < end; i++) total += sizes[i];
            return total + spacing * Math.Max(0, end - start - 1);
        }

        static double Offset(double[] sizes, int index, double spacing)
        {
            double total = 0;
            for (int i = 0; i < Math.Min(index, sizes.Length); i++) total += sizes[i] + spacing;
            return total;
        }

        void Compute(double width, double height, bool bExpand, out double[] cols, out double[] rows, out List<GridCell> cells)
        {
            List<GridCell> visible = VisibleCells();
            cells = visible;
            int nCols = 0, nRows = 0;
            foreach (GridCell c in visible)
            {
                nCols = Math.Max(nCols, c.Column + c.ColumnSpan);
                nRows = Math.Max(nRows, c.Row + c.RowSpan);
            }
            List<GridLength> colLengths = Lengths(ColumnDefinitions, d => d.Width, nCols);
            List<GridLength> rowLengths = Lengths(RowDefinitions, d => d.Height, nRows);
            double colSpacing = ColumnSpacing, rowSpacing = RowSpacing;

            // columns: children measured without a width limit (their wanted width)
            double[] colSizes = Sizes(colLengths, visible, true, width, colSpacing, bExpand,
                c => c.View.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Width,
                bExpand ? c => c.View.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Minimum.Width : null);
            // when the grid has a finite width, children are measured for height in the width their columns will get
            double[] colsForRows = (!bExpand && !double.IsInfinity(width))
                ? Sizes(colLengths, visible, true, width, colSpacing, true,
                    c => c.View.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Width)
                : colSizes;
            double[] rowSizes = Sizes(rowLengths, visible, false, height, rowSpacing, bExpand,
                c => c.View.Measure(Span(colsForRows, c.Column, c.ColumnSpan, colSpacing), double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height,
                bExpand ? c => c.View.Measure(Span(colsForRows, c.Column, c.ColumnSpan, colSpacing), double.PositiveInfinity, MeasureFlags.IncludeMargins).Minimum.Height : null);
            m_ColLengths = colLengths;
            m_RowLengths = rowLengths;
            cols = colSizes;
            rows = rowSizes;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            Thickness p = Padding;
            double w = Math.Max(0, widthConstraint - p.HorizontalThickness), h = Math.Max(0, heightConstraint - p.VerticalThickness);
            Compute(w, h, false, out double[] cols, out double[] rows, out _);
            double rw = Span(cols, 0, cols.Length, ColumnSpacing), rh = Span(rows, 0, rows.Length, RowSpacing);
            // minimum: the star rows/columns can shrink to nothing
            double mw = rw, mh = rh;
            for (int i = 0; i < cols.Length; i++) if (m_ColLengths[i].IsStar) mw -= cols[i];
            for (int i = 0; i < rows.Length; i++) if (m_RowLengths[i].IsStar) mh -= rows[i];
            return new SizeRequest(new Size(rw + p.HorizontalThickness, rh + p.VerticalThickness), new Size(mw + p.HorizontalThickness, mh + p.VerticalThickness));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            Compute(width, height, true, out double[] cols, out double[] rows, out List<GridCell> cells);
            for (int i = 0; i < ColumnDefinitions.Count && i < cols.Length; i++) ColumnDefinitions[i].ActualSize = cols[i];
            for (int i = 0; i < RowDefinitions.Count && i < rows.Length; i++) RowDefinitions[i].ActualSize = rows[i];
            foreach (GridCell c in cells)
            {
                Rectangle region = new Rectangle(
                    x + Offset(cols, c.Column, ColumnSpacing), y + Offset(rows, c.Row, RowSpacing),
                    Span(cols, c.Column, c.ColumnSpan, ColumnSpacing), Span(rows, c.Row, c.RowSpan, RowSpacing));
                LayoutChildIntoBoundingRegion(c.View, region);
            }
        }
    }

    public partial class StackLayout
    {
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            Thickness p = Padding;
            double w = Math.Max(0, widthConstraint - p.HorizontalThickness), h = Math.Max(0, heightConstraint - p.VerticalThickness);
            bool bVertical = Orientation == StackOrientation.Vertical;
            double across = 0, along = 0;
            int n = 0;
            foreach (View child in Children)
            {
                if (!child.IsVisible) continue;
                SizeRequest r = bVertical
                    ? child.Measure(w, double.PositiveInfinity, MeasureFlags.IncludeMargins)
                    : child.Measure(double.PositiveInfinity, h, MeasureFlags.IncludeMargins);
                across = Math.Max(across, bVertical ? r.Request.Width : r.Request.Height);
                along += bVertical ? r.Request.Height : r.Request.Width;
                n++;
            }
            along += Spacing * Math.Max(0, n - 1);
            Size s = bVertical ? new Size(across, along) : new Size(along, across);
            return new SizeRequest(new Size(s.Width + p.HorizontalThickness, s.Height + p.VerticalThickness));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            bool bVertical = Orientation == StackOrientation.Vertical;
            List<View> views = new List<View>();
            List<double> sizes = new List<double>();
            double total = 0;
            int nExpand = 0;
            foreach (View child in Children)
            {
                if (!child.IsVisible) continue;
                SizeRequest r = bVertical
                    ? child.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins)
                    : child.Measure(double.PositiveInfinity, height, MeasureFlags.IncludeMargins);
                double s = bVertical ? r.Request.Height : r.Request.Width;
                views.Add(child);
                sizes.Add(s);
                total += s;
                if ((bVertical ? child.VerticalOptions : child.HorizontalOptions).Expands) nExpand++;
            }
            total += Spacing * Math.Max(0, views.Count - 1);
            // When the visible children need more room than the stack has, extra goes negative and
            // each child still gets its full requested size, so the last ones run past the edge;
            // Xamarin.Forms instead compresses the children toward their minimum sizes.
            double extra = (bVertical ? height : width) - total;
            double pos = bVertical ? y : x;
            for (int i = 0; i < views.Count; i++)
            {
                double s = sizes[i];
                if (extra > 0 && nExpand > 0 && (bVertical ? views[i].VerticalOptions : views[i].HorizontalOptions).Expands)
                    s += extra / nExpand;
                Rectangle region = bVertical ? new Rectangle(x, pos, width, s) : new Rectangle(pos, y, s, height);
                LayoutChildIntoBoundingRegion(views[i], region);
                pos += s + Spacing;
            }
        }
    }

    public partial class ScrollView
    {
        SizeRequest MeasureContent(double width, double height)
        {
            View content = Content;
            if (content == null || !content.IsVisible) return new SizeRequest(new Size(0, 0));
            switch (Orientation)
            {
                case ScrollOrientation.Horizontal: return content.Measure(double.PositiveInfinity, height, MeasureFlags.IncludeMargins);
                case ScrollOrientation.Both: return content.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins);
                case ScrollOrientation.Neither: return content.Measure(width, height, MeasureFlags.IncludeMargins);
                default: return content.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins);
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            Thickness p = Padding;
            SizeRequest r = MeasureContent(Math.Max(0, widthConstraint - p.HorizontalThickness), Math.Max(0, heightConstraint - p.VerticalThickness));
            return new SizeRequest(new Size(r.Request.Width + p.HorizontalThickness, r.Request.Height + p.VerticalThickness), new Size(40, 40));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            View content = Content;
            if (content == null || !content.IsVisible) return;
            SizeRequest r = MeasureContent(width, height);
            double w = width, h = height;
            if (Orientation == ScrollOrientation.Vertical || Orientation == ScrollOrientation.Both) h = Math.Max(height, r.Request.Height);
            if (Orientation == ScrollOrientation.Horizontal || Orientation == ScrollOrientation.Both) w = Math.Max(width, r.Request.Width);
            LayoutChildIntoBoundingRegion(content, new Rectangle(x, y, w, h));
            SetContentSize(new Size(w, h));
        }
    }
}
