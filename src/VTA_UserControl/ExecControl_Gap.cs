using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TouchTracking;
using VTA;


namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExecControl_Gap : ExecControl_Base
    {

        string m_sID;
        int m_nEvals;
        Color m_aWhite = App.GetResColor("VTA_White");
        Color m_aBlack = App.GetResColor("VTA_Black");
        string[] m_StringsNotEval = { ".", ";", ",", ":", "/", "\\", "=", "+", "-", "(", ")", "[", "]", "m.", "f.", "adj.", "sb.", "sth.", "jdn.", "etw.", "jdm.", "ugs.", "e.g.", "ft.", "p.a.", "(n)", "(a)", "sb.'s", "sb.´s", "pl ", "pl.", "inf.", "adv.", "qc", "qn", "fam.", "infml" };
        /// <summary>
        /// Stays -1 until the OK or NOK button is pressed. From then on Evaluate returns this value
        /// without checking the input again.
        /// </summary>
        int m_nEvalState = -1; // 0=NOK, 1=OK
        bool b;


        public ExecControl_Gap()
        {
            try
            {
                InitializeComponent();
                // Evaluation stays blocked until SetCanEval runs, after the learner finishes input
                // or skips.
                m_bCanEvaluate = false;
            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }
        }

        public override void Initialize(string sID)
        {
            try
            {
                m_sID = sID;
                // A null or empty ID prepares nothing, so the grid keeps only its own children.
                if (!(string.IsNullOrEmpty(m_sID)))
                {
                    CProductItemsListObj aItemObj = App.DataProvider.ProductData.GetItemByID(m_sID);
                    // The first correct answer's sWordOrStimulus must hold a numeric index into
                    // DataPool, and that entry's sText becomes the expected answer. A non-numeric
                    // value throws, goes to HandleError and leaves the gap unprepared.
                    DoPrepareInputGap(App.DataProvider.DataPool[Convert.ToInt32(aItemObj.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText);
                }
            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }
        }

        public override bool CanEvaluate()
        {
            return m_bCanEvaluate;
        }

        public override int Evaluate()
        {

            int nRet = (int)eExecEvalutions.eEval_NOK;

            // Once a button has fixed the state, that state wins and the display is not touched
            // again.
            if (m_nEvalState > -1)
            {
                return m_nEvalState;
            }

            try
            {

                aFrame.BackgroundColor = m_aWhite;
                aFrame.BorderColor = m_aWhite;

                // Children[0] is the entry and Children[1] the result label, in the order
                // DoPrepareInputGap inserts them. Swapping their visibility replaces the input
                // with the coloured result.
                aGridContent.Children[0].IsVisible = false;
                aGridContent.Children[1].IsVisible = true;
                aGridContent.Children[1].Opacity = 1;

            
                // Any count above zero stops TouchEffect_TouchAction from refocusing the entry.
                m_nEvals++;

            
                // If an exception occurs, nRet stays NOK.
                nRet = EvaluateInputGap() ? (int)eExecEvalutions.eEval_OK : (int)eExecEvalutions.eEval_NOK;
            }

            catch (Exception ex)
            {
                App.HandleError( ex );
            }

            return nRet;
        }


        /// <summary>
        /// Returns the position of the first array entry that occurs at all, checked in array
        /// order. This is not the smallest position in sInput: "a-b.c" with { ".", "-" } gives 3,
        /// not 1. It returns -1 when nothing matches or the array is empty.
        /// </summary>
        int IndexOfAnyString(string sInput, string[] arrToFind)
        {
            int nRet = -1;
            try
            {
                for (int n = 0; n < arrToFind.Length; n++)
                {
                    nRet = sInput.IndexOf(arrToFind[n]);
                    if (nRet > -1)
                    {
                        return nRet;
                    } // if
                } // for
            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }

            return nRet;
        }

        void DoPrepareInputGap(string sOrgText)
        {
            try
            {

                // Resets the counter so taps focus the entry again.
                m_nEvals = 0;

                CMyLabel aTestLabel = new CMyLabel();
                aTestLabel.HorizontalOptions = LayoutOptions.Fill;
                aTestLabel.VerticalOptions = LayoutOptions.Center;
                aTestLabel.HorizontalTextAlignment = TextAlignment.Center;
                aTestLabel.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["ExecControl_Gap_MyFontStyle"];
                aTestLabel.TextColor = m_aBlack;
                aTestLabel.OrgText = sOrgText;
                var tgr = new TapGestureRecognizer();
                aTestLabel.GestureRecognizers.Add(tgr);

                // The label stays invisible and ignores touches until Evaluate reveals it.
                aTestLabel.Opacity = 0;
                aTestLabel.Text = "";
                aTestLabel.InputTransparent = true;
                aTestLabel.IsEnabled = false;

                // Insertion order matters. The label goes in at index 0 first, and the entry
                // inserted at index 0 below pushes it to index 1. All other code addresses the
                // entry as Children[0] and the label as Children[1].
                aGridContent.Children.Insert(0, aTestLabel);

                CMyEntry aAGapEntry = new CMyEntry() { Placeholder = "" };
                aGridContent.Children.Insert(0, aAGapEntry);
                // Both controls carry the expected text in OrgText, and EvaluateInputGap reads it
                // from the entry.
                aAGapEntry.OrgText = sOrgText;

                aAGapEntry.HorizontalOptions = LayoutOptions.Fill;
                aAGapEntry.VerticalOptions = LayoutOptions.Center;              
                aAGapEntry.HorizontalTextAlignment = TextAlignment.Center;
                aAGapEntry.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["ExecControl_Gap_MyFontStyle"];
                aAGapEntry.TextColor = m_aBlack;
                aAGapEntry.PlaceholderColor = m_aBlack;

                // Prediction and spell check are off, so the platform cannot alter the typed
                // answer before it is compared.
                aAGapEntry.Keyboard = Xamarin.Forms.Keyboard.Create(KeyboardFlags.None);
                aAGapEntry.IsTextPredictionEnabled = false;
                aAGapEntry.IsSpellCheckEnabled = false;

                aAGapEntry.Effects.Add(new ValleviaTintEffect.EntryPaddingEffect { bSet = false, bSetColors = true, BorderColor = App.GetResColor("VTA_Transparent") });

                aAGapEntry.Margin = new Thickness(0, 0, 0, 0);

                aAGapEntry.Focused += AGapEntry_Focused;
                aAGapEntry.Unfocused += AGapEntry_Unfocused;

                aAGapEntry.TextChanged += AGapEntry_TextChanged;
                aAGapEntry.Completed += AGapEntry_Completed;
                aAGapEntry.PropertyChanged += AGapEntry_PropertyChanged;


            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }
 
        }

        private void AGapEntry_Completed(object sender, EventArgs e)
        {
            // Editing ends first. Text that is only whitespace counts as empty and shows the
            // keyboard hint instead of evaluating.
            aGridContent.Children[0].Unfocus();
            if (!(string.IsNullOrEmpty(((CMyEntry)sender).Text)) && ((CMyEntry)sender).Text.Trim() != "")
            {
                SetCanEval();
            }
            else
            {
                aImageKeyboard.IsVisible = true;
                aFrame.BackgroundColor = App.GetResColor("VTA_Himmel");
            }
          
        }

        void SetCanEval()
        {
            try
            {
                aGridButtons.IsVisible = true;
                // The grid stops taking input, so the answer cannot be changed after evaluation.
                aGridContent.InputTransparent = true;
                // Evaluate renders the result at once and raises m_nEvals to at least one. Only
                // after that may the host evaluate.
                Evaluate();
                m_bCanEvaluate = true;
            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }
        }

        bool EvaluateInputGap()
        {
            // Splits on whitespace only when a plain space is present; otherwise the whole text is
            // one word, even if it contains tabs. Empty parts are dropped, so "a  b" gives ["a",
            // "b"] and an empty text gives an empty list.
            List<string> DoSplit(string sText)
            {
                string[] arrParts = { "" };
                if (sText.IndexOf(' ') > -1)
                {
                    arrParts = sText.Split();
                }
                else
                {
                    arrParts[0] = sText;
                }
                List<string> aParts = arrParts.ToList();
                for (int n = aParts.Count - 1; n >= 0; n--)
                {
                    aParts[n] = aParts[n].Trim();
                    if (string.IsNullOrEmpty(aParts[n]))
                    {
                        aParts.RemoveAt(n);
                    }
                } // for
                return aParts;
            }

            try
            {
                int nRet = 0;
                string sTargetLang = "uuu";
                // Empty input fails and leaves the label without a rendered result.
                if (string.IsNullOrEmpty(((CMyEntry)aGridContent.Children[0]).Text))
                {
                    return false;
                }
                CMyLabel aLbl = (CMyLabel)aGridContent.Children[1];
                List<string> aOrgList = DoSplit(((CMyEntry)aGridContent.Children[0]).OrgText);
                List<string> aList = DoSplit(((CMyEntry)aGridContent.Children[0]).Text.Trim());

                string sRetGreen = "";
                // Words are paired by position, and a missing word on either side is compared with
                // "". Each missing or extra word therefore adds its full length in errors.
                for (int n = 0; n < Math.Max(aList.Count, aOrgList.Count); n++)
                {
                    string sResGreen = "";
                    // "´" becomes "'" on both sides, so either form matches.
                    string sTarget = n < aOrgList.Count ? aOrgList[n].Replace("´", "'").Trim() : "";
                    string sInput = n < aList.Count ? (aList[n].Replace("  ", " ").Replace("\r", "").Replace("\n", "").Replace("´", "'").Trim()) : "";
                    int nResOrg = CompareLetters(sTarget, sInput, aLbl.FontSize, ref sResGreen, ref sTargetLang);
                    // Two spaces separate words in the rendered result.
                    sRetGreen += sResGreen + "  ";
                    nRet += nResOrg;
                } // for

                aLbl.FormattedText = CHtml2XamlConverter.Convert2Xaml($"<div>{sRetGreen.Trim()}</div>", aLbl);

                aBtnUnknown.IsEnabled = false;
                aBtnUnknown.Opacity = 0;
             
                // An error in any word makes the whole answer wrong.
                if (nRet > 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }

            return false;
        }

        private void AGapEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                char[] sCheck = { '\r', '\n' };
                string sText = e.NewTextValue.Replace("\r", "").Replace("\n", "");
                if (sText != "")
                {
                    ((CMyEntry)sender).MinimumWidthRequest = -1;
                }
                // Only CR or LF can make the cleaned text differ, so this branch means a line
                // break was typed or pasted. Writing the cleaned text back raises TextChanged
                // again with equal values, which takes the else branch and mirrors the text into
                // the label.
                if (sText != e.NewTextValue)
                {
                    ((CMyEntry)sender).Text = sText;

                    // A line break submits the answer, just as Completed does.
                    if (e.NewTextValue.IndexOfAny(sCheck) > -1)
                    {
                        aGridContent.Children[0].Unfocus();
                        SetCanEval();
                    } // if
                }
                else
                {
                    ((CMyLabel)aGridContent.Children[1]).Text = sText;
                    if (sText != "")
                    {
                        ((CMyLabel)aGridContent.Children[1]).MinimumWidthRequest = -1;
                    }

                }
            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }
        
        }

        void AGapEntry_Focused(object sender, FocusEventArgs e)
        {
            aImageKeyboard.IsVisible = false;
            aFrame.BackgroundColor = m_aWhite;
        }

        void AGapEntry_Unfocused(object sender, FocusEventArgs e)
        {
            if (string.IsNullOrEmpty(((CMyEntry)sender).Text))
            {
                aImageKeyboard.IsVisible = true;
                aFrame.BackgroundColor = App.GetResColor("VTA_Himmel");
            }
        }

        void AGapEntry_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // nichts zu tun: Text, Fokus und Eingabeende behandeln AGapEntry_TextChanged/_Focused/_Unfocused/_Completed
        }

        public async void TouchEffect_TouchAction(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            // Taps refocus the entry only before the first evaluation, and focus is set on
            // release.
            if (m_nEvals == 0)
            {
                if (args.Type == TouchActionType.Released)
                {
                    aGridContent.Children[0].Focus();
                }
            }
        }



        void aBtn_ButtonStateControlClicked(object sender)
        {

            try
            {

                // Skipping evaluates whatever has been typed, blocks the OK button and records the
                // skip as "productID#itemID".
                if (sender == aBtnUnknown)
                {
                    aBtnOK.IsEnabled = false;
                    aBtnUnknown.IsVisible = false;

                    aImageKeyboard.IsVisible = false;
                    aFrame.BackgroundColor = m_aWhite;

                    SetCanEval();
           
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_ExecGapSkipped, string.Format("{0}#{1}", App.DataProvider.CurrentProductID, m_sID));
                }
                else
                {
                    // Any button other than aBtnOK counts as NOK, and Evaluate returns this value
                    // from now on.
                    m_nEvalState = sender == aBtnOK ? (int)eExecEvalutions.eEval_OK : (int)eExecEvalutions.eEval_NOK;
                    m_bCanEvaluate = false;
                    m_bCanEvaluate = true;
 
                }

            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }

        }

        /// <summary>
        /// The placeholders are {0} colour, {1} size, {2} font face and {3} text.
        /// CHtml2XamlConverter turns this markup into formatted label text; matching characters use
        /// the bold form.
        /// </summary>
        const string SS_FORMAT = "<font color=\"{0}\" size=\"{1}\" face=\"{2}\">{3}</font>";
        const string SS_BOLD_FORMAT = "<b>" + SS_FORMAT + "</b>";

        static string GetResultColor(bool bCorrect)
        {

            Color col = bCorrect ? App.GetResColor("VTA_Blatt") : App.GetResColor("VTA_Feuer");
            // Components in 0..1 are scaled to 0..255, truncated and written as lowercase
            // "#rrggbb". For example, R=1, G=0.5, B=0 gives "#ff7f00".
            return $"#{(int)(col.R * 255):X02}{(int)(col.G * 255):X02}{(int)(col.B * 255):X02}".ToLower();

        }

        
        /// <summary>
        /// Compares one target word with one input word, writes coloured markup per character to
        /// sOut and returns the error count; 0 means the word is correct. sTargetLang is always
        /// overwritten with the current target language ID in lower case.
        /// </summary>
        static int CompareLetters(string sTarget, string sInput, double dblFontSize, ref string sOut, ref string sTargetLang)
        {

            try
            {
                string sSSNameRegular = (string)(OnPlatform<string>)Application.Current.Resources["CVSourceSansRegular"];
                string sSSNameBold = (string)(OnPlatform<string>)Application.Current.Resources["CVSourceSansBold"];

                int nErrors = 0;
                string sC = "";
                const string sPlaceholder = "_";
                sOut = "";

                sTargetLang = App.DataProvider.CurrentLangTargetID.ToLower();
                // For "ru", every 0xCC 0x81 byte pair is removed from the UTF-8 form of the
                // target, so the learner need not type it. The pair is zeroed and all zero bytes
                // are then filtered out, so a NUL character in the target is dropped as well.
                if (sTargetLang == "ru")
                {
                    byte[] data = Encoding.UTF8.GetBytes(sTarget);
                    for (int i = 0; i < data.Length - 1; i++)
                    {
                        if (data[i] == 0xCC && data[i + 1] == 0x81)
                        {
                            data[i + 0] = 0;
                            data[i + 1] = 0;
                        }
                    }
                    byte[] arr = data.Where(b => b != 0).ToArray();
                    sTarget = Encoding.UTF8.GetString(arr, 0, arr.Length);
                }


                // An exact match is shown fully bold in the correct colour with no errors. Case
                // differences fall through to the branches below.
                if (sTarget == sInput)
                {
                    sOut = String.Format(SS_BOLD_FORMAT, GetResultColor(true), dblFontSize, sSSNameBold, sTarget);
                }
                else
                {
                    // A positive value means the input is shorter than the target; a negative
                    // value means it is longer.
                    int nNumOfChars = sTarget.Length - sInput.Length;
                    if (nNumOfChars > 0)
                    {
                        int nPlaceholderCount = 0;
                        // sInput.Length is re-read on every pass because placeholders lengthen it.
                        // At most nNumOfChars insertions keep sInput no longer than sTarget, so
                        // Substring(n, 1) stays in range.
                        for (int n = 0; n < sInput.Length; n++)
                        {
                            sC = sInput[n].ToString();
                            // The comparison ignores case. A mismatch is treated as a missing
                            // letter: "_" is inserted at n, which shifts the typed letter right so
                            // it meets the next target letter. For target "house" and input
                            // "hose", "s" against "u" at n=2 inserts "_", then "s" and "e" match,
                            // giving "ho_se" with 1 error. Once the placeholders are used up,
                            // further mismatches show the typed letter in the error colour.
                            if (sC.ToLower() != sTarget.Substring(n, 1).ToLower())
                            {
                                nErrors++;
                                nPlaceholderCount++;
                                if (nPlaceholderCount <= nNumOfChars)
                                {
                                    sInput = sInput.Insert(n, sPlaceholder);
                                    sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sPlaceholder);
                                }
                                else
                                {
                                    sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sC);
                                }
                            }
                            else if (sC != sTarget.Substring(n, 1)) // ggf. case mismatch
                            {
                                // A difference in case only is coloured as wrong but is not
                                // counted in this branch. The other branches compare
                                // case-sensitively and do count it.
                                sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sC);
                            }
                            else
                            {
                                sOut += String.Format(SS_BOLD_FORMAT, GetResultColor(true), dblFontSize, sSSNameBold, sC);
                            }

                        } // for
                        // Letters still missing at the end are padded with "_", one error each.
                        // Target "house" with input "hou" appends "__" and gives 2 errors.
                        if (nPlaceholderCount < nNumOfChars)
                        {
                            for (int n = nPlaceholderCount; n < nPlaceholderCount + (nNumOfChars - nPlaceholderCount); n++)
                            {
                                sInput += sPlaceholder;
                                sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sPlaceholder);
                                nErrors++;
                            }
                        }
                    }
                    else if (nNumOfChars < 0)
                    {
                        // For a longer input the comparison is case-sensitive. A mismatch is
                        // treated as an extra letter: it is shown in the error colour, removed,
                        // and n is retried against the same target letter, up to the number of
                        // extra letters. Target "hose" with input "house" marks "u" and gives 1
                        // error. Since at most nNumOfChars letters are removed, sInput[n] stays in
                        // range.
                        nNumOfChars *= -1;
                        int nErrorCnt = 0;
                        int n = 0;
                        for (n = 0; n < sTarget.Length; n++)
                        {
                            sC = sInput[n].ToString();
                            if (sC != sTarget.Substring(n, 1))
                            {
                                nErrors++;
                                nErrorCnt++;
                                if (nErrorCnt <= nNumOfChars)
                                {
                                    sInput = sInput.Remove(n, 1);
                                    n--;
                                }
                                sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sC);
                            }
                            else
                            {
                                sOut += String.Format(SS_BOLD_FORMAT, GetResultColor(true), dblFontSize, sSSNameBold, sC);
                            }
                        }
                        if (nErrorCnt < nNumOfChars)
                        {
                            // Leftover letters are always taken from position n, because each
                            // removal shifts the rest left. Target "ho" with input "house" shows
                            // "use" as wrong, with 3 errors.
                            for (int k = n; k < n + (nNumOfChars - nErrorCnt); k++)
                            {
                                sC = sInput[n].ToString();
                                sInput = sInput.Remove(n, 1);
                                sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sC);
                                nErrors++;
                            }
                        }
                    }
                    else
                    {
                        // For equal lengths, positions are compared case-sensitively, with one
                        // error per differing letter.
                        for (int n = 0; n < sInput.Length; n++)
                        {
                            sC = sInput[n].ToString();
                            if (n < sTarget.Length && sC == sTarget.Substring(n, 1))
                            {
                                sOut += String.Format(SS_BOLD_FORMAT, GetResultColor(true), dblFontSize, sSSNameBold, sC);
                            }
                            else
                            {
                                sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sC);
                                nErrors++;
                            }
                        }
                    }
                    // A shorter input with no other error still counts one error.
                    if (nErrors == 0 && sInput.Length < sTarget.Length)
                    {
                        sOut += String.Format(SS_FORMAT, GetResultColor(false), dblFontSize, sSSNameRegular, sPlaceholder);
                        nErrors++;
                    }
                }
                return nErrors;

            }
            catch (Exception ex)
            {
                App.HandleError( ex );
            }


            // After an exception the word scores 0 errors, and sOut keeps what was built so far.
            return 0;

        }

    }


}
