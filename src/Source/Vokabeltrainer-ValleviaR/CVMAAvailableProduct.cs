/*
 * Describes one product offered to a device as exchanged in JSON; the JsonProperty names fix the
 * wire keys, and package metadata is nested as a CPackageMetaObj.
 */
using System;
using Newtonsoft.Json;

namespace VTA
{
    [Serializable]
    public class CVMAAvailableProduct
    {
        [JsonProperty("deviceID")]
        public string sDeviceID { get; set; }

        [JsonProperty("productid")]
        public string sProductID { get; set; }

        [JsonProperty("productversion")]
        public string sProductVersion { get; set; }

        [JsonProperty("file")]
        public string sFile { get; set; }

        [JsonProperty("language")]
        public string sLangID { get; set; }

        /// <summary>
        /// The card count travels as a string, not as a number.
        /// </summary>
        [JsonProperty("cards")]
        public string sCardCount { get; set; }

        [JsonProperty("isactive")]
        public bool bIsActive { get; set; }

        [JsonProperty("isdemo")]
        public bool bIsDemo { get; set; }

        [JsonProperty("productname")]
        public string sProductName { get; set; }

        [JsonProperty("iconpath")]
        public string sIconPath { get; set; }

        [JsonProperty("isindownload")]
        public bool bIsInDownload { get; set; }

        [JsonProperty("isinupdate")]
        public bool bIsInUpdate { get; set; }

        [JsonProperty("isLegal")]
        public bool bIsLegal { get; set; }

        [JsonProperty("packageMeta")]
        public CPackageMetaObj aMetaObj { get; set; }

        /// <summary>
        /// Newtonsoft runs this constructor before filling in the keys that are present, so a
        /// payload without deviceID leaves an empty string and one without isLegal leaves the
        /// product marked legal.
        /// </summary>
        public CVMAAvailableProduct()
        {
            sDeviceID = "";
            bIsLegal = true;
        }
    }
}
