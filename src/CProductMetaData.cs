/*
 * Defines the data model for a vocabulary product: product metadata (languages, name, bands with
 * their filter groups and filters, dictionary filter, exercises) and an item list whose items
 * carry a source word, target answers, occurrences, exercise references and filter references.
 * Every class carries both Json.NET and XmlSerializer attributes, so one object graph can be read
 * from or written to either format. The JSON names are often short codes such as BID, FGS or FID,
 * while the XML names are descriptive, so the same field has two different names. Items point at
 * bands by the string sBandID and at filters through CItemFilter pairs that reuse the FGID and FID
 * JSON keys of CFiltergroup and CFilter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
namespace VTA
{
    [System.Serializable()]
    public class CProductMetadata
    {
        [JsonProperty("sourceLang")]
        [XmlElement("sourceLang")]
        public string sSourceLang { get; set; }

        [JsonProperty("targetLang")]
        [XmlElement("targetLang")]
        public string sTargetLang { get; set; }

        [JsonProperty("bookName")]
        [XmlElement("bookName")]
        public string sProductName { get; set; }

        [JsonProperty("secondLevel")]
        [XmlElement("secondLevel")]
        public string sSecondLevel { get; set; }

        /// <summary>
        /// In XML each band is written as a band element inside bandlist; in JSON it is a plain
        /// array under the same key.
        /// </summary>
        [JsonProperty("bandlist")]
        [XmlArray("bandlist"), XmlArrayItem("band")]
        public ObservableCollection<CBand> m_Bandlist { get; set; }

        /// <summary>
        /// Group ids are kept as strings here, while CFiltergroup.nNumber is an int, so any
        /// comparison between the two needs a conversion.
        /// </summary>
        [JsonProperty("FGO")]
        [XmlArray("filtergroupsorder"), XmlArrayItem("groupid")]
        public ObservableCollection<string> m_FilterGroupsOrder { get; set; }

        [JsonProperty("DCTF")]
        [XmlElement("dictfilter")]
        public CDictFilter m_DictFilter { get; set; }

        [XmlArray("exercises")]
        [XmlArrayItem("exercise")]
        [JsonProperty("exercises")]
        public ObservableCollection<CExercises> m_Exercises { get; set; }

        [JsonProperty("bqvz")]
        [XmlElement("bqvz")]
        public string sBQVZ { get; set; }

        /// <summary>
        /// Both serializers call this parameterless constructor before they assign members, so the
        /// defaults below hold only when the input omits the field.
        /// </summary>
        public CProductMetadata()
        {
            // If secondLevel is missing from the input, the value stays "page"; a value present in
            // the input overwrites it.
            sSecondLevel = "page";
        }

        /// <summary>
        /// Runs on the finalizer thread once the object is collected and only sets the four
        /// references to null.
        /// </summary>
        ~CProductMetadata()
        {
            m_DictFilter = null;
            m_Bandlist = null;
            m_FilterGroupsOrder = null;
            m_Exercises = null;
        }
    }

    [System.Serializable()]
    public class CExercises
    {
        [JsonProperty("number")]
        [XmlElement("number")]
        public int nNumber { get; set; }

        [JsonProperty("display")]
        [XmlElement("display")]
        public string sDisplay { get; set; }

        [JsonProperty("audio")]
        [XmlElement("audio")]
        public string sAudio { get; set; }

        public CExercises()
        {
            // A number of -1 means the input had no number element, because 0 could be a real
            // exercise number.
            nNumber = -1;
        }
    }

    [System.Serializable()]
    public class CDictFilter
    {
        /// <summary>
        /// The JSON and XML names are the same here, unlike most classes in this namespace.
        /// </summary>
        [JsonProperty(PropertyName = "dictfilterid_level_1")]
        [XmlElement("dictfilterid_level_1")]
        public int nDichtFilterLevel1 { get; set; }

        [JsonProperty(PropertyName = "dictfilterid_level_2")]
        [XmlElement("dictfilterid_level_2")]
        public int nDichtFilterLevel2 { get; set; }
    }

    [System.Serializable()]
    public class CBand
    {
        /// <summary>
        /// The same value is named BID in JSON and number in XML; CProductItemsListObj.sBandID uses
        /// the same BID key, but as a string.
        /// </summary>
        [JsonProperty("BID")]
        [XmlElement("number")]
        public int nNumber { get; set; }

        [JsonProperty("VIS")]
        [XmlElement("display")]
        public string sDisplay { get; set; }

        [XmlArray("filtergroups"), XmlArrayItem("filtergroup")]
        [JsonProperty("FGS")]
        public ObservableCollection<CFiltergroup> m_FilterGroups { get; set; }

        ~CBand()
        {
            // The collection is emptied before the reference is dropped, so any other holder of
            // the same collection also sees it empty.
            if (m_FilterGroups != null) m_FilterGroups.Clear();
            m_FilterGroups = null;
        }
    }

    [System.Serializable()]
    public class CFilter
    {
        [JsonProperty("FID")]
        [XmlElement("number")]
        public int nNumber { get; set; }

        [JsonProperty("VIS")]
        [XmlElement("display")]
        public string sDisplay { get; set; }

        /// <summary>
        /// IC and IFC are two independent counts per filter; nothing here keeps them consistent
        /// with the items.
        /// </summary>
        [JsonProperty("IC")]
        [XmlElement("itemCount")]
        public int nItemCount { get; set; }

        [JsonProperty("IFC")]
        [XmlElement("infinitiveCount")]
        public int nInfinitiveCount { get; set; }
    }

    [System.Serializable()]
    public class CFiltergroup
    {
        [JsonProperty("FGID")]
        [XmlElement("number")]
        public int nNumber { get; set; }

        [JsonProperty("VIS")]
        [XmlElement("display")]
        public string sDisplay { get; set; }

        [JsonProperty("DEF")]
        [XmlElement("defaultstate")]
        public string sDefaultState { get; set; }

        [JsonProperty(PropertyName = "OP")]
        [XmlElement("operator")]
        public string sOperator { get; set; }

        /// <summary>
        /// Dependencies are written as filtergroup elements that hold group ids as strings, not
        /// nested CFiltergroup objects.
        /// </summary>
        [XmlArray("dependencies"), XmlArrayItem("filtergroup")]
        [JsonProperty("DEP")]
        public ObservableCollection<string> m_DependenciesGroups { get; set; }

        [JsonProperty("filters")]
        [XmlArray("filters"), XmlArrayItem("filter")]
        public ObservableCollection<CFilter> m_Filter { get; set; }

        public CFiltergroup()
        {
            // An absent operator reads back as an empty string rather than null, so callers can
            // compare without a null check.
            sOperator = "";
        }

        ~CFiltergroup()
        {
            if (m_Filter != null) m_Filter.Clear();
            m_Filter = null;
        }
    }

    [System.Serializable()]
    public class CItemFilter
    {
        [JsonProperty("FGID")]
        [XmlElement("groupid")]
        public int nGroupID { get; set; }

        [JsonProperty("FID")]
        [XmlElement("filterid")]
        public int nFilterID { get; set; }
    }

    /// <summary>
    /// The XML root element is vocabTest, so a serialized list has the shape vocabTest &gt; items
    /// &gt; item.
    /// </summary>
    [System.SerializableAttribute(), XmlRootAttribute("vocabTest")]
    public class CProductItemList
    {
        [XmlArray("items")]
        [XmlArrayItem("item")]
        [JsonProperty("items")]
        public ObservableCollection<CProductItemsListObj> m_ItemList { get; set; }
        ~CProductItemList()
        {
            if (m_ItemList != null) m_ItemList.Clear();
            m_ItemList = null;
        }
    }

    [System.Serializable()]
    public class CProductItemsListObj
    {
        /// <summary>
        /// In XML the id is an attribute of the item element, not a child element.
        /// </summary>
        [JsonProperty("ID")]
        [XmlAttribute("id")]
        public string sID { get; set; }

        [JsonProperty("BID")]
        [XmlElement("bandid")]
        public string sBandID { get; set; }

        /// <summary>
        /// Computed from the first correct answer on every read. It throws NullReferenceException
        /// when m_Target or m_CorrectAnswers is null and ArgumentOutOfRangeException when the list
        /// is empty. XmlSerializer skips it because it has no setter, and Json.NET writes it but
        /// cannot read it back.
        /// </summary>
        [JsonProperty("IID")]
        public string sInfinitiveID { get { return m_Target.m_CorrectAnswers[0].sInfinitiveID; } }

        /// <summary>
        /// Holds whatever canShow value was read from XML; the getter below does not read it.
        /// </summary>
        [XmlIgnore]
        private string m_canShow;
        [JsonIgnore]
        [XmlAttribute("canShow")]
        public string canShow
        {
            // XML output always carries canShow="true", whatever was read in; JSON ignores the
            // property completely.
            get { return "true"; }
            set { m_canShow = value; }
        }

        [JsonProperty("sortorder")]
        [XmlElement("sortorder")]
        public string sSortOrder { get; set; }

        [JsonProperty("occurrences")]
        [XmlArray("occurrences"), XmlArrayItem("occurrence")]
        public ObservableCollection<CProductItemsOccurrence> m_Occurences { get; set; }

        [JsonProperty("source")]
        [XmlElement("source")]
        public CProductItemSourceObject m_Source { get; set; }
        [JsonProperty("target")]
        [XmlElement("target")]
        public CProductItemTargetObject m_Target { get; set; }

        [JsonProperty("exercises")]
        [XmlArray("exercises"), XmlArrayItem("exercise-id")]
        public ObservableCollection<CProductItemExerciseObject> m_Exercises { get; set; }

        /// <summary>
        /// Each entry is a group id and filter id pair that selects one filter of one filter group.
        /// </summary>
        [JsonProperty("filters")]
        [XmlArray("filters"), XmlArrayItem("filter")]
        public List<CItemFilter> m_Filter { get; set; }

        ~CProductItemsListObj()
        {
            if (m_Occurences != null) m_Occurences.Clear();
            m_Occurences = null;
            if (m_Filter != null) m_Filter.Clear();
            m_Filter = null;
            if (m_Exercises != null) m_Exercises.Clear();
            m_Exercises = null;
            m_Source = null;
            m_Target = null;
        }
    }

    [System.Serializable()]
    public class CProductItemsOccurrence
    {
        /// <summary>
        /// Each occurrence locates the item at three levels, and every level has its own number and
        /// display text.
        /// </summary>
        [JsonProperty("unit")]
        [XmlElement("unit")]
        public CProductItemOccurrenceObject m_Unit { get; set; }

        [JsonProperty("paragraph")]
        [XmlElement("paragraph")]
        public CProductItemOccurrenceObject m_Paragraph { get; set; }

        [JsonProperty("page")]
        [XmlElement("page")]
        public CProductItemOccurrenceObject m_Page { get; set; }

        ~CProductItemsOccurrence()
        {
            m_Unit = null;
            m_Paragraph = null;
            m_Page = null;
        }
    }

    [System.Serializable()]
    public class CProductItemOccurrenceObject
    {
        /// <summary>
        /// The number is kept as a string, unlike the int numbers of bands and filters.
        /// </summary>
        [JsonProperty("number")]
        [XmlElement("number")]
        public string sNumber { get; set; }

        [JsonProperty("display")]
        [XmlElement("display")]
        public string sDisplay { get; set; }
    }

    [System.Serializable()]
    public class CProductItemSourceObject
    {
        /// <summary>
        /// Despite the s prefix, this holds a word object with phonetic, text and media fields, not
        /// a plain string.
        /// </summary>
        [JsonProperty("word")]
        [XmlElement("word")]
        public CProductItemWordObject sWord { get; set; }

        [JsonProperty("wordPretty")]
        [XmlElement("wordPretty")]
        public CProductItemWordObject sWordPretty { get; set; }

        [JsonProperty("stimuli")]
        [XmlArray("stimuli"), XmlArrayItem("stimulus")]
        public ObservableCollection<CProductItemWordObject> m_Stimuli { get; set; }

        [JsonProperty("extendedInfo")]
        [XmlArray("extendedInfo"), XmlArrayItem("info")]
        public ObservableCollection<CProductItemWordObject> m_ExtentedInfo { get; set; }

        [JsonProperty("alternatives")]
        [XmlArray("alternatives"), XmlArrayItem("word")]
        public ObservableCollection<CProductItemWordObject> m_Alternatives { get; set; }

    ~CProductItemSourceObject()
        {
            sWord = null;
            sWordPretty = null;

            if (m_Stimuli != null) m_Stimuli.Clear();
            m_Stimuli = null;

            if (m_Alternatives != null) m_Alternatives.Clear();
            m_Alternatives = null;
        }
    }

    [System.Serializable()]
    public class CProductItemTargetObject
    {
        /// <summary>
        /// The first entry of this list is the source of the item's IID value.
        /// </summary>
        [JsonProperty("correctAnswers")]
        [XmlArray("correctAnswers"), XmlArrayItem("word")]
        public ObservableCollection<CProductItemWordObject> m_CorrectAnswers { get; set; }

        [JsonProperty("commonMisspellings")]
        [XmlArray("commonMisspellings"), XmlArrayItem("word")]
        public ObservableCollection<CProductItemWordObject> m_Misspellings { get; set; }

        [JsonProperty("distractors")]
        [XmlArray("distractors"), XmlArrayItem("word")]
        public ObservableCollection<CProductItemWordObject> m_Distractors { get; set; }

        [JsonProperty("alternatives")]
        [XmlArray("alternatives"), XmlArrayItem("word")]
        public ObservableCollection<CProductItemWordObject> m_Alternatives { get; set; }

        ~CProductItemTargetObject()
        {
            if (m_CorrectAnswers != null) m_CorrectAnswers.Clear();
            m_CorrectAnswers = null;

            if (m_Misspellings != null) m_Misspellings.Clear();
            m_Misspellings = null;

            if (m_Distractors != null) m_Distractors.Clear();
            m_Distractors = null;

            if (m_Alternatives != null) m_Alternatives.Clear();
            m_Alternatives = null;
        }
    }

    [System.Serializable()]
    public class CProductItemWordObject
    {
        /// <summary>
        /// sPhonetic maps to JSON phon and XML attribute phon, while the separate sPhon field maps
        /// to JSON phonetic.
        /// </summary>
        [XmlAttribute("phon")]
        [JsonProperty("phon")]
        public string sPhonetic { get; set; }

        /// <summary>
        /// The public fields below have no Xml attributes, so XmlSerializer writes each of them as
        /// an element named after the field, such as sText or sAudio.
        /// </summary>
        [JsonProperty("text")]
        public string sText;

        /// <summary>
        /// XmlText maps the element's inner text to this property, so word elements written as
        /// phon="x" followed by text put that text here.
        /// </summary>
        [XmlText]
        [JsonProperty("wordorstimulus")]
        public string sWordOrStimulus { get; set; }

        [JsonProperty("audio")]
        public string sAudio;
        [JsonProperty("picture")]
        public string sPicture;
        [JsonProperty("video")]
        public string sVideo;

        [JsonProperty("phonetic")]
        public string sPhon;

        [JsonProperty("baseEntry")]
        public string sBaseEntry;

        [JsonProperty("searchkey")]
        public string sSearchKey;

        [JsonProperty("sortkey")]
        public string sSortKey;

        /// <summary>
        /// Read through CProductItemsListObj.sInfinitiveID from the first correct answer of an
        /// item.
        /// </summary>
        [JsonProperty("infinitive_id")]
        public string sInfinitiveID;
    }

    [System.Serializable()]
    public class CProductItemExerciseObject
    {
        [JsonProperty("number")]
        [XmlElement("number")]
        public int nNumber { get; set; }

        [JsonProperty("instruction")]
        [XmlElement("instruction")]
        public int nInstruction { get; set; }

        /// <summary>
        /// Both values start at -1, so an exercise reference without number or instruction elements
        /// can be told apart from one with 0.
        /// </summary>
        public CProductItemExerciseObject()
        {
            // Stays -1 when the input has no number element.
            nNumber = -1;
            // Stays -1 when the input has no instruction element.
            nInstruction = -1;
        }
    }
}
