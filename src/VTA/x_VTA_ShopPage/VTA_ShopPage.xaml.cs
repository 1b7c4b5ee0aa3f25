/*
 * Builds, in code, the row template for a list of product lines on the shop page.
 * GetTemplateResource resolves each style value, and LoadDataTemplate assembles a view cell from
 * it. Each cell has a caption over a horizontal scroll view of product boxes, plus a one-unit
 * footer row. Column widths, scroll padding and box width are bound to properties of the page
 * itself, so every cell shares the page's layout. The caption binds to the item each cell shows.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    public sealed partial class VTA_ShopPage : CPageBaseGrid
    {
        private object GetTemplateResource(string key)
        {
            // Page-level resources take priority; a key missing here falls back to the application
            // dictionary, whose indexer throws if the key is absent there too.
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value;
            return Application.Current.Resources[key];
        }

        private object LoadDataTemplate()
        {
            CMyViewCellProductLinesList viewCell = new CMyViewCellProductLinesList();
            // Each created cell gets its own subscription, so the handler runs per cell as it
            // appears.
            viewCell.Appearing += CMyViewCellProductLinesList_Appearing;

            // Row 0 (star) holds the line content and row 1 (height 1) the footer. HeightRequest
            // -1 leaves the height unrequested on iOS and Windows, while Android gets a fixed 200.
            CMyGrid cellGrid = new CMyGrid
            {
                IsClippedToBounds = false,
                Margin = (Thickness)GetTemplateResource("VTA_MyProductsPage_aSVCellDefault_Margin"),
                BackgroundColor = Color.Transparent,
                HeightRequest = new OnPlatform<double>
                {
                    Platforms =
                    {
                        new On { Platform = new List<string> { "iOS" }, Value = -1d },
                        new On { Platform = new List<string> { "Android" }, Value = 200d },
                        new On { Platform = new List<string> { "UWP", "WinRT", "WinPhone" }, Value = -1d }
                    }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = 1 },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                }
            };

            // Two auto rows stack the caption above the scroll view; the three columns are added
            // below.
            CMyGrid lineGrid = new CMyGrid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                }
            };
            Grid.SetRow(lineGrid, 0);

            //
            // LEFT-RIGHT
            //
            ColumnDefinition leftColumn = new ColumnDefinition();
            // With source set to the page, the width comes from the page, not from the cell's
            // item.
            leftColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            lineGrid.ColumnDefinitions.Add(leftColumn);
            //
            // MIDDLE
            //
            ColumnDefinition middleColumn = new ColumnDefinition();
            middleColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridMiddle", BindingMode.OneWay, source: this));
            lineGrid.ColumnDefinitions.Add(middleColumn);
            //
            // RIGHT-LEFT
            //
            ColumnDefinition rightColumn = new ColumnDefinition();
            // Right and left columns share one page property, so both outer columns always match
            // in width.
            rightColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            lineGrid.ColumnDefinitions.Add(rightColumn);

            CMyLabel captionLabel = new CMyLabel
            {
                Margin = new Thickness((double)GetTemplateResource("VTA_ShopPage_aSV_LeftPadding"), 0, 0, 0),
                MyFontStyle = (CMyLabelFontSizesStyles)GetTemplateResource("VTA_ShopPage_aLVLinesLabel_FontStyle"),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                IsEnabled = false,
                InputTransparent = true,
                TextColor = (Color)GetTemplateResource("VTA_Black")
            };
            Grid.SetRow(captionLabel, 0);
            // Column 1 is the middle column, so the caption lines up with the page's middle band.
            Grid.SetColumn(captionLabel, 1);
            // No source here, so Caption resolves against the item bound to this cell.
            captionLabel.SetBinding(CMyLabel.TextProperty, new Binding("Caption"));
            captionLabel.LineBreakMode = LineBreakMode.TailTruncation;
            lineGrid.Children.Add(captionLabel);

            CMyScrollView productScrollView = new CMyScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                VerticalScrollBarVisibility = ScrollBarVisibility.Never,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Default,
                IsClippedToBounds = false
            };
            Grid.SetRow(productScrollView, 1);
            Grid.SetColumn(productScrollView, 0);
            // Spanning all three columns lets the scroll view use the full row width; its left
            // padding comes from the page.
            Grid.SetColumnSpan(productScrollView, 3);
            productScrollView.SetBinding(CMyScrollView.LeftPaddingProperty, new Binding("SVLeftPadding", BindingMode.OneWay, source: this));
            productScrollView.SetValue(CMyScrollView.SpacingProperty, 5d);
            // The factory runs once per product item, creating a fresh box and wiring its click to
            // the page handler.
            productScrollView.ItemTemplate = new DataTemplate(() =>
            {
                VTA_UserControl.ProductBoxControl_Light aBox = new VTA_UserControl.ProductBoxControl_Light();
                aBox.ProductBoxControlClicked += ProductBoxControl_ProductBoxControlClicked;
                return aBox;
            });
            // Every box width follows the page's ProductBoxWidth, so all cells resize together.
            productScrollView.SetBinding(CMyScrollView.CellWidthProperty, new Binding("ProductBoxWidth", BindingMode.OneWay, source: this));
            lineGrid.Children.Add(productScrollView);

            cellGrid.Children.Add(lineGrid);

            // Transparent and 1 unit high, it fills the footer row declared in cellGrid.
            CMyStackLayout footer = new CMyStackLayout
            {
                HeightRequest = 1d,
                BackgroundColor = Color.Transparent
            };
            Grid.SetRow(footer, 1);
            cellGrid.Children.Add(footer);

            viewCell.View = cellGrid;
            // Returned as object so the method can serve as a template factory delegate.
            return viewCell;
        }
    }
}
