/*
 * A WebView with two bindable properties, an object tag and a background color, plus a navigation
 * event that carries a URL string. The event is raised only when some caller invokes
 * InvokeNavigating; the control itself raises it nowhere in its own code. The finalizer only
 * removes bindings.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Plugin.CurrentActivity;
using Android.App;
using Android.Views;

namespace VTA
{
    public class CMyWebView : WebView
    {
        /* Bindings Anfang
         ******************************************************************** */
        public object MyTag
        {
            // Stores any object through the bindable property, so it can be bound two-way like the
            // other tag properties.
            get => GetValue(MyTagProperty);
            set => SetValue(MyTagProperty, value);
        }
        public Xamarin.Forms.Color BkColor
        {
            // The cast unboxes the stored value; the Color default keeps the getter valid before
            // any value is set.
            get => (Xamarin.Forms.Color)GetValue(BkColorProperty);
            set => SetValue(BkColorProperty, value);
        }
        /* *******************************************************************
         * Bindings Ende
         */

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create(
                                                                      propertyName: "MyTag",
                                                                      returnType: typeof(object),
                                                                      declaringType: typeof(CMySearchBar),
                                                                      defaultValue: null,
                                                                      defaultBindingMode: BindingMode.TwoWay,
                                                                      propertyChanged: null,
                                                                      propertyChanging: null,
                                                                      validateValue: null,
                                                                      coerceValue: null,
                                                                      defaultValueCreator: null);

        /// <summary>
        /// This class only stores BkColor and never applies it to the view; when it is unset, the
        /// value is Color.FromUint(0x0).
        /// </summary>
        public static readonly BindableProperty BkColorProperty = BindableProperty.Create(
                                                                         propertyName: "BkColor",
                                                                         returnType: typeof(Xamarin.Forms.Color),
                                                                         declaringType: typeof(CMySearchBar),
                                                                         defaultValue: Xamarin.Forms.Color.FromUint(0x0),
                                                                         defaultBindingMode: BindingMode.TwoWay,
                                                                         propertyChanged: null,
                                                                         propertyChanging: null,
                                                                         validateValue: null,
                                                                         coerceValue: null,
                                                                         defaultValueCreator: null);

        /// <summary>
        /// As the Invoke call shows, handlers get the URL string.
        /// </summary>
        public event CMyWebView_OnNavigating CMyWebView_OnNavigating;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public CMyWebView() : base()
        {
        }

        /// <summary>
        /// Destruktor
        /// </summary>
        ~CMyWebView()
        {
            // Subscribers to the navigation event are not detached here.
            this.UnapplyBindings();
        }

        /// <summary>
        /// The URL is passed on unchanged, null included, and the call does nothing when there are
        /// no subscribers.
        /// </summary>
        public void InvokeNavigating(String sURL)
        {
            CMyWebView_OnNavigating?.Invoke(sURL);
        }
    }
}
