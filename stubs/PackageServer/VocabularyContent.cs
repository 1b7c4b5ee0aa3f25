// Stand-in for Vallevia's package download service (PackageDownloadService.svc): builds a vocabulary content file
// (<vocabTest> with metadata, datapool and items, as CXMLProductReader reads it) from a tab-separated word list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PackageServer
{
    internal sealed class VocabularyContent
    {
        public byte[] Xml { get; private set; }
        public int ItemCount { get; private set; }
        public List<string> Pictures { get; } = new List<string>();
        public List<string> Audio { get; } = new List<string>();

        private readonly List<XElement> m_Pool = new List<XElement>();
        private readonly Dictionary<string, int> m_TargetIndex = new Dictionary<string, int>();

        /// <summary>
        /// Reads the word list (first non-comment line names the columns: unit, unitCaption, page, source, target,
        /// context, distractors, picture, audio, phon) and builds the XML. aUnits limits it to those units (a demo).
        /// Item ids come from the row number in the full list, so a demo and its full product share them.
        /// </summary>
        public static VocabularyContent Build(string sTsvFile, string sSourceLang, string sTargetLang, string sBookName, ICollection<string> aUnits, string sBQVZ = null)
        {
            List<Dictionary<string, string>> aRows = Tsv.Read(sTsvFile);
            VocabularyContent aContent = new VocabularyContent();
            aContent.BuildXml(aRows, sSourceLang, sTargetLang, sBookName, aUnits, sBQVZ);
            return aContent;
        }

        private void BuildXml(List<Dictionary<string, string>> aRows, string sSourceLang, string sTargetLang, string sBookName, ICollection<string> aUnits, string sBQVZ)
        {
            List<(int nId, Dictionary<string, string> aRow)> aUsed = aRows
                .Select((r, i) => (1001 + i, r))
                .Where(x => aUnits == null || aUnits.Contains(x.r["unit"]))
                .ToList();

            // datapool: captions, then per card the source, target and context sentence
            Dictionary<string, int> aUnitDisplay = new Dictionary<string, int>();
            Dictionary<string, int> aPageDisplay = new Dictionary<string, int>();
            List<(int nSource, int nTarget, int nContext)> aWords = new List<(int, int, int)>();
            foreach ((int nId, Dictionary<string, string> aRow) in aUsed)
            {
                string sUnit = aRow["unit"];
                string sPageKey = sUnit + "/" + aRow["page"];
                if (!aUnitDisplay.ContainsKey(sUnit))
                {
                    aUnitDisplay[sUnit] = AddToPool(aRow["unitCaption"]);
                }
                if (!aPageDisplay.ContainsKey(sPageKey))
                {
                    aPageDisplay[sPageKey] = AddToPool("Seite " + aRow["page"]);
                }
                string sKey = SearchKey(aRow["source"]);
                int nSource = AddToPool(aRow["source"], aSearchKey: sKey, aSortKey: sKey);
                int nTarget = AddToPool(aRow["target"], aPicture: aRow["picture"], aAudio: aRow["audio"], aPhon: aRow["phon"]);
                m_TargetIndex.TryAdd(aRow["target"], nTarget);
                int nContext = aRow["context"].Length > 0 ? AddToPool(aRow["context"]) : -1;
                aWords.Add((nSource, nTarget, nContext));
                if (aRow["picture"].Length > 0) Pictures.Add(aRow["picture"]);
                if (aRow["audio"].Length > 0) Audio.Add(aRow["audio"]);
            }

            XElement aItems = new XElement("items");
            for (int i = 0; i < aUsed.Count; i++)
            {
                Dictionary<string, string> aRow = aUsed[i].aRow;
                XElement aSource = new XElement("source", new XElement("word", aWords[i].nSource));
                if (aWords[i].nContext > -1)
                {
                    aSource.Add(new XElement("extendedInfo", new XElement("info", aWords[i].nContext)));
                }
                XElement aTarget = new XElement("target", new XElement("correctAnswers", new XElement("word", aWords[i].nTarget)));
                string[] aDistractors = aRow["distractors"].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (aDistractors.Length > 0)
                {
                    aTarget.Add(new XElement("distractors", aDistractors.Select(d => new XElement("word", DistractorIndex(d)))));
                }
                aItems.Add(new XElement("item",
                    new XAttribute("id", aUsed[i].nId.ToString()),
                    new XElement("bandid", "1"),
                    new XElement("sortorder", (i + 1).ToString()),
                    new XElement("occurrences", new XElement("occurrence",
                        new XElement("unit", new XElement("number", aRow["unit"]), new XElement("display", aUnitDisplay[aRow["unit"]])),
                        new XElement("page", new XElement("number", aRow["page"]), new XElement("display", aPageDisplay[aRow["unit"] + "/" + aRow["page"]])))),
                    aSource,
                    aTarget));
            }

            XDocument aDoc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("vocabTest",
                    new XElement("metadata",
                        new XElement("sourceLang", sSourceLang),
                        new XElement("targetLang", sTargetLang),
                        new XElement("bookName", sBookName),
                        new XElement("secondLevel", "page"),
                        sBQVZ != null ? new XElement("bqvz", sBQVZ) : null),
                    new XElement("datapool", m_Pool),
                    aItems));

            MemoryStream aMS = new MemoryStream();
            using (XmlWriter aWriter = XmlWriter.Create(aMS, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                aDoc.Save(aWriter);
            }
            Xml = aMS.ToArray();
            ItemCount = aUsed.Count;
        }

        private int DistractorIndex(string sText)
        {
            if (!m_TargetIndex.TryGetValue(sText, out int nIndex))
            {
                nIndex = AddToPool(sText);
                m_TargetIndex[sText] = nIndex;
            }
            return nIndex;
        }

        private int AddToPool(string sText, string aPicture = "", string aAudio = "", string aPhon = "", string aSearchKey = "", string aSortKey = "")
        {
            XElement aItem = new XElement("item", new XElement("text", sText));
            if (!string.IsNullOrEmpty(aPicture)) aItem.Add(new XElement("picture", aPicture));
            if (!string.IsNullOrEmpty(aAudio)) aItem.Add(new XElement("audio", aAudio));
            if (!string.IsNullOrEmpty(aPhon)) aItem.Add(new XElement("phon", aPhon));
            if (!string.IsNullOrEmpty(aSearchKey)) aItem.Add(new XElement("searchkey", aSearchKey));
            if (!string.IsNullOrEmpty(aSortKey)) aItem.Add(new XElement("sortkey", aSortKey));
            m_Pool.Add(aItem);
            return m_Pool.Count - 1;
        }

        /// <summary>"der Hund" -> "hund": lower case, without the article.</summary>
        internal static string SearchKey(string sWord)
        {
            string s = sWord.Trim().ToLowerInvariant();
            foreach (string sArticle in new[] { "der ", "die ", "das ", "ein ", "eine ", "the ", "a ", "an " })
            {
                if (s.StartsWith(sArticle, StringComparison.Ordinal) && s.Length > sArticle.Length)
                {
                    return s.Substring(sArticle.Length);
                }
            }
            return s;
        }
    }

    /// <summary>Tab-separated text: lines starting with # are comments, the first other line names the columns.</summary>
    internal static class Tsv
    {
        public static List<Dictionary<string, string>> Read(string sFile)
        {
            List<Dictionary<string, string>> aRows = new List<Dictionary<string, string>>();
            string[] aColumns = null;
            foreach (string sLine in File.ReadAllLines(sFile, Encoding.UTF8))
            {
                if (sLine.Trim().Length == 0 || sLine.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] aFields = sLine.Split('\t');
                if (aColumns == null)
                {
                    aColumns = aFields.Select(x => x.Trim()).ToArray();
                    continue;
                }
                if (aFields.Length != aColumns.Length)
                {
                    throw new InvalidDataException($"{sFile}: {aFields.Length} fields instead of {aColumns.Length} in: {sLine}");
                }
                Dictionary<string, string> aRow = new Dictionary<string, string>();
                for (int i = 0; i < aColumns.Length; i++)
                {
                    aRow[aColumns[i]] = aFields[i].Trim();
                }
                aRows.Add(aRow);
            }
            return aRows;
        }
    }
}
