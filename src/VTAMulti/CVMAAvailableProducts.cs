/*
 * Keeps an observable list of available product entries and persists it as JSON, either encrypted
 * in isolated storage or as a plain file read through App.DPFF. ReadFile fills the list by
 * deserializing, and AddProduct and RemoveProduct change it; RemoveProduct and CheckDeviceID save
 * it back to packages.json in isolated storage. Lookups scan the list in order by exact product ID
 * and return -1 or null when nothing matches or the list is null. FromIso records which storage
 * the latest read or write used, and GetActiveBoughtProductCount checks that flag on
 * App.DataProvider.InstalledProducts. Exceptions go to App.HandleError instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using Newtonsoft.Json;
using SQLite;
using System.IO;
using VTA;

namespace VTA
{
    public class CVMAAvailableProducts
    {
        private ObservableCollection<CVMAAvailableProduct> m_Products;
		/// <summary>
		/// Set from the mode argument of ReadFile, and of WriteFile once JSON is produced; it stays
		/// false until one of them runs.
		/// </summary>
		public Boolean FromIso;
		
        // Construktoren -------------
        public CVMAAvailableProducts()
        {
            m_Products = new ObservableCollection<CVMAAvailableProduct>();
        }

        ~CVMAAvailableProducts()
        {
            if (m_Products != null)
            {
                m_Products.Clear();
            }
            m_Products = null;
        }

        // Properties ------------
        public ObservableCollection<CVMAAvailableProduct> ProductsList
        {
            get { return m_Products; }
            set { m_Products = value; }
        }


        // Methods ---------------
        private void JsonDataToObjList(string sJsonData)
        {
            try
            {
                if (!String.IsNullOrEmpty(sJsonData) )
                {
					// Replaces the list object instead of filling it, so a reference taken earlier
					// through ProductsList keeps the old contents; null or empty input leaves the
					// current list as it is.
					m_Products = JsonConvert.DeserializeObject<ObservableCollection<CVMAAvailableProduct>>(sJsonData);
				}
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private string ObjListToJsonData()
        {
            string sJson = null;
            try
            {
                sJson = JsonConvert.SerializeObject(m_Products);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            // Null when serialization throws.
            return sJson;
        }

        public Boolean ReadFile(string sFile, Boolean bFromIso = true)
        {
            Boolean bSuccess = false;
            string sJson = null;
            try
            {
				FromIso = bFromIso;
				if (bFromIso)
				{
					// Isolated-storage data is stored encrypted, so the raw stream is decrypted
					// and released before the text is read.
					MemoryStream PkgMetaDataStream = App.DPFF.ReadIsolatedStorageStream(sFile, true);
					if (PkgMetaDataStream != null)
					{
						Stream decStream = App.DPFF.EncryptDecrypt(false,PkgMetaDataStream );
						PkgMetaDataStream.Dispose();
						PkgMetaDataStream = null;
						using (StreamReader sr = new StreamReader(decStream))
						{
							sJson = sr.ReadToEnd();
						}
					}
				}
				else
				{
					sJson = App.DPFF.ReadFileAsString(sFile);
                }

				// Success only means text was read; a deserialization error is handled inside
				// JsonDataToObjList, so true can still be returned with the list unchanged.
				if (sJson != null && sJson != "")
                {
                    JsonDataToObjList(sJson);
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return bSuccess;
        }

        public Boolean WriteFile(string sFile, Boolean bToIso = true)
        {
            Boolean bSuccess = false;
            try
            {
                string sJson = ObjListToJsonData();
                // Only the isolated-storage branch writes anything; with bToIso false nothing is
                // saved and false is returned.
                if (sJson != "")
                {
					FromIso = bToIso;
					if (bToIso)
					{
						// Encrypts the UTF-8 bytes of the JSON before storing, the reverse of the
						// decryption in ReadFile.
						MemoryStream PkgMetaDataStream = new MemoryStream(Encoding.UTF8.GetBytes(sJson));
						Stream crypStream = App.DPFF.EncryptDecrypt(true, PkgMetaDataStream);
						PkgMetaDataStream.Dispose();
						PkgMetaDataStream = null;
						bSuccess = App.DPFF.WriteIsolatedStorageStream(sFile, crypStream, true);
						crypStream.Dispose();
						crypStream = null;
					}
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return bSuccess;
        }

        public void Clear()
        {
            if (m_Products != null)
            {
                m_Products.Clear();
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison; if IDs repeat, the first match wins.
        /// </summary>
        public int GetProductIdxByID(String sID)
        {
            if (m_Products != null)
            {
                for(int i=0; i< m_Products.Count; i++)
                {
                    if (m_Products[i].sProductID == sID)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        public CVMAAvailableProduct GetProductByID(String sID)
        {
            if (m_Products != null)
            {
                for (int i = 0; i < m_Products.Count; i++)
                {
                    if (m_Products[i].sProductID == sID)
                    {
                        return m_Products[i];
                    }
                }
            }
            return null;
        }

        public CVMAAvailableProduct GetProductByRootID(String sID)
        {
            if (m_Products != null)
            {
				// Lowercases the ID and removes every "_demo", so "ABC_Demo" becomes "abc" and
				// matches only an entry whose ID is exactly "abc". A null ID throws here when the
				// list exists.
				sID = sID.ToLower().Replace("_demo", "");
                for (int i = 0; i < m_Products.Count; i++)
                {
                    if (m_Products[i].sProductID == sID)
                    {
                        return m_Products[i];
                    }
                }
            }
            return null;
        }

        public int GetFirstActiveProductIdx()
        {
            if (m_Products != null)
            {
                for (int i = 0; i < m_Products.Count; i++)
                {
                    if (m_Products[i].bIsActive)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        public int GetActiveProductCount()
        {
            int nCount = 0;
            if (m_Products != null)
            {
                for (int i = 0; i < m_Products.Count; i++)
                {
                    if (m_Products[i].bIsActive)
                    {
                       nCount++;
                    }
                }
            }
            return nCount;
        }


        public int GetActiveBoughtProductCount()
        {
			// Reports zero whenever the installed-products list was last read or written outside
			// isolated storage, whatever this list holds.
			if (!App.DataProvider.InstalledProducts.FromIso)
			{
				return 0;
			}

            int nCount = 0;
			if (m_Products != null)
            {
                for (int i = 0; i < m_Products.Count; i++)
                {
                    if (m_Products[i].bIsActive && !m_Products[i].bIsDemo)
                    {
                        nCount++;
                    }
                }
            }
            return nCount;
        }

		public int GetMyWordsPackageCount()
		{
			int nCount = 0;
            if (m_Products != null)
            {
				for (int i = 0; i < m_Products.Count; i++)
				{
					if (m_Products[i].bIsActive && !m_Products[i].bIsDemo)
					{
						// Counts only active, non-demo entries whose version string equals "0.7"
						// exactly.
						if (m_Products[i].sProductVersion == "0.7")
						{
							nCount++;
						}
					}
				}
            }
            return nCount;
        }
		

		/// <summary>
		/// Returns 1 when an entry with the same ID was updated, 0 when a new entry was appended,
		/// and -1 for a null meta object or an error. Nothing is saved here, so the caller must
		/// write the file.
		/// </summary>
		public int AddProduct(CPackageMetaObj aMetaObj, String sFile, Boolean bIsInDownload = false)
        {
            try
            {
				if (aMetaObj == null)
				{
					return -1;
				}

				int nIndex = GetProductIdxByID(aMetaObj.sProductID);
                if (nIndex > -1)
                {
					// An existing entry keeps its file, language and icon; only these fields are
					// refreshed, and it is marked active and not updating.
					m_Products[nIndex].sProductVersion = aMetaObj.sProductVersion;
					m_Products[nIndex].sCardCount = aMetaObj.sCardsCount;
					m_Products[nIndex].bIsDemo = aMetaObj.bIsRealDemo;
                    m_Products[nIndex].sProductName = aMetaObj.sProductName;                     
					m_Products[nIndex].bIsInDownload = bIsInDownload;
					m_Products[nIndex].bIsActive = true;
					m_Products[nIndex].aMetaObj = aMetaObj;
					m_Products[nIndex].bIsInUpdate = false;
					return 1;
                }
                else
                {
					CVMAAvailableProduct aProduct = new CVMAAvailableProduct();

					aProduct.sProductID = aMetaObj.sProductID;
					aProduct.sProductVersion = aMetaObj.sProductVersion;
					aProduct.sLangID = aMetaObj.sPrimaryTargetLocale;
					aProduct.sFile = sFile;
					aProduct.sCardCount = aMetaObj.sCardsCount;
					aProduct.bIsActive = true;
					aProduct.bIsDemo = aMetaObj.bIsRealDemo;
					aProduct.sProductName = aMetaObj.sProductName;
					aProduct.sIconPath = aMetaObj.sProductImage;
                    aProduct.bIsInDownload = bIsInDownload;
					aProduct.aMetaObj = aMetaObj;
					aProduct.bIsInUpdate = false;
				
					// Throws if the list was set to null, which the catch turns into -1.
					m_Products.Add(aProduct);
					return 0;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return -1;
        }

		public void RemoveProduct(string sPID)
		{
            try
            {
                int nIndex = GetProductIdxByID(sPID);
                if (nIndex > -1)
                {
                    // Saves right away so the stored list matches; nothing is written when the ID
                    // is absent.
                    m_Products.RemoveAt(nIndex);
                    WriteFile("packages.json", true);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
		}

		
		public void CheckDeviceID(String sDevID)
		{
            // Passing "unsupported" skips every check, leaving each entry's binding and legality
            // flag untouched and nothing saved.
            if (sDevID == "unsupported") return;
            try
            {
				for(int i=0; i< m_Products.Count; i++)
				{
					// Only entries without a device binding, or marked unsupported, are
					// reconsidered; an entry bound to another device keeps that binding and
					// becomes illegal below.
					if (String.IsNullOrEmpty(m_Products[i].sDeviceID) || m_Products[i].sDeviceID == "unsupported")
					{
						// Demo IDs and entries whose meta object has sIsVBTA "-1" are marked
						// unsupported instead of being bound.
						if (m_Products[i].sProductID.IndexOf("_demo")>-1 || m_Products[i].aMetaObj?.sIsVBTA == "-1")
						{
							m_Products[i].sDeviceID = "unsupported";
						}
						else if (App.Shop.PurchaseListLoaded)
						{
                            // An entry whose purchase is not active stays unbound and is therefore
                            // illegal below.
                            if (App.Shop.IsProductIDActive(m_Products[i].sProductID))
                            {
								m_Products[i].sDeviceID = sDevID;
                            }
						}
                        else
                        {
							// Without a loaded purchase list, unbound entries become unsupported,
							// which makes them legal.
							m_Products[i].sDeviceID = "unsupported";
						}
					}
					// Legal means bound to this device or marked unsupported; with sDevID "A", an
					// entry bound to "B" gets false.
					m_Products[i].bIsLegal = ((m_Products[i].sDeviceID == sDevID) || (m_Products[i].sDeviceID == "unsupported"));
				}
				// Saves every entry's binding and legality after each check, even when nothing
				// changed.
				WriteFile("packages.json", true);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
		}

		public Boolean CheckLegalProducts()
		{
			return true;
		}
	}
}
