/*
 * Header strip for an exercise screen that shows a title, a "done of max" card counter, a progress
 * bar, a close button and a left toggle button. Setting CardsMax or CardsDone redraws the counter
 * and bar through UpdateProgress, using AutoUpdateProgress to pick how the bar counts the current
 * card. The left button flips IsOpen, swaps its arrow icon and tints, then raises
 * ButtonMoreClicked. ExternalClose lets a caller collapse that toggle through the same path. The
 * finalizer unregisters the orientation handler and clears all event subscribers.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA;
using VTA_UserControl;

namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExerciseHeaderControl : CMyGrid
    {

        /// <summary>
        /// Raised with this control as the argument when the close button is clicked.
        /// </summary>
        public event ExerciseHeaderControl_ButtonClicked ExerciseHeaderControl_ButtonCloseClicked;
        /// <summary>
        /// Raised after the left button has toggled IsOpen and updated its icons, so handlers
        /// already see the new state.
        /// </summary>
        public event ExerciseHeaderControl_ButtonClicked ExerciseHeaderControl_ButtonMoreClicked;

        public string Text
        {
            set
            {
                aText.Text = value;
            }
        }

        /// <summary>
        /// Write-only: the value is a resource key, and the label shows the looked-up string rather
        /// than the key.
        /// </summary>
        public string TextID
        {
            set
            {
                aText.Text = App.GetResString(value, true);
            }
        }



        /// <summary>
        /// Optional resource key for the counter format, which receives the done count as {0} and
        /// the max as {1}. Changing it does not redraw; it takes effect on the next UpdateProgress.
        /// </summary>
        public string TextIDCounter { get; set; }


        /// <summary>
        /// Starts at 1; a value of zero or below makes UpdateProgress show an empty bar instead of
        /// dividing.
        /// </summary>
        int m_nCardsMax = 1;
        public int CardsMax
        {
            get { return m_nCardsMax; }
            set
            {
                // Only a real change redraws, so assigning the same value is a no-op.
                if (value != m_nCardsMax)
                {
                    m_nCardsMax = value;
                    UpdateProgress(AutoUpdateProgress);
                }
            }
        }

        int m_nCardsDone = 0;
        public int CardsDone
        {
            get { return m_nCardsDone; }
            set
            {
                if (value != m_nCardsDone)
                {
                    m_nCardsDone = value;
                    UpdateProgress(AutoUpdateProgress);
                }
            }
        }

        /// <summary>
        /// Passed as the bAll flag of UpdateProgress by the CardsMax and CardsDone setters; false
        /// makes the bar lag one card behind the counter.
        /// </summary>
        public bool AutoUpdateProgress { get; set; } = true;


        /// <summary>
        /// This initial value is not pushed to the child views, because only the Color setter calls
        /// SetColor.
        /// </summary>
        Color m_Color = App.GetResColor("VTA_White");
        public Color Color
        {
            get { return m_Color; }
            set
            {
                m_Color = value;
                SetColor(value);
            }
        }

        /// <summary>
        /// The bar's background and fill get the same color as the text.
        /// </summary>
        private void SetColor(Color aColor)
        {
            aText.TextColor = aColor;
            aCardsCount.TextColor = aColor;
            aPB.ColorBk = aColor;
            aPB.ColorBar = aColor;
        }

        bool m_bWithoutUnitName = false;
        public bool WithoutUnitName
        {
            get { return m_bWithoutUnitName; }
            set
            {
                m_bWithoutUnitName = value;
                // Setting false only stores the flag; it does not make the label visible again or
                // restore the counter's alignment.
                if (m_bWithoutUnitName)
                {
                    aText.IsVisible = false;
                    aCardsCount.HorizontalOptions = LayoutOptions.Center;
                }
            }
        }

        bool m_bWithoutProgressBar = false;
        public bool WithoutProgressBar
        {
            get { return m_bWithoutProgressBar; }
            set
            {
                m_bWithoutProgressBar = value;
                if (m_bWithoutProgressBar)
                {
                    aPB.IsVisible = false;
                }
            }
        }

        bool m_bWithoutButtons = false;
        public bool WithoutButtons
        {
            get { return m_bWithoutButtons; }
            set
            {
                m_bWithoutButtons = value;
                if (m_bWithoutButtons)
                {                    
                    aBtnLeft.IsVisible = false;
                    aBtnClose.IsVisible = false;
                }
            }
        }


        /// <summary>
        /// Changed only by the left-button handler; there is no public setter.
        /// </summary>
        bool m_bIsOpen = false;
        public bool IsOpen
        {
            get { return m_bIsOpen; }
        }


        public ExerciseHeaderControl()
        {
            try
            {
                InitializeComponent();

                BackgroundColor = Color.Transparent;

                App.AddOrientationChangedHandler(ExerciseHeaderControl_OnOrientationChanged);
            }
            catch (Exception ex)
            {
                // Errors are reported rather than thrown, so a failed InitializeComponent leaves
                // the control partly built.
                App.HandleError(ex);
            }
        }


        /// <summary>
        /// Finalizers run on the finalizer thread, so the subscriber cleanup is posted to the main
        /// thread and any exception there is swallowed.
        /// </summary>
        ~ExerciseHeaderControl()
        {
            UnapplyBindings();

            App.RemoveOrientationChangedHandler(ExerciseHeaderControl_OnOrientationChanged);

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (ExerciseHeaderControl_ButtonCloseClicked != null)
                    {
                        // Each subscriber is removed one by one before the field is nulled.
                        foreach (ExerciseHeaderControl_ButtonClicked aDel in ExerciseHeaderControl_ButtonCloseClicked.GetInvocationList())
                            this.ExerciseHeaderControl_ButtonCloseClicked -= aDel;

                        ExerciseHeaderControl_ButtonCloseClicked = null;
                    }
                    if (ExerciseHeaderControl_ButtonMoreClicked != null)
                    {
                        foreach (ExerciseHeaderControl_ButtonClicked aDel in ExerciseHeaderControl_ButtonMoreClicked.GetInvocationList())
                            this.ExerciseHeaderControl_ButtonMoreClicked -= aDel;

                        ExerciseHeaderControl_ButtonMoreClicked = null;
                    }
                }
                catch { }
            });
        }


        void ExerciseHeaderControl_OnOrientationChanged(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// The counter text is formatted first, then the bar. With 3 done of 10, bAll true gives
        /// 3/10 = 0.3 and false gives max(0, 2)/10 = 0.2; with 0 done, false still gives 0.
        /// </summary>
        public void UpdateProgress(bool bAll)
        {
            try
            {
                if (string.IsNullOrEmpty(TextIDCounter))
                    aCardsCount.Text = String.Format(App.GetResString("VTA_ExerciseHeader_Progress_CardsCount", true), m_nCardsDone, m_nCardsMax);
                else
                    aCardsCount.Text = String.Format(App.GetResString(TextIDCounter, true), m_nCardsDone, m_nCardsMax);

                // Guards the division, so a max of zero or below gives a progress of 0.
                if (m_nCardsMax > 0)
                {
                    if (bAll)
                        aPB.Progress = (double)m_nCardsDone / (double)m_nCardsMax;
                    else
                        aPB.Progress = Math.Max(0, m_nCardsDone - 1) / (double)m_nCardsMax;
                }
                else
                    aPB.Progress = 0;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }


        /// <summary>
        /// Dispatches by sender identity; a sender that is neither button does nothing.
        /// </summary>
        void ABtn_ButtonStateControlClicked(object sender)
        {
            if (sender == aBtnClose)
            {
                ExerciseHeaderControl_ButtonCloseClicked?.Invoke(this);
                return;
            }


            if (sender == aBtnLeft)
            {
                // Open shows an up arrow tinted black; closed shows a down arrow tinted grey, and
                // the hover and press tints swap to the opposite color.
                m_bIsOpen = !m_bIsOpen;
                if (m_bIsOpen)
                {
                    aBtnLeft.TintColor = App.GetResColor("VTA_Black");
                    aBtnLeft.TintColorOver = App.GetResColor("VTA_Grey_99");
                    aBtnLeft.TintColorDown = App.GetResColor("VTA_Grey_99");
                    aBtnLeft.SourceImageUp = (string)Application.Current.Resources["VTA_Main_IconImageArrowUp"];
                    aBtnLeft.SourceImageDown = (string)Application.Current.Resources["VTA_Main_IconImageArrowUp"];
                }
                else
                {
                    aBtnLeft.TintColor = App.GetResColor("VTA_Grey_99");
                    aBtnLeft.TintColorOver = App.GetResColor("VTA_Black");
                    aBtnLeft.TintColorDown = App.GetResColor("VTA_Black");
                    aBtnLeft.SourceImageUp = (string)Application.Current.Resources["VTA_Main_IconImageArrowDown"];
                    aBtnLeft.SourceImageDown = (string)Application.Current.Resources["VTA_Main_IconImageArrowDown"];
                }

                ExerciseHeaderControl_ButtonMoreClicked?.Invoke(this);

                return;
            }
        }


        /// <summary>
        /// Acts only when open, and goes through the click handler so the icons flip back and
        /// ButtonMoreClicked is raised exactly as on a user click.
        /// </summary>
        public void ExternalClose()
        {
            if (m_bIsOpen)
                ABtn_ButtonStateControlClicked(aBtnLeft);
        }


    }
}
