/*
 * Extends the Xamarin.Forms text entry with a free tag value, a named font style applied through
 * CFontStyle, a font size that accepts numbers or NamedSize names, and a one-time OnLoaded event.
 * The constructor subscribes to SizeChanged, and the first call of that handler raises OnLoaded.
 * The finalizer removes that subscription and the bindings, and clears OnLoaded subscribers on the
 * main thread. OrgText and Alternatives are plain public fields that this class only holds.
 */
using System;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;

using Android.Content;
using Android.Graphics;
using Android.Util;

using Xamarin.Forms.Platform.Android;
using System.Collections.ObjectModel;

namespace VTA
{
    public class CMyEntry : Entry
    {
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object), typeof(CMyEntry), null, BindingMode.TwoWay, null, null, null, null, null);

        public static readonly BindableProperty MyFontStyleProperty = BindableProperty.Create("MyFontStyle", typeof(CMyLabelFontSizesStyles), typeof(CMyLabel), CMyLabelFontSizesStyles.MR, BindingMode.TwoWay, null, MyFontStyleChanged, null, null, null);

        /// <summary>
        /// Runs only when the stored style actually changes, and applies the new style to this
        /// entry.
        /// </summary>
        private static void MyFontStyleChanged(BindableObject d, object OldValue, object NewValue)
        {
            CFontStyle.Get(d as CMyEntry, (CMyLabelFontSizesStyles)NewValue);
        }

        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public string OrgText;

        public CMyLabelFontSizesStyles MyFontStyle
        {
            get { return (CMyLabelFontSizesStyles)GetValue(MyFontStyleProperty); }
            // CFontStyle.Get is called here as well as in the change callback, so assigning the
            // same style again still reapplies it.
            set { SetValue(MyFontStyleProperty, value); CFontStyle.Get(this, value); }
        }

        public object MyFontSize
        {
            get => m_Size;
            // A value TryParseSize accepts is used directly. Otherwise a case-insensitive
            // NamedSize name such as "large" is resolved against Label sizes. If neither matches,
            // FontSize is left as it was, and a null value throws in ToString and is passed to
            // App.HandleError.
            set
            {
                try
                {
                    if (CFontStyle.TryParseSize(value, out m_Size))
                    {
                        FontSize = m_Size;
                    }
                    else
                    {
                        NamedSize ret;
                        if (Enum.TryParse<NamedSize>(value.ToString(), true, out ret))
                        {
                            m_Size = App.GetNamedSize(ret, typeof(Label));
                            FontSize = m_Size;
                        }
                    }
                }
                catch (Exception e)
                {
                    App.HandleError(e);
                }
            }
        }

        bool m_bLoadedDone = false;
        public double m_Size = 10;

        public CMyEntry()
        {
            this.SizeChanged += CMyLabel_SizeChanged;
        }

        ~CMyEntry()
        {
            this.SizeChanged -= CMyLabel_SizeChanged;
            this.UnapplyBindings();

            Device.BeginInvokeOnMainThread(() =>
            {
                if (OnLoaded != null)
                {
                    foreach (Delegate del in OnLoaded.GetInvocationList())
                    {
                        OnLoaded -= (EventHandler)del;
                    }
                    OnLoaded = null;
                }
            });
        }

        /// <summary>
        /// Raises OnLoaded only on the first size change. The flag is set even without subscribers,
        /// so handlers added later are never called.
        /// </summary>
        private void CMyLabel_SizeChanged(object sender, EventArgs e)
        {
            if (!m_bLoadedDone && OnLoaded != null)
            {
                OnLoaded(this, e);
            }
            m_bLoadedDone = true;
        }
        public event EventHandler OnLoaded;

        public ObservableCollection<CProductItemWordObject> Alternatives;
    }
}
