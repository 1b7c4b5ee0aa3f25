/*
 * Re-raises the cell's built-in Appearing event through its own event of the same name, and adds a
 * bindable object tag. The constructor attaches a private handler to base.Appearing, and that
 * handler passes each call on to the new event with the original sender and arguments. The
 * finalizer detaches that handler and removes bindings. It then posts to the main thread the
 * removal of every handler on the new event, and clears the binding context and view.
 */
using System;
using AndroidX.AppCompat.Widget;
using Xamarin.Forms;
using static VTA.App;

namespace VTA
{
    public class CMyViewCell : ViewCell
    {
        #region " Neuer Event: Appearing"
        /// <summary>
        /// Because of `new`, only code that holds a CMyViewCell reference subscribes here; code
        /// that holds a ViewCell reference still reaches the base event directly.
        /// </summary>
        public new event EventHandler Appearing;
        #endregion

        /* Bindings Anfang
         ******************************************************************** */
        public object MyTag
        {
            get => GetValue(MyTagProperty);
            set => SetValue(MyTagProperty, value);
        }
        /* *******************************************************************
         * Bindings Ende
         */

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create(
                                                                      propertyName: "MyTag",
                                                                      returnType: typeof(object),
                                                                      declaringType: typeof(CMyViewCell),
                                                                      defaultValue: null,
                                                                      defaultBindingMode: BindingMode.TwoWay,
                                                                      propertyChanged: null,
                                                                      propertyChanging: null,
                                                                      validateValue: null,
                                                                      coerceValue: null,
                                                                      defaultValueCreator: null);
        /// <summary>
        /// Konstruktor
        /// </summary>
        public CMyViewCell() : base()
        {
            try
            {
                // The forwarding is wired when the cell is created, and an exception here is
                // swallowed so construction goes on.
                base.Appearing += CMyViewCellProductLinesList_Appearing;
            }
            catch { }
        }

        /// <summary>
        /// Destruktor
        /// </summary>
        ~CMyViewCell()
        {
            try
            {
                base.Appearing -= CMyViewCellProductLinesList_Appearing;
                this.UnapplyBindings();
                // The posted lambda runs later on the main thread, so the two assignments after it
                // execute before the handlers are removed.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (Appearing != null)
                        {
                            // GetInvocationList returns an array snapshot, so removing handlers
                            // inside the loop does not change what is being iterated.
                            foreach (Delegate aDelegate in this.Appearing.GetInvocationList())
                            {
                                Appearing -= (EventHandler)aDelegate;
                            }
                            Appearing = null;
                        }
                    }
                    catch { }
                    return;
                });
                this.BindingContext = null;
                this.View = null;
            }
            catch { }
        }

        #region " Neuer Event: Appearing"
        private void CMyViewCellProductLinesList_Appearing(object sender, EventArgs e)
        {
            // If nothing has subscribed, the call is dropped.
            Appearing?.Invoke(sender, e);
        }
        #endregion
    }
}
