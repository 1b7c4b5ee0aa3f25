/*
 * Declares two two-way grid-length bindable properties for the page and handles a unit grid's
 * property changes, so that when a grid's IsTabStop turns true its parent cell's SetData runs and
 * the bound unit's DoUpdate is cleared.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    public sealed partial class VTA_ContentSelectionPage : VTA.CPageBaseGrid
    {

        /// <summary>
        /// With TwoWay as the default mode, a value set on the page also flows back to the bound
        /// source.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty =
            BindableProperty.Create(nameof(MasterGridLeftRight), typeof(GridLength), typeof(VTA_ContentSelectionPage), defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty MasterGridMiddleProperty =
            BindableProperty.Create(nameof(MasterGridMiddle), typeof(GridLength), typeof(VTA_ContentSelectionPage), defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Only an IsTabStop change that ends true does anything. The sender must be a CMyGrid
        /// whose Parent is a CMyViewCellContentSelectionList, or a cast throws.
        /// </summary>
        private async void OnUnitGridPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var grid = (CMyGrid)sender;
                if (e.PropertyName == "IsTabStop" && grid.IsTabStop)
                {
                    ((CMyViewCellContentSelectionList)grid.Parent).SetData();
                    // SetData has already run when the binding context is null; only the DoUpdate
                    // reset is skipped.
                    if (grid.BindingContext != null)
                    {
                        ((CUnit)grid.BindingContext).DoUpdate = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed cast, goes to App.HandleError instead of leaving
                // the handler.
                App.HandleError(ex);
            }
        }
    }
}
