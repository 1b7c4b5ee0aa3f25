/*
 * Tests the dictionary of the installed product vta_en_kl5, both through the screen and through
 * VTA_DictionaryPageLogic directly. A product is installed by marking it bought and letting the
 * app run its own install. RunTo drives the UI until a given page is current. The logic tests
 * build VTA_DictionaryPageLogic after LoadPackage; some first change DataPool entries to test the
 * fallbacks for missing sort and search keys. The letters, captions and search hits asserted here
 * come from the product's data.
 */
using System;
using System.Linq;
using Xunit;

namespace VTA.Tests
{
    /// <summary>Search and browse the dictionary on the installed vta_en_kl5, and the rules of VTA_DictionaryPageLogic.</summary>
    public class DictionaryTests
    {
        private const string ProductID = "vta_en_kl5";

        /// <summary>The store reports the product bought; the app installs it through its own download and install code (DownloadProductByID -> UpdateInstalledProducts).</summary>
        internal static void InstallProduct(TestPhone aPhone, string sProductID)
        {
            // The purchase is marked first, so the store reports the product as bought while
            // Install runs.
            Plugin.InAppBilling.InAppBillingImplementation.MarkBoughtForTest(sProductID);
            aPhone.Install(sProductID);
        }

        /// <summary>Runs the command, then lets the app work until <paramref name="aPage"/> is shown.</summary>
        internal static string RunTo(TestPhone aPhone, string sCommand, PageType aPage)
        {
            string sScreen = aPhone.Run(sCommand);
            // Waits at most 50 times 100 ms, about 5 s. It returns the last screen even if aPage
            // never became current, so callers still assert on what it shows.
            for (int i = 0; i < 50 && aPhone.OnMain(() => App.NaviHelper.CurPageType) != aPage; i++)
                sScreen = aPhone.Run("wait 100");
            return sScreen;
        }

        private static VTA_DictionaryPageLogic OpenProduct(TestPhone aPhone)
        {
            InstallProduct(aPhone, ProductID);
            // LoadPackage runs before the logic object is built, both inside the same OnMain call,
            // so the new logic sees the loaded product.
            return aPhone.OnMain(() => { App.DataProvider.LoadPackage(ProductID); return new VTA_DictionaryPageLogic(); });
        }

        [Fact]
        public void Dictionary_FromTheFooter_ListsAToZ_SearchesAndShowsTheCard()
        {
            string sDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                InstallProduct(aPhone, ProductID);
                sDir = aPhone.DataDir;
            }
            // The first phone only installs and is then disposed. This second phone starts on the
            // same data folder, so the app comes up with the product already installed.
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                RunTo(aPhone, "tap Englisch", PageType.VTA_ContentSelectionPage);
                string sScreen = RunTo(aPhone, "tap aBtnDict", PageType.VTA_DictionaryPage);

                // A-Z: one row per first letter of the sort key, in order; the button offers the unit list
                Assert.Contains("VTA_DictionaryPage", sScreen);
                Assert.Contains("theText \"Lektion\"", sScreen);
                string[] aLetters = { "\"B\"", "\"F\"", "\"G\"", "\"H\"", "\"I\"", "\"K\"", "\"L\"", "\"M\"", "\"S\"", "\"V\"", "\"W\"", "\"Z\"" };
                // IndexOf gives the position of each letter row in the screen text. No -1 means
                // every row is present, and ascending positions mean the rows are shown from A to
                // Z.
                int[] aPos = aLetters.Select(s => sScreen.IndexOf("CMyLabel " + s, StringComparison.Ordinal)).ToArray();
                Assert.DoesNotContain(-1, aPos);
                Assert.Equal(aPos.OrderBy(n => n), aPos);

                // search: "hund" finds the word by its search key
                sScreen = aPhone.Run("type aSearchBar hund");
                // The search header shows the query with its number of hits, here 2.
                Assert.Contains("\"\"hund\" : 2\"", sScreen);
                Assert.Contains("\"der Hund\"", sScreen);
                Assert.Contains("\"the dog\"", sScreen);

                // the card: picture, word, translation, phonetics, audio; closed again
                sScreen = aPhone.Run("tap der Hund");
                Assert.Contains("CMyImage aImgTarget", sScreen);
                Assert.Contains("aCardCaption \"Unit 1: Hello!, Seite 10\"", sScreen);
                Assert.Contains("aTextTarget \"the dog\"", sScreen);
                Assert.Contains("aPhoneticTarget \"[dɒɡ]\"", sScreen);
                Assert.Contains("aTextSource \"der Hund\"", sScreen);
                sScreen = aPhone.Run("tap aBtnAudio");
                Assert.Contains("[audio]", sScreen);
                sScreen = aPhone.Run("tap aBtnCloseCard");
                Assert.DoesNotContain("aCardGrid", sScreen);

                // the other direction: English words by their first letter, then back
                aPhone.Run("type aSearchBar ");
                sScreen = aPhone.Run("tap aBtnLang");
                Assert.Contains("theText \"DE - EN\"", sScreen);
                Assert.Contains("CMyLabel \"D\"", sScreen);
                Assert.Contains("theText \"EN - DE\"", aPhone.Run("tap aBtnLang"));

