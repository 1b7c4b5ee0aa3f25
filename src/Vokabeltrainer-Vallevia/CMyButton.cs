/*
 * A Xamarin.Forms button that adds a bindable object tag, a text ID turned into display text
 * through App.GetResString, a font size given as a number or a named size, a secondary style that
 * swaps colours, and an OnLoaded event. OnLoaded is raised from the first SizeChanged after
 * construction, and only if a handler is attached by then. The finalizer detaches the size handler
 * and posts the clearing of OnLoaded subscribers to the main thread.
 */
using System;
using Xamarin.Forms;

namespace VTA
{
    public class CMyButton : Button
    {
        private bool m_bLoadedDone;

        #region Properies
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object),
                                                                 typeof(CMyButton), default(object), BindingMode.TwoWay);

        public static readonly BindableProperty TextIDProperty = BindableProperty.Create("TextID", typeof(string), typeof(CMyLabel), default(string), BindingMode.TwoWay, null, TextIDChanged);

        /// <summary>
        /// Runs on every TextID change and overwrites Text with the resource string for the new ID,
        /// so a Text set directly lasts only until the next TextID change.
        /// </summary>
        private static void TextIDChanged(BindableObject d, object OldValue, object NewValue)
        {
            CMyButton l = (d as CMyButton);
            l.Text = App.GetResString(NewValue as string, true);
        }

        public event EventHandler OnLoaded;

        #region MyFontSize
        public double m_Size = 10;
        /// <summary>
        /// First tries CFontStyle.TryParseSize on the value. Failing that, it parses the value's
        /// text as a NamedSize name, ignoring case (for example "large"), and converts it with
        /// App.GetNamedSize for Label. If neither parse succeeds, FontSize is left unchanged.
        /// </summary>
        public object MyFontSize
        {
            get { return m_Size; }
            set
            {
                if (CFontStyle.TryParseSize(value, out m_Size))
                {
                    FontSize = m_Size;
                }
                else
                {
                    NamedSize aNamedSize;
                    if (Enum.TryParse(value.ToString(), true, out aNamedSize))
                    {
                        m_Size = App.GetNamedSize(aNamedSize, typeof(Label));
                        FontSize = m_Size;
                    }
                }
            }
        }
        #endregion
        #endregion

        #region get/set
        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public string TextID
        {
            get { return (string)GetValue(TextIDProperty); }
            set { SetValue(TextIDProperty, value); }
        }

        private bool m_IsSecondary = false;
        /// <summary>
        /// Setting true applies the colour swap. Setting false only stores the flag and does not
        /// restore the colours.
        /// </summary>
        public bool IsSecondary
        {
            get
            { return m_IsSecondary; }
            set
            {
                m_IsSecondary = value;
                if (value)
                {
                    SetIsSecondary();
                }
            }

        }
        #endregion

        public CMyButton()
        {
            SizeChanged += OnSizeChanged;
        }

        ~CMyButton()
        {
            try
            {
                SizeChanged -= OnSizeChanged;
                UnapplyBindings();
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    if(OnLoaded != null)
                    {
                        foreach (var aOld in OnLoaded.GetInvocationList())
                        {
                            OnLoaded -= (EventHandler)aOld;
                        }
                        OnLoaded = null;
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// The flag is set even when no handler is attached, so a handler added after the first
        /// size change never receives OnLoaded.
        /// </summary>
        private void OnSizeChanged(object sender, EventArgs e)
        {
            if (!m_bLoadedDone && OnLoaded != null)
            {
                OnLoaded(this, e);
            }
            m_bLoadedDone = true;
        }

        #region functions
        /// <summary>
        /// The order matters: the border takes the old background, the background takes the text
        /// colour, then the text takes the border colour (the old background). With a white
        /// background and blue text, the result is a blue fill, white text and a white border 2
        /// wide. Each call swaps the colours again.
        /// </summary>
        private void SetIsSecondary()
        {
            BorderColor = this.BackgroundColor;
            BackgroundColor = TextColor;
            BorderWidth = 2;
            TextColor = BorderColor;
        }
        #endregion
    }
}
