/*
 * Extends the Xamarin.Forms progress bar with a two-way bindable Color property that defaults to
 * Color.FromUint(0), and removes its bindings in the finalizer.
 */
using Xamarin.Forms;

namespace VTA
{
    public class CMyProgressBar : ProgressBar
    {
        #region Properties
        public static readonly BindableProperty ColorProperty = BindableProperty.Create("Color", typeof(Color),
                                                                 typeof(CMyProgressBar), Color.FromUint(0), BindingMode.TwoWay);
        #endregion

        #region get/set

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }
        #endregion

        public CMyProgressBar()
        {

        }

        /// <summary>
        /// Only bindings are removed; the class keeps no other state to release.
        /// </summary>
        ~CMyProgressBar()
        {
            UnapplyBindings();
        }
    }
}