                // by unit and page
                sScreen = aPhone.Run("tap aBtnABC");
                Assert.Contains("theText \"A-Z\"", sScreen);
                Assert.Contains("\"Unit 1: Hello! / Seite 10\"", sScreen);
                Assert.Contains("\"Unit 2: My family / Seite 25\"", sScreen);
                // The unit list must render without the app reporting a crash.
                Assert.DoesNotContain("[crash]", sScreen);
            }
        }

        [Fact]
        public void Logic_UnitList_GroupsTheCardsByUnitAndPage_InContentOrder()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                VTA_DictionaryPageLogic aLogic = OpenProduct(aPhone);
                // DictList is read once in A-Z mode; UnitAlphabetSwitch then turns it into unit
                // groups.
                aPhone.OnMain(() => { var a = aLogic.DictList; aLogic.UnitAlphabetSwitch(); });

                Assert.True(aPhone.OnMain(() => aLogic.IsUnitList));
                // Group captions are "unit / page", in content order: pages 10 and 11 of unit 1,
                // then pages 24 and 25 of unit 2.
                Assert.Equal(new[] { "Unit 1: Hello! / Seite 10", "Unit 1: Hello! / Seite 11", "Unit 2: My family / Seite 24", "Unit 2: My family / Seite 25" },
                    aPhone.OnMain(() => aLogic.DictList.Select(x => x.Caption).ToArray()));
                // Each of the four groups holds six cards.
                Assert.All(aPhone.OnMain(() => aLogic.DictList.Select(x => x.Items.Count).ToArray()), n => Assert.Equal(6, n));
                CDictListObj aHund = aPhone.OnMain(() => aLogic.DictList[0].Items[0]);
                // The first card of the first group is der Hund, whose sort key is "hund".
                Assert.Equal(("der Hund", "the dog", "hund"), (aHund.WordPlain, aHund.TranslationPlain, aHund.SortKey));
            }
        }

        [Fact]
        public void Logic_AlphabeticalList_GroupsByTheSortKeysFirstLetter_AndFallsBackToSortKeyThenWord()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                VTA_DictionaryPageLogic aLogic = OpenProduct(aPhone);
                aPhone.OnMain(() =>
                {
                    // The pool is changed before DictList is first read. der Hund loses its search
                    // key, and die Katze loses both its search key and its sort key.
                    var aPool = App.DataProvider.GetProductData(0).DataPool.m_DataPool;
                    aPool.First(x => x.sText == "der Hund").sSearchKey = null;
                    var aKatze = aPool.First(x => x.sText == "die Katze");
                    aKatze.sSearchKey = null;
                    aKatze.sSortKey = null;
                });

                string[] aCaptions = aPhone.OnMain(() => aLogic.DictList.Select(x => x.Caption).ToArray());
                // The captions must already be in ordinal order.
                Assert.Equal(aCaptions.OrderBy(x => x, StringComparer.Ordinal), aCaptions);
                // "D" is new. die Katze now falls back to its word, and the caption is the
                // upper-cased first letter of "die Katze".
                Assert.Equal(new[] { "B", "D", "F", "G", "H", "I", "K", "L", "M", "S", "V", "W", "Z" }, aCaptions);
                Assert.False(aPhone.OnMain(() => aLogic.IsUnitList));

                CDictListObj aHund = aPhone.OnMain(() => aLogic.DictList.First(x => x.Caption == "H").Items.First(x => x.WordPlain == "der Hund"));
                CDictListObj aKatzeObj = aPhone.OnMain(() => aLogic.DictList.First(x => x.Caption == "D").Items.Single());
                // A missing search key falls back to the sort key, "hund". When both keys are
                // gone, the sort key and the search key both fall back to the word.
                Assert.Equal(("hund", "hund"), (aHund.SortKey, aHund.SearchKey));
                Assert.Equal(("die Katze", "die Katze", "die Katze"), (aKatzeObj.WordPlain, aKatzeObj.SortKey, aKatzeObj.SearchKey));
            }
        }

        [Fact]
        public void Logic_Search_NeedsTwoCharacters_MatchesTheSearchKey_AndSortsByTheWord()
        {
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                VTA_DictionaryPageLogic aLogic = OpenProduct(aPhone);
                // Root rows are the search header and are shown by caption; the other rows are
                // cards and are shown by word.
                Func<string[]> aResult = () => aPhone.OnMain(() => aLogic.SearchList.Select(x => x.IsRoot ? x.Caption : x.WordPlain).ToArray());

                // A single character is too short: SearchItem returns false and the list stays
                // empty.
                Assert.False(aPhone.OnMain(() => aLogic.SearchItem("h").Result));
                Assert.Empty(aResult());

                // "der" is in many words but only in the search key of "Bruder" (the keys have no article)
                Assert.True(aPhone.OnMain(() => aLogic.SearchItem("der").Result));
                Assert.Equal(new[] { "\"der\" : 1", "der Bruder" }, aResult());

                Assert.True(aPhone.OnMain(() => aLogic.SearchItem("HU").Result));
                // "HU" matches regardless of case, and the header shows the query in lower case.
                // The hits are sorted by word, yet "Wir haben…" comes after "die Schule", so this
                // is not plain ordinal order, where capitals would sort first.
                Assert.Equal(new[] { "\"hu\" : 3", "der Hund", "die Schule", "Wir haben einen Hund." }, aResult());

                // With no hit, SearchItem returns false but still leaves the header row, with a
                // count of 0.
                Assert.False(aPhone.OnMain(() => aLogic.SearchItem("xyz").Result));
                Assert.Equal(new[] { "\"xyz\" : 0" }, aResult());
            }
        }
    }
}
