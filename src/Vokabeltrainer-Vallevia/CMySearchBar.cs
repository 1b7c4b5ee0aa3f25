/*
 * A SearchBar with bindable tag, default text and tint colour properties, plus a TintEffect added
 * in the constructor and removed when the finalizer clears the effects. IsTintColorSet tells an
 * explicitly given tint apart from the default Color.FromUint(0). It becomes true once the CLR
 * setter is used or the bindable property reports a change.
 */
using Xamarin.Forms;
using ValleviaTintEffect;

namespace VTA
{
    public class CMySearchBar : SearchBar
    {
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object),
                                                         typeof(CMySearchBar), default(object), BindingMode.TwoWay);

        public static readonly BindableProperty DefaultTextProperty = BindableProperty.Create("DefaultText", typeof(string),
                                                             typeof(CMySearchBar), default(string), BindingMode.TwoWay);

        /// <summary>
        /// Xamarin.Forms calls propertyChanged only when the stored value actually changes. A
        /// binding that assigns the default colour therefore leaves the flag false, while the CLR
        /// setter below sets it regardless of the value.
        /// </summary>
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create("TintColor", typeof(Color),
                                                            typeof(CMySearchBar), Color.FromUint(0), BindingMode.TwoWay,
                                                            propertyChanged: (bindable, oldValue, newValue) => ((CMySearchBar)bindable).m_bTintColorSet = true);

        private bool m_bTintColorSet;
        public bool IsTintColorSet
        { get { return m_bTintColorSet; } }

        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public string DefaultText
        {
            get { return (string)GetValue(DefaultTextProperty); }
            set { SetValue(DefaultTextProperty, value); }
        }


        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set
            {
                m_bTintColorSet = true;
                SetValue(TintColorProperty, value);
            }
        }

        private TintEffect m_TintEffect;
        /// <summary>
        /// Each instance creates its own TintEffect, adds it to Effects and keeps a reference in
        /// m_TintEffect.
        /// </summary>
        public CMySearchBar()
        {
            m_TintEffect = new TintEffect();
            Effects.Add(m_TintEffect);
        }

        /// <summary>
        /// Clears every effect on the bar, not only the TintEffect, then drops the reference and
        /// removes bindings.
        /// </summary>
        ~CMySearchBar()
        {
            Effects.Clear();
            m_TintEffect = null;
            UnapplyBindings();
        }
    }
}
