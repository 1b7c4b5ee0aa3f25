/*
 * Runs a multiple-choice exercise with three buttons: one correct answer and two wrong ones.
 * Initialize fills the buttons in random order and stores on each, in MyTag, whether it holds the
 * correct answer. The click and press handlers mark a chosen button by giving its frame the light
 * blue color. Evaluate later reads those frame colors to find the choice, recolors every button
 * and disables input. The frame color is the state shared between choosing and evaluating, and
 * Evaluate caches its result in m_nEvaluated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VTA;
using Xamarin.Forms;

namespace VTA_UserControl
{
    /// <summary>
    /// Exec-Control für Buttons
    /// </summary>
    public partial class ExecControl_MC : ExecControl_Base
    {
        /// <summary>
        /// Falschantworten
        /// </summary>
        private List<string> m_Distractors;

        /// <summary>
        /// Falschantworten
        /// </summary>
        public List<string> Distractors => m_Distractors;

        /// <summary>
        /// Farben
        /// </summary>
        private Color m_aWhite = App.GetResColor("VTA_White");
        /// <summary>
        /// Each instance reads these colors once from the app resources. Evaluate treats a frame
        /// equal to m_aBlueLight as "selected", so changing these entries changes how a selection
        /// is detected.
        /// </summary>
        private Color m_aBlack = App.GetResColor("VTA_Black");
        private Color m_aRed = App.GetResColor("VTA_Feuer");
        private Color m_aRedLight = App.GetResColor("VTA_Feuer_Light");
        private Color m_aBlue = App.GetResColor("VTA_Himmel");
        private Color m_aBlueLight = App.GetResColor("VTA_Himmel_Light");
        private Color m_aGreen = App.GetResColor("VTA_Blatt");
        private Color m_aGreenLight = App.GetResColor("VTA_Blatt_Light");

        /// <summary>
        /// Evaluierung
        /// </summary>
        private int m_nEvaluated = -1;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public ExecControl_MC() : base()
        {
            try
            {
                InitializeComponent();

                // Starts empty. Initialize reads it only when the item's own distractor pool has
                // fewer than two entries.
                m_Distractors = new List<string>();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Destruktor
        ///
        /// wird aber nicht rechtzeitig aufgerufen
        ///
        /// die Lösung wäre, jeder Exec des ExecController.Container muß wiederum IDisposable implementieren
        /// </summary>
        ~ExecControl_MC()
        {
            // Runs only when the garbage collector finalizes the instance.
            if (m_Distractors != null)
            {
                m_Distractors.Clear();
            }

            m_Distractors = null;
        }

        /// <summary>
        /// Control initialisieren
        /// </summary>
        /// <param name="sID"></param>
        public override void Initialize(string sID)
        {
            // Puts a button into its unselected look, a blue frame and background, which Evaluate
            // does not count as chosen. sText is parsed as an integer index into DataPool, so a
            // non-numeric value throws, and the outer catch handles it.
            void InitializeButtonHelper(ButtonStateControl aBtn, string sText, bool bIsCorrect)
            {
                aBtn.IconOpacity = 0;
                aBtn.ForegroundColor = m_aWhite;
                aBtn.FrameColor = m_aBlue;
                aBtn.FrameBackground = m_aBlue;
                aBtn.Text = App.DataProvider.DataPool[Convert.ToInt32(sText)].sText;
                aBtn.InputTransparent = false;
                // This boxed bool is the only place Evaluate learns which button is correct.
                aBtn.MyTag = bIsCorrect;
                aBtn.IconImage = (string)Application.Current.Resources["VTA_Main_Icon_Wrong"];
                aBtn.IconTintColor = m_aWhite;
                aBtn.TextHorzOptions = TextAlignment.Center;
                aBtn.TextVertOptions = TextAlignment.Center;
                aBtn.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["ExecControl_MC_aBtn_FontStyle"];
            }

            try
            {
                // nur wenn ID nicht leer
                if (!string.IsNullOrEmpty(sID))
                {
                    // hier legen wir unsere Dokument-Daten ab
                    List<string> lrItems = new List<string>();

                    // von den Daten holen wir uns das Lösungswort
                    CProductItemsListObj rItem = App.DataProvider.ProductData.GetItemByID(sID);

                    // die korrekte Antwort
                    lrItems.Add(rItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus);

                    // aus dem Distractor-Pool holen wir uns 2 Antworten mit!
                    if (rItem.m_Target.m_Distractors.Count >= 2)
                    {
                        // Holds the previously drawn index so that the second draw cannot repeat
                        // the first.
                        int nTemp = -1;

                        // i advances only when an index is accepted. With a pool of exactly 2, a
                        // first draw of 1 makes the loop redraw until it gets 0.
                        for (int i = 0; i < 2; )
                        {
                            int nRandom = App.Random.Next(rItem.m_Target.m_Distractors.Count);

                            // doppelten vermeiden
                            if (nRandom != nTemp)
                            {
                                i++;
                                nTemp = nRandom;

                                // The insert position runs from 0 to Count. With [correct] this is
                                // Next(2), giving position 0 or 1. The next insert uses Next(3),
                                // so the correct answer can end up in any of the three slots.
                                lrItems.Insert(App.Random.Next(lrItems.Count + 1), rItem.m_Target.m_Distractors[nRandom].sWordOrStimulus);
                            }
                        }
                    }
                    else
                    {
                        // sonst die gesetzten Falschantworten nehmen
                        for (int i = 0; i < Distractors.Count; i++)
                        {
                            // Needs at least two entries to fill three buttons. With fewer,
                            // reading lrItems[2] throws, and the catch below handles it. Entries
                            // after the first two only shift positions, because just lrItems[0..2]
                            // are used.
                            lrItems.Insert(App.Random.Next(lrItems.Count + 1), Distractors[i]);
                        }
                    }

                    // alles fertig setzen
                    InitializeButtonHelper(aBtn1, lrItems[0], rItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus == lrItems[0]);
                    // Correctness is decided by string equality, so a distractor with the same
                    // text as the correct answer would also be tagged correct.
                    InitializeButtonHelper(aBtn2, lrItems[1], rItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus == lrItems[1]);
                    InitializeButtonHelper(aBtn3, lrItems[2], rItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus == lrItems[2]);

                    // aufräumen
                    lrItems.Clear();
                    lrItems = null;
                }
            }
            catch (Exception ex)
            {
                // The exception goes to App.HandleError, and buttons set before the failure keep
                // their new state.
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// gibt zurück, ob bereits eine Antwort gewählt wurde (gesetzt beim Klick auf einen Button)
        /// </summary>
        /// <returns></returns>
        public override bool CanEvaluate()
        {
            // The click handler sets this inherited flag on any click. It does not say which
            // button was clicked.
            return m_bCanEvaluate;
        }

        /// <summary>
        /// Evaluierung der Ergebnisse
        /// </summary>
        /// <returns>0 = falsch, 1 = korrekt</returns>
        public override int Evaluate()
        {
            // schon evaluiert?
            if (m_nEvaluated > -1)
            {
                // Returns the cached result and leaves the buttons as they are, so repeated calls
                // cannot change the outcome.
                return m_nEvaluated;
            }

            // The result stays NOK unless the correct button carries the light blue "selected"
            // frame.
            int nRet = (int)eExecEvalutions.eEval_NOK;

            // ein kleiner Helper
            void Helper(ButtonStateControl aBtn)
            {
                // Blocks further clicks and presses once the result is shown.
                aBtn.InputTransparent = true;

                // die korrekte Lösung?
                if (aBtn.MyTag != null ? (bool)aBtn.MyTag : false)
                {
                    // A light blue frame means the click or press handler marked this button.
                    if (aBtn.FrameColor == m_aBlueLight)
                    {
                        nRet = (int)eExecEvalutions.eEval_OK;
                    }

                    // The correct button always turns green with the correct icon, whether it was
                    // chosen or not, so the answer is revealed.
                    aBtn.IconImage = (string)Application.Current.Resources["VTA_Main_Icon_Correct"];
                    aBtn.IconTintColor = m_aWhite;
                    aBtn.ForegroundColor = m_aGreen;
                    aBtn.FrameBackground = m_aGreenLight;
                    aBtn.FrameColor = m_aGreenLight;
                    aBtn.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["ExecControl_MC_aBtn_FontStyleBold"];
                }
                else if (aBtn.FrameColor == m_aBlueLight)
                {
                    // A chosen wrong button turns red.
                    aBtn.IconTintColor = m_aWhite;
                    aBtn.ForegroundColor = m_aRed;
                    aBtn.FrameBackground = m_aRedLight;
                    aBtn.FrameColor = m_aRedLight;
                }
                else
                {
                    // An unchosen wrong button fades to white with its icon tint hidden.
                    aBtn.IconTintColor = Color.Transparent;
                    aBtn.ForegroundColor = m_aBlack;
                    aBtn.FrameBackground = m_aWhite;
                    aBtn.FrameColor = m_aWhite;
                }
            }

            // alle Buttons auswerten
            try
            {
                // Each call reads its own button's frame before overwriting it, and the buttons do
                // not affect each other, so the order does not change the result.
                Helper(aBtn1);
                Helper(aBtn2);
                Helper(aBtn3);
            }
            catch (Exception ex)
            {
                // After an exception, nRet keeps whatever value was reached so far, and that value
                // is still cached below.
                App.HandleError(ex);
            }

            // und zurück
            m_nEvaluated = nRet;

            return nRet;
        }

        /// <summary>
        /// diese Methode hebt den geklickten Button hervor
        /// </summary>
        /// <param name="sender"></param>
        private void aBtn_ButtonStateControlClicked(object sender)
        {
            void Helper(ButtonStateControl aBtn, Color aFrameColor, Color aFrameBkColor, Color aForeColor, Color aTintColor)
            {
                // Only these four properties change, which is enough for Evaluate to see the
                // button as selected through FrameColor.
                aBtn.FrameColor = aFrameColor;
                aBtn.FrameBackground = aFrameBkColor;
                aBtn.ForegroundColor = aForeColor;
                aBtn.IconTintColor = aTintColor;
            }

            try
            {
                // Set before the cast, so evaluation is enabled even if the cast throws.
                m_bCanEvaluate = true;

                // den geklickten
                Helper((ButtonStateControl)sender, m_aBlueLight, m_aBlueLight, m_aBlue, Color.Transparent);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// diese Methode hebt den gedrückten Button hervor
        /// </summary>
        /// <param name="sender"></param>
        private void aBtn_ButtonStateControlPressedState(object sender, int nState)
        {
            // nState is ignored: every press applies the same highlight as a click. m_bCanEvaluate
            // is not set here, but Evaluate will still count a pressed button as chosen.
            void Helper(ButtonStateControl aBtn, Color aFrameColor, Color aFrameBkColor, Color aForeColor, Color aTintColor)
            {
                aBtn.FrameColor = aFrameColor;
                aBtn.FrameBackground = aFrameBkColor;
                aBtn.ForegroundColor = aForeColor;
                aBtn.IconTintColor = aTintColor;
            }

            try
            {
                // den geklickten
                Helper((ButtonStateControl)sender, m_aBlueLight, m_aBlueLight, m_aBlue, Color.Transparent);
            }
            catch (Exception ex)
            {
                // The exception goes to App.HandleError, and the button keeps whatever colors were
                // already set.
                App.HandleError(ex);
            }
        }
    }
}
