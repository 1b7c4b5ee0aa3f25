/*
 * Code-behind for a page offering two actions: opening the shop to add a product, and adding user
 * words. LoadFooterTemplate builds a footer grid in code and centres two buttons in its middle
 * column. The column widths are bound to the page's MasterGridLeftRight and MasterGridMiddle
 * properties. The footer's user-words button mirrors the XAML element named aBtnAddUserWords.
 * Clicks either push a VTA_ShopPage or call ExecuteAddUserWords.
 */
using System;
using System.Net.Http;
using VTA_UserControl;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VTA
{
    public sealed partial class VTA_MyProductsPage : CPageBaseGrid
    {
        /// <summary>
        /// VTA_MyProductsPage_Init
        /// </summary>
        public VTA_MyProductsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// LoadFooterTemplate
        /// </summary>
        /// <returns></returns>
        private object LoadFooterTemplate()
        {
            // The outer grid has one star row and three columns. The left and right columns share
            // the MasterGridLeftRight width, so the middle column stays centred, and the OneWay
            // bindings resize the footer whenever the page values change.
            CMyGrid aGridFooter = new CMyGrid();
            aGridFooter.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            ColumnDefinition aColLeft = new ColumnDefinition();
            aColLeft.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            aGridFooter.ColumnDefinitions.Add(aColLeft);

            ColumnDefinition aColMiddle = new ColumnDefinition();
            aColMiddle.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridMiddle", BindingMode.OneWay, source: this));
            aGridFooter.ColumnDefinitions.Add(aColMiddle);

            ColumnDefinition aColRight = new ColumnDefinition();
            aColRight.SetBinding(ColumnDefinition.WidthProperty, new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this));
            aGridFooter.ColumnDefinitions.Add(aColRight);

            CMyGrid aGridButtons = new CMyGrid();
            // The buttons sit in the middle column inside an auto-sized two-row grid, with
            // add-product in row 0 and add-user-words in row 1.
            Grid.SetColumn(aGridButtons, 1);
            aGridButtons.HorizontalOptions = LayoutOptions.Center;
            aGridButtons.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aGridButtons.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aGridButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            ButtonStateControl aBtnAddProductFooter = new ButtonStateControl();
            aBtnAddProductFooter.ButtonType = ButtonStateControl_ButtonTypes.Primary;
            aBtnAddProductFooter.HorizontalOptions = LayoutOptions.Fill;
            aBtnAddProductFooter.VerticalOptions = LayoutOptions.Start;
            aBtnAddProductFooter.Margin = this.GetMarginResource("VTA_MyProductsPage_aBtnAddProductFooter_Margin_1");
            aBtnAddProductFooter.Text = "VTA_ShopPage_Btn_AddProduct";
            aBtnAddProductFooter.ButtonStateControlClicked += this.aBtnAddProduct_ButtonStateControlClicked;
            aGridButtons.Children.Add(aBtnAddProductFooter);

            ButtonStateControl aBtnAddUserWordsFooter = new ButtonStateControl();
            Grid.SetRow(aBtnAddUserWordsFooter, 1);
            aBtnAddUserWordsFooter.ButtonType = ButtonStateControl_ButtonTypes.Secondary;
            aBtnAddUserWordsFooter.HorizontalOptions = LayoutOptions.Fill;
            aBtnAddUserWordsFooter.VerticalOptions = LayoutOptions.Start;
            aBtnAddUserWordsFooter.OpacityDisabled = 0.4;
            aBtnAddUserWordsFooter.Margin = this.GetMarginResource("VTA_MyProductsPage_aBtnAddProductFooter_Margin_2");
            aBtnAddUserWordsFooter.Text = "VTA_ShopPage_BtnAddUserWords";
            // FindByName looks up the named element in this page's XAML namescope. Binding
            // IsEnabled and Opacity to that element makes the footer button follow whatever
            // enables or dims the original button.
            object aBtnAddUserWordsSource = this.FindByName("aBtnAddUserWords");
            aBtnAddUserWordsFooter.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEnabled", source: aBtnAddUserWordsSource));
            aBtnAddUserWordsFooter.SetBinding(VisualElement.OpacityProperty, new Binding("Opacity", source: aBtnAddUserWordsSource));
            aBtnAddUserWordsFooter.ButtonStateControlClicked += this.ABtnAddUserWords_ButtonStateControlClicked;
            aGridButtons.Children.Add(aBtnAddUserWordsFooter);

            aGridFooter.Children.Add(aGridButtons);
            return aGridFooter;
        }

        /// <summary>
        /// GetMarginResource
        /// </summary>
        private Thickness GetMarginResource(string key)
        {
            object value;
            // Page resources take precedence over application resources. A key found in neither
            // makes the application dictionary indexer throw, and a value that is not a Thickness
            // fails the cast.
            if (this.Resources != null && this.Resources.TryGetValue(key, out value))
                return (Thickness)value;
            return (Thickness)Application.Current.Resources[key];
        }

        //----------------------------------------------------------------------------------------------------

        /// <summary>
        /// aBtnAddProduct_ButtonStateControlClicked
        /// </summary>
        private void aBtnAddProduct_ButtonStateControlClicked(object sender, ButtonStateControlClickedEventArgs e)
        {
            try
            {
                // For any key other than 161 or 162, the shop opens with null. Only those two keys
                // hand PreAddUserWords to the new VTA_ShopPage.
                if (this.ViewModel.PreAddUserWords.DataMatrix_ShopPageIDKey != 161 && this.ViewModel.PreAddUserWords.DataMatrix_ShopPageIDKey != 162)
                {
                    Navigation.PushAsync(new VTA_ShopPage(null));
                }
                else
                {
                    // The click is ignored while IsBusy is true, and also while IsBusy is false
                    // but DontCheckIsBusyParam is true. It proceeds only when both are false.
                    if (this.ViewModel.IsBusy == true || (this.ViewModel.IsBusy == false && this.ViewModel.DontCheckIsBusyParam == true))
                        return;

                    // The shop page is created and pushed while holding lock_LockGetFileContent,
                    // so this cannot overlap other code that locks the same object.
                    lock (lock_LockGetFileContent)
                    {
                        Navigation.PushAsync(new VTA_ShopPage(this.ViewModel.PreAddUserWords));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either branch, including those from the view-model reads, go to
                // clsStatic.HandleException instead of leaving the event handler.
                clsStatic.HandleException(ex);
            }
        }


        /// <summary>
        /// ABtnAddUserWords_ButtonStateControlClicked
        /// </summary>
        private void ABtnAddUserWords_ButtonStateControlClicked(object sender, ButtonStateControlClickedEventArgs e)
        {
            // The footer button's click only forwards to ExecuteAddUserWords, so that method
            // decides what the action does.
            this.ExecuteAddUserWords();
        }
    }
}
