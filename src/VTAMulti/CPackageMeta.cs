/*
 * Models a learning package's JSON metadata and loads it. CPackageMeta owns one CPackageMetaObj.
 * ReadFile opens a zipped entry through App.DPFF and hands the stream to ReadStream. ReadStream
 * decrypts the stream when needed, reads UTF-8 JSON and deserializes it with Newtonsoft.Json into
 * a fresh CPackageMetaObj with its content, security and child entries, adds a default
 * CNewMetaData if none is given, and for encrypted packages works out bIsRealDemo. The lookup
 * methods then search the Products list of whichever object is current.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xamarin.Forms;

namespace VTA
{
	/// <summary>
	/// Per-content check values, all kept as strings; ReadStream pairs the entry at index i with
	/// Products[i] and compares its sXMLSize with the stored content file's size.
	/// </summary>
	[Serializable]
	public class CPackageMetaSecurityInfo
	{
		[JsonProperty("itemCount")]
		public string sItemCount { get; set; }
		[JsonProperty("xmlSize")]
		public string sXMLSize { get; set; }
		[JsonProperty("pictureCount")]
		public string sPictureCount { get; set; }
		[JsonProperty("audioCount")]
		public string sAudioCount { get; set; }
		[JsonProperty("demoUnits")]
		public string sDemoUnits { get; set; }		
	}

	[Serializable]
	public class CPackageMetaObj : BindableObject
	{
		[JsonProperty("securityInfo")]
		public ObservableCollection<CPackageMetaSecurityInfo> SecurityInfo { get; set; }

		[JsonProperty("productContents")]
		public ObservableCollection<CPackageMetaContent> Products { get; set; }

		[JsonProperty("appVersion")]
		public string sAppVersion { get; set; }

		[JsonProperty("productName")]
		public string sProductName { get; set; }
		[JsonProperty("productName_title1")]
		public string sProductName_Title1 { get; set; }
		[JsonProperty("productName_title2")]
		public string sProductName_Title2 { get; set; }
		[JsonProperty("productVersion")]
		public string sProductVersion { get; set; }
		[JsonProperty("productId")]
		public string sProductID { get; set; }
		[JsonProperty("bandID")]
		public string sBandID { get; set; }
		[JsonProperty("productImage")]
		public string sProductImage { get; set; }
		[JsonProperty("productDescription")]
		public string sProductDescription { get; set; }
		[JsonProperty("audioPath")]
		public string sAudioPath { get; set; }
		[JsonProperty("picturePath")]
		public string sPicturePath { get; set; }
		[JsonProperty(PropertyName = "htmlPath")]
		public string sHTMLPath { get; set; }

		[JsonProperty("primaryTargetLocale")]
		public string sPrimaryTargetLocale { get; set; }
		[JsonProperty("cardsCount")]
		public string sCardsCount { get; set; }
		[JsonProperty("infinitiveCount")]
		public string sInfinitiveCount { get; set; }
		[JsonProperty("sizeInBytes")]
		public string sSizeInBytes { get; set; }
		[JsonProperty("demo")]
		public Boolean bDemo { get; set; }
		[JsonProperty("groupIdentifier")]
		public string sGroupIdentifier { get; set; }
		[JsonProperty("groupName")]
		public string sGroupName { get; set; }
        [JsonProperty("groupSortIndex")]
		public string sGroupSortIndex { get; set; }
		[JsonProperty("languageDescription")]
		public string sLanguageDescription { get; set; }
		[JsonProperty("languageIconUrl")]
		public string sLanguageIconUrl { get; set; }


		/// <summary>
		/// ReadStream handles null or "0" one way and any other value another way when deciding
		/// bIsRealDemo.
		/// </summary>
		[JsonProperty("packageType")]
		public string sIsVBTA { get; set; }
		[JsonProperty("serverAudio")]
		public string sServerAudio { get; set; }
		[JsonProperty(PropertyName = "childProducts")]
		public System.Collections.Generic.List<CPackageMetaObjChildProduct> m_ChildProducts { get; set; }

		[JsonProperty("dictOff")]
		public string sDictOff { get; set; }
		[JsonProperty("dailyTrainingOff")]
		public string sDailyTrainingOff { get; set; }
		[JsonProperty("extraTrainingOff")]
		public string sExtraTrainingOff { get; set; }
		[JsonProperty("statisticsOff")]
		public string sStatisticsOff { get; set; }
		[JsonProperty("addPictureOff")]
		public string sAddPictureOff { get; set; }
		[JsonProperty("writingExercisesOff")]
		public string sWritingExercisesOff { get; set; }
		[JsonProperty(PropertyName = "newMetaData")]
		public CNewMetaData m_NewMetaData { get; set; }


		[JsonProperty("Dispatcher")]
		public Object Dispatcher { get; set; }

		/// <summary>
		/// Has no JsonProperty, but as a public property Newtonsoft.Json still reads and writes it
		/// under its own name; for encrypted packages ReadStream overwrites it after loading.
		/// </summary>
		public Boolean bIsRealDemo { get; set; }

		// Construktoren -------------
		public CPackageMetaObj()
		{
            // Newtonsoft.Json runs this constructor before setting the properties found in the
            // JSON, so any key missing from the file keeps these defaults, with the flags at "0".
            sCardsCount = "Empty";
			bIsRealDemo = false;
			sIsVBTA = "0";
			sServerAudio = "0";
			sBandID = "0";
			sDictOff = "0";
			sDailyTrainingOff = "0";
			sExtraTrainingOff = "0";
			sStatisticsOff = "0";
			sAddPictureOff = "0";
			sWritingExercisesOff = "0";
		}

		~CPackageMetaObj()
		{
			if (Products != null)
			{
				Products.Clear();
			}

			Products = null;
            if (SecurityInfo != null)
            {
                SecurityInfo.Clear();
            } 
            SecurityInfo = null; 
		}

		/// <summary>
		/// ORs the game setting of every content entry: the result is true if any entry has nGameOn
		/// equal to 1, and false for an empty list, e.g. values 0, 1, 0 give true.
		/// </summary>
		public Boolean IsGameGlobalOn()
		{
			Boolean on = false;

			for (int i = 0; i < Products.Count; i++)
			{
				on |= Products[i].nGameOn == 1;
            }
			return on;
		}
	}

	[Serializable]
	public class CPackageMetaObjChildProduct
	{
		[JsonProperty(PropertyName = "productID")]
		public string sProductID{ get; set; }
		[JsonProperty(PropertyName = "bandID")]
		public string sBandID { get; set; }
		[JsonProperty(PropertyName = "demoUnit")]
		public string sDemoUnit { get; set; }
		[JsonProperty(PropertyName = "cardsCount")]
		public string sCardsCount{ get; set; }
		[JsonProperty(PropertyName = "infinitiveCount")]
		public string sInifinitiveCount{ get; set; }
		[JsonProperty(PropertyName = "productImage")]
		public string sProductImage{ get; set; }
		[JsonProperty(PropertyName = "productDescription")]
		public string sProductDescription { get; set; }
	}
	

	[Serializable]
	public class CPackageMetaContent
	{
		[JsonProperty("contentPath")]
		public string sContentFile { get; set; }
		[JsonProperty("contentSourceLocale")]
		public string sLangSourceID { get; set; }
		[JsonProperty("contentTargetLocale")]
		public string sLangTargetID { get; set; }
		[JsonProperty("game")]
		public int nGameOn { get; set; }
		[JsonProperty("gameMaxDistractorLength")]
		public int nGameMaxDistractorLength{ get; set; }
		[JsonProperty("customContentSourceLocale")]
		public string sCustomLangSourceID { get; set; }
		[JsonProperty("customContentTargetLocale")]
		public string sCustomLangTargetID { get; set; }

		// Construktoren -------------
		public CPackageMetaContent()
		{
			// These defaults remain when the JSON omits game, gameMaxDistractorLength or the
			// custom locale keys.
			nGameOn = 1;
			nGameMaxDistractorLength = 40;
			sCustomLangSourceID = "";
			sCustomLangTargetID = "";
		}
	}

	public class CNewMetaData 
	{
		[JsonProperty("productCover")]
		public string productCover { get; set; }
		[JsonProperty("productImageAvatar")]
		public string productImageAvatar { get; set; }

		[JsonProperty("productColor")]
		public string productColor { get; set; }

		[JsonProperty("productTypeOfSchool")]
		public string productTypeOfSchool { get; set; }

		[JsonProperty("productSubject")]
		public string productSubject { get; set; }

		[JsonProperty("productClass")]
		public string productClass { get; set; }
		[JsonProperty("productStates")]
		public string productStates { get; set; }

		[JsonProperty("punctuationMarkMode")]
		public string punctuationMarkMode { get; set; }
		[JsonProperty("allowedExecTypes")]
		public string allowedExecTypes { get; set; }

		private String[] m_SubjectsShort = { "de", "en", "fr", "es", "la" ,"ru", "tr", "ar", "pl", "pt","math" };
		private String[] m_Subjects = { "Deutsch", "English", "Fran\u00e7ais", "Espa\u00f1ol", "Latinae", "P\u0443\u0441\u043a\u0438\u0439", "T\u00fcrk", "\u0627\u0644\u0639\u0631\u0628\u064a\u0629", "Polski", "Portugu\u00eas", "Mathematik" };
		
		// Filter nach Schulart ----------------------------
		private String[] m_TypeOfSchool = { "Grundschule", "Gymnasium", "Hauptschule", "ISS", "F\u00f6rderschule", "ISS mit gymnasialer Oberstufe", "Hundeschule" };

		// Filter nach Farbe ----------------------------
		private String[] m_Colors = { "#FFB1201B", "#FFF06E00", "#FFFFC107", "#FF82C800", "#FF00AA64", "#FF00AAAA", "#FF0064AA", "#FF323CA0", "#FF6414A0", "#FFAA1EA0" };

		// Filter nach Bundesland ----------------------------
		private string[] m_States = { "Baden-W\u00fcrttemberg", "Bayern", "Berlin", "Brandenburg", "Bremen", "Hamburg", "Hessen", "Mecklenburg-Vorpommern", "Niedersachsen", "Nordrhein-Westfalen", "Rheinland-Pfalz", "Saarland", "Sachsen", "Sachsen-Anhalt", "Schleswig-Holstein", "Th\u00fcringen" };

		public CNewMetaData()
		{
			InitializeMetaData();
		}

		public CNewMetaData(String sLang)
		{
			InitializeMetaData();
		}

		private void InitializeMetaData()
		{
			punctuationMarkMode = "concatenated";
			productCover = "";
			productImageAvatar = "";
			// Random.Next(n) returns 0 to n-1, so each new object gets a valid random entry from
			// the ARGB hex color list and from the school-type list.
			productColor = m_Colors[App.Random.Next(m_Colors.Length)];
			productTypeOfSchool = m_TypeOfSchool[App.Random.Next(m_TypeOfSchool.Length)];
			productClass = "5,6,7,8,9,10,11,12,13";

			// productStates starts as null, which string concatenation treats as empty, so the
			// result lists all 16 states, each followed by a comma including the last:
			// "Baden-Württemberg,Bayern,...,Thüringen,".
			for (int i = 0; i < m_States.Length; i++)
			{
				productStates += m_States[i] + ",";
			}

			allowedExecTypes = "1,2,3,4,5";
		}
	}



	public class CPackageMeta
	{
		/// <summary>
		/// Set by every ReadStream call that receives a non-null stream, from App.DPFF.IsEncrypted.
		/// </summary>
		public Boolean bWasEncrypted;
		private CPackageMetaObj m_PackageMetaData;
		public CPackageMetaObj PackageMetaData
		{
			get { return m_PackageMetaData; }
		}
		// Construktoren -------------
		public CPackageMeta()
		{
			m_PackageMetaData = new CPackageMetaObj();
		}

		~CPackageMeta()
		{
			m_PackageMetaData = null;
		}

		// Properties ------------
		public ObservableCollection<CPackageMetaContent> ProductsList
		{
			get { return m_PackageMetaData.Products; }
			set { ;}
		}


		// Methods ---------------
		private void JsonDataToObjList(string sJsonData)
		{
			try
			{
				// Null or empty input leaves m_PackageMetaData untouched, and a parse error goes
				// to App.HandleError, so the field keeps what it held before the call; ReadStream
				// relies on this by setting it to null first.
				if (sJsonData!=null && sJsonData != "")
				{
                    m_PackageMetaData = JsonConvert.DeserializeObject<CPackageMetaObj>(sJsonData);
                    // Every deserialized package gets sAddPictureOff set to "1", whatever the JSON
                    // said.
                    m_PackageMetaData.sAddPictureOff = "1";
                }
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		private string ObjListToJsonData()
		{
			// Stays null when serialization throws.
			string sJson = null;
			try
			{
				sJson = JsonConvert.SerializeObject(m_PackageMetaData);
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
			return sJson;
		}

		/// <summary>
		/// Any failure while opening or reading ends in App.HandleError and a false result.
		/// </summary>
		public Boolean ReadFile(String sFile)
		{
			Boolean bSuccess = false;
			try
			{
				Stream sr = App.DPFF.ReadZipStream(sFile, true);
				bSuccess = ReadStream(sr);
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
			return bSuccess;
		}

		public Boolean ReadStream(Stream aStream)
		{
			Boolean bSuccess = false;
			try
			{
				if (aStream != null)
				{
					String sJson;
					Stream aDecrypterStream = null;
					// An encrypted source is replaced by the stream from EncryptDecrypt(false,
					// ...) and then disposed; otherwise the source is read directly.
					bWasEncrypted = App.DPFF.IsEncrypted(aStream);
					if (bWasEncrypted)
					{
						aDecrypterStream = App.DPFF.EncryptDecrypt(false, aStream);
                        aStream.Dispose();
                        aStream = null;
					}
					else
					{
                        aDecrypterStream = aStream;
					}

					// Disposing the reader also closes the stream it wraps, so when the input is
					// not encrypted, the caller's stream is closed by the time ReadStream returns.
					using (var sr = new StreamReader(aDecrypterStream, UTF8Encoding.UTF8))
					{
						sJson = sr.ReadToEnd();
						// Empty text leaves the current metadata in place and the method returns
						// false.
						if (sJson != "")
						{
							// The previous object is kept so that a failed parse, which leaves the
							// field null, restores it and reports false rather than leaving the
							// package without metadata.
							CPackageMetaObj aPrevMetaData = m_PackageMetaData;
							m_PackageMetaData = null;
							JsonDataToObjList(sJson);
							if (m_PackageMetaData == null)
							{
								m_PackageMetaData = aPrevMetaData;
								return false;
							}
							bSuccess = true;
							// After a successful read m_NewMetaData is never null; when absent, a
							// fresh CNewMetaData supplies a random color and school type plus the
							// default lists.
							if (m_PackageMetaData.m_NewMetaData == null)
							{
								m_PackageMetaData.m_NewMetaData = new CNewMetaData();
							}
							// Unencrypted packages keep bIsRealDemo as deserialization left it.
							if (bWasEncrypted)
							{
								// Starts as true. It stays true only when SecurityInfo exists,
								// IsOwnProductVersionLegal rejects sProductVersion, and either
								// every checked size matches or the first mismatch is on a package
								// with bDemo set. A mismatch on a non-demo package, or skipping
								// the check, sets it false.
								if (m_PackageMetaData.sIsVBTA == null || m_PackageMetaData.sIsVBTA == "0")
								{
									m_PackageMetaData.bIsRealDemo = true;
									double nFileSize = 0;

									if (m_PackageMetaData.SecurityInfo != null && !App.DataProvider.IsOwnProductVersionLegal(m_PackageMetaData.sProductVersion))
									{
                                        for (int i = 0; i < m_PackageMetaData.Products.Count; i++)
                                        {
											// Only indices present in both lists are checked.
											if (i < m_PackageMetaData.SecurityInfo.Count)
											{
												nFileSize = App.DPFF.GetIsolatedStorageFileSize(Path.Combine(App.DataProvider.DataRootPath, m_PackageMetaData.Products[i].sContentFile));
												// The size is a double turned into text, so a
												// 2048-byte file gives "2048", which must equal
												// sXMLSize exactly; the first mismatch ends the
												// loop.
												if (nFileSize.ToString() != m_PackageMetaData.SecurityInfo[i].sXMLSize)
												{
													if (m_PackageMetaData.bDemo)
													{
														break;
													}


													m_PackageMetaData.bIsRealDemo = false;
													break;
												}
											}
                                        }
									}
                                    else
                                    {
                                        m_PackageMetaData.bIsRealDemo = false;
                                    }
								}
								else
								{
									// Other package types take the demo state from the catalog:
									// true only when both the catalog entry and this package have
									// bDemo set, and left unchanged when the catalog has no entry.
									CPackageMetaObj listobj = App.DataProvider.CatalogData.GetCatalogProductByID(m_PackageMetaData.sProductID);
									if (listobj != null)
									{
										m_PackageMetaData.bIsRealDemo = listobj.bDemo && m_PackageMetaData.bDemo;
									}
								}
							}
						}
                       
                    }
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
			return bSuccess;
		}

		/// <summary>
		/// Returns the index of the first content whose target locale equals sPrimaryTargetLocale
		/// (ordinal, case-sensitive comparison), or -1 when none matches or an exception is
		/// handled.
		/// </summary>
		public int GetPrimaryLanguageIndex()
		{
			try
			{
				for (int i = 0; i < m_PackageMetaData.Products.Count; i++)
				{
					if (m_PackageMetaData.Products[i].sLangTargetID == m_PackageMetaData.sPrimaryTargetLocale)
					{
						return i;
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
			return -1;
		}

		/// <summary>
		/// Returns the first content whose source and target locales both match exactly, or null
		/// when none does or an exception is handled.
		/// </summary>
		public CPackageMetaContent GetProductByLanguage(String sSourceLang, String sTargetLang)
		{
			try
			{
				for (int i = 0; i < m_PackageMetaData.Products.Count; i++)
				{
					if (m_PackageMetaData.Products[i].sLangSourceID == sSourceLang && m_PackageMetaData.Products[i].sLangTargetID == sTargetLang)
					{
						return m_PackageMetaData.Products[i];
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
			return null;
		}		
	}
}
