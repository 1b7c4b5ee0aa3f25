using Xamarin.Forms;
using VTA_UserControl;

namespace VTA
{
    public sealed partial class VTA_ShopPage : CPageBaseGrid
    {
        /// <summary>
        /// Vorlage fuer den Listen-Fuss mit dem Button zur Anzeige aller Pakete
        /// </summary>
        private DataTemplate ShopListFooterTemplate
        {
            get { return new DataTemplate(LoadShopListFooterTemplate); }
        }

        /// <summary>
        /// Vorlage fuer den Listen-Kopf
        /// </summary>
        private DataTemplate ShopListHeaderTemplate
        {
            get { return new DataTemplate(LoadShopListHeaderTemplate); }
        }

        /// <summary>
        /// Listen-Fuss : drei Spalten wie das Master-Grid, in der Mitte der Button "alle Pakete anzeigen"
        /// </summary>
        private object LoadShopListFooterTemplate()
        {
            CMyGrid FooterGrid = new CMyGrid();

            FooterGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            FooterGrid.ColumnDefinitions.Add(CreateColumn_BoundToPage("MasterGridLeftRight"));
            FooterGrid.ColumnDefinitions.Add(CreateColumn_BoundToPage("MasterGridMiddle"));
            FooterGrid.ColumnDefinitions.Add(CreateColumn_BoundToPage("MasterGridLeftRight"));

            ButtonStateControl BtnShowAll = new ButtonStateControl
            {
                ButtonType = ButtonStateControl_ButtonTypes.Secondary,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End
            };
            Grid.SetColumn(BtnShowAll, 1);
            BtnShowAll.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsListCountValid", BindingMode.OneWay, source: this));
            BtnShowAll.TextFromID = true;
            BtnShowAll.Text = "VTA_ShopPage_Btn_ShowAllPackages";
            BtnShowAll.Margin = (Thickness)GetStaticResource("VTA_ShopPage_ListBtnShowAll_Margin");
            BtnShowAll.ButtonStateControlClicked += BtnShowAll_ButtonStateControlClicked;

            FooterGrid.Children.Add(BtnShowAll);
            return FooterGrid;
        }

        /// <summary>
        /// Listen-Kopf : leeres Grid mit fester Hoehe aus den Ressourcen
        /// </summary>
        private object LoadShopListHeaderTemplate()
        {
            CMyGrid HeaderGrid = new CMyGrid();
            HeaderGrid.HeightRequest = (double)GetStaticResource("VTA_ShopPage_ListHeaderTemplate_Height");
            return HeaderGrid;
        }

        /// <summary>
        /// Spalte, deren Breite an eine Eigenschaft der Seite gebunden ist
        /// </summary>
        private ColumnDefinition CreateColumn_BoundToPage(string PropertyPath)
        {
            ColumnDefinition Column = new ColumnDefinition();
            Column.SetBinding(ColumnDefinition.WidthProperty, new Binding(PropertyPath, BindingMode.OneWay, source: this));
            return Column;
        }

        /// <summary>
        /// Ressource zuerst auf der Seite, danach in der Applikation suchen
        /// </summary>
        private object GetStaticResource(string Key)
        {
            object Value;
            if (Resources != null && Resources.TryGetValue(Key, out Value))
            {
                return Value;
            }

            Application.Current.Resources.TryGetValue(Key, out Value);
            return Value;
        }
    }
}
