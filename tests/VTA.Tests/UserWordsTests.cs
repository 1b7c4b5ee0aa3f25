/*
 * Drives the own-word-list feature as a user does, through TestPhone on the app's pages. It then
 * checks the package the app writes, both through the app's own readers and by opening the zip
 * directly. CreateList builds the list "Meine Tiere" used by most tests. OwnListID finds that list
 * by its version "0.7", and ReadBack flattens it into one string per word. Import files are
 * tab-separated text written into fresh temporary folders, then handed to the app's file chooser
 * with the "file" command.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace VTA.Tests
{
    /// <summary>Own word lists - create, edit/delete, train, import from a file, save the import template; and the rules they rest on.</summary>
    public class UserWordsTests
    {
        /// <summary>
        /// The first line an import file must carry. The parsing test shows an all-uppercase form
        /// is accepted too.
        /// </summary>
        private const string Header = "Vallevia Vokabeltrainer MyWords";

        /// <summary>MyProducts "Eigene Vokabeln anlegen", its hint answered: the user words page for a new list.</summary>
        private static void OpenNewList(TestPhone aPhone)
        {
            aPhone.Run("wait 1000");
            aPhone.Run("tap aBtnAddUserWords");
            // "Eigene Vokabeln anlegen" first shows a hint, and "OK" closes it to reach the page.
            aPhone.Run("answer OK");
        }

        /// <summary>Creates the list "Meine Tiere" (de -> en, chapter "Tiere", two words) on the user words page as a user does; returns the last screen.</summary>
        internal static string CreateList(TestPhone aPhone)
        {
            OpenNewList(aPhone);
            // Title and languages come first, then the chapter, then each word. Each box is saved
            // with aBtnSaveBox before the next one is opened.
            foreach (string s in new[] { "type aEntryTitle Meine Tiere", "type aEntrySourceLang de", "type aEntryTargetLang en", "tap aImage2",
                "tap aBtnAddChapter", "type aEntry1Box Tiere", "tap aBtnSaveBox",
                "tap Vokabel hinzufügen", "type aEntry1Box der Hund", "type aEntry2Box the dog", "type aEntry3Box Der Hund bellt.", "tap aBtnSaveBox",
                "tap Vokabel hinzufügen", "type aEntry1Box die Katze", "type aEntry2Box the cat", "type aEntry3Box Die Katze schläft.", "tap aBtnSaveBox" })
                aPhone.Run(s);
            // aBtnSave writes the package. The returned screen is the save confirmation box.
            return aPhone.Run("tap aBtnSave");
        }

        /// <summary>The id of the (only) own word list in packages.json.</summary>
        private static string OwnListID(TestPhone aPhone) =>
            aPhone.OnMain(() => App.DataProvider.InstalledProducts.ProductsList.Single(p => p.sProductVersion == "0.7").sProductID);

        /// <summary>The list as the app reads it back from its package: "chapter: source=target (context)" per word.</summary>
        private static string[] ReadBack(TestPhone aPhone, string sID) => aPhone.OnMain(() =>
        {
            CVTA_UserWordsPageLogic aLogic = new CVTA_UserWordsPageLogic();
            aLogic.ReadPKG(sID);
            // Example: chapter "Tiere" with "der Hund" and "the dog" and context "Der Hund bellt."
            // gives "Tiere: der Hund=the dog (Der Hund bellt.)".
            return aLogic.UnitListAll.SelectMany(u => u.Items.Select(w => u.CaptionPlain + ": " + w.SourceText + "=" + w.TargetText + " (" + w.ContextText + ")")).ToArray();
        });

        private static string WriteFile(string sName, params string[] aLines)
        {
            // Each file gets its own folder, so the same name such as "words.txt" can be used
            // again without collisions.
            string sFile = Path.Combine(Path.GetTempPath(), "vta-words-" + Guid.NewGuid().ToString("N"), sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sFile));
            // Lines are joined with '\n' and end with one more '\n'.
            File.WriteAllText(sFile, string.Join("\n", aLines) + "\n");
            return sFile;
        }

        private static string Import(TestPhone aPhone, string sFile)
        {
            aPhone.Run("tap BtnMenu");
            aPhone.Run("tap aImportData");
            // The "file" command answers the chooser that the import menu entry opened.
            return aPhone.Run("file " + sFile);
        }

        [Fact]
        public void CreateList_WritesThePackage_AndMyProductsShowsIt()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                string sSaved = CreateList(aPhone);
                Assert.Contains("aLabelSaveBox \"Deine Vokabeln wurden gespeichert.\"", sSaved);
                Assert.Contains("ButtonStateControl aBtnTrainingSaveBox [tap]", sSaved);
                foreach (string sText in new[] { "Lektion hinzufügen", "Speichern", "Jetzt lernen", "Weiter bearbeiten" })
                    Assert.Contains("theText \"" + sText + "\"", sSaved);
                Assert.DoesNotContain("[app error]", sSaved);

                string sID = OwnListID(aPhone);
                // The list is written like a product: <id>/productdata/<id>.pkg plus an <id>.png
                // beside it.
                Assert.True(File.Exists(Path.Combine(aPhone.DataDir, sID, "productdata", sID + ".pkg")));
                Assert.True(File.Exists(Path.Combine(aPhone.DataDir, sID, sID + ".png")));

                aPhone.Run("tap aBtnContinueSaveBox");
                string sMyProducts = aPhone.Run("tap BtnBack");
                Assert.Contains("VTA_MyProductsPage", sMyProducts);
                Assert.Contains("aCaption \"Meine Tiere\"", sMyProducts);
                // MyProducts shows the title and the count of 2 words.
                Assert.Contains("aCount \"2\"", sMyProducts);
            }
        }

        [Fact]
        public void EditAndDeleteWords_RewritesThePackage_AndTheListCanBeDeleted()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                CreateList(aPhone);
                string sID = OwnListID(aPhone);
                aPhone.Run("tap aBtnContinueSaveBox");
                aPhone.Run("tap BtnBack");

                string sEdit = aPhone.Run("tap Bearbeiten");
                Assert.Contains("VTA_UserWordsPage", sEdit);
                Assert.Contains("aEntryTitle \"Meine Tiere\"", sEdit);
                Assert.Contains("\"der Hund\"", sEdit);

                // edit button #1 is the chapter's, #2 the first word's
                string sBox = aPhone.Run("tap aBtnEdit #2");
                Assert.Contains("aEntry1Box \"der Hund\"", sBox);
                Assert.Contains("aEntry2Box \"the dog\"", sBox);
                aPhone.Run("type aEntry2Box the hound");
                Assert.Contains("\"the hound\"", aPhone.Run("tap aBtnSaveBox"));

                // Edit button #3 belongs to the second word, "die Katze". Deleting it asks first,
                // and "Ja" confirms.
                aPhone.Run("tap aBtnEdit #3");
                Assert.Contains("[alert]", aPhone.Run("tap aBtnDeleteBox"));
                string sDeleted = aPhone.Run("answer Ja");
                Assert.DoesNotContain("die Katze", sDeleted);
                // The page now counts one word.
                Assert.Contains("\"1 Vokabeln\"", sDeleted);

                aPhone.Run("tap BtnBack");
                // Leaving the page rewrites the package: one word left, with its edited target.
                Assert.Equal(new[] { "Tiere: der Hund=the hound (Der Hund bellt.)" }, ReadBack(aPhone, sID));

                // the whole list: long press on its box, confirm
                aPhone.Run("hold aCard");
                string sGone = aPhone.Run("answer Löschen");
                Assert.DoesNotContain("Meine Tiere", sGone);
                Assert.Equal(0, aPhone.OnMain(() => App.DataProvider.InstalledProducts.ProductsList.Count(p => p.sProductID == sID)));
            }
        }

        /// <summary>Selects the chapter "Tiere" on the content selection and starts the training: the first card's front.</summary>
        private static string TrainTiere(TestPhone aPhone)
        {
            // "Alle auswählen" is switched with "toggle" before the training starts, and the last
            // tap returns the first card's front.
            aPhone.Run("tap Tiere");
            aPhone.Run("toggle Alle auswählen");
            aPhone.Run("tap aBtnStartTraining");
            return aPhone.Run("tap aBtnTraining");
        }

        [Fact]
        public void TrainOwnWords_InBothDirections()
        {
            string sDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                CreateList(aPhone);
                string sID = OwnListID(aPhone);
                aPhone.Run("tap aBtnTrainingSaveBox");
                string sSelection = aPhone.Run("wait 500");
                Assert.Contains("PageCaption \"Meine Tiere\"", sSelection);
                Assert.Equal(sID, aPhone.OnMain(() => App.DataProvider.CurrentProductID));
                // Both directions are offered: source to target, and the reverse.
                Assert.Equal(new[] { "de>en", "en>de" }, aPhone.OnMain(() => App.DataProvider.ProductLangList.LangList.Select(l => l.LangID_Source + ">" + l.LangID_Target).ToArray()));
                Assert.Contains("aTextSource_Front \"der Hund\"", TrainTiere(aPhone));
                sDir = aPhone.DataDir;
            }
            // the other direction: open the box, switch the language in the menu
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                aPhone.Run("wait 1000");
                aPhone.Run("tap Öffnen");
                aPhone.Run("tap BtnMenu");
                // Picking the second language entry in the menu switches to en>de, so the first
                // card shows the English word.
                aPhone.Run("tap aLangPicker2");
                aPhone.Run("tap BtnMenu");
                Assert.Contains("aTextSource_Front \"the dog\"", TrainTiere(aPhone));
            }
        }

        [Fact]
        public void OwnList_OpensAndEditsAfterRestarts_NotBoundToAPurchase()
        {
            string sDir;
            using (TestPhone aPhone = TestPhone.WithServer())
            {
                CreateList(aPhone);
                sDir = aPhone.DataDir;
            }
            // started again twice, the store's purchase list loaded each time (the device check runs then)
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                aPhone.Run("wait 1500");
                // The purchase list was loaded, so the device check has run on this start.
                Assert.True(aPhone.OnMain(() => App.Shop.PurchaseListLoaded));
            }
            using (TestPhone aPhone = TestPhone.WithServer(sDir))
            {
                aPhone.Run("wait 1500");
                Assert.True(aPhone.OnMain(() => App.Shop.PurchaseListLoaded));
                // Even after that check, the own list still opens and can be edited: it is not
                // bound to a purchase.
                Assert.Contains("PageCaption \"Meine Tiere\"", aPhone.Run("tap Öffnen"));
                aPhone.Run("back");
                Assert.Contains("VTA_UserWordsPage", aPhone.Run("tap Bearbeiten"));
            }
        }

        [Fact]
        public void ImportFromAFile_ReplacesTheList_WrongFilesAreRefused()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                CreateList(aPhone);
                string sID = OwnListID(aPhone);
                aPhone.Run("tap aBtnContinueSaveBox");

                // wrong extension: no question, nothing read
                string sCsv = Import(aPhone, WriteFile("words.csv", Header, "Wortschatzname\tAusgangssprache\tZielsprache", "X\tfr\tit"));
                // A file without the .txt ending raises no question.
                Assert.DoesNotContain("[alert]", sCsv);

                // The two screens are joined, so the chooser's intent can be found in either one.
                string sChooser = aPhone.Run("tap BtnMenu") + aPhone.Run("tap aImportData");
                Assert.Contains("[file chooser] android.intent.action.OPEN_DOCUMENT", sChooser);
                string sAsk = aPhone.Run("file " + WriteFile("words.txt", Header, "Wortschatzname\tAusgangssprache\tZielsprache", "Mein Haus\tde\tfr",
                    "Kapitelname\tVokabel Ausgangssprache\tVokabel Zielsprache\tKontextsatz", "Haus\tdas Fenster\tla fenêtre\tDas Fenster ist offen."));
                Assert.Contains("[alert] Vokabeln importieren", sAsk);
                string sDone = aPhone.Run("answer Ja");
                Assert.Contains("aEntryTitle \"Mein Haus\"", sDone);
                Assert.Contains("\"das Fenster\"", sDone);
                Assert.DoesNotContain("der Hund", sDone);
                // The import replaces the words in the same package, so the id from before still
                // reads back the new content.
                Assert.Equal(new[] { "Haus: das Fenster=la fenêtre (Das Fenster ist offen.)" }, ReadBack(aPhone, sID));

                // wrong first line: the list stays as it is, also when the page saves on leaving
                Import(aPhone, WriteFile("other.txt", "Meine Vokabeln", "Wortschatzname\tAusgangssprache\tZielsprache", "X\tfr\tit"));
                // The file with the wrong first line leaves the page content as it was. Going back
                // then saves nothing from that file.
                Assert.Contains("\"das Fenster\"", aPhone.Run("answer Ja"));
                aPhone.Run("tap BtnBack");
                Assert.Equal(new[] { "Haus: das Fenster=la fenêtre (Das Fenster ist offen.)" }, ReadBack(aPhone, sID));
            }
        }

        [Fact]
        public void SaveTemplate_WritesTheSampleToTheChosenFile()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                OpenNewList(aPhone);
                aPhone.Run("tap BtnMenu");
                Assert.Contains("[file chooser] android.intent.action.CREATE_DOCUMENT", aPhone.Run("tap aSaveTemplateFile"));
                string sFile = Path.Combine(Path.GetTempPath(), "vta-words-" + Guid.NewGuid().ToString("N") + ".txt");
                // The "file" command supplies the path chosen in the save dialog.
                aPhone.Run("file " + sFile);

                byte[] aAsset;
                using (Stream s = typeof(App).Assembly.GetManifestResourceStream("VTA.RES.Assets.App_Data.MyWordsSample.txt"))
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); aAsset = m.ToArray(); }
                // The saved file equals the embedded sample byte for byte.
                Assert.Equal(aAsset, File.ReadAllBytes(sFile));
                Assert.Equal(Header, File.ReadLines(sFile).First());
            }
        }

        [Fact]
        public void ImportParsing_TakesColumnsByHeaderName_AndDropsARowWithAnEmptyField()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                OpenNewList(aPhone);
                // Header names are matched whatever their case and order, so columns are found by
                // name, not by position.
                string sFile = WriteFile("words.txt", "VALLEVIA VOKABELTRAINER MYWORDS",
                    "Zielsprache\tWORTSCHATZNAME\tAusgangssprache", "en\tGemischt\tde",
                    "Vokabel Zielsprache\tKontextsatz\tKapitelname\tVokabel Ausgangssprache",
                    "the dog\tDer Hund bellt.\tTiere\tder Hund",
                    "the cat\t\tTiere\tdie Katze",
                    "the window\tDas Fenster ist offen.\tHaus\tdas Fenster");
                Import(aPhone, sFile);
                string sDone = aPhone.Run("answer Ja");
                Assert.Contains("aEntryTitle \"Gemischt\"", sDone);
                Assert.Contains("aEntrySourceLang \"de\"", sDone);
                Assert.Contains("aEntryTargetLang \"en\"", sDone);

                // Only the two complete rows remain, in file order.
                Assert.Equal(new[] { "Tiere: der Hund=the dog (Der Hund bellt.)", "Haus: das Fenster=the window (Das Fenster ist offen.)" },
                    ReadBack(aPhone, OwnListID(aPhone)));
            }
        }

        [Fact]
        public void Package_HoldsBothDirections_AndAnEncryptedMeta()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                CreateList(aPhone);
                string sID = OwnListID(aPhone);
                CPackageMetaObj aMeta = aPhone.OnMain(() => App.DataProvider.InstalledProducts.GetProductByID(sID).aMetaObj);
                Assert.Equal("0.7", aMeta.sProductVersion);
                Assert.Equal(new[] { "de>en", "en>de" }, aMeta.Products.Select(p => p.sLangSourceID + ">" + p.sLangTargetID).ToArray());

                using (ZipArchive aZip = ZipFile.OpenRead(Path.Combine(aPhone.DataDir, sID, "productdata", sID + ".pkg")))
                {
                    // Names are sorted ordinally, so the check does not depend on the order in the
                    // zip. Exactly these four entries must be present.
                    Assert.Equal(new[] { "assets/meta/" + sID + "_1.xml", "assets/meta/" + sID + "_2.xml", "assets/picture/Icon.png", "package.meta" },
                        aZip.Entries.Select(e => e.FullName).OrderBy(s => s, StringComparer.Ordinal).ToArray());
                    using (StreamReader r = new StreamReader(aZip.GetEntry("package.meta").Open()))
                        Assert.DoesNotContain("Meine Tiere", r.ReadToEnd());

                    // direction 2 asks the target word and expects the source word
                    string[] aDirs = new[] { "_1.xml", "_2.xml" }.Select(sEnd =>
                    {
                        using (StreamReader r = new StreamReader(aZip.GetEntry("assets/meta/" + sID + sEnd).Open()))
                            return aPhone.OnMain(() =>
                            {
                                // The data pool is parsed before the items, because an item's
                                // words are indexes into it. For example, an sWordOrStimulus of
                                // "3" reads m_DataPool[3].sText.
                                CXMLProductReader aReader = new CXMLProductReader { DataToParse = r.ReadToEnd() };
                                aReader.ParseDataPool();
                                aReader.ParseItemData();
                                CProductItemsListObj aItem = aReader.ProductItems.m_ItemList[0];
                                return aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Source.sWord.sWordOrStimulus)].sText + ">"
                                    + aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText;
                            });
                    }).ToArray();
                    // The second file asks the target word and expects the source word.
                    Assert.Equal(new[] { "der Hund>the dog", "the dog>der Hund" }, aDirs);
                }
            }
        }
    }
}
