/*
 * Declares two-way bindable layout values for the products page and builds a data template whose
 * product box views report their clicks back to the page.
 */
using VTA_UserControl;
using Xamarin.Forms;

namespace VTA
{
    public sealed partial class VTA_MyProductsPage : CPageBaseGrid
    {
        /// <summary>
        /// These properties bind two-way by default, so a binding on them also writes changes back
        /// to its source without naming a mode.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_MyProductsPage), default(GridLength), BindingMode.TwoWay);
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_MyProductsPage), default(GridLength), BindingMode.TwoWay);
        public static readonly BindableProperty ProductBoxWidthProperty = BindableProperty.Create("ProductBoxWidth", typeof(object), typeof(VTA_MyProductsPage), -1, BindingMode.TwoWay);

        public static readonly BindableProperty SVLeftPaddingProperty = BindableProperty.Create("SVLeftPadding", typeof(double), typeof(VTA_MyProductsPage), default(double), BindingMode.TwoWay);

        DataTemplate CreateProductBoxTemplate()
        {
            // The factory runs once for each view the template creates, so each ProductBoxControl
            // gets its own subscription that routes its clicks to this page's handler.
            DataTemplate productBoxTemplate = new DataTemplate(() =>
            {
                var cust = new ProductBoxControl();
                cust.ProductBoxControlClicked += ProductBoxControl_ProductBoxControlClicked;
                return cust;
            });

            return productBoxTemplate;
        }
    }
}
