/*
 * Tests the verb trainer of a simulated phone, both through its screens and by calling its filter
 * and database logic directly. Each test installs the demo on a phone linked to the test server,
 * disposes that phone and starts a new one over the same data folder, so install and use happen in
 * separate app starts. Screen steps return a text dump of the page, and tests check it for control
 * names and quoted captions. Waits poll in 100 ms steps with a cap of 50 tries, because loading
 * runs in the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VTA.Tests
{
    /// <summary>
    /// The verb trainer (VBTA, packageType "1"): install of the served verb demo, filter selection, training
    /// on verb forms ending in the statistics, the dictionary on a verb product; then the rules of CVBTAFilterLogic and CVBTABase.
    /// </summary>
    public class VerbTests
    {
        /// <summary>
        /// Serves both as the product ID passed to the download and as the folder name under the
        /// data directory where the database is expected.
        /// </summary>
        private const string DemoID = "vta_en_kl5_verben_demo";

        /// <summary>Installs the served verb demo through the app's own download and install code; returns the data folder.</summary>
        private static string InstallVerbDemo()
        {
            // Only the data folder leaves this block; the phone itself is disposed, and each test
            // builds its own phone over that folder.
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                // The call's result is discarded; completion is detected by polling for the
                // extracted database file below.
                aPhone.OnMain(() => { _ = App.DataProvider.DownloadProductByID(DemoID); });
                string sDB = Path.Combine(aPhone.DataDir, DemoID, "productdata", "de_en", "vbta.sqlite");
                // At most 50 waits of 100 ms, about five seconds, stopping early once the database
                // file exists.
                for (int i = 0; i < 50 && !File.Exists(sDB); i++)
                {
                    aPhone.Run("wait 100");
                }
                aPhone.Run("wait 300");
                // Reached with the file still missing only after every poll has run out, so a slow
                // or failed install fails here.
                Assert.True(File.Exists(sDB), "vbta.sqlite was not extracted at install");
                return aPhone.DataDir;
            }
        }

        /// <summary>Taps the product box's button and waits until the verb selection page is open (LoadPackage runs in the background).</summary>
        private static string OpenVerbProduct(TestPhone phone, string sButton)
        {
            // The loop has an empty body because the condition does the work: each wait returns
            // the screen dump, and polling stops once the button's name shows up or after 50
            // tries. The tap below runs either way.
            for (int i = 0; i < 50 && !phone.Run("wait 100").Contains(sButton); i++)
            {
            }
            phone.Run("tap " + sButton);
            // The page type is read on the main thread on each pass, so the wait ends as soon as
            // the selection page is current.
            for (int i = 0; i < 50 && phone.OnMain(() => App.NaviHelper.CurPageType) != PageType.VTA_Verben_ContentSelectionPage; i++)
            {
                phone.Run("wait 100");
            }
            // The final dump is returned so callers can check the page's labels and card count.
            return phone.Run("wait 200");
        }

        /// <summary>
        /// IDs are sorted ordinally so that comparisons with expected arrays do not depend on list
        /// order; for these fixed-width digit strings that is also numeric order.
        /// </summary>
        private static string[] Selected(TestPhone phone) =>
            phone.OnMain(() => App.VBTA.Logic.SelectedList.Select(x => x.sID).OrderBy(x => x, StringComparer.Ordinal).ToArray());

        /// <summary>
        /// Every group is cleared first, so each call starts from an empty selection and sets only
        /// the groups given. CreateItemList then rebuilds the list that the overload above reads.
        /// </summary>
        private static string[] Selected(TestPhone phone, params (int nGID, int[] aFIDs)[] aSelections)
        {
            phone.OnMain(() =>
            {
                App.VBTA.Logic.ClearFilterSelections();
                foreach ((int nGID, int[] aFIDs) in aSelections)
                {
                    App.VBTA.Logic.SetFilterSelection(nGID, aFIDs.ToList(), false);
                }
                App.VBTA.Logic.CreateItemList();
            });
            return Selected(phone);
        }

        [Fact]
        public void VerbDemo_InstalledAndOpened_FilterGroupsSelectTheVerbForms_AndTheSelectionIsKept()
        {
            string sDir = InstallVerbDemo();
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                string sScreen = OpenVerbProduct(aPhone, "Testen");
                Assert.Equal(PageType.VTA_Verben_ContentSelectionPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));
                Assert.True(aPhone.OnMain(() => App.DataProvider.IsVBTA));
                Assert.Contains("PageCaption \"Englisch Klasse 5 Verbentrainer\"", sScreen);
                Assert.Contains("CMyLabel \"Units\"", sScreen);
                Assert.Contains("CMyLabel \"Klasse\"", sScreen);
                Assert.Contains("CMyLabel \"Verben\"", sScreen);
                // nothing chosen yet: every form of every verb, no infinitive rows
                Assert.Contains("aLabelCardsCount \"12\"", sScreen);
                // An ID ending in 0 is an infinitive, as the filter test below shows with verb 40,
                // so no infinitive row may count as a card.
                Assert.DoesNotContain(Selected(aPhone), x => x.EndsWith("0"));

                aPhone.Run("tap Units");
                // Each toggle narrows the cards: 12 for all, 6 with Unit 1, 3 with Klasse 5 as
                // well, and 1 once the verb go is chosen.
                Assert.Contains("aLabelCardsCount \"6\"", aPhone.Run("toggle Unit 1"));
                aPhone.Run("tap Klasse");
                Assert.Contains("aLabelCardsCount \"3\"", aPhone.Run("toggle Klasse 5"));
                // the verbs group depends on the units: only the verbs of unit 1
                sScreen = aPhone.Run("tap Verben");
                Assert.Contains("CMyLabel \"go\"", sScreen);
                Assert.Contains("CMyLabel \"see\"", sScreen);
                Assert.DoesNotContain("CMyLabel \"write\"", sScreen);
                Assert.Contains("aLabelCardsCount \"1\"", aPhone.Run("toggle go"));
                Assert.Equal(new[] { "0000011" }, Selected(aPhone));
                aPhone.Run("back");
                Assert.Equal(PageType.VTA_MyProductsPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));
            }
            // the selection is stored with the product and comes back after a restart
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                // After the restart the product box is opened through BtnRight, and the stored
                // selection shows as a single card at once.
                Assert.Contains("aLabelCardsCount \"1\"", OpenVerbProduct(aPhone, "BtnRight"));
                Assert.Equal(new[] { "0000011" }, Selected(aPhone));
            }
        }

        [Fact]
        public void VerbDemo_OpensAfterAVocabularyProductWasUsedInItsOtherDirection()
        {
            string sDir = InstallVerbDemo();
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                DictionaryTests.InstallProduct(aPhone, "vta_en_kl5");
                ServiceTests.OpenProduct(aPhone, "vta_en_kl5");
                aPhone.Run("tap BtnMenu");
                aPhone.Run("tap aLangPicker2");
                // LangIdx 1 confirms that the vocabulary product is now set to its other direction
                // before the verb demo is opened.
                Assert.Equal(1, aPhone.OnMain(() => App.DataProvider.LangIdx));
                aPhone.Run("back");
                // The full count of 12 shows that the verb demo loads its whole data set despite
                // the changed direction.
                Assert.Contains("aLabelCardsCount \"12\"", OpenVerbProduct(aPhone, "Testen"));
            }
        }

        [Fact]
        public void VerbTraining_AsksTheChosenVerbsForms_PlaysServerAudio_AndEndsInTheStatistics()
        {
            string sDir = InstallVerbDemo();
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                StringWriter aServerLog = new StringWriter();
                // The server log records each request with its status, so the audio download can
                // be checked after training.
                aPhone.Server.Log = aServerLog;
                OpenVerbProduct(aPhone, "Testen");
                aPhone.Run("tap Verben");
                Assert.Contains("aLabelCardsCount \"2\"", aPhone.Run("toggle write"));

                string sScreen = aPhone.Run("tap aBtnStartTraining");
                Assert.Contains("aBtnTraining", sScreen);
                // Only the training mode is offered for verbs, with no battle button.
                Assert.DoesNotContain("aBtnBattle", sScreen);
                sScreen = aPhone.Run("tap aBtnTraining");
                Assert.Contains("aCardsCount \"0 von 2 Karten\"", sScreen);
                List<string> aAsked = new List<string>();
                for (int i = 0; i < 2; i++)
                {
                    // The order of the two forms is not fixed, so each screen is reduced to the
                    // form it shows and the list is sorted before comparing. An unknown screen is
                    // stored whole, so its content shows in the failure message.
                    aAsked.Add(sScreen.Contains("\"ich schrieb\"") ? "ich schrieb" : sScreen.Contains("\"ich habe geschrieben\"") ? "ich habe geschrieben" : sScreen);
                    sScreen = aPhone.Run("tap aBtnShowSolution");
                    Assert.Contains("[audio] played", sScreen);
                    sScreen = aPhone.Run("tap aBtnOK");
                }
                Assert.Equal(new[] { "ich habe geschrieben", "ich schrieb" }, aAsked.OrderBy(x => x).ToArray());
                // Only one of the two forms' audio files is checked, by its path and a 200 status.
                Assert.Contains("audio/vta_en_kl5_verben/i_wrote.mp3 -> 200", aServerLog.ToString());

                // training is the last mode of the verb trainer: its result leads to the statistics
                Assert.Contains("m_ResultScreen", sScreen);
                // The action button on the result screen leads to the statistics page, which
                // reports both cards as done.
                sScreen = aPhone.Run("tap aBtnAction");
                Assert.Equal(PageType.VTA_StatisticsPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));
                Assert.Contains("aCardsCount \"2 von 2 Karten\"", sScreen);
            }
        }

        [Fact]
        public void VerbDictionary_ListsTheVerbsByLetter_AndAVerbsFormsByClass()
        {
            string sDir = InstallVerbDemo();
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                OpenVerbProduct(aPhone, "Testen");
                // The dictionary lists letters first, then the verbs under a letter, then a verb's
                // classes, and finally that class's forms.
                string sScreen = aPhone.Run("tap aBtnDict");
                Assert.Equal(PageType.VTA_DictionaryPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));
                Assert.Contains("CMyLabel \"G\"", sScreen);
                sScreen = aPhone.Run("tap G");
                Assert.Contains("CMyLabel \"gehen\"", sScreen);
                Assert.Contains("CMyLabel \"go\"", sScreen);
                sScreen = aPhone.Run("tap gehen");
                Assert.Contains("CMyLabel \"Klasse 5\"", sScreen);
                Assert.Contains("CMyLabel \"Klasse 6\"", sScreen);
                sScreen = aPhone.Run("tap Klasse 6");
                Assert.Contains("CMyLabel \"ich bin gegangen\"", sScreen);
                Assert.Contains("CMyLabel \"I have gone\"", sScreen);
            }
        }

        [Fact]
        public void FilterLogic_IntersectsUnitsClassesAndVerbs_AndTheVerbRowsFollowTheUnits()
        {
            string sDir = InstallVerbDemo();
            // An offline phone is enough here, because the package is loaded directly and the
            // filter logic is called without the selection page.
            using (TestPhone aPhone = TestPhone.Offline(sDir))
            {
                Assert.True(aPhone.OnMain(() => App.DataProvider.LoadPackage(DemoID)));

                // no choice in a group means the whole group; infinitives are never cards
                Assert.Equal(12, Selected(aPhone).Length);
                // In these IDs the digits before the last one give the verb and the last digit
                // gives the form, with 0 for the infinitive. Unit 2 holds verbs 4 to 6, so both
                // forms of each are chosen.
                Assert.Equal(new[] { "0000041", "0000042", "0000051", "0000052", "0000061", "0000062" }, Selected(aPhone, (1, new[] { 2 })));
                // Groups are intersected: unit 1 gives verbs 1 to 3, and filter 6 of group 2 keeps
                // only form 2 of each.
                Assert.Equal(new[] { "0000012", "0000022", "0000032" }, Selected(aPhone, (1, new[] { 1 }), (2, new[] { 6 })));
                Assert.Equal(new[] { "0000011", "0000021", "0000031", "0000041", "0000051", "0000061" }, Selected(aPhone, (2, new[] { 5 })));
                // a chosen verb (infinitive id) keeps only its own forms, within the chosen units
                Assert.Equal(new[] { "0000041", "0000042" }, Selected(aPhone, (1, new[] { 1, 2 }), (3, new[] { 40 })));
                // Verb 40 belongs to unit 2, so with only unit 1 chosen the intersection is empty.
                Assert.Empty(Selected(aPhone, (1, new[] { 1 }), (3, new[] { 40 })));

                // the verb rows depend on the unit group, sorted by their sort key
                string[] Rows() => aPhone.OnMain(() =>
                {
                    // The verb rows are rebuilt from the current unit selection, so this must run
                    // after SetFilterSelection for the rows to follow it.
                    App.VBTA.Logic.BuildFilterList(3);
                    return App.VBTA.Logic.FilterList.First(x => x.ID == 3).Items.Select(x => ((CUnit)x).CaptionPlain).ToArray();
                });
                aPhone.OnMain(() => App.VBTA.Logic.SetFilterSelection(1, new List<int> { 2 }, false));
                Assert.Equal(new[] { "swim", "take", "write" }, Rows());
                // An empty list for the unit group means no units are chosen, and the rows then
                // cover every verb.
                aPhone.OnMain(() => App.VBTA.Logic.SetFilterSelection(1, new List<int>(), false));
                Assert.Equal(new[] { "eat", "go", "see", "swim", "take", "write" }, Rows());
                // Row IDs are shifted by the group number times IDOffset: the last row's ID is
                // infinitive 40 plus 3 times the offset.
                Assert.Equal(40 + 3 * aPhone.OnMain(() => App.VBTA.Logic.IDOffset), aPhone.OnMain(() => ((CUnit)App.VBTA.Logic.FilterList.First(x => x.ID == 3).Items.Last()).ID));
            }
        }

        [Fact]
        public void VBTABase_FindsTheInfinitiveGroupFromTheData_AndFallsBackToTheFirstBand()
        {
            string sDir = InstallVerbDemo();
            using (TestPhone aPhone = TestPhone.Offline(sDir))
            {
                Assert.True(aPhone.OnMain(() => App.DataProvider.LoadPackage(DemoID)));
                string sDB = aPhone.OnMain(() => App.VBTA.DBPath());

                Assert.Equal(Path.Combine(sDir, DemoID, "productdata", "de_en", "vbta.sqlite"), sDB);
                // The infinitive group comes from the database and matches the verb group 3 used
                // by the filter test.
                Assert.Equal(3, aPhone.OnMain(() => App.VBTA.DBGetInfinitiveGID(sDB)));
                // Rows whose ID equals their IID are the six infinitives, one for each verb in the
                // demo.
                Assert.Equal(6, aPhone.OnMain(() => App.VBTA.DBQueryItems("select * from Items where ID=IID", sDB).Count));
                // Band 99 is not in the metadata, so the lookup falls back to the first band,
                // number 1.
                Assert.Equal(1, aPhone.OnMain(() => App.VBTA.GetBandData(App.DataProvider.ProductMetaData, 99).nNumber));
                Assert.Equal(2, aPhone.OnMain(() => App.VBTA.GetFilterCountForFilterGroup(App.DataProvider.ProductMetaData, 1, (int)EGroupType.AbrufKlasse)));
                Assert.True(aPhone.OnMain(() => App.VBTA.HasUnits(App.DataProvider.ProductMetaData, 1)));
                // a query the database cannot answer gives null, not an error
                Assert.Null(aPhone.OnMain(() => App.VBTA.DBQueryFilter("select * from NoSuchTable", sDB)));
            }
        }
    }
}
