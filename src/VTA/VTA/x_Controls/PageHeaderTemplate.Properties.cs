/*
 * Declares the header's bindable colour and grid-width properties and forwards menu button clicks
 * to OnActionDone. Both colours default to the app's "VTA_Black" resource and call change handlers
 * when set.
 */
using System;
using VTA;
using Xamarin.Forms;

namespace VTA_UserControl
{
    public partial class PageHeaderTemplate : CMyGrid
    {
        /// <summary>
        /// The static initializer runs once for the type, so App.GetResColor is read once and later
        /// resource changes don't alter this default.
        /// </summary>
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(PageHeaderTemplate), App.GetResColor("VTA_Black"), propertyChanged: OnTextColorChanged);
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(PageHeaderTemplate), App.GetResColor("VTA_Black"), propertyChanged: OnTintColorChanged);
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create(nameof(MasterGridLeftRight), typeof(GridLength), typeof(PageHeaderTemplate), default(GridLength));
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create(nameof(MasterGridMiddle), typeof(GridLength), typeof(PageHeaderTemplate), default(GridLength));

        private async void BtnMenuClicked_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The null-conditional call does nothing when no handler is subscribed.
                OnActionDone?.Invoke(this, HeaderElementTypes.Menu, null);
            }
            catch (Exception ex)
            {
                // Handler exceptions are caught here because an async void method gives its caller
                // nothing to observe them with.
                App.HandleError(ex);
            }
        }
    }
}
