/*
 * Extends the Xamarin.Forms label with a tag, a line-height value, a named font style, a flexible
 * font size, a resource-backed TextID and a one-time OnLoaded event. Its own Text property hides
 * the base one: DoHandleText copies plain strings into base.Text and turns markup into
 * FormattedText, but only once a parent has been set. OnParentSet hooks SizeChanged, and both size
 * changes and renderer attachment reprocess the text and raise OnLoaded the first time.
 * Construction and finalization report the label to App.DoHandleAppObjects with true and false.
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
using System.ComponentModel;

namespace VTA
{
    public partial class CMyLabel : Label
    {
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object), typeof(CMyLabel), null, BindingMode.TwoWay, null, null, null, null, null);

        public static readonly BindableProperty MyLineHeightProperty = BindableProperty.Create("MyLineHeight", typeof(double), typeof(CMyLabel), 0.0, BindingMode.TwoWay, null, null, null, null, null);

        public static readonly BindableProperty MyFontStyleProperty = BindableProperty.Create("MyFontStyle", typeof(CMyLabelFontSizesStyles), typeof(CMyLabel), CMyLabelFontSizesStyles.MR, BindingMode.TwoWay, null, MyFontStyleChanged, null, null, null);

        private static void MyFontStyleChanged(BindableObject d, object OldValue, object NewValue)
        {
            CFontStyle.Get(d as CMyLabel, (CMyLabelFontSizesStyles)NewValue);
        }

        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public double MyLineHeight
        {
            get { return (double)GetValue(MyLineHeightProperty); }
            set { SetValue(MyLineHeightProperty, value); }
        }

        public CMyLabelFontSizesStyles MyFontStyle
        {
            get { return (CMyLabelFontSizesStyles)GetValue(MyFontStyleProperty); }
            set { SetValue(MyFontStyleProperty, value); CFontStyle.Get(this, value); }
        }

        public string OrgText;

        public void Invalidate()
        {
            this.InvalidateMeasure();
        }

        /// <summary>
        /// Replaces the base Text property, so the base one receives only strings that DoHandleText
        /// judges to be plain.
        /// </summary>
        public new static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(CMyLabel), null, BindingMode.TwoWay, null, null, null, null, null);

        public new string Text
        {
            get { return (string)GetValue(TextProperty); }
            // Bindings write through SetValue and skip this setter, so bound text is processed
            // only when DoRecalc or a size change later calls DoHandleText.
            set { SetValue(TextProperty, value); DoHandleText(); }
        }

        private void DoHandleText()
        {
            try
            {
                // Before OnParentSet the text is only stored, and the first SizeChanged or
                // DoRecalc after that renders it.
                if (m_bParentSet && Text != null)
                {
                    // Text containing neither "/>" nor "</" counts as plain, so "Hello" goes to
                    // base.Text while "a<br/>b" is converted to formatted spans. A failed
                    // conversion is ignored and leaves the previous content.
                    if (Text == "" || (Text.IndexOf("/>")<0 && Text.IndexOf("</")<0))
                    {
                        base.Text = Text;
                    } else
                    {
                        try
                        {
                            FormattedText = CHtml2XamlConverter.Convert2Xaml(Text, this);
                        }
                        catch { }
                    }
                }
            } catch ( Exception e)
            {
                App.HandleError(e);
            }
        }

        public string m_TextID = "";
        public string TextID
        {
            get => m_TextID;
            // Looks the ID up through App.GetResString and assigns the result through Text.
            // DoRecalc then processes it again and may raise OnLoaded.
            set { m_TextID = value; Text = App.GetResString(value, true); DoRecalc(); }
        }

        public object MyFontSize
        {
            get => m_Size;
            set
            {
                try
                {
                    if (CFontStyle.TryParseSize(value, out m_Size)) { 
                        FontSize = m_Size;
                    } else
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
        bool m_bParentSet = false;
        public double m_Size = 10;
        public CMyLabel()
        {
            // Starts MyLineHeight at -1 rather than the 0.0 declared default.
            MyLineHeight = -1;
            this.PropertyChanged += CMyLabel_PropertyChanged;
            // Paired with the false call in the finalizer for the same Labels category.
            App.DoHandleAppObjects(App.AppObjects.Labels, true);
        }

        ~CMyLabel()
        {
            App.DoHandleAppObjects(App.AppObjects.Labels, false);
            this.PropertyChanged -= CMyLabel_PropertyChanged;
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

        private void CMyLabel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Once an Android renderer exists for this label, the text is reprocessed and OnLoaded
            // may fire, even before any size change.
            if (e.PropertyName == "Renderer")
            {
                var renderer = Xamarin.Forms.Platform.Android.Platform.GetRenderer(this);
                if (renderer != null)
                {
                    DoRecalc();
                }
            }
        }

        protected override void OnParentSet()
        {
            try
            {
                base.OnParentSet();
                m_bParentSet = true;
                this.SizeChanged += CMyLabel_SizeChanged;
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        public void DoRecalc()
        {
            // Passes null as the event arguments, so an OnLoaded handler reached this way receives
            // a null EventArgs.
            CMyLabel_SizeChanged(this, null);
        }

        private void CMyLabel_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                DoHandleText();
                // OnLoaded fires at most once, and the flag is set even with no subscribers, while
                // DoHandleText runs on every call.
                if (!m_bLoadedDone && OnLoaded != null)
                {
                    OnLoaded(this, e);
                }
                m_bLoadedDone = true;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public event EventHandler OnLoaded;
    }

}
