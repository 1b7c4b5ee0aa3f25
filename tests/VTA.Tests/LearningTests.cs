using System;
using System.Linq;
using Xunit;

namespace VTA.Tests
{
    /// <summary>J10, J12-J16: open a product and select pages, choose the mode, run warm-up and training, results, pause and statistics.</summary>
    public class LearningTests
    {
        /// <summary>The demo installed, the app started again on it, the product opened and page 10 (6 cards) selected.</summary>
        private static TestPhone OpenDemoWithPage10()
        {
            string sDir;
            using (TestPhone aFirst = TestPhone.WithServer())
            {
                aFirst.Install("vta_en_kl5_demo");
                sDir = aFirst.DataDir;
            }
            TestPhone aPhone = TestPhone.WithServer(sDir);
            aPhone.Run("wait 1500");
            aPhone.Run("tap aCard");
            aPhone.Run("wait 800");
            aPhone.Run("tap Unit 1: Hello!");
            aPhone.Run("toggle Seite 10");
            return aPhone;
        }

        private static string[] States(TestPhone aPhone, int nMode) =>
            aPhone.OnMain(() => App.DataProvider.ProductData.UserDataListSelected.Select(u => u.sState[nMode]).ToArray());

        [Fact]
        public void J10_OpenProduct_SelectPage_CountAndSelectionKept()
        {
            using (TestPhone aPhone = OpenDemoWithPage10())
            {
                string sScreen = aPhone.Run("wait 10");
                Assert.Contains("CMyLabel aLabelCardsCount \"6\"", sScreen);
                Assert.Contains("CMyLabel \"Seite 11\"", sScreen);
                Assert.Contains("CMyLabel \"0 von 6 Karten gewusst\"", sScreen);
                Assert.Contains("CMyLabel \"0 von 12 Karten gewusst       6 Karten ausgewählt\"", sScreen);
                Assert.DoesNotContain("aBtnStartTraining [tap] (disabled)", sScreen);
                Assert.Equal(6, States(aPhone, 0).Length);

                // back to MyProducts and open again: the selection is kept
                aPhone.Run("back");
                Assert.Contains("VTA_MyProductsPage", aPhone.Run("wait 300"));
                aPhone.Run("tap aCard");
                Assert.Contains("CMyLabel aLabelCardsCount \"6\"", aPhone.Run("wait 800"));

                // the first start asks for the mode
                Assert.Contains("aBtnBattle", aPhone.Run("tap aBtnStartTraining"));
                Assert.DoesNotContain("[app error]", sScreen);
            }
        }

        [Fact]
        public void J12_J13_J14_WarmUp_FlipsAllCards_ThenResultOffersTraining()
        {
            using (TestPhone aPhone = OpenDemoWithPage10())
            {
                aPhone.Run("tap aBtnStartTraining");
                string sScreen = aPhone.Run("tap aBtnWarmUp");
                Assert.Contains("CMyLabel aText \"Aufwärmen\"", sScreen);
                Assert.Contains("aTextSource_Front \"der Hund\"", sScreen);
                Assert.Contains("[audio] played", sScreen);
                Assert.Contains("\"the dog\"", aPhone.Run("tap aGridCard"));
                for (int i = 1; i < 11; i++)
                    sScreen = aPhone.Run("tap aGridCard");
                Assert.Contains("CMyLabel aCardsCount \"Karte 6 von 6\"", sScreen);
                Assert.Contains("VTA_ResultPage m_ResultScreen", sScreen);
                Assert.Contains("\"Wiederholen\"", sScreen);
                Assert.Equal(0, aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.nLastExecMode));
                Assert.All(States(aPhone, 0), s => Assert.Equal("2", s));

                // the next mode
                sScreen = aPhone.Run("tap aBtnAction");
                Assert.Contains("CMyLabel aText \"Training\"", sScreen);
                Assert.Contains("aBtnShowSolution", sScreen);
            }
        }

