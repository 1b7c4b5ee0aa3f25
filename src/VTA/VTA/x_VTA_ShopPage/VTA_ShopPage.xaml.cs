/*
 * Code-behind for the shop page: it declares bindable layout values and handles taps on product
 * entries. A product-box click stores the clicked package metadata on that entry's list item and
 * shows its details by product name. Both detail buttons read that stored metadata, await the
 * details display, load the package by ID, then track the event and navigate to a content
 * selection page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA_UserControl;
using System.IO;

namespace VTA
{
    public sealed partial class VTA_ShopPage : CPageBaseGrid
    {

        /// <summary>
        /// Both grid lengths default to default(GridLength), an absolute length of 0, until a
        /// binding sets them.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_ShopPage), default(GridLength), BindingMode.OneWay);
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_ShopPage), default(GridLength), BindingMode.OneWay);
        
        /// <summary>
        /// Typed as object with an int default of -1, so the stored value is not a double and
        /// readers must cast to match.
        /// </summary>
        public static readonly BindableProperty ProductBoxWidthProperty = BindableProperty.Create("ProductBoxWidth", typeof(object), typeof(VTA_ShopPage), -1, BindingMode.OneWay);

        public static readonly BindableProperty SVLeftPaddingProperty = BindableProperty.Create("SVLeftPadding", typeof(double), typeof(VTA_ShopPage), 0.0, BindingMode.OneWay);

        public static readonly BindableProperty IsListCountValidProperty = BindableProperty.Create("IsListCountValid", typeof(bool), typeof(VTA_ShopPage), false, BindingMode.OneWay);

        public VTA_ShopPage()
        {
            InitializeComponent();
        }


        private void ProductBoxControl_ProductBoxControlClicked(object sender, CMyPackageMetaObj p_oPackageMetaObj)
        {
            // The sender must be a ProductBoxControl_Light bound to a
            // CVTA_ShopPageLogicListObjListView, otherwise the cast throws InvalidCastException.
            CVTA_ShopPageLogicListObjListView aDataContext = (CVTA_ShopPageLogicListObjListView)((ProductBoxControl_Light)sender).BindingContext;

            // Storing the package on the list item lets the detail buttons bound to the same item
            // read aPackageMetaObj later.
            aDataContext.aPackageMetaObj = p_oPackageMetaObj;
            m_sProductName = aDataContext.aPackageMetaObj.sProductName;

            // Called without await, so this handler returns before the details call completes.
            ShowProductDetails(m_sProductName);
        }

        private async void But2LearningDetail_Click(object sender, EventArgs e)
        {
            // Expects the bound item's aPackageMetaObj to be set already, because its product name
            // and package ID are read without checks.
            CVTA_ShopPageLogicListObjListView aDataCtx = (sender as View).BindingContext as CVTA_ShopPageLogicListObjListView;

            m_sProductName = aDataCtx.aPackageMetaObj.sProductName;

            // Awaited, so the details call completes before the package is loaded.
            await ShowProductDetails(m_sProductName, false);

            // Produkt laden!
            string sPID = aDataCtx.aPackageMetaObj.sPackageID;

            // Tracking and navigation happen only when LoadPackage returns true; on false the
            // handler ends after showing details.
            if (App.DataProvider.LoadPackage(sPID, false))
            {
                App.Tracking.TrackEvent(TrackingFlags.Tracking_PackageSelectedForLearning, sPID);

                // IsVBTA picks the verb content selection page; either page receives the package
                // ID as sItemID.
                if (!App.DataProvider.IsVBTA)
                {                    
                    App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj() { sItemID = sPID }, false, false, false, false, true);
                }
                else
                {
                    App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj() { sItemID = sPID }, false, false, false, false, true);
                }
            }
        }

        private async void But2MediaDetail_Click(object sender, EventArgs e)
        {
            // Runs the same steps as the learning button, including the same tracking flag and
            // target pages.
            CVTA_ShopPageLogicListObjListView aDataCtx = (sender as View).BindingContext as CVTA_ShopPageLogicListObjListView;

            m_sProductName = aDataCtx.aPackageMetaObj.sProductName;

            await ShowProductDetails(m_sProductName, false);

            // Produkt laden!
            string sPID = aDataCtx.aPackageMetaObj.sPackageID;

            if (App.DataProvider.LoadPackage(sPID, false))
            {
                App.Tracking.TrackEvent(TrackingFlags.Tracking_PackageSelectedForLearning, sPID);

                if (!App.DataProvider.IsVBTA)
                {
                    App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj() { sItemID = sPID }, false, false, false, false, true);
                }
                else
                {
                    App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj() { sItemID = sPID }, false, false, false, false, true);
                }
            }
        }

    }
}
