// Stand-in for Vallevia's package download service (PackageDownloadService.svc): builds a verb trainer's
// <src>_<tgt>/vbta.sqlite (tables Items and Filter, as CVBTABase and CVBTAFilterLogic query them) and its
// metadata.json (item counts filled in) from a tab-separated verb list, with sqlite-net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;

namespace PackageServer
{
    internal sealed class VerbContent
    {
        // filter groups (GID in Filter, FGID in metadata.json and in the items' "filters")
        public const int GidUnit = 1;        // metadata DCTF.dictfilterid_level_1
        public const int GidClass = 2;       // EGroupType.AbrufKlasse: the class from which a form is asked
        public const int GidInfinitive = 3;  // only the infinitives carry it (CVBTABase.DBGetInfinitiveGID finds it so)

        [Table("Items")]
        private sealed class ItemRow
        {
            public string ID { get; set; }
            public int BID { get; set; }
            public string IID { get; set; }
            public string DATA { get; set; }
        }

        [Table("Filter")]
        private sealed class FilterRow
        {
            public string ID { get; set; }
            public int BID { get; set; }
            public int GID { get; set; }
            public int FID { get; set; }
        }

        public byte[] Sqlite { get; private set; }
        public byte[] MetadataJson { get; private set; }
        public int ItemCount { get; private set; }
        public int InfinitiveCount { get; private set; }
        public List<string> Audio { get; } = new List<string>();

        /// <summary>sDir holds verbs.tsv (columns ID, IID, unit, class, source, target, audio) and metadata.json.</summary>
        public static VerbContent Build(string sDir, int nBID)
        {
            List<Dictionary<string, string>> aRows = Tsv.Read(Path.Combine(sDir, "verbs.tsv"));
            JObject aMeta = JObject.Parse(File.ReadAllText(Path.Combine(sDir, "metadata.json"), Encoding.UTF8));
            Dictionary<int, string> aUnitNames = aMeta["bandlist"].SelectMany(b => b["FGS"])
                .Where(g => (int)g["FGID"] == GidUnit).SelectMany(g => g["filters"])
                .ToDictionary(f => (int)f["FID"], f => (string)f["VIS"]);

            List<ItemRow> aItems = new List<ItemRow>();
            List<FilterRow> aFilters = new List<FilterRow>();
            VerbContent aContent = new VerbContent();
            for (int i = 0; i < aRows.Count; i++)
            {
                Dictionary<string, string> aRow = aRows[i];
                string sID = aRow["ID"];
                string sIID = aRow["IID"];
                int nUnit = int.Parse(aRow["unit"]);
                List<FilterRow> aItemFilters = new List<FilterRow> { new FilterRow { ID = sID, BID = nBID, GID = GidUnit, FID = nUnit } };
                if (sID == sIID)
                {
                    aItemFilters.Add(new FilterRow { ID = sID, BID = nBID, GID = GidInfinitive, FID = 1 });
                }
                else
                {
                    aItemFilters.Add(new FilterRow { ID = sID, BID = nBID, GID = GidClass, FID = int.Parse(aRow["class"]) });
                }
                aFilters.AddRange(aItemFilters);

                JObject aTargetWord = new JObject { ["text"] = aRow["target"], ["sortkey"] = VocabularyContent.SearchKey(aRow["target"]), ["infinitive_id"] = sIID };
                if (aRow["audio"].Length > 0)
                {
                    aTargetWord["audio"] = aRow["audio"];
                    aContent.Audio.Add(aRow["audio"]);
                }
                JObject aData = new JObject
                {
                    ["ID"] = sID,
                    ["BID"] = nBID.ToString(),
                    ["IID"] = sIID,
                    ["sortorder"] = (i + 1).ToString(),
                    ["occurrences"] = new JArray(new JObject { ["unit"] = new JObject { ["number"] = nUnit.ToString(), ["display"] = aUnitNames.GetValueOrDefault(nUnit, "Unit " + nUnit) } }),
                    ["source"] = new JObject { ["word"] = new JObject { ["text"] = aRow["source"], ["searchkey"] = aRow["source"].ToLowerInvariant(), ["sortkey"] = aRow["source"].ToLowerInvariant(), ["infinitive_id"] = sIID } },
                    ["target"] = new JObject { ["correctAnswers"] = new JArray(aTargetWord) },
                    ["filters"] = new JArray(aItemFilters.Select(f => new JObject { ["FGID"] = f.GID, ["FID"] = f.FID })),
                };
                string sJson = aData.ToString(Formatting.None);
                aItems.Add(new ItemRow { ID = sID, BID = nBID, IID = sIID, DATA = Convert.ToBase64String(Encoding.UTF8.GetBytes(sJson)) });
            }

            // item counts per filter: IC = cards, IFC = verbs (infinitives) among them
            Dictionary<string, string> aIIDs = aItems.ToDictionary(x => x.ID, x => x.IID);
            foreach (JToken aGroup in aMeta["bandlist"].SelectMany(b => b["FGS"]))
            {
                foreach (JToken aFilter in aGroup["filters"])
                {
                    List<FilterRow> aMatch = aFilters.Where(f => f.GID == (int)aGroup["FGID"] && f.FID == (int)aFilter["FID"]).ToList();
                    aFilter["IC"] = aMatch.Count;
                    aFilter["IFC"] = aMatch.Select(f => aIIDs[f.ID]).Distinct().Count();
                }
            }

            string sDbFile = Path.Combine(Path.GetTempPath(), "vta_packageserver_" + Guid.NewGuid().ToString("N") + ".sqlite");
            try
            {
                using (SQLiteConnection aDb = new SQLiteConnection(sDbFile))
                {
                    aDb.Execute("CREATE TABLE Items (ID TEXT, BID INTEGER, IID TEXT, DATA TEXT)");
                    aDb.Execute("CREATE TABLE Filter (ID TEXT, BID INTEGER, GID INTEGER, FID INTEGER)");
                    aDb.InsertAll(aItems);
                    aDb.InsertAll(aFilters);
                }
                aContent.Sqlite = File.ReadAllBytes(sDbFile);
            }
            finally
            {
                File.Delete(sDbFile);
            }

            aContent.MetadataJson = new UTF8Encoding(false).GetBytes(aMeta.ToString(Formatting.Indented));
            aContent.ItemCount = aItems.Count;
            aContent.InfinitiveCount = aItems.Count(x => x.ID == x.IID);
            return aContent;
        }
    }
}
