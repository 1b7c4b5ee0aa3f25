/*
 * Holds a product catalog that is parsed from a JSON string. Callers set DataToParse and then call
 * ParseProductData, which deserializes the text into CPackageMetaObj items. For each item it
 * copies the demo flag, collects the IDs of non-demo products and fills in missing new-metadata
 * objects. The lookup methods read that same stored collection, so they return null until a parse
 * has set it. Exceptions in any method go to App.HandleError, and the method then returns null.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Xml.Serialization;
using Xamarin.Forms;

using System.Linq;

namespace VTA
{
    #region CLASS: CCatalogData
    public class CCatalogData
    {
        //Properties and fields
        #region Properties and fields
        private string _dataToParse;
        private ObservableCollection<CPackageMetaObj> m_Products;
        public List<string> m_ProductIDs;
        /// <summary>
        /// This is true only when a parse produced at least one product, so an empty JSON array
        /// still gives false.
        /// </summary>
        public bool CatalogDataAvailable { get { return m_Products != null && m_Products.Count > 0; } }
        #endregion

        //Override and constructors
        #region Override and constructors
        public CCatalogData()
        {
        }

        ~CCatalogData()
        {
            if (m_Products != null)
                m_Products.Clear();
            m_Products = null;
            if (m_ProductIDs != null)
                m_ProductIDs.Clear();
            m_ProductIDs = null;
        }
        #endregion

        //Setter and Getter; Enums
        #region Setter and Getter; Enums
        public string DataToParse { get { return _dataToParse; } set { _dataToParse = value; } }
        public ObservableCollection<CPackageMetaObj> ProductsList { get { return m_Products; } set { m_Products = value; } }
        #endregion

        //Methods
        #region Methods
        /// <summary>
        /// Converts the JSON to objects of type CPackageMetaObj
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<CPackageMetaObj> ParseProductData()
        {
             try
            {
                // With null or empty input nothing is parsed, and the previously stored collection
                // (possibly null) is returned unchanged.
                if (!String.IsNullOrEmpty(_dataToParse))
                {
                    //Deserialize 
                    m_Products = JsonConvert.DeserializeObject<ObservableCollection<CPackageMetaObj>>(_dataToParse);
                    if (m_Products != null)
                    {
                        // The ID list is rebuilt on each parse that yields a collection, so IDs
                        // from an earlier parse are dropped.
                        m_ProductIDs = new List<string>();
                        for(Int32 n=0; n < m_Products.Count; n++)
                        {
                            m_Products[n].bIsRealDemo = m_Products[n].bDemo;
                            // The match ignores case and can occur anywhere in the ID, so
                            // "ABC_Demo" and "x_demo_2" are both left out. A null sProductID
                            // throws here, and the method then returns null through the catch.
                            if (m_Products[n].sProductID.ToLower().IndexOf("_demo") < 0)         //We don't want to add our demos.
                                m_ProductIDs.Add(m_Products[n].sProductID);
                            // After this step every parsed product carries a non-null
                            // m_NewMetaData.
                            if (m_Products[n].m_NewMetaData == null)
                                m_Products[n].m_NewMetaData = new CNewMetaData("");
                        }
                    }
                }
                return m_Products;
            }
            catch (Exception ex)
             {
                 App.HandleError(ex);
             }
             return null;
        }

        public CPackageMetaObj GetCatalogProductByID(string sProductID = "")
        {
            try
            {
                if (m_Products != null)
                {
                    // This is an exact, case-sensitive match that returns null when no ID matches,
                    // including for the default empty argument unless some product has an empty
                    // ID.
                    return m_Products.FirstOrDefault(x => x.sProductID == sProductID);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return null;
        }


        /// <summary>
        /// Returns the non-demo products
        /// </summary>
        /// <param name="bWithDemo"></param>
        /// <returns></returns>
        public List<CPackageMetaObj> GetProductsByType(bool bWithDemo = false)
        {
            try
            {
                if (m_Products != null)
                {
                    // bWithDemo is not read. The filter keeps non-demo products whose sIsVBTA is
                    // null, "0" or "1", so a value such as "2" or "" is dropped.
                    return (m_Products.Where(x => x.bDemo == false && (x.sIsVBTA == null || x.sIsVBTA != null && (x.sIsVBTA == "0" || x.sIsVBTA == "1")))).ToList();
                }
            }
            catch (Exception ex)
             {
                 App.HandleError(ex);
             }
             return null;
        }
        #endregion
    }
    #endregion
}
