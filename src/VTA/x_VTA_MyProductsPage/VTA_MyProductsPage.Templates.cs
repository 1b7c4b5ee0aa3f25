/*
 * Three small loader classes build the content of the products page's data templates. Each holds
 * the page in `root`, and every `LoadDataTemplate` call returns a fresh view tree. The two list
 * loaders hand the work to page methods. The footer loader builds its grid in code: its column
 * widths are bound to the page's layout properties, its buttons send their clicks to the page's
 * own handlers, and the second button copies its state from the page's `aBtnAddUserWords`.
 */
using Xamarin.Forms;
using VTA_UserControl;

namespace VTA
{
    public sealed partial class VTA_MyProductsPage : CPageBaseGrid
    {
        #region Template-Loader (von InitializeComponent in VTA_MyProductsPage.g.cs benutzt)

        // "OwnedProdListHorz": eine Produkt-Box in der horizontalen Zeile (CMyScrollView.ItemTemplate)
        private sealed class OwnedProdListHorzTemplateLoader
        {
            /// <summary>
            /// The page whose methods, resources, handlers and bound properties the loader uses; it
            /// must be set before `LoadDataTemplate` runs, or the call throws a
            /// `NullReferenceException`.
            /// </summary>
            public VTA_MyProductsPage root;
            public object[] parentValues;

            /// <summary>
            /// A new DataTemplate is created and instantiated on every call, so each product box
            /// gets its own view instance.
            /// </summary>
            public object LoadDataTemplate() => root.CreateProductBoxTemplate().CreateContent();
        }

        // "OwnedProdList": eine Produktlinie der Liste aLV (CMyViewCellProductLinesList)
        private sealed class OwnedProdListTemplateLoader
        {
            public VTA_MyProductsPage root;
            public object[] parentValues;

            public object LoadDataTemplate() => root.LoadProductLineTemplate();
        }

        // "FooterTemplate": Listen-Fuss mit "Produkt hinzufuegen" und "Eigene Woerter"
        private sealed class FooterTemplateLoader
        {
            public VTA_MyProductsPage root;
            public object[] parentValues;

            /// <summary>
            /// Builds one star-height row with three columns. The outer two both bind to
            /// MasterGridLeftRight, so the left and right margins stay equal, and the buttons sit
            /// in the middle column.
            /// </summary>
            public object LoadDataTemplate()
            {
                CMyGrid aGridFooter = new CMyGrid();
                aGridFooter.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                foreach (string sPath in new[] { "MasterGridLeftRight", "MasterGridMiddle", "MasterGridLeftRight" })
                {
                    ColumnDefinition aCol = new ColumnDefinition();
                    // OneWay with `root` as source: when the page changes these properties, the
                    // footer columns resize with it.
                    aCol.SetBinding(ColumnDefinition.WidthProperty, new Binding(sPath, BindingMode.OneWay, source: root));
                    aGridFooter.ColumnDefinitions.Add(aCol);
                }

                CMyGrid aGridButtons = new CMyGrid { HorizontalOptions = LayoutOptions.Center };
                // Column 1 is the middle column, between the two margin columns.
                Grid.SetColumn(aGridButtons, 1);
                // Two auto-height rows: the add-product button uses row 0 by default and the
                // user-words button is set to row 1.
                aGridButtons.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                aGridButtons.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                aGridButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                ButtonStateControl aBtnAddProductFooter = new ButtonStateControl();
                aBtnAddProductFooter.ButtonType = ButtonStateControl_ButtonTypes.Primary;
                aBtnAddProductFooter.HorizontalOptions = LayoutOptions.Fill;
                aBtnAddProductFooter.VerticalOptions = LayoutOptions.Start;
                aBtnAddProductFooter.Margin = root.GetStaticResource<Thickness>("VTA_MyProductsPage_aBtnAddProductFooter_Margin_1");
                aBtnAddProductFooter.Text = "VTA_ShopPage_Btn_AddProduct";
                // Each created footer attaches the page's handler to its own new button, so a
                // click here does the same as the page's add-product button.
                aBtnAddProductFooter.ButtonStateControlClicked += root.aBtnAddProduct_ButtonStateControlClicked;
                aGridButtons.Children.Add(aBtnAddProductFooter);

                ButtonStateControl aBtnAddUserWordsFooter = new ButtonStateControl();
                Grid.SetRow(aBtnAddUserWordsFooter, 1);
                aBtnAddUserWordsFooter.ButtonType = ButtonStateControl_ButtonTypes.Secondary;
                aBtnAddUserWordsFooter.HorizontalOptions = LayoutOptions.Fill;
                aBtnAddUserWordsFooter.VerticalOptions = LayoutOptions.Start;
                aBtnAddUserWordsFooter.OpacityDisabled = 0.4;
                aBtnAddUserWordsFooter.Margin = root.GetStaticResource<Thickness>("VTA_MyProductsPage_aBtnAddProductFooter_Margin_2");
                aBtnAddUserWordsFooter.Text = "VTA_ShopPage_BtnAddUserWords";
                // `IsEnabled` and `Opacity` mirror the page's `aBtnAddUserWords`, so this footer
                // copy is enabled, disabled and faded whenever that button is, with no logic of
                // its own.
                aBtnAddUserWordsFooter.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEnabled", source: root.aBtnAddUserWords));
                aBtnAddUserWordsFooter.SetBinding(VisualElement.OpacityProperty, new Binding("Opacity", source: root.aBtnAddUserWords));
                aBtnAddUserWordsFooter.ButtonStateControlClicked += root.ABtnAddUserWords_ButtonStateControlClicked;
                aGridButtons.Children.Add(aBtnAddUserWordsFooter);

                aGridFooter.Children.Add(aGridButtons);
                return aGridFooter;
            }
        }

        #endregion
    }
}
