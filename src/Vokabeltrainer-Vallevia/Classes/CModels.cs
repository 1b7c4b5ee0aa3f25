/*
 * Declares small model types: an app settings object stored under a short JSON key, and a list of
 * language pairs that can be looked up by source and target language ID without regard to case.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using SQLite;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Net.Http;


namespace VTA
{
    #region AppSettings
    public class AppSettings
    {
        /// <summary>
        /// The property is read and written under the JSON name "EEM", so {"EEM":true} sets
        /// ExtentedExecMode.
        /// </summary>
        [JsonProperty("EEM")]
        public bool ExtentedExecMode { get; set; }
    }
    #endregion

    #region CLASS: CProductLangList
    public class CProductLangList
    {
        public List<CProductLangListObj> LangList;

        public CProductLangList()
        {
            LangList = new List<CProductLangListObj>();
        }


        ~CProductLangList()
        {
            if (LangList != null)
                LangList.Clear();
            LangList = null;
        }
        

        public CProductLangListObj GetListObjByLangIDs(string sSource, string sTarget)
        {
            // Both sides are lowercased, so the arguments "DE" and "en" match an entry with "de"
            // and "EN". The method returns null when nothing matches.
            return LangList.Find(x => x.LangID_Source.ToLower() == sSource.ToLower() && x.LangID_Target.ToLower() == sTarget.ToLower());
        }


        public Int32 GetListIdxByLangIDs(string sSource, string sTarget)
        {
            CProductLangListObj aCProductLangListObj = LangList.Find(x => x.LangID_Source.ToLower() == sSource.ToLower() && x.LangID_Target.ToLower() == sTarget.ToLower());
            // This gives the index of the first matching entry, or -1 when there is none.
            if (aCProductLangListObj != null)
                return LangList.IndexOf(aCProductLangListObj);
            return -1;
        }

    }


    public class CProductLangListObj
    {
        public string Filename { get; set; }
        public string LangID_Source { get; set; }
        public string LangID_Target { get; set; }
        public string Image_Source { get; set; }
        public string Image_Target { get; set; }
        /// <summary>
        /// For example, the IDs "de" and "en" give the text "DE &gt; EN".
        /// </summary>
        public string VisibleText { get { return $"{LangID_Source.ToUpper()} > {LangID_Target.ToUpper()}"; } }
    }
    #endregion

}
