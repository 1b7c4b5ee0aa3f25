/*
 * Tests the app end to end on a TestPhone: the demo product is installed once, and each test runs
 * on its own copy of that data folder, opens the product and selects a page. Text commands (tap,
 * toggle, type, back, wait) drive the app, and each returns a dump of the screen that
 * Assert.Contains checks. Helpers read or change the app's data through OnMain and return what the
 * lambda gives back. A card keeps one state string per mode. The tests use index 0 for warm-up, 1
 * for training and 2 for battle, with "0" meaning open, "1" answered wrong and "2" known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VTA_UserControl;
using Xamarin.Forms;
using Xunit;

namespace VTA.Tests
{
    /// <summary>Open a product and select pages, choose the mode, run the exercises (warm-up, yes/no, gap, unscramble, MC), results, pause and statistics; then the rules they rest on.</summary>
    public class LearningTests
    {
        /// <summary>The demo installed once through the app's own install code; each test starts on a copy of that data folder.</summary>
        private static readonly Lazy<string> s_DemoDir = new Lazy<string>(() =>
        {
            // The first test to need the demo installs it, and the Lazy keeps the result for the
            // rest. The phone is disposed after the install and only its data folder path is kept,
            // so each later copy depends on everything the install left on disk.
            using (TestPhone aFirst = TestPhone.WithServer())
            {
                aFirst.Install("vta_en_kl5_demo");
                return aFirst.DataDir;
            }
        });

        /// <summary>The app started on the installed demo, the product opened and one page selected (page 10: 6 cards).</summary>
        private static TestPhone OpenDemo(string sPage = "Seite 10")
        {
            // Each test gets a fresh folder so that states saved by one test never reach another;
            // the demo folder is only read.
            string sDir = TestPhone.NewDataDir();
            foreach (string sFile in Directory.GetFiles(s_DemoDir.Value, "*", SearchOption.AllDirectories))
            {
                // GetRelativePath keeps the subfolder layout, so a file at a/b under the demo
                // folder lands at a/b under the new folder.
                string sTo = Path.Combine(sDir, Path.GetRelativePath(s_DemoDir.Value, sFile));
                // GetFiles returns only files, so each target folder is created here; a demo
                // folder with no files in it is not copied.
                Directory.CreateDirectory(Path.GetDirectoryName(sTo));
                // File.Copy without overwrite throws if the target already exists, so this needs
                // the new folder to hold none of these files.
                File.Copy(sFile, sTo);
            }
            // The app starts on the copied folder. Opening the product (aCard), then the unit,
            // then toggling the page must happen in this order, and the waits give the app time to
            // settle between steps.
            TestPhone aPhone = TestPhone.WithServer(sDir);
            aPhone.Run("wait 1500");
            aPhone.Run("tap aCard");
            aPhone.Run("wait 800");
            aPhone.Run("tap Unit 1: Hello!");
            // The default "Seite 10" selects the 6 cards that the tests below count on; one test
            // passes "Seite 11" instead.
            aPhone.Run("toggle " + sPage);
            return aPhone;
        }

        /// <summary>
        /// Gives the state for nMode of every selected card in list order; callers count the values
        /// or check all of them, not their order.
        /// </summary>
        private static string[] States(TestPhone aPhone, int nMode) =>
            aPhone.OnMain(() => App.DataProvider.ProductData.UserDataListSelected.Select(u => u.sState[nMode]).ToArray());

        /// <summary>The answer (target text) of a card.</summary>
        private static string Target(string sID) =>
            App.DataProvider.DataPool[Convert.ToInt32(App.DataProvider.ProductData.GetItemByID(sID).m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText;

        /// <summary>The saved state (ST[nMode]) of the selected card with this answer.</summary>
        private static string State(TestPhone aPhone, int nMode, string sTarget) =>
            aPhone.OnMain(() => App.DataProvider.ProductData.UserDataListSelected.First(u => Target(u.sID) == sTarget).sState[nMode]);

        /// <summary>As if the selected cards had been answered in mode nMode: the cards with these answers still open ("0"), the others known ("2").</summary>
        private static void SetOpen(TestPhone aPhone, int nMode, params string[] aOpen) =>
            aPhone.OnMain(() =>
            {
                // A card counts as open when its answer text is in aOpen, so cards that share an
                // answer change together. With no answers given, every selected card becomes
                // known.
                App.DataProvider.ProductData.UserDataListSelected.ForEach(u => u.sState[nMode] = aOpen.Contains(Target(u.sID)) ? "0" : "2");
                // Writes the changed states to the saved selected-cards data, where Saved and the
                // app's loading code read them back.
                App.DataProvider.ProductData.SaveUserDataSelected();
            });

        /// <summary>The state ST[nMode] of a card as saved in the user data (the selected cards or all cards of the product).</summary>
        private static string Saved(TestPhone aPhone, UserDataSaveMode eList, int nMode, string sTarget) =>
            aPhone.OnMain(() => App.DataProvider.UserData.LoadUserData<List<CUserDataListObj>>(-1, eList).First(u => Target(u.sID) == sTarget).sState[nMode]);

        /// <summary>The exercise mode (LEM) as the app reads it back at its next start.</summary>
        private static int SavedExecMode(TestPhone aPhone) =>
            aPhone.OnMain(() => App.DataProvider.UserData.LoadUserData<CProductSettingsData>(-1, UserDataSaveMode.ProductSettingsData).nLastExecMode);

        /// <summary>
        /// Walks the logical tree depth first, with the element itself first, so any Entry nested
        /// in a control can be found.
        /// </summary>
        private static IEnumerable<Element> Descendants(Element aElement) =>
            new[] { aElement }.Concat(aElement.LogicalChildren.SelectMany(Descendants));

        /// <summary>The product's allowedExecTypes (read when the exercise page opens; battle needs "3"), e.g. "1,3": battle has only the gap exercise;
        /// with bNoGap the menu's gap switch is off, so "1,3,5" gives MC only.</summary>
        private static void AllowOnly(TestPhone aPhone, string sTypes, bool bNoGap = false) =>
            aPhone.OnMain(() =>
            {
                // Changes the product metadata in memory only. It must run before aBtnBattle is
                // tapped, since the exercise page reads it when it opens.
                App.DataProvider.PackageMetaData.PackageMetaData.m_NewMetaData.allowedExecTypes = sTypes;
                // The flag is inverted: bNoGap true turns the gap switch off.
                App.DataProvider.UserData.ProductSettingsData.bWithGapExec = !bNoGap;
            });

        /// <summary>
        /// Checks the content page after one page is selected, that the selection survives leaving
        /// and reopening the product, and that user data reloaded in the background never shows
        /// null settings.
        /// </summary>
        [Fact]
        public void OpenProduct_SelectPage_CountAndSelectionKept()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                // A short wait serves only to fetch the current screen dump.
                string sScreen = aPhone.Run("wait 10");
                Assert.Contains("CMyLabel aLabelCardsCount \"6\"", sScreen);
                Assert.Contains("CMyLabel \"Seite 11\"", sScreen);
                Assert.Contains("CMyLabel \"0 von 6 Karten gewusst\"", sScreen);
                // 12 cards in all, 6 of them selected by the toggled page.
                Assert.Contains("CMyLabel \"0 von 12 Karten gewusst       6 Karten ausgewählt\"", sScreen);
                // The start button is enabled once at least one card is selected.
                Assert.DoesNotContain("aBtnStartTraining [tap] (disabled)", sScreen);
                Assert.Equal(6, States(aPhone, 0).Length);

                // back to MyProducts and open again: the selection is kept
                aPhone.Run("back");
                // Back from the content page returns to the product list.
                Assert.Contains("VTA_MyProductsPage", aPhone.Run("wait 300"));
                aPhone.Run("tap aCard");
                Assert.Contains("CMyLabel aLabelCardsCount \"6\"", aPhone.Run("wait 800"));

                // the first start asks for the mode
                Assert.Contains("aBtnBattle", aPhone.Run("tap aBtnStartTraining"));
                Assert.DoesNotContain("[app error]", sScreen);

                // opening a product loads its other direction in the background, which reloads the user data: it stays readable meanwhile
                CUserData aUserData = aPhone.OnMain(() => App.DataProvider.UserData);
                // Reloads the settings and overview data 100 times on another thread to widen the
                // window in which a half-done reload could be seen.
                System.Threading.Tasks.Task aReload = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 100; i++) { aUserData.LoadProductSettingsData(); aUserData.LoadOverviewData(); }
                });
                bool bGone = false;
                // Polls without pause until the task ends; with |=, one null seen at any moment
                // keeps bGone true.
                while (!aReload.IsCompleted)
                    bGone |= aUserData.ProductSettingsData == null || aUserData.OverviewData == null;
                Assert.False(bGone);
            }
        }

        /// <summary>
        /// Runs warm-up through every card and checks the result page, the saved mode and that the
        /// result button moves on to training.
        /// </summary>
        [Fact]
        public void WarmUp_FlipsAllCards_ThenResultOffersTraining()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                aPhone.Run("tap aBtnStartTraining");
                string sScreen = aPhone.Run("tap aBtnWarmUp");
                Assert.Contains("CMyLabel aText \"Aufwärmen\"", sScreen);
                // The first card's front shows first, and its audio plays at once.
                Assert.Contains("aTextSource_Front \"der Hund\"", sScreen);
                Assert.Contains("[audio] played", sScreen);
                // A tap turns the card, showing the back with the answer.
                Assert.Contains("\"the dog\"", aPhone.Run("tap aGridCard"));
                // The tap above turned the first card; with turn and next alternating, 2 × 6 − 1 =
                // 11 taps in all turn the sixth card and reach the result.
                for (int i = 1; i < 11; i++)
                    sScreen = aPhone.Run("tap aGridCard");
                Assert.Contains("CMyLabel aCardsCount \"6 von 6 Karten\"", sScreen);
                Assert.Contains("VTA_ResultPage m_ResultScreen", sScreen);
                Assert.Contains("\"Wiederholen\"", sScreen);
                // Warm-up is saved as mode 0, and it marks every card it showed as known.
                Assert.Equal(0, SavedExecMode(aPhone));
                Assert.All(States(aPhone, 0), s => Assert.Equal("2", s));

                // the next mode, kept for the next start
                sScreen = aPhone.Run("tap aBtnAction");
                Assert.Contains("CMyLabel aText \"Training\"", sScreen);
                Assert.Contains("aBtnShowSolution", sScreen);
                Assert.Equal(1, SavedExecMode(aPhone));
            }
        }

        /// <summary>
        /// Both speaker buttons play sound until the exercise audio setting is turned off.
        /// </summary>
        [Fact]
        public void WarmUp_SpeakerButtonsPlayFrontAndBack_NotWithAudioOff()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                aPhone.Run("tap aBtnStartTraining");
                aPhone.Run("tap aBtnWarmUp");
                Assert.Contains("[audio] played", aPhone.Run("tap aBtnAudio_Front"));
                aPhone.Run("tap aGridCard");
                Assert.Contains("[audio] played", aPhone.Run("tap aBtnAudio"));
                // Changes the setting directly, without the menu; after that no audio line appears
                // in the dump.
                aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.bExecAudioOn = false);
                Assert.DoesNotContain("[audio]", aPhone.Run("tap aBtnAudio"));
            }
        }

        /// <summary>
        /// In training the yes/no buttons appear only after the solution is shown; one card known
        /// and one not are saved and counted in the statistics.
        /// </summary>
        [Fact]
        public void Training_YesNoAfterReveal_SavedAndShownInStatistics()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                aPhone.Run("tap aBtnStartTraining");
                aPhone.Run("tap aBtnTraining");
                // Showing the solution brings the yes/no control.
                string sScreen = aPhone.Run("tap aBtnShowSolution");
                Assert.Contains("ExecControl_YesNo", sScreen);
                Assert.Contains("\"Gewusst\"", sScreen);
                // OK saves the card as known ("2"); NOK, two steps on, saves the next one as wrong
                // ("1"). The waits let the next card appear.
                aPhone.Run("tap aBtnOK");
                aPhone.Run("wait 300");
                aPhone.Run("tap aBtnShowSolution");
                aPhone.Run("tap aBtnNOK");
                aPhone.Run("wait 300");
                string[] aStates = States(aPhone, 1);
                // Exactly one card is known and one wrong; the other four stay untouched.
                Assert.Equal(1, aStates.Count(s => s == "2"));
                Assert.Equal(1, aStates.Count(s => s == "1"));

                // header close -> statistics: training progress of the selected cards
                sScreen = aPhone.Run("tap aBtnClose");
                // The statistics show one label per mode; the training label counts the 1 known
                // card, and another still shows 0.
                Assert.Contains("VTA_StatisticsPage", sScreen);
                Assert.Contains("CMyLabel aCardsCount \"1 von 6 Karten\"", sScreen);
                Assert.Contains("CMyLabel aCardsCount \"0 von 6 Karten\"", sScreen);

                // continue learning goes back to the exercise
                Assert.Contains("VTA_ExecPage", aPhone.Run("tap aBtnAction"));
            }
        }

        /// <summary>
        /// Battle draws its exercise at random, so the test answers right whichever control appears
        /// and then checks that only the battle state changed.
        /// </summary>
        [Fact]
        public void Battle_DrawsAnExercise_RightAnswerIsSavedForBattle()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                // the menu's "gap exercise" switch off: battle draws among yes/no, unscramble and MC
                aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.bWithGapExec = false);
                aPhone.Run("tap aBtnStartTraining");
                string sScreen = aPhone.Run("tap aBtnBattle");
                Assert.Contains("CMyLabel aText \"Abfrage\"", sScreen);
                Assert.Contains("aTextSource_Front \"der Hund\"", sScreen);
                // Each branch answers "the dog" correctly in that exercise's own way.
                if (sScreen.Contains("ExecControl_MC"))
                {
                    Assert.Contains("theText \"the dog\"", sScreen);
                    aPhone.Run("tap the dog");
                }
                else if (sScreen.Contains("ButtonStateControl_Unscramble"))
                {
                    // Unscramble parts are letters here, and the space between the words is no
                    // part.
                    foreach (string sPart in new[] { "t", "h", "e", "d", "o", "g" })
                        aPhone.Run("tap " + sPart);
                }
                else
                {
                    // With gap switched off, the remaining choice is yes/no.
                    Assert.Contains("aBtnShowSolution", sScreen);
                    aPhone.Run("tap aBtnShowSolution");
                    aPhone.Run("tap aBtnOK");
                }
                sScreen = aPhone.Run("wait 500");
                Assert.Contains("CMyLabel aCardsCount \"1 von 6 Karten\"", sScreen);
                // Just one battle state has left "0", and it is "2"; the other five cards are
                // still open.
                Assert.Equal(new[] { "2" }, States(aPhone, 2).Where(s => s != "0").ToArray());
            }
        }

        [Fact]
        public void Battle_Gap_TypedAnswerShownAndConfirmed_ResultLeadsToStatistics()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                // Only dog and cat are open in battle, so the battle asks them in that order and
                // the other four already count as known.
                AllowOnly(aPhone, "1,3");
                SetOpen(aPhone, 2, "the dog", "the cat");
                aPhone.Run("tap aBtnStartTraining");
                string sScreen = aPhone.Run("tap aBtnBattle");
                Assert.Contains("ExecControl_Gap", sScreen);
                Assert.Contains("aTextSource_Front \"der Hund\"", sScreen);
                Assert.Contains("CMyEntry \"", sScreen);

                // the typed answer is compared and shown on the turned card; the user confirms it
                sScreen = aPhone.Run("type aGridContent the dog");
                Assert.Contains("aTextTarget \"the dog\"", sScreen);
                Assert.DoesNotContain("CMyEntry \"", sScreen);
                Assert.Contains("\"Nicht gewusst\"", sScreen);
                aPhone.Run("tap aBtnOK");
                sScreen = aPhone.Run("wait 300");
                Assert.Equal("2", State(aPhone, 2, "the dog"));
                Assert.Contains("aTextSource_Front \"die Katze\"", sScreen);

                // "I don't know": only "not known" is left, the card is saved as wrong and asked again at once as unscramble
                sScreen = aPhone.Run("tap Weiß ich nicht");
                Assert.Contains("aBtnOK [tap] (disabled)", sScreen);
                aPhone.Run("tap aBtnNOK");
                sScreen = aPhone.Run("wait 300");
                Assert.Equal("1", State(aPhone, 2, "the cat"));
                Assert.Contains("aTextSource_Front \"die Katze\"", sScreen);
                // aHostSource in the dump marks the unscramble control.
                Assert.Contains("aHostSource", sScreen);
                // "the cat" has two "t" tiles, so the second one is tapped as "t #2".
                foreach (string sPart in new[] { "t", "h", "e", "c", "a", "t #2" })
                    aPhone.Run("tap " + sPart);
                aPhone.Run("wait 300");
                // A right unscramble turns the wrong state "1" into "2".
                Assert.Equal("2", State(aPhone, 2, "the cat"));

                // all cards known in battle: the result leads to the statistics
                sScreen = aPhone.Run("tap aGridCard");
                Assert.Contains("VTA_ResultPage m_ResultScreen", sScreen);
                Assert.DoesNotContain("Wiederholen", sScreen);
                sScreen = aPhone.Run("tap aBtnAction");
                Assert.Contains("VTA_StatisticsPage", sScreen);
                Assert.Contains("CMyLabel aCardsCount \"6 von 6 Karten\"", sScreen);
                Assert.DoesNotContain("[app error]", sScreen);
            }
        }

        /// <summary>
        /// Statistics before any exercise offer Start, which opens the mode choice; once every
        /// battle card is known they offer content selection or a repeat that reopens all cards.
        /// </summary>
        [Fact]
        public void Statistics_StartFirst_ThenSelectContentAndRepeatWhenAllKnown()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                string sScreen = aPhone.Run("tap aBtnStats");
                Assert.Contains("CMyLabel aCardsCount \"0 von 6 Karten\"", sScreen);
                Assert.Contains("theText \"Starten\"", sScreen);
                Assert.Contains("aBtnBattle", aPhone.Run("tap Starten"));

                // all selected cards known in battle: repeat or select other content
                aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.nLastExecMode = 2);
                SetOpen(aPhone, 2);
                aPhone.Run("back");
                sScreen = aPhone.Run("tap aBtnStats");
                Assert.Contains("CMyLabel aCardsCount \"6 von 6 Karten\"", sScreen);
                Assert.Contains("CMyLabel aLabelCaption \"Inhalte auswählen\"", aPhone.Run("tap aBtnSelectContent"));
                aPhone.Run("tap aBtnStats");
                // Repeat sets every battle state back to "0", both in memory and in the saved
                // selected-cards data.
                Assert.Contains("aBtnBattle", aPhone.Run("tap Wiederholen"));
                Assert.All(States(aPhone, 2), s => Assert.Equal("0", s));
                Assert.Equal("0", Saved(aPhone, UserDataSaveMode.ProductUserDataSelected, 2, "the dog"));
            }
        }

        /// <summary>
        /// Gap answers are judged letter by letter after spaces are normalised; Evaluate returns 1
        /// for right and 0 for wrong.
        /// </summary>
        [Fact]
        public void Rules_Gap_TypedAnswerRightOnlyWhenEveryLetterMatches()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                // Builds a gap control outside any page for the card with that answer, types the
                // text, fires Completed as the keyboard would, and returns the control's verdict.
                int Evaluate(string sTarget, string sTyped) => aPhone.OnMain(() =>
                {
                    ExecControl_Gap aGap = new ExecControl_Gap();
                    // Looks the card up in all the product's cards, not only the selected ones.
                    aGap.Initialize(App.DataProvider.ProductData.UserDataList.First(u => Target(u.sID) == sTarget).sID);
                    Entry aEntry = Descendants(aGap).OfType<Entry>().First();
                    aEntry.Text = sTyped;
                    aEntry.SendCompleted();
                    return aGap.Evaluate();
                });

                Assert.Equal(1, Evaluate("the dog", "the dog"));
                // Leading, trailing and repeated spaces do not count.
                Assert.Equal(1, Evaluate("the dog", "  the   dog "));
                // An acute accent is accepted in place of the apostrophe.
                Assert.Equal(1, Evaluate("What's your name?", "What´s your name?"));
                // Case counts: a capital T makes the answer wrong.
                Assert.Equal(0, Evaluate("the dog", "The dog"));
                Assert.Equal(0, Evaluate("the dog", "the dg"));
                // One extra letter, a missing letter or a missing word each makes it wrong.
                Assert.Equal(0, Evaluate("the dog", "the dogs"));
                Assert.Equal(0, Evaluate("the dog", "the"));
                Assert.Equal(0, Evaluate("the dog", "the cat"));
            }
        }

        /// <summary>
        /// With two open cards, a wrong card comes back after the other one; each answer is saved
        /// at once to both user-data lists and touches only the training state.
        /// </summary>
        [Fact]
        public void Rules_Training_OpenCardsFirst_WrongCardComesBack_StateSavedForTrainingOnly()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                SetOpen(aPhone, 1, "the dog", "the cat");
                aPhone.Run("tap aBtnStartTraining");
                Assert.Contains("aTextSource_Front \"der Hund\"", aPhone.Run("tap aBtnTraining"));
                aPhone.Run("tap aBtnShowSolution");
                // NOK on "der Hund" moves to "die Katze", and the dog's "1" is already saved in
                // both lists before the exercise ends.
                aPhone.Run("tap aBtnNOK");
                Assert.Contains("aTextSource_Front \"die Katze\"", aPhone.Run("wait 300"));
                Assert.Equal("1", Saved(aPhone, UserDataSaveMode.ProductUserDataSelected, 1, "the dog"));
                Assert.Equal("1", Saved(aPhone, UserDataSaveMode.ProductUserDataAll, 1, "the dog"));
                aPhone.Run("tap aBtnShowSolution");
                aPhone.Run("tap aBtnOK");
                // The wrong card is asked again once the other open card is done.
                Assert.Contains("aTextSource_Front \"der Hund\"", aPhone.Run("wait 300"));
                aPhone.Run("tap aBtnShowSolution");
                aPhone.Run("tap aBtnOK");
                Assert.Contains("VTA_ResultPage", aPhone.Run("wait 300"));

                // After the result both cards are known in training, while the dog's warm-up and
                // battle states are still "0".
                foreach (UserDataSaveMode eList in new[] { UserDataSaveMode.ProductUserDataSelected, UserDataSaveMode.ProductUserDataAll })
                {
                    Assert.Equal("2", Saved(aPhone, eList, 1, "the dog"));
                    Assert.Equal("2", Saved(aPhone, eList, 1, "the cat"));
                    Assert.Equal("0", Saved(aPhone, eList, 0, "the dog"));
                    Assert.Equal("0", Saved(aPhone, eList, 2, "the dog"));
                }
            }
        }

        /// <summary>
        /// A card answered wrong in MC is asked again at once as unscramble; a second wrong answer
        /// shows the solution, and the card returns as MC only after the other open cards.
        /// </summary>
        [Fact]
        public void Rules_Battle_WrongAnswerAskedAgainOnceAsUnscramble_ThenComesBackAfterTheOpenCards()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                // MC only, with the gap switch off.
                AllowOnly(aPhone, "1,3,5", true);
                SetOpen(aPhone, 2, "the dog", "the cat");
                aPhone.Run("tap aBtnStartTraining");
                string sScreen = aPhone.Run("tap aBtnBattle");
                Assert.Contains("ExecControl_MC", sScreen);
                // Taps whichever wrong option is on screen; First throws if none of the three is
                // shown.
                string sWrong = new[] { "the cat", "the bird", "the horse" }.First(s => sScreen.Contains("theText \"" + s + "\""));
                aPhone.Run("tap " + sWrong);
                Assert.Equal("1", State(aPhone, 2, "the dog"));

                // the same card at once as unscramble (letters: fewer than 4 words); wrong again: no third try
                sScreen = aPhone.Run("tap aGridCard");
                Assert.Contains("aTextSource_Front \"der Hund\"", sScreen);
                Assert.Contains("aHostSource", sScreen);
                // Letters in the wrong order ("dog" before "the") make the unscramble wrong: the
                // solution is shown and the state stays "1".
                foreach (string sPart in new[] { "d", "o", "g", "t", "h", "e" })
                    sScreen = aPhone.Run("tap " + sPart);
                Assert.Contains("aLabelSolution \"the dog\"", sScreen);
                Assert.Equal("1", State(aPhone, 2, "the dog"));

                // The open cat comes next and is answered right; then the dog comes back as MC.
                sScreen = aPhone.Run("tap aGridCard");
                Assert.Contains("aTextSource_Front \"die Katze\"", sScreen);
                aPhone.Run("tap the cat");
                Assert.Equal("2", State(aPhone, 2, "the cat"));
                sScreen = aPhone.Run("tap aGridCard");
                Assert.Contains("aTextSource_Front \"der Hund\"", sScreen);
                Assert.Contains("ExecControl_MC", sScreen);
            }
        }

        /// <summary>
        /// Answers of up to three words are split into letters, and a retry falls back to yes/no if
        /// there would be more than ten parts or the answer has a "/"; answers of four or more
        /// words are split into words.
        /// </summary>
        [Fact]
        public void Rules_Unscramble_WrongAnswerRetriedAsUnscramble_NotWithSlashOrMoreThanTenParts()
        {
            using (TestPhone aPhone = OpenDemo("Seite 11"))
            {
                // a battle of MC only; each card answered wrong is asked again at once, as unscramble where the answer allows it
                AllowOnly(aPhone, "1,3,5", true);
                SetOpen(aPhone, 2, "the classroom", "the book", "I am eleven years old.");
                aPhone.Run("tap aBtnStartTraining");
                aPhone.Run("tap aBtnBattle");
                // Replaces the book's answer text in the data pool so that it holds a "/".
                aPhone.OnMain(() =>
                {
                    CProductItemsListObj aBook = App.DataProvider.ProductData.GetItemByID(App.DataProvider.ProductData.UserDataList.First(u => Target(u.sID) == "the book").sID);
                    App.DataProvider.DataPool[Convert.ToInt32(aBook.m_Target.m_CorrectAnswers[0].sWordOrStimulus)] = new CProductDatapoolItem { sText = "the book / the books" };
                });

                // "the classroom": 12 letters; "the book / the books": a "/" -> yes/no instead
                foreach (string[] aCard in new[] { new[] { "das Klassenzimmer", "the kitchen" }, new[] { "das Buch", "the pen" } })
                {
                    // Taps the wrong MC option given as the card's second entry, e.g. "the
                    // kitchen" for "das Klassenzimmer".
                    aPhone.Run("tap " + aCard[1]);
                    // "the classroom" would make 12 letter parts and the book's answer has a "/",
                    // so each retry shows yes/no instead of unscramble.
                    string sRetry = aPhone.Run("tap aGridCard");
                    Assert.Contains("aTextSource_Front \"" + aCard[0] + "\"", sRetry);
                    Assert.Contains("aBtnShowSolution", sRetry);
                    aPhone.Run("tap aBtnShowSolution");
                    aPhone.Run("tap aBtnNOK");
                    aPhone.Run("wait 300");
                }

                // 4 words and more: the words are the parts, without the full stop
                aPhone.Run("tap I have eleven brothers.");
                string sScreen = aPhone.Run("tap aGridCard");
                Assert.Contains("aTextSource_Front \"Ich bin elf Jahre alt.\"", sScreen);
                Assert.Contains("aHostSource", sScreen);
                foreach (string sPart in new[] { "I", "am", "eleven", "years", "old" })
                    Assert.Contains("theText \"" + sPart + "\"", sScreen);
                // The closing full stop becomes no part of its own.
                Assert.DoesNotContain("theText \".\"", sScreen);
            }
        }

        /// <summary>
        /// When a card has no distractors of its own, MC borrows answers of other cards that
        /// resemble its answer.
        /// </summary>
        [Fact]
        public void Rules_MC_CardWithoutDistractors_TakesTwoLikeAnswersOfOtherCards()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                // a battle of MC only; "the house" has no distractors of its own
                AllowOnly(aPhone, "1,3,5", true);
                SetOpen(aPhone, 2, "the house");
                // Empties the house card's own distractor list on the product item.
                aPhone.OnMain(() => App.DataProvider.ProductData.GetItemByID(App.DataProvider.ProductData.UserDataListSelected.First(u => Target(u.sID) == "the house").sID).m_Target.m_Distractors.Clear());
                aPhone.Run("tap aBtnStartTraining");
                string sScreen = aPhone.Run("tap aBtnBattle");

                // answers of the cards up to its page, as long +-2, 3 letters different, as many words: "the cat", "the friend"
                // (not "the dog", "the school": 2 letters different; not "Hello! How are you?": too long)
                Assert.Contains("aTextSource_Front \"das Haus\"", sScreen);
                // "the house" has 9 characters; "the cat" has 7 and "the friend" 10, so both fit
                // within 9 ± 2, and both have two words.
                foreach (string sAnswer in new[] { "the house", "the cat", "the friend" })
                    Assert.Contains("theText \"" + sAnswer + "\"", sScreen);
            }
        }

        /// <summary>
        /// Back during an exercise opens the pause screen; continue hides it, abort returns to
        /// content selection, and a later start goes straight into the chosen mode.
        /// </summary>
        [Fact]
        public void BackPauses_ContinueHides_AbortGoesToContentSelection()
        {
            using (TestPhone aPhone = OpenDemo())
            {
                aPhone.Run("tap aBtnStartTraining");
                aPhone.Run("tap aBtnTraining");
                // Back does not leave the exercise page; it shows the pause overlay on top of it.
                string sScreen = aPhone.Run("back");
                Assert.Contains("VTA_PausePage m_PauseScreen", sScreen);
                Assert.DoesNotContain("VTA_PausePage", aPhone.Run("tap aBtnContinue"));
                Assert.Contains("VTA_PausePage", aPhone.Run("back"));
                // Abort is checked both in the dump and in the navigation helper's current page
                // type.
                aPhone.Run("tap aBtnAbort");
                sScreen = aPhone.Run("wait 300");
                Assert.Contains("CMyLabel aLabelCaption \"Inhalte auswählen\"", sScreen);
                Assert.Equal(PageType.VTA_ContentSelectionPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));

                // rule: with a mode chosen and the selection unchanged, Start goes straight to the exercise in that mode
                sScreen = aPhone.Run("tap aBtnStartTraining");
                // Training was chosen earlier in this test, so Start skips the mode choice.
                Assert.Contains("VTA_ExecPage", sScreen);
                Assert.Contains("CMyLabel aText \"Training\"", sScreen);
            }
        }
    }
}
