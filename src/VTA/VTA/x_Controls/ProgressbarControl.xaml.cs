/*
 * Progress bar built from a frame (aFrame) and an inner bar (aBar). Its color setters store a
 * value and repaint through SetColors, with the background alpha scaled by 0.2. Progress is
 * treated as a fraction of the frame width. It is applied again whenever the frame's size changes,
 * because the width is unknown before layout.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA;

namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProgressbarControl : CMyGrid
    {
        double m_dblInactiveAlphaFactor = 0.2;

        Color m_ColorBk = App.GetResColor("VTA_White");
        public Color ColorBk
        {
            get
            {
                return m_ColorBk;
            }
            set
            {
                // The getter returns the dimmed color, so reading ColorBk and assigning it back
                // dims it again: alpha 1 becomes 0.2, then 0.04.
                m_ColorBk = value.MultiplyAlpha(m_dblInactiveAlphaFactor);
                SetColors();
            }
        }


        Color m_ColorBorder = App.GetResColor("VTA_White");
        public Color ColorBorder
        {
            get
            {
                return m_ColorBorder;
            }
            set
            {
                m_ColorBorder = value;
                SetColors();
            }
        }

        Color m_ColorBar = App.GetResColor("VTA_Black");
        public Color ColorBar {
            get {
                return m_ColorBar;
            }
            set {
                m_ColorBar = value;
                SetColors();
            }
        }

        void SetColors()
        {
            try
            {
                aFrame.BackgroundColor = m_ColorBk;
                // Both borders are forced transparent whatever border color is set.
                aFrame.BorderColor = Color.Transparent;
                aBar.BackgroundColor = m_ColorBar;
                aBar.BorderColor = Color.Transparent;
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        double m_Progress = 50.0;

        public double Progress
        {
            get => m_Progress;
            set 
            {
                m_Progress = value;
                SetProgress(value);
            }
        }

        private async void SetProgress(double aValue)
        {
            try
            {
                // Frame Width is -1 until layout, so the call does nothing then and
                // aFrame_SizeChanged applies the stored value later; negative values are ignored.
                if ((aFrame.Width >= 0) && (aBar.CornerRadius >= 0) && (aValue >= 0))
                {
                    if (aValue > 0)
                    {
                        // Width is frame width times the value, but at least the corner radius: a
                        // frame width of 200 with 0.5 gives 100, and 0.01 with radius 5 gives 5
                        // rather than 2.
                        aBar.WidthRequest = Math.Max(aBar.CornerRadius, aFrame.Width * aValue);
                    }
                    else
                    {
                        aBar.WidthRequest = 0;
                    }
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        public ProgressbarControl()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        private void aFrame_SizeChanged(object sender, EventArgs e)
        {
            // Reapplies the stored progress once the frame has a real width.
            SetProgress(m_Progress);
        }
    }

}
