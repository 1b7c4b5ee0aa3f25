// Stand-in for Vallevia's package download service (PackageDownloadService.svc): builds every product under
// data/products/<productId>/ into its <productId>.pkg zip (package.meta, content, pictures/audio) at start, and the
// catalog (a JSON array of the products' package.meta objects with their real sizeInBytes and image URLs).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PackageServer
{
    internal sealed class Products
    {
        private static readonly DateTimeOffset s_EntryTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

        private readonly List<JObject> m_Catalog = new List<JObject>();

        /// <summary>productId -> the bytes of its .pkg</summary>
        public Dictionary<string, byte[]> Packages { get; } = new Dictionary<string, byte[]>();

        /// <summary>service-relative paths of the server audio ("audio/vta_en_kl5_verben/i_went.mp3")</summary>
        public HashSet<string> ServerAudio { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>names of the pictures the catalog links to ("vta_en_kl5.png")</summary>
        public HashSet<string> Images { get; } = new HashSet<string>(StringComparer.Ordinal);

        public static Products Build(string sDataDir)
        {
            Products aProducts = new Products();
            foreach (string sDir in Directory.GetDirectories(Path.Combine(sDataDir, "products")).OrderBy(x => x, StringComparer.Ordinal))
            {
                aProducts.BuildProduct(sDir);
            }
            return aProducts;
        }

        private void BuildProduct(string sDir)
        {
            JObject aMeta = JObject.Parse(File.ReadAllText(Path.Combine(sDir, "package.meta"), Encoding.UTF8));
            string sID = (string)aMeta["productId"];
            if (sID != Path.GetFileName(sDir))
            {
                throw new InvalidDataException($"{sDir}: productId \"{sID}\" differs from the folder name");
            }
            bool bDemo = (bool?)aMeta["demo"] ?? false;
            // a demo takes the sources its folder lacks from its full product's folder
            string sFullDir = Path.Combine(Path.GetDirectoryName(sDir), sID.EndsWith("_demo", StringComparison.Ordinal) ? sID.Substring(0, sID.Length - 5) : sID);
            string Source(string sName)
            {
                string sOwn = Path.Combine(sDir, sName);
                return !bDemo || File.Exists(sOwn) || Directory.Exists(sOwn) ? sOwn : Path.Combine(sFullDir, sName);
            }

            List<(string sName, byte[] aData)> aEntries = new List<(string, byte[])>();
            JArray aContents = (JArray)aMeta["productContents"] ?? new JArray();
            JArray aSecurity = aMeta["securityInfo"] as JArray;
            if ((string)aMeta["packageType"] == "1")
            {
                // verb trainer: <src>_<tgt>/metadata.json and vbta.sqlite, audio from the server
                int nBID = int.Parse((string)aMeta["bandID"] ?? "1");
                int nItems = 0, nInfinitives = 0;
                foreach (JToken aContent in aContents)
                {
                    string sLangDir = ((string)aContent["contentSourceLocale"]).ToLowerInvariant() + "_" + ((string)aContent["contentTargetLocale"]).ToLowerInvariant();
                    VerbContent aVerbs = VerbContent.Build(Source(sLangDir), nBID);
                    aEntries.Add((sLangDir + "/metadata.json", aVerbs.MetadataJson));
                    aEntries.Add((sLangDir + "/vbta.sqlite", aVerbs.Sqlite));
                    foreach (string sFile in aVerbs.Audio)
                    {
                        ServerAudio.Add((string)aMeta["audioPath"] + sFile);
                    }
                    nItems = Math.Max(nItems, aVerbs.ItemCount);
                    nInfinitives = Math.Max(nInfinitives, aVerbs.InfinitiveCount);
                }
                aMeta["cardsCount"] = nItems.ToString();
                aMeta["infinitiveCount"] = nInfinitives.ToString();
            }
            else
            {
                // vocabulary: one <vocabTest> XML per content, pictures and audio inside the package
                int nItems = 0;
                HashSet<string> aPictures = new HashSet<string>();
                HashSet<string> aAudio = new HashSet<string>();
                for (int i = 0; i < aContents.Count; i++)
                {
                    string sSource = (string)aContents[i]["contentSourceLocale"];
                    string sTarget = (string)aContents[i]["contentTargetLocale"];
                    JObject aInfo = aSecurity != null && i < aSecurity.Count ? (JObject)aSecurity[i] : null;
                    string[] aUnits = bDemo && aInfo != null ? ((string)aInfo["demoUnits"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : null;
                    // bqvz: the product's source list (HTML), named in the content's metadata
                    string sBQVZ = (string)aContents[i]["bqvz"];
                    VocabularyContent aVocab = VocabularyContent.Build(Source(sSource + "_" + sTarget + ".tsv"), sSource, sTarget, (string)aMeta["productName"], aUnits, sBQVZ);
                    aEntries.Add(((string)aContents[i]["contentPath"], aVocab.Xml));
                    if (sBQVZ != null && aEntries.All(x => x.sName != sBQVZ))
                    {
                        aEntries.Add((sBQVZ, File.ReadAllBytes(Source(Path.GetFileName(sBQVZ)))));
                    }
                    if (aInfo != null)
                    {
                        aInfo["itemCount"] = aVocab.ItemCount.ToString();
                        aInfo["xmlSize"] = aVocab.Xml.Length.ToString();
                        aInfo["pictureCount"] = aVocab.Pictures.Distinct().Count().ToString();
                        aInfo["audioCount"] = aVocab.Audio.Distinct().Count().ToString();
                    }
                    aPictures.UnionWith(aVocab.Pictures);
                    aAudio.UnionWith(aVocab.Audio);
                    nItems = Math.Max(nItems, aVocab.ItemCount);
                }
                foreach (string sFile in aPictures.OrderBy(x => x, StringComparer.Ordinal))
                {
                    aEntries.Add((sFile.Contains('/') ? sFile : "assets/picture/" + sFile, Placeholders.Png()));
                }
                foreach (string sFile in aAudio.OrderBy(x => x, StringComparer.Ordinal))
                {
                    aEntries.Add((sFile.Contains('/') ? sFile : "assets/audio/" + sFile, Placeholders.Mp3()));
                }
                aMeta["cardsCount"] = nItems.ToString();
            }

            string sCover = (string)aMeta["productImage"];
            if (!string.IsNullOrEmpty(sCover) && aEntries.All(x => x.sName != sCover))
            {
                aEntries.Add((sCover, Placeholders.Png(128)));
            }
            aEntries.Insert(0, ("package.meta", new UTF8Encoding(false).GetBytes(aMeta.ToString(Formatting.Indented))));

            MemoryStream aZip = new MemoryStream();
            using (ZipArchive aArchive = new ZipArchive(aZip, ZipArchiveMode.Create, true))
            {
                foreach ((string sName, byte[] aData) in aEntries)
                {
                    ZipArchiveEntry aEntry = aArchive.CreateEntry(sName, CompressionLevel.Optimal);
                    aEntry.LastWriteTime = s_EntryTime;
                    using (Stream aOut = aEntry.Open())
                    {
                        aOut.Write(aData, 0, aData.Length);
                    }
                }
            }
            Packages[sID] = aZip.ToArray();

            // catalog entry: what the shop needs, without the package's contents
            JObject aEntryMeta = (JObject)aMeta.DeepClone();
            aEntryMeta.Remove("productContents");
            aEntryMeta.Remove("securityInfo");
            aEntryMeta["sizeInBytes"] = Packages[sID].Length.ToString();
            m_Catalog.Add(aEntryMeta);
            Images.Add(sID + ".png");
            Images.Add("language_" + ((string)aMeta["primaryTargetLocale"]).ToLowerInvariant() + ".png");
        }

        /// <summary>The catalog as served: the image links point at this server's service URL.</summary>
        /// <summary>The catalog offers sVersion of sProductID (an update for installs of the older version).</summary>
        public void SetCatalogVersion(string sProductID, string sVersion)
        {
            m_Catalog.First(x => (string)x["productId"] == sProductID)["productVersion"] = sVersion;
        }

        public string CatalogJson(string sServiceUrl)
        {
            JArray aCatalog = new JArray();
            foreach (JObject aEntry in m_Catalog)
            {
                JObject aOut = (JObject)aEntry.DeepClone();
                aOut["productImage"] = sServiceUrl + "/images/" + (string)aEntry["productId"] + ".png";
                aOut["languageIconUrl"] = sServiceUrl + "/images/language_" + ((string)aEntry["primaryTargetLocale"]).ToLowerInvariant() + ".png";
                aCatalog.Add(aOut);
            }
            return aCatalog.ToString(Formatting.Indented);
        }
    }
}
