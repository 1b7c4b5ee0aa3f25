/*
 * Builds a sentence-ordering exercise. Initialize looks up the item's solution text, keeps only
 * words containing no StringsNotEval entry, and splits them into whole words if at least four
 * remain, otherwise into single text elements. Each part becomes a button; the buttons are
 * shuffled into m_Source, while the answer list m_Target starts empty. A tap moves a button
 * between the two lists and reruns DoLayout, which wraps the buttons into centred rows by a size
 * budget. Once the source list is empty, Evaluate compares the joined answer with the joined
 * solution, colours the buttons and freezes further taps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VTA;
using Xamarin.Forms;

namespace VTA_UserControl
{
    /// <summary>
    /// Exec-Control "Satz ordnen" (Übungstyp 4):
    /// die Lösung wird in Teile zerlegt (Wörter, bei weniger als 4 Wörtern Buchstaben),
    /// die Teile werden gemischt als Buttons angezeigt. Antippen schiebt einen Teil in die Antwortzeile,
    /// Antippen in der Antwortzeile schiebt ihn zurück. Sind alle Teile gesetzt, wird ausgewertet.
    /// Die Oberfläche wird im Code aufgebaut (keine XAML).
    /// </summary>
    public partial class ExecControl_Unscramble : ExecControl_Base
    {
        #region Variablen

        /// <summary>
        /// Zeichenbudget einer Zeile (Wörter), bzw. Teile je Zeile (Buchstaben)
        /// </summary>
        private const int ROW_CHARS = 28;
        /// <summary>
        /// In letter mode each part costs 1 against this limit, so a row holds at most 10 parts.
        /// </summary>
        private const int ROW_LETTERS = 10;

        private string m_sID;
        /// <summary>
        /// Set in Initialize from the filtered word count; FillHost, GetJoinedText and Evaluate use
        /// it to choose the separator and the row budget.
        /// </summary>
        private int m_nMode = 1; // 1 = Wörter, 2 = Buchstaben
        /// <summary>
        /// Stays -1 until Evaluate runs; after that it holds the cached result and causes taps to
        /// be ignored.
        /// </summary>
        private int m_nEvaluated = -1; // 0 = falsch, 1 = korrekt

        /// <summary>
        /// Teile in Lösungsreihenfolge
        /// </summary>
        private List<string> m_Parts = new List<string>();

        /// <summary>
        /// alle Teile-Buttons, noch zu setzende (gemischt) und gesetzte (in Antwortreihenfolge)
        /// </summary>
        private List<ButtonStateControl_Unscramble> m_Items = new List<ButtonStateControl_Unscramble>();
        /// <summary>
        /// After Initialize, a tap moves a button from one of these lists to the other, so each
        /// button sits in one of them.
        /// </summary>
        private List<ButtonStateControl_Unscramble> m_Source = new List<ButtonStateControl_Unscramble>();
        /// <summary>
        /// The order of this list is the player's answer order, which Evaluate joins and compares.
        /// </summary>
        private List<ButtonStateControl_Unscramble> m_Target = new List<ButtonStateControl_Unscramble>();

        /// <summary>
        /// IndexOfAnyString matches these as ordinal substrings, so a word containing any of them
        /// anywhere, even a single '.' or '-', is left out of the exercise; ReplaceAndSplitForGap,
        /// by contrast, matches whole lowercased token cores.
        /// </summary>
        private string[] m_StringsNotEval = { ".", ";", ",", ":", "/", "\\", "=", "+", "-", "(", ")", "[", "]", "m.", "f.", "adj.", "sb.", "sth.", "jdn.", "etw.", "jdm.", "ugs.", "e.g.", "ft.", "p.a.", "(n)", "(a)", "sb.'s", "sb.´s", "pl ", "pl.", "inf.", "adv.", "qc", "qn", "fam.", "infml", "!", "?", "¿", "¡", "\"" };

        /// <summary>
        /// Farben
        /// </summary>
        private Color m_aWhite = App.GetResColor("VTA_White");
        private Color m_aRed = App.GetResColor("VTA_Feuer");
        private Color m_aRedLight = App.GetResColor("VTA_Feuer_Light");
        private Color m_aBlue = App.GetResColor("VTA_Himmel");
        private Color m_aBlueLight = App.GetResColor("VTA_Himmel_Light");
        /// <summary>
        /// Blue marks untouched parts and the answer area, while green and red mark the evaluation
        /// result of each part.
        /// </summary>
        private Color m_aGreen = App.GetResColor("VTA_Blatt");
        private Color m_aGreenLight = App.GetResColor("VTA_Blatt_Light");

        /// <summary>
        /// Controls
        /// </summary>
        private CMyGrid aGrid;
        /// <summary>
        /// Each host holds one horizontal row layout per line, and FillHost rebuilds those rows on
        /// every change.
        /// </summary>
        private CMyStackLayout aHostTarget;
        private CMyStackLayout aHostSource;
        private CMyLabel aLabelSolution;

        #endregion

        /// <summary>
        /// Zeichenfolgen, deren Wörter nicht abgefragt werden
        /// </summary>
        public string[] StringsNotEval => m_StringsNotEval;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public ExecControl_Unscramble() : base()
        {
            try
            {
                Orientation = StackOrientation.Vertical;
                Spacing = 0;
                BackgroundColor = Color.Transparent;
                IsClippedToBounds = true;
                // Each resource key must exist; a missing key throws, HandleError reports it, and
                // the control stays partly built.
                Margin = (Thickness)Application.Current.Resources["ExecControl_Unscramble_Margin"];

                aGrid = new CMyGrid();
                aGrid.BackgroundColor = Color.Transparent;
                aGrid.RowSpacing = (double)Application.Current.Resources["ExecControl_Unscramble_aGrid_RowSpacing"];
                // Three auto-sized rows hold, in order, the answer area, the solution label and
                // the shuffled parts.
                aGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                aGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                aGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                aGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                // Antwortzeile
                aHostTarget = new CMyStackLayout();
                aHostTarget.Orientation = StackOrientation.Vertical;
                aHostTarget.Spacing = 5;
                aHostTarget.Padding = new Thickness(5);
                aHostTarget.BackgroundColor = m_aBlueLight;
                aHostTarget.MinimumHeightRequest = (double)Application.Current.Resources["ExecControl_Unscramble_aHostTarget_HeightRequest"];
                Grid.SetRow(aHostTarget, 0);
                aGrid.Children.Add(aHostTarget);

                // Lösung (nur bei falscher Antwort sichtbar)
                aLabelSolution = new CMyLabel();
                aLabelSolution.HorizontalTextAlignment = TextAlignment.Center;
                aLabelSolution.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["ExecControl_Unscramble_MyFontStyle"];
                aLabelSolution.TextColor = m_aGreen;
                aLabelSolution.IsVisible = false;
                Grid.SetRow(aLabelSolution, 1);
                aGrid.Children.Add(aLabelSolution);

                // die gemischten Teile
                aHostSource = new CMyStackLayout();
                aHostSource.Orientation = StackOrientation.Vertical;
                aHostSource.Spacing = 5;
                aHostSource.Margin = (Thickness)Application.Current.Resources["ExecControl_Unscramble_aHostSource_Margin"];
                aHostSource.MinimumHeightRequest = (double)Application.Current.Resources["ExecControl_Unscramble_aHostSource_HeightRequest"];
                Grid.SetRow(aHostSource, 2);
                aGrid.Children.Add(aHostSource);

                Children.Add(aGrid);

                // Stays false until a tap leaves no part in the source list.
                m_bCanEvaluate = false;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        #region override methodes

        /// <summary>
        /// Control initialisieren
        /// </summary>
        /// <param name="sID">Item-ID</param>
        public override void Initialize(string sID)
        {
            try
            {
                m_sID = sID;
                // A null or empty ID leaves the control without any parts.
                if (string.IsNullOrEmpty(m_sID))
                    return;

                CProductItemsListObj aItemObj = App.DataProvider.ProductData.GetItemByID(m_sID);
                // The first correct answer stores a DataPool index as text, and the sText of that
                // entry is the solution sentence.
                string sSolution = App.DataProvider.DataPool[Convert.ToInt32(aItemObj.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText;

                // nur die abzufragenden Wörter (wie VTA_ExecPage.InitializeExec)
                List<string> aWords = ReplaceAndSplitForGap(sSolution.Trim());
                string sText = "";
                int nWords = 0;
                for (int i = 0; i < aWords.Count; i++)
                {
                    if (IndexOfAnyString(aWords[i], StringsNotEval) < 0 && !string.IsNullOrEmpty(aWords[i].Trim()))
                    {
                        sText = sText + aWords[i] + " ";
                        nWords++;
                    }
                }
                m_nMode = nWords >= 4 ? 1 : 2;
                List<string> aParts = new List<string>();
                // DoSplit appends to the last entry, so the list is seeded with one empty part,
                // which DoSplit removes again if it stays empty.
                aParts.Add("");
                DoSplit(sText.Trim(), m_nMode, ref aParts);
                m_Parts = aParts;

                // Shown only after a wrong answer, and it shows the filtered text rather than the
                // raw solution.
                aLabelSolution.Text = sText.Trim();

                // Buttons anlegen
                for (int i = 0; i < m_Parts.Count; i++)
                {
                    m_Items.Add(CreateItem(m_Parts[i], i));
                }

                // mischen (möglichst nicht in Lösungsreihenfolge)
                List<ButtonStateControl_Unscramble> aShuffled = new List<ButtonStateControl_Unscramble>(m_Items);
                // Fisher–Yates shuffle, retried up to 10 times until the joined text differs from
                // the solution; a single part or parts with equal text can still leave it in
                // solution order.
                for (int nTry = 0; nTry < 10; nTry++)
                {
                    for (int i = aShuffled.Count - 1; i > 0; i--)
                    {
                        int j = App.Random.Next(i + 1);
                        ButtonStateControl_Unscramble aTmp = aShuffled[i];
                        aShuffled[i] = aShuffled[j];
                        aShuffled[j] = aTmp;
                    }
                    // Compares joined text rather than button order, so swapping two equal words
                    // does not count as a shuffle.
                    if (GetJoinedText(aShuffled) != GetJoinedText(m_Items))
                        break;
                }
                m_Source = aShuffled;
                m_Target.Clear();

                DoLayout();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// sind alle Teile gesetzt?
        /// </summary>
        public override bool CanEvaluate()
        {
            return m_bCanEvaluate;
        }

        /// <summary>
        /// Evaluierung: gesetzter Satz gegen die Lösung
        /// </summary>
        /// <returns>0 = falsch, 1 = korrekt</returns>
        public override int Evaluate()
        {
            // schon evaluiert?
            if (m_nEvaluated > -1)
                return m_nEvaluated;

            // Starts as the wrong result, so an exception during the comparison still records 0.
            int nRet = (int)eExecEvalutions.eEval_NOK;
            try
            {
                // Correctness is decided by text, so two identical words placed in either order
                // still count as correct.
                nRet = GetJoinedText(m_Target) == string.Join(m_nMode == 1 ? " " : "", m_Parts) ? (int)eExecEvalutions.eEval_OK : (int)eExecEvalutions.eEval_NOK;

                // jeden gesetzten Teil richtig/falsch markieren
                for (int i = 0; i < m_Items.Count; i++)
                {
                    ButtonStateControl_Unscramble aItem = m_Items[i];
                    int nPos = m_Target.IndexOf(aItem);
                    // A button turns green only if its text equals the solution part at its answer
                    // position; buttons still in the source list get -1 and turn red. For example,
                    // solution a, b, c answered as b, a, c marks only c green.
                    bool bCorrect = nPos > -1 && nPos < m_Parts.Count && aItem.aButton.Text == m_Parts[nPos];
                    // Blocks further taps on each button; together with m_nEvaluated this freezes
                    // the exercise.
                    aItem.aButton.InputTransparent = true;
                    aItem.aButton.ForegroundColor = bCorrect ? m_aGreen : m_aRed;
                    aItem.aButton.FrameColor = bCorrect ? m_aGreenLight : m_aRedLight;
                    aItem.aButton.FrameBackground = bCorrect ? m_aGreenLight : m_aRedLight;
                    aItem.aIcon.MySource = (string)Application.Current.Resources[bCorrect ? "VTA_Main_Icon_Correct" : "VTA_Main_Icon_Wrong"];
                    aItem.aIcon.TintColor = bCorrect ? m_aGreen : m_aRed;
                    aItem.aIcon.IsVisible = true;
                }

                aLabelSolution.IsVisible = nRet == (int)eExecEvalutions.eEval_NOK;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            // Cached so that repeated calls return the first result without colouring the buttons
            // again.
            m_nEvaluated = nRet;
            return nRet;
        }

        #endregion

        #region Zerlegen

        /// <summary>
        /// Text normalisieren und in Wörter zerlegen; Satzzeichen am Wortanfang/-ende werden eigene Teile
        /// (Abkürzungen aus StringsNotEval bleiben ganz).
        /// </summary>
        public List<string> ReplaceAndSplitForGap(string sText)
        {
            List<string> aRes = new List<string>();
            try
            {
                const string sLeading = "([¿¡\"";
                const string sTrailing = ".,;:!?)]\"";

                // Acute accents become apostrophes and line breaks and tabs become spaces, so
                // splitting on spaces alone is enough; null input gives an empty list.
                string s = (sText ?? "").Replace("´", "'").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
                foreach (string sToken in s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Zeichen abtrennen, bis der Rest eine Abkürzung aus StringsNotEval ist
                    int nStart = 0;
                    int nEnd = sToken.Length;
                    // Peels one mark per pass, checking the leading end first, and stops once the
                    // remaining core is a StringsNotEval entry. For example, "(etw.)" gives "(",
                    // "etw.", ")" and "tea." gives "tea", ".".
                    while (nStart < nEnd && !m_StringsNotEval.Contains(sToken.Substring(nStart, nEnd - nStart).ToLowerInvariant()))
                    {
                        if (sLeading.IndexOf(sToken[nStart]) > -1)
                            nStart++;
                        else if (sTrailing.IndexOf(sToken[nEnd - 1]) > -1)
                            nEnd--;
                        else
                            break;
                    }

                    // Each peeled character becomes its own part, in its original position around
                    // the core.
                    for (int n = 0; n < nStart; n++)
                        aRes.Add(sToken[n].ToString());
                    // The core is added only when something remains between the peeled ends.
                    if (nEnd > nStart)
                        aRes.Add(sToken.Substring(nStart, nEnd - nStart));
                    for (int n = nEnd; n < sToken.Length; n++)
                        aRes.Add(sToken[n].ToString());
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return aRes;
        }

        /// <summary>
        /// Position des ersten gefundenen Strings aus arrToFind in sInput, sonst -1
        /// </summary>
        public int IndexOfAnyString(string sInput, string[] arrToFind)
        {
            int nRet = -1;
            try
            {
                for (int n = 0; n < arrToFind.Length; n++)
                {
                    // Ordinal substring search that returns the position of the first array entry
                    // found, which need not be the earliest position in sInput.
                    nRet = sInput.IndexOf(arrToFind[n], StringComparison.Ordinal);
                    if (nRet > -1)
                    {
                        return nRet;
                    } // if
                } // for
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return nRet;
        }

        /// <summary>
        /// Text in Teile zerlegen und an aParts anhängen (der letzte Eintrag ist der angefangene Teil).
        /// nMode 1 = Wörter, nMode 2 = Buchstaben (Leerzeichen entfallen)
        /// </summary>
        /// <returns>Anzahl der Teile</returns>
        public int DoSplit(string sText, int nMode, ref List<string> aParts)
        {
            try
            {
                if (aParts == null)
                    aParts = new List<string>();
                if (aParts.Count == 0)
                    aParts.Add("");

                // Walks text elements rather than chars, so a combined character or a surrogate
                // pair stays one part in letter mode.
                TextElementEnumerator aEnum = StringInfo.GetTextElementEnumerator(sText ?? "");
                while (aEnum.MoveNext())
                {
                    string sElement = aEnum.GetTextElement();
                    // Whitespace only closes the current part, so consecutive spaces never create
                    // empty parts.
                    if (string.IsNullOrWhiteSpace(sElement))
                    {
                        // Wortgrenze
                        if (aParts[aParts.Count - 1] != "")
                            aParts.Add("");
                        continue;
                    }
                    // In letter mode every element starts a new part unless the current one is
                    // still empty; for example, "ab c" gives a, b, c.
                    if (nMode == 2 && aParts[aParts.Count - 1] != "")
                        aParts.Add("");
                    aParts[aParts.Count - 1] += sElement;
                }
                // Removes the trailing empty part left by a final space or by empty text, so the
                // returned count includes only real parts.
                if (aParts[aParts.Count - 1] == "")
                    aParts.RemoveAt(aParts.Count - 1);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return aParts == null ? 0 : aParts.Count;
        }

        #endregion

        #region Oberfläche

        /// <summary>
        /// The tag records the part's solution index; IndexInTargetObjects starts at -1 and is
        /// refreshed after each tap.
        /// </summary>
        private ButtonStateControl_Unscramble CreateItem(string sText, int nIndex)
        {
            ButtonStateControl_Unscramble aItem = new ButtonStateControl_Unscramble();
            aItem.HorizontalOptions = LayoutOptions.Start;
            aItem.aButton.Text = sText;
            aItem.aButton.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["ExecControl_Unscramble_MyFontStyle"];
            aItem.aButton.TextHorzOptions = TextAlignment.Center;
            aItem.aButton.TextVertOptions = TextAlignment.Center;
            aItem.aButton.ForegroundColor = m_aWhite;
            aItem.aButton.FrameShow = true;
            aItem.aButton.FrameColor = m_aBlue;
            aItem.aButton.FrameBackground = m_aBlue;
            aItem.aButton.FrameRadius = (float)Application.Current.Resources["ExecControl_Unscramble_aItem_Radius"];
            aItem.aButton.FramePadding = (Thickness)Application.Current.Resources["ExecControl_Unscramble_aItem_Padding"];
            aItem.aButton.HeightRequest = (double)Application.Current.Resources["ExecControl_Unscramble_aItem_HeightRequest"];
            aItem.aButton.MinimumWidthRequest = (double)Application.Current.Resources["ExecControl_Unscramble_aItem_WidthRequest"];
            aItem.aButton.MyTag = new ObjTagStruct { IndexInSolution = nIndex, IndexInTargetObjects = -1 };
            // All buttons share one handler, which finds the item by comparing the sender with
            // each button.
            aItem.aButton.ButtonStateControlClicked += AButton_ButtonStateControlClicked;
            aItem.aIcon.HeightRequest = (double)Application.Current.Resources["ExecControl_Unscramble_aIconEval_Height"];
            aItem.aIcon.Margin = (Thickness)Application.Current.Resources["ExecControl_Unscramble_aIcon_Margin"];
            return aItem;
        }

        /// <summary>
        /// Teil antippen: aus den gemischten Teilen in die Antwortzeile oder zurück
        /// </summary>
        private void AButton_ButtonStateControlClicked(object sender)
        {
            try
            {
                // Taps after evaluation are ignored.
                if (m_nEvaluated > -1)
                    return;

                ButtonStateControl_Unscramble aItem = m_Items.FirstOrDefault(x => x.aButton == sender);
                if (aItem == null)
                    return;

                if (m_Source.Contains(aItem))
                {
                    m_Source.Remove(aItem);
                    // A tapped source part goes to the end of the answer; a tapped answer part
                    // returns to the end of the source list, and later answer parts move up.
                    m_Target.Add(aItem);
                }
                else
                {
                    m_Target.Remove(aItem);
                    m_Source.Add(aItem);
                }
                for (int i = 0; i < m_Items.Count; i++)
                    ((ObjTagStruct)m_Items[i].aButton.MyTag).IndexInTargetObjects = m_Target.IndexOf(m_Items[i]);

                // Both hosts are rebuilt from scratch; the flag below then requires every part to
                // be placed and at least one part to exist.
                DoLayout();

                // alle Teile gesetzt: auswerten lassen
                m_bCanEvaluate = m_Source.Count == 0 && m_Target.Count > 0;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Antwortzeile und gemischte Teile neu in Zeilen verteilen
        /// </summary>
        private void DoLayout()
        {
            FillHost(aHostTarget, m_Target);
            FillHost(aHostSource, m_Source);
        }

        private void FillHost(CMyStackLayout aHost, List<ButtonStateControl_Unscramble> aItems)
        {
            // alte Zeilen leeren, damit die Buttons frei werden
            foreach (View aRow in aHost.Children)
            {
                // Rows are emptied before removal so that each button is free to be added to a new
                // row.
                if (aRow is CMyStackLayout)
                    ((CMyStackLayout)aRow).Children.Clear();
            }
            aHost.Children.Clear();

            CMyStackLayout aCurRow = null;
            int nUsed = 0;
            for (int i = 0; i < aItems.Count; i++)
            {
                // Word mode costs text length plus 2 per button against 28; for words of 10, 8 and
                // 9 characters the costs are 12, 10 and 11, so the third word starts a new row at
                // 22+11=33.
                int nSize = m_nMode == 1 ? aItems[i].aButton.Text.Length + 2 : 1;
                int nMax = m_nMode == 1 ? ROW_CHARS : ROW_LETTERS;
                // A button is always placed even if it alone exceeds the budget, because a row
                // only breaks when it already holds something.
                if (aCurRow == null || (nUsed > 0 && nUsed + nSize > nMax))
                {
                    aCurRow = new CMyStackLayout();
                    aCurRow.Orientation = StackOrientation.Horizontal;
                    aCurRow.HorizontalOptions = LayoutOptions.Center;
                    aCurRow.Spacing = m_nMode == 1 ? 5 : 2;
                    aHost.Children.Add(aCurRow);
                    nUsed = 0;
                }
                aCurRow.Children.Add(aItems[i]);
                nUsed += nSize;
            }
        }

        private string GetJoinedText(List<ButtonStateControl_Unscramble> aItems)
        {
            // Used for both the shuffle check and the evaluation, so its separator must match the
            // one used to join the solution in Evaluate.
            return string.Join(m_nMode == 1 ? " " : "", aItems.Select(x => x.aButton.Text));
        }

        #endregion
    }
}
