namespace VTA {
    using System.Diagnostics.CodeAnalysis;
    using Lottie.Forms;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using VTA_UserControl;
    
    
    public sealed partial class VTA_MyProductsPage : CPageBaseGrid {
        
        private VTA_MyProductsPage VTA_MyProductsPagePage;
        private CMyGrid aLayoutOwnedListEmpty;
        private CMyLabel aLabel;
        private CMyGrid aImageGrid;
        private AnimationView aImage;
        private CMyGrid aLayoutOwnedListEmptyaGridInner;
        private ButtonStateControl aBtnAddProduct;
        private ButtonStateControl aBtnAddUserWords;
        private ButtonStateControl aBtnRestore;

        private void InitializeComponent() {
            VTA_MyProductsPagePage = this;
            aLayoutOwnedListEmpty = new CMyGrid();
            aLabel = new CMyLabel();
            aImageGrid = new CMyGrid();
            aImage = new AnimationView();
            aLayoutOwnedListEmptyaGridInner = new CMyGrid();
            aBtnAddProduct = new ButtonStateControl();
            aBtnAddUserWords = new ButtonStateControl();
            aBtnRestore = new ButtonStateControl();

            var nameScope = Xamarin.Forms.Internals.NameScope.GetNameScope(this) ?? new Xamarin.Forms.Internals.NameScope();
            Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            void Register(string name, Element element)
            {
                nameScope.RegisterName(name, element);
                if (element.StyleId == null)
                    element.StyleId = name;
            }
            Register("VTA_MyProductsPagePage", this);
            Register("aLayoutOwnedListEmpty", aLayoutOwnedListEmpty);
            Register("aLabel", aLabel);
            Register("aImageGrid", aImageGrid);
            Register("aImage", aImage);
            Register("aLayoutOwnedListEmptyaGridInner", aLayoutOwnedListEmptyaGridInner);
            Register("aBtnAddProduct", aBtnAddProduct);
            Register("aBtnAddUserWords", aBtnAddUserWords);
            Register("aBtnRestore", aBtnRestore);

            // Page resources: item and footer templates
            var resources = new ResourceDictionary();
            Resources = resources;

            var ownedProdListHorz = new DataTemplate();
            ((Xamarin.Forms.Internals.IDataTemplate)ownedProdListHorz).LoadTemplate = new OwnedProdListHorzTemplateLoader {
                root = this,
                parentValues = new object[] { ownedProdListHorz, resources, this }
            }.LoadDataTemplate;
            resources.Add("OwnedProdListHorz", ownedProdListHorz);

            var ownedProdList = new DataTemplate();
            ((Xamarin.Forms.Internals.IDataTemplate)ownedProdList).LoadTemplate = new OwnedProdListTemplateLoader {
                root = this,
                parentValues = new object[] { ownedProdList, resources, this }
            }.LoadDataTemplate;
            resources.Add("OwnedProdList", ownedProdList);

            var footerTemplate = new DataTemplate();
            ((Xamarin.Forms.Internals.IDataTemplate)footerTemplate).LoadTemplate = new FooterTemplateLoader {
                root = this,
                parentValues = new object[] { footerTemplate, resources, this }
            }.LoadDataTemplate;
            resources.Add("FooterTemplate", footerTemplate);

            BackgroundColor = GetStaticResource<Color>("VTA_Grey_F5");
            IsClippedToBounds = true;

            // Layout shown while the list of owned products is empty
            aLayoutOwnedListEmpty.BackgroundColor = GetStaticResource<Color>("VTA_Grey_F5");
            aLayoutOwnedListEmpty.IsVisible = false;
            aLayoutOwnedListEmpty.RowDefinitions.Add(new RowDefinition { Height = GetStaticResource<GridLength>("VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_1") });
            aLayoutOwnedListEmpty.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aLayoutOwnedListEmpty.RowDefinitions.Add(new RowDefinition { Height = GetStaticResource<GridLength>("VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_2") });
            aLayoutOwnedListEmpty.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            aLayoutOwnedListEmpty.RowDefinitions.Add(new RowDefinition { Height = GetStaticResource<GridLength>("VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_3") });
            aLayoutOwnedListEmpty.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aLayoutOwnedListEmpty.RowDefinitions.Add(new RowDefinition { Height = GetStaticResource<GridLength>("VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_6") });

            var leftColumn = new ColumnDefinition();
            leftColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            aLayoutOwnedListEmpty.ColumnDefinitions.Add(leftColumn);
            var middleColumn = new ColumnDefinition();
            middleColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridMiddle", BindingMode.OneWay, source: this));
            aLayoutOwnedListEmpty.ColumnDefinitions.Add(middleColumn);
            var rightColumn = new ColumnDefinition();
            rightColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            aLayoutOwnedListEmpty.ColumnDefinitions.Add(rightColumn);

            // Hint text
            Grid.SetRow(aLabel, 1);
            Grid.SetColumn(aLabel, 1);
            aLabel.TextID = "VTA_ShopPage_Text_MyProducts_Empty";
            aLabel.Margin = GetStaticResource<Thickness>("VTA_MyProductsPage_aLabelOwnedListEmptyText_Margin");
            aLabel.MyFontStyle = GetStaticResource<CMyLabelFontSizesStyles>("VTA_MyProductsPage_aLabelOwnedListEmptyText_FontStyle");
            aLabel.VerticalOptions = LayoutOptions.Start;
            aLabel.HorizontalTextAlignment = TextAlignment.Center;
            aLabel.TextColor = GetStaticResource<Color>("VTA_Black");
            aLabel.LineBreakMode = LineBreakMode.WordWrap;
            aLabel.SizeChanged += aFake_SizeChanged;
            aLayoutOwnedListEmpty.Children.Add(aLabel);

            // Animation
            Grid.SetRow(aImageGrid, 3);
            Grid.SetColumn(aImageGrid, 1);
            aImageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            aImageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) });
            aImageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            aImageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) });

            Grid.SetColumn(aImage, 1);
            aImage.Animation = GetStaticResource<string>("VTA_Main_Animation_Home_Screen");
            aImage.SetValue(AnimationView.LoopProperty, true);
            aImage.SetValue(AnimationView.AutoPlayProperty, false);
            aImage.Margin = GetStaticResource<Thickness>("VTA_Main_Animation_Margin");
            aImage.VerticalOptions = LayoutOptions.FillAndExpand;
            aImage.HorizontalOptions = LayoutOptions.FillAndExpand;
            aImageGrid.Children.Add(aImage);
            aLayoutOwnedListEmpty.Children.Add(aImageGrid);

            // Buttons
            Grid.SetRow(aLayoutOwnedListEmptyaGridInner, 5);
            Grid.SetColumn(aLayoutOwnedListEmptyaGridInner, 1);
            aLayoutOwnedListEmptyaGridInner.HorizontalOptions = LayoutOptions.Center;
            aLayoutOwnedListEmptyaGridInner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aLayoutOwnedListEmptyaGridInner.RowDefinitions.Add(new RowDefinition { Height = GetStaticResource<GridLength>("VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_4") });
            aLayoutOwnedListEmptyaGridInner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aLayoutOwnedListEmptyaGridInner.RowDefinitions.Add(new RowDefinition { Height = GetStaticResource<GridLength>("VTA_MyProductsPage_aLayoutOwnedListEmpty_RowSpace_5") });
            aLayoutOwnedListEmptyaGridInner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aLayoutOwnedListEmptyaGridInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetRow(aBtnAddProduct, 0);
            aBtnAddProduct.ButtonType = ButtonStateControl_ButtonTypes.Primary;
            aBtnAddProduct.HorizontalOptions = LayoutOptions.Fill;
            aBtnAddProduct.Margin = GetStaticResource<Thickness>("VTA_MyProductsPage_aBtnAddProduct_Margin");
            aBtnAddProduct.Text = "VTA_ShopPage_Btn_AddProduct";
            aBtnAddProduct.SizeChanged += aFake_SizeChanged;
            aBtnAddProduct.ButtonStateControlClicked += aBtnAddProduct_ButtonStateControlClicked;
            aLayoutOwnedListEmptyaGridInner.Children.Add(aBtnAddProduct);

            Grid.SetRow(aBtnAddUserWords, 2);
            aBtnAddUserWords.ButtonType = ButtonStateControl_ButtonTypes.Secondary;
            aBtnAddUserWords.HorizontalOptions = LayoutOptions.Fill;
            aBtnAddUserWords.OpacityDisabled = 0.4;
            aBtnAddUserWords.Margin = GetStaticResource<Thickness>("VTA_MyProductsPage_aBtnAddProduct_Margin");
            aBtnAddUserWords.Text = "VTA_ShopPage_BtnAddUserWords";
            aBtnAddUserWords.ButtonStateControlClicked += ABtnAddUserWords_ButtonStateControlClicked;
            aBtnAddUserWords.SizeChanged += aFake_SizeChanged;
            aLayoutOwnedListEmptyaGridInner.Children.Add(aBtnAddUserWords);

            Grid.SetRow(aBtnRestore, 4);
            aBtnRestore.ButtonType = ButtonStateControl_ButtonTypes.SpecialIcon;
            aBtnRestore.IsVisible = false;
            aBtnRestore.HorizontalOptions = LayoutOptions.Fill;
            aBtnRestore.Margin = GetStaticResource<Thickness>("VTA_MyProductsPage_aBtnAddProduct_Margin");
            aBtnRestore.Text = "VTA_ShopPage_BtnRestore";
            aBtnRestore.ButtonStateControlClicked += ABtnRestore_ButtonStateControlClicked;
            aBtnRestore.SizeChanged += aFake_SizeChanged;
            aLayoutOwnedListEmptyaGridInner.Children.Add(aBtnRestore);

            aLayoutOwnedListEmpty.Children.Add(aLayoutOwnedListEmptyaGridInner);
            Children.Add(aLayoutOwnedListEmpty);
        }

        private T GetStaticResource<T>(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (T)value;
            return (T)Application.Current.Resources[key];
        }
    }
}
