/*
 * Builds, in code, the list cell for one product line: a grid whose upper row holds the line's
 * label and a horizontal scroll view of products, and whose lower row holds a one-unit separator.
 * Column widths, scroll padding and product cell width are bound one-way to properties of this
 * page, so changing those page properties resizes every cell built here. Margins, font, text
 * colour and the product item template come from dynamic resources, so changing the resource
 * dictionary restyles the cells.
 */
using System.Net.Http;

using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using VTA_UserControl;

namespace VTA
{
  [XamlCompilation(XamlCompilationOptions.Compile)] 
  public sealed partial class VTA_MyProductsPage : CPageBaseGrid
  {
    // Cell for one product line: a title and a horizontal row of the owned products.
    private object LoadProductLineTemplate()
    {
      var cell = new CMyViewCellProductLinesList();

      // The grid starts hidden. On Android its height is fixed at 200 units; on other platforms -1
      // leaves the height unset so layout decides it.
      var cellGrid = new CMyGrid
      {
        IsVisible = false,
        BackgroundColor = Color.Transparent,
        HeightRequest = Device.RuntimePlatform == Device.Android ? 200d : -1d
      };
      cellGrid.SetDynamicResource(View.MarginProperty, "VTA_MyProductsPage_aSVCellDefault_Margin");
      // Row 0 takes all remaining height for the line content, and row 1 is exactly one unit tall
      // for the separator.
      cellGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      cellGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
      cellGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

      var lineGrid = new CMyGrid();
      Grid.SetRow(lineGrid, 0);
      lineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      lineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

      var leftColumn = new ColumnDefinition();
      // The left and right columns both bind to MasterGridLeftRight, so the middle column sits
      // between two equal side columns.
      leftColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
      lineGrid.ColumnDefinitions.Add(leftColumn);

      var middleColumn = new ColumnDefinition();
      middleColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridMiddle", BindingMode.OneWay, source: this));
      lineGrid.ColumnDefinitions.Add(middleColumn);

      var rightColumn = new ColumnDefinition();
      rightColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
      lineGrid.ColumnDefinitions.Add(rightColumn);

      var lineLabel = new CMyLabel
      {
        VerticalOptions = LayoutOptions.Center,
        HorizontalTextAlignment = TextAlignment.Start,
        VerticalTextAlignment = TextAlignment.Center,
        IsVisible = true,
        IsEnabled = false,
        InputTransparent = true,
        LineBreakMode = LineBreakMode.WordWrap
      };
      // The label goes in row 0, middle column, so it lines up with the middle of the page layout.
      Grid.SetRow(lineLabel, 0);
      Grid.SetColumn(lineLabel, 1);
      lineLabel.SetDynamicResource(View.MarginProperty, "VTA_MyProductsPage_aSV_LeftPadding");
      lineLabel.SetDynamicResource(CMyLabel.MyFontStyleProperty, "VTA_MyProductsPage_aLVLinesLabel_FontStyle");
      lineLabel.SetDynamicResource(Label.TextColorProperty, "VTA_Black");
      lineLabel.SetValue(CMyLabel.TextProperty, "a Text");
      lineGrid.Children.Add(lineLabel);

      var productsScrollView = new CMyScrollView
      {
        Orientation = ScrollOrientation.Horizontal,
        VerticalScrollBarVisibility = ScrollBarVisibility.Never,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Default
      };
      Grid.SetRow(productsScrollView, 1);
      Grid.SetColumn(productsScrollView, 0);
      // The scroll view spans all three columns, so products scroll across the full cell width,
      // while SVLeftPadding sets its left padding.
      Grid.SetColumnSpan(productsScrollView, 3);
      productsScrollView.SetBinding(CMyScrollView.LeftPaddingProperty, new Binding("SVLeftPadding", BindingMode.OneWay, source: this));
      // Adds 5 units of spacing between product items.
      productsScrollView.SetValue(CMyScrollView.SpacingProperty, 5d);
      productsScrollView.SetDynamicResource(CMyScrollView.ItemTemplateProperty, "OwnedProdListHorz");
      productsScrollView.SetBinding(CMyScrollView.CellWidthProperty, new Binding("ProductBoxWidth", BindingMode.OneWay, source: this));
      lineGrid.Children.Add(productsScrollView);

      cellGrid.Children.Add(lineGrid);

      // The transparent one-unit strip in row 1 keeps a fixed gap below each line.
      var separator = new CMyStackLayout
      {
        HeightRequest = 1d,
        BackgroundColor = Color.Transparent
      };
      Grid.SetRow(separator, 1);
      cellGrid.Children.Add(separator);

      cell.View = cellGrid;
      return cell;
    }
  }
}