        [Fact]
        public void J13_J16_Training_YesNoAfterReveal_SavedAndShownInStatistics()
        {
            using (TestPhone aPhone = OpenDemoWithPage10())
            {
                aPhone.Run("tap aBtnStartTraining");
                aPhone.Run("tap aBtnTraining");
                string sScreen = aPhone.Run("tap aBtnShowSolution");
                Assert.Contains("ExecControl_YesNo", sScreen);
                Assert.Contains("\"Gewusst\"", sScreen);
                aPhone.Run("tap aBtnOK");
                aPhone.Run("wait 300");
                aPhone.Run("tap aBtnShowSolution");
                aPhone.Run("tap aBtnNOK");
                aPhone.Run("wait 300");
                string[] aStates = States(aPhone, 1);
                Assert.Equal(1, aStates.Count(s => s == "2"));
                Assert.Equal(1, aStates.Count(s => s == "1"));

                // header close -> statistics: training progress of the selected cards
                sScreen = aPhone.Run("tap aBtnClose");
                Assert.Contains("VTA_StatisticsPage", sScreen);
                Assert.Contains("CMyLabel aCardsCount \"1 von 6 Karten\"", sScreen);
                Assert.Contains("CMyLabel aCardsCount \"0 von 6 Karten\"", sScreen);

                // continue learning goes back to the exercise
                Assert.Contains("VTA_ExecPage", aPhone.Run("tap aBtnAction"));
            }
        }

        [Fact]
        public void J13_Battle_DrawsAnExercise_RightAnswerIsSavedForBattle()
        {
            using (TestPhone aPhone = OpenDemoWithPage10())
            {
                // the menu's "gap exercise" switch off (J27): battle draws among yes/no, unscramble and MC
                aPhone.OnMain(() => App.DataProvider.UserData.ProductSettingsData.bWithGapExec = false);
                aPhone.Run("tap aBtnStartTraining");
                string sScreen = aPhone.Run("tap aBtnBattle");
                Assert.Contains("CMyLabel aText \"Abfrage\"", sScreen);
                Assert.Contains("aTextSource_Front \"der Hund\"", sScreen);
                if (sScreen.Contains("ExecControl_MC"))
                {
                    Assert.Contains("theText \"the dog\"", sScreen);
                    aPhone.Run("tap the dog");
                }
                else if (sScreen.Contains("ButtonStateControl_Unscramble"))
                {
                    foreach (string sPart in new[] { "t", "h", "e", "d", "o", "g" })
                        aPhone.Run("tap " + sPart);
                }
                else
                {
                    Assert.Contains("aBtnShowSolution", sScreen);
                    aPhone.Run("tap aBtnShowSolution");
                    aPhone.Run("tap aBtnOK");
                }
                sScreen = aPhone.Run("wait 500");
                Assert.Contains("CMyLabel aCardsCount \"Karte 1 von 6\"", sScreen);
                Assert.Equal(new[] { "2" }, States(aPhone, 2).Where(s => s != "0").ToArray());
            }
        }

        [Fact]
        public void J15_BackPauses_ContinueHides_AbortGoesToContentSelection()
        {
            using (TestPhone aPhone = OpenDemoWithPage10())
            {
                aPhone.Run("tap aBtnStartTraining");
                aPhone.Run("tap aBtnTraining");
                string sScreen = aPhone.Run("back");
                Assert.Contains("VTA_PausePage m_PauseScreen", sScreen);
                Assert.DoesNotContain("VTA_PausePage", aPhone.Run("tap aBtnContinue"));
                Assert.Contains("VTA_PausePage", aPhone.Run("back"));
                aPhone.Run("tap aBtnAbort");
                sScreen = aPhone.Run("wait 300");
                Assert.Contains("CMyLabel aLabelCaption \"Inhalte auswählen\"", sScreen);
                Assert.Equal(PageType.VTA_ContentSelectionPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));

                // rule: with a mode chosen and the selection unchanged, Start goes straight to the exercise in that mode
                sScreen = aPhone.Run("tap aBtnStartTraining");
                Assert.Contains("VTA_ExecPage", sScreen);
                Assert.Contains("CMyLabel aText \"Training\"", sScreen);
            }
        }
    }
}
