/*
 * Turns one product XML string into in-memory data: a datapool of media entries, product metadata,
 * an item list, and a two-level unit tree grouping items by unit and then by page or paragraph.
 * ParseAll runs the three parsers on the same text, builds the tree, and then loads or creates the
 * per-item user data lists. Unless the package marks itself as VBTA, it then saves the parsed data
 * through App.DataProvider.UserData. JSONDeSerializeAll rebuilds the same state from those saved
 * slots instead of from XML. The NewUnitListFlat getter keeps a flattened, expandable view of the
 * tree in step with each unit's IsExpanded flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

using Newtonsoft.Json;


using Xamarin.Forms;

namespace VTA
{
	public class CXMLProductReader : BindableObject
	{	// Member
		/// <summary>
		/// Raw XML text; each Parse method parses it again from scratch, so it must be set before
		/// any of them runs.
		/// </summary>
		private string					_dataToParse;
		private CProductDatapool		m_DataPool;
		private CProductMetadata		m_MetaData;
		private CProductItemList		m_ItemList;
		/// <summary>
		/// Top-level units (ID 1000 + unit number), each holding sub-units whose Items are the
		/// product items.
		/// </summary>
		private List<CUnit>				m_NewUnitList;
		/// <summary>
		/// Flattened view of m_NewUnitList, built and kept in step only by the NewUnitListFlat
		/// getter.
		/// </summary>
		private ObservableRangeCollection<CUnit>	m_NewUnitListFlat;
		/// <summary>
		/// One progress entry per item sID, stored under ProductUserDataAll.
		/// </summary>
		private List<CUserDataListObj>	m_UserDataList;
		/// <summary>
		/// Entries for the items of the currently selected sub-units, stored under
		/// ProductUserDataSelected.
		/// </summary>
		private List<CUserDataListObj>	m_UserDataListSelected;
		public	List<CUserDataListObj>	UserDataList
		{	get{return(m_UserDataList);}
		}
		public	List<CUserDataListObj>	UserDataListSelected
		{	get{return(m_UserDataListSelected);}
		}

		// Initialization
		public	CXMLProductReader()
		{	
		}
		/// <summary>
		/// The user data lists are emptied as well as released, so any caller still holding a list
		/// from UserDataList or UserDataListSelected sees it empty afterwards; the unit lists are
		/// left to Clear.
		/// </summary>
		~CXMLProductReader()
		{	m_DataPool					= null;
			m_MetaData					= null;
			m_ItemList					= null;
			if(m_UserDataList			!= null)	m_UserDataList.Clear();
			m_UserDataList				= null;
			if(m_UserDataListSelected	!= null)	m_UserDataListSelected.Clear();
			m_UserDataListSelected		= null;
		}

		// Datapool
		public string	DataToParse
		{	get	{return(_dataToParse);}
			set	{_dataToParse = value;}
		}
		public CProductDatapool DataPool
		{	get
			{	return(m_DataPool);
			}
		}
		/// <summary>
		/// Builds the datapool with LINQ to XML rather than the serializer: every "item" below any
		/// "datapool" element becomes one entry, in document order, and a missing child element
		/// leaves its field null through the ?. operator. Returns the new datapool, or null after
		/// App.HandleError reports a parse failure.
		/// </summary>
		public CProductDatapool	ParseDataPool()
		{
			try
			{	XmlSerializer XmlDatapool	= new XmlSerializer(typeof(CProductDatapool));
				if(XmlDatapool != null)
				{	XDocument	XDoc		= XDocument.Parse(_dataToParse);
					if(XDoc	!= null)
					{	IEnumerable<XElement>	QueryDatapool = from query in XDoc.Document.Descendants("datapool") select query;
						// The query is deferred; it only runs when ToList is called below.
						var						QueryItems	  = from query in QueryDatapool.Descendants("item")
																select new CProductDatapoolItem
																{	sText			= query.Element("text")?.Value,
																	sPicture		= query.Element("picture")?.Value,
																	sAudio			= query.Element("audio")?.Value,
																	sVideo			= query.Element("video")?.Value,
																	sPhon			= query.Element("phon")?.Value,
																	sBaseEntry		= query.Element("baseEntry")?.Value,
                                                                    sSearchKey	    = query.Element("searchkey")?.Value,
                                                                    sSortKey	    = query.Element("sortkey")?.Value,
                                                                    sInfinitiveID	= query.Element("infinitive_id")?.Value
                                                                };
						// A previous datapool is replaced, not merged.
						m_DataPool = null;
						m_DataPool = new CProductDatapool();
						m_DataPool.m_DataPool = QueryItems.ToList();
						XDoc = null;
					}
					XmlDatapool = null;
					return(DataPool);
				}
			}
            catch(Exception e)
            {   App.HandleError(e);
            }
			return(null);
		}

		// Metadata
		public CProductMetadata MetaData
		{	get
			{	return(m_MetaData);
			}
		}
		/// <summary>
		/// With no argument, starts from empty metadata; otherwise the caller's instance is adopted
		/// by reference, so later changes through MetaData show up in it too.
		/// </summary>
		public void	BuildMetaData(CProductMetadata aMetaData = null)
		{	if(aMetaData == null)
			{	m_MetaData = new CProductMetadata();
			}
			else
			{	m_MetaData = aMetaData;
			}
		}
		/// <summary>
		/// Deserializes the whole document as CProductMetadataBase and keeps only its m_Data part;
		/// a document the serializer rejects ends in the catch, and the method returns null.
		/// </summary>
		public CProductMetadata	ParseMetaData()
		{
			try
			{	XmlSerializer XmlMetadata	= new XmlSerializer(typeof(CProductMetadataBase));
				if(XmlMetadata != null)
				{	XDocument XDoc = XDocument.Parse(_dataToParse);
					if(XDoc != null)
					{	CProductMetadataBase	MetaDataBase = (CProductMetadataBase)XmlMetadata.Deserialize(XDoc.CreateReader());
						m_MetaData = MetaDataBase.m_Data;
						// An empty or missing product name falls back to the name in the package
						// metadata.
						if(string.IsNullOrEmpty(m_MetaData.sProductName))
						{	m_MetaData.sProductName = App.DataProvider.PackageMetaData.PackageMetaData.sProductName;
						}
						XDoc = null;
					}
					XmlMetadata = null;
				}
				return(MetaData);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
			return(null);
		}

		// Product items
		public CProductItemList ProductItems
		{	get
			{	return(m_ItemList);
			}
		}
		/// <summary>
		/// Parses the same text a third time, this time deserializing the document as the item
		/// list; returns null after a reported failure.
		/// </summary>
		public CProductItemList	ParseItemData()
		{
			try
			{	XmlSerializer XmlProductItems	= new XmlSerializer(typeof(CProductItemList));
				if(XmlProductItems != null)
				{	XDocument XDoc = XDocument.Parse(_dataToParse);
					if(XDoc != null)
					{	m_ItemList = (CProductItemList)XmlProductItems.Deserialize(XDoc.CreateReader());
						XDoc = null;
					}
					XmlProductItems = null;
				}
				return(ProductItems);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
			return(null);
		}
		/// <summary>
		/// Looks the item up in one of two places. Outside VBTA mode it searches the parsed item
		/// list linearly and returns null when no sID matches. In VBTA mode it reads the Items
		/// table, where DATA holds Base64 text of UTF-8 JSON for the item.
		/// </summary>
		public CProductItemsListObj	GetItemByID(string sID)
		{	try
			{	CProductItemsListObj	aItem = null;
				if(!App.DataProvider.IsVBTA)
				{	aItem = m_ItemList.m_ItemList.FirstOrDefault(x => x.sID == sID);
				}
				else
				{	List<DBT_Items>	lItems = App.VBTA.DBQueryItems($"select * from Items where ID = '{sID?.Replace("'", "''")}'", App.VBTA.DBPath());
					if(lItems != null)
					{	var	Temp		= Convert.FromBase64String(lItems[0].DATA);
						var	TempString	= System.Text.Encoding.UTF8.GetString(Temp, 0, Temp.Length);
						if(!string.IsNullOrEmpty(TempString))
						{	aItem = JsonConvert.DeserializeObject<CProductItemsListObj>(TempString);
						}
					}
				}
				return(aItem);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
			return(null);
		}

		/// <summary>
		/// The order matters: BuildNewUnitList needs the metadata's sSecondLevel, the items and the
		/// datapool, and both user data steps need the item list. The selected list is only loaded
		/// here (bLoadOnly is true), not rebuilt.
		/// </summary>
		public void	ParseAll(int nLangIdx)
		{	ParseDataPool();
			ParseMetaData();
			ParseItemData();
			BuildNewUnitList(nLangIdx);
			CreateUserDataList(nLangIdx);
			CreateUserDataListSelected(true, nLangIdx);
            // Packages flagged with sIsVBTA "-1" are parsed but not saved.
            if(App.DataProvider.PackageMetaData.PackageMetaData.sIsVBTA != null && App.DataProvider.PackageMetaData.PackageMetaData.sIsVBTA == "-1")
            {   return;
            }
			JSONSerializeAll(nLangIdx);
		}

		// JSON
		public void	JSONSerializeAll(int nID)
		{	try
			{	if((m_MetaData.sSecondLevel.ToLower() == "none") && (m_ItemList.m_ItemList[0].m_Occurences[0].m_Page == null))
				{	for(int i = 0; i < m_ItemList.m_ItemList.Count; i++)
					{	m_ItemList.m_ItemList[i].m_Occurences[0].m_Page = new CProductItemOccurrenceObject
						{	sNumber		= "0",
							sDisplay	= "0",
						};
					}
				}
				// These are the three slots JSONDeSerializeAll loads and JSONDeleteAll removes.
				App.DataProvider.UserData.SaveUserData(m_DataPool, nID, UserDataSaveMode.DataPool, -1);
				App.DataProvider.UserData.SaveUserData(m_ItemList, nID, UserDataSaveMode.ProductItems, -1);
				App.DataProvider.UserData.SaveUserData(m_MetaData, nID, UserDataSaveMode.MetaData, -1);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
		}
		/// <summary>
		/// The metadata slot decides whether saved data exists: without it the method returns false
		/// and leaves the datapool and items untouched. Otherwise it loads the other two slots,
		/// hands all three to DataProvider and rebuilds the unit tree and user data lists just as
		/// ParseAll does.
		/// </summary>
		public bool		JSONDeSerializeAll(int nID)
		{	try
			{	m_MetaData		  = App.DataProvider.UserData.LoadUserData<CProductMetadata>(nID, UserDataSaveMode.MetaData, -1);
				if(m_MetaData != null)
				{	m_DataPool	  = App.DataProvider.UserData.LoadUserData<CProductDatapool>(nID, UserDataSaveMode.DataPool, -1);
					m_ItemList	  = App.DataProvider.UserData.LoadUserData<CProductItemList>(nID, UserDataSaveMode.ProductItems, -1);
					// m_DataPool and m_ItemList are dereferenced here, so a missing slot throws,
					// goes to the catch and yields false.
					App.DataProvider.SetLoadedData(m_MetaData, m_DataPool.m_DataPool, m_ItemList.m_ItemList, nID);
					BuildNewUnitList(nID);
					CreateUserDataList(nID);
					CreateUserDataListSelected(true, nID);

					return((m_MetaData != null) && (m_DataPool != null) && (m_ItemList != null));
				}
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
			return(false);
		}
		/// <summary>
		/// Removes only the three parsed-data slots; the stored user data lists remain.
		/// </summary>
		public void		JSONDeleteAll(int nID)
		{	try
			{	App.DataProvider.UserData.DeleteUserData(nID, UserDataSaveMode.DataPool,     -1);
				App.DataProvider.UserData.DeleteUserData(nID, UserDataSaveMode.ProductItems, -1);
				App.DataProvider.UserData.DeleteUserData(nID, UserDataSaveMode.MetaData,     -1);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
		}

		// delete all & free memory
		public void	Clear()
		{	try
			{	if(m_DataPool != null) m_DataPool.m_DataPool.Clear();
				// The inner lists are emptied before the references are dropped, so a caller still
				// holding DataPool or ProductItems sees empty lists; the user data lists are kept.
				m_DataPool = null;
				m_MetaData = null;
				if(m_ItemList != null) m_ItemList.m_ItemList.Clear();
				m_ItemList = null;
				if(m_NewUnitList != null)		m_NewUnitList.Clear();
				m_NewUnitList = null;
				if(m_NewUnitListFlat != null)	m_NewUnitListFlat.Clear();
				m_NewUnitListFlat = null;
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
		}

		// NewUnitList
		public void	SerializeNewUnitList(bool bWrite, int nLangIdx)
		{	try
			{	if(bWrite)
				{	ObservableCollection<CUnit>	NewUnitListTemp = new ObservableCollection<CUnit>();
					// Writing saves the tree flattened: each top-level unit followed by its
					// sub-units. Items are not stored, only the units' flags. The exact type check
					// skips entries whose type is a subclass of CUnit.
					for(int i = 0; i < NewUnitList.Count; i++)
					{	if(NewUnitList[i].GetType() == typeof(CUnit))
						{	NewUnitListTemp.Add(NewUnitList[i]);
							for(int j = 0; j < NewUnitList[i].Items.Count; j++)
							{	NewUnitListTemp.Add((CUnit)NewUnitList[i].Items[j]);
							}
						}
					}
					// The file name carries the language index and the store is scoped to the
					// current product.
					App.DataProvider.UserData.SaveFreeTypeUserData(NewUnitListTemp, $"{nLangIdx}_newunitlistflat.json", App.DataProvider.CurrentProductID);
				}
				else
				{	if(App.DataProvider.DataPool != null)
					{	ObservableCollection<CUnit>	NewUnitListTemp = App.DataProvider.UserData.LoadFreeTypeUserData<ObservableCollection<CUnit>>($"{nLangIdx}_newunitlistflat.json", App.DataProvider.CurrentProductID);
						if(NewUnitListTemp != null)
						{	for(int i = 0; i < NewUnitList.Count; i++)
							{	var	UnitTemp = NewUnitListTemp.FirstOrDefault(x => x.ID == NewUnitList[i].ID);
								if(UnitTemp != null)
								{	NewUnitList[i].IsExpanded	= UnitTemp.IsExpanded;
									NewUnitList[i].IsFake		= UnitTemp.IsFake;
									NewUnitList[i].IsRoot		= UnitTemp.IsRoot;
									NewUnitList[i].IsSelected	= UnitTemp.IsSelected;
								}
								for(int j = 0; j < NewUnitList[i].Items.Count; j++)
								{	CUnit	aUnit = (CUnit)NewUnitList[i].Items[j];
									UnitTemp = NewUnitListTemp.FirstOrDefault(x => x.ID == aUnit.ID);
									if(UnitTemp != null)
									{	aUnit.IsExpanded	= UnitTemp.IsExpanded;
										aUnit.IsFake		= UnitTemp.IsFake;
										aUnit.IsRoot		= UnitTemp.IsRoot;
										aUnit.IsSelected	= UnitTemp.IsSelected;
									}
								}
							}
						}
					}
				}
            }
			catch(Exception e)
            {   App.HandleError(e);
            }
		}
		/// <summary>
		/// Each read re-syncs the flat list rather than rebuilding it. Each top-level unit is
		/// marked root and appended if absent. If it is expanded, a "select all" fake entry with
		/// the unit's ID follows it, and then its sub-units, unless the second level is "none",
		/// where only the fake is shown. If it is collapsed, the fake and its sub-units are
		/// removed. Example: flat [A, B] with A expanded into a1, a2 becomes [A, fake, a1, a2, B].
		/// </summary>
		public ObservableRangeCollection<CUnit>	NewUnitListFlat
		{	get
			{	try
				{	bool								IsNone		= m_MetaData.sSecondLevel.ToLower() == "none";
					ObservableRangeCollection<CUnit>	ItemsToModify = new ObservableRangeCollection<CUnit>();
					if(m_NewUnitListFlat == null)
					{	m_NewUnitListFlat = new ObservableRangeCollection<CUnit>();
					}
					for(int i = 0; i < NewUnitList.Count; i++)
					{	ItemsToModify.Clear();
						if(NewUnitList[i].GetType() == typeof(CUnit))
						{	NewUnitList[i].IsRoot	= true;
							int nIndex				= m_NewUnitListFlat.IndexOf(NewUnitList[i]);
							if(nIndex < 0)
							{	m_NewUnitListFlat.Add(NewUnitList[i]);
								nIndex				= m_NewUnitListFlat.Count - 1;
							}
							// When the unit is last in the flat list, new entries are appended
							// instead of inserted after it.
							bool bIsLast	= nIndex == m_NewUnitListFlat.Count - 1;
							if(NewUnitList[i].IsExpanded)	
							{	// Add fake
								CUnit Fake    = new CUnit 
								{	ID			= NewUnitList[i].ID,
									CaptionPlain= App.GetResString("VTA_ContentSelectionPage_SelectAll", true),
									IsFake		= true,
									IsSelected	= NewUnitList[i].IsSelected
								};
								// The fake is inserted only if the next entry is not already a
								// fake, so repeated reads do not stack copies.
								if(!bIsLast)
								{	if(!m_NewUnitListFlat[nIndex + 1].IsFake)
									{	m_NewUnitListFlat.Insert(nIndex + 1, Fake);
									}
								}
								else if(bIsLast)
								{	m_NewUnitListFlat.Add(Fake);
								}
								// Add items
								if(!IsNone)
								{	for(int j = 0; j < NewUnitList[i].Items.Count; j++)
									{	if(m_NewUnitListFlat.IndexOf((CUnit)NewUnitList[i].Items[j]) < 0)
										{	ItemsToModify.Add((CUnit)NewUnitList[i].Items[j]);
										}
									}
								}
								if(ItemsToModify.Count > 0)
								{	if(!bIsLast)
									{	m_NewUnitListFlat.InsertRange(ItemsToModify, nIndex + 2);
									}
									else
									{	m_NewUnitListFlat.AddRange(ItemsToModify);
									}
								}
							}
							else if(!bIsLast)
							{	// Remove fake
								// A collapsed unit that is last has nothing after it to remove,
								// which is why this branch requires !bIsLast.
								if(m_NewUnitListFlat[nIndex + 1].IsFake)
								{	m_NewUnitListFlat.RemoveAt(nIndex + 1);
								}
								// Remove items
								for(int j = 0; j < NewUnitList[i].Items.Count; j++)
								{	if(m_NewUnitListFlat.IndexOf((CUnit)NewUnitList[i].Items[j]) >= 0)
									{	ItemsToModify.Add((CUnit)NewUnitList[i].Items[j]);
									}
								}
								if(ItemsToModify.Count > 0)
								{	m_NewUnitListFlat.RemoveRange(ItemsToModify);
								}
							}
						}
					}
					ItemsToModify.Clear();
					ItemsToModify = null;
					return(m_NewUnitListFlat);
				}
                catch(Exception e)
				{   App.HandleError(e);
				}
				return(null);
			}
		}
		public List<CUnit>	NewUnitList
		{	get
			{	return(m_NewUnitList);
			}
		}
		
		/// <summary>
		/// Groups the items by the unit of their first occurrence, and within each unit by page
		/// (second level "page" or "none") or otherwise by paragraph. Unit IDs are 1000 + unit and
		/// sub-unit IDs are 2000000 + unit * 1000 + page. For example, unit "3" page "12" gives
		/// 1003 and 2003012. These IDs stay distinct while page or paragraph numbers lie in 0..999.
		/// Numbers that are not Int32 text throw FormatException, which is reported and leaves the
		/// list partly built.
		/// </summary>
		public void	BuildNewUnitList(int nLangIdx)
		{	try
			{	if(m_NewUnitList != null)
				{	m_NewUnitList.Clear();
				}
				else
				{	m_NewUnitList = new List<CUnit>();
				}
				
				bool IsNone = m_MetaData.sSecondLevel.ToLower() == "none";
				bool IsPage = m_MetaData.sSecondLevel.ToLower() == "page" || IsNone;

				CUnit UnitTemp = null;
                CUnit UnitTempOld = null;
				List<string> UnitsList = null;

                // With no second level, every item is given page "0", so each unit ends up with
                // exactly one sub-unit (ID 2000000 + unit * 1000). Only the first item is checked
                // to decide.
                if (IsNone && (m_ItemList.m_ItemList[0].m_Occurences[0].m_Page == null))
                {
                    for (int i = 0; i < m_ItemList.m_ItemList.Count; i++)
                    {
                        m_ItemList.m_ItemList[i].m_Occurences[0].m_Page = new CProductItemOccurrenceObject
                        {
                            sNumber = "0",
                            sDisplay = "0",
                        };
                    }
                }

                // Distinct unit numbers, keeping one per group, then ordered with
                // OrdinalStringComparer.
                List<string> Units	 = m_ItemList.m_ItemList.GroupBy(x => x.m_Occurences[0].m_Unit.sNumber)
														.Select(grp => grp.First().m_Occurences[0].m_Unit.sNumber).ToList();
				Units.Sort(new OrdinalStringComparer());

				for(int i = 0; i < Units.Count; i++)	
				{	UnitTemp		  = new CUnit(m_DataPool.m_DataPool)
										{	ID  = 1000 + Int32.Parse(Units[i])
										};
					// Items with no unit, or with no page or paragraph, are left out of the
					// sub-unit grouping.
					if(IsPage)
					{	UnitsList     = m_ItemList.m_ItemList.Where(x => (x.m_Occurences[0].m_Unit != null) && 
																	  (x.m_Occurences[0].m_Page != null) && 
																	  (x.m_Occurences[0].m_Unit.sNumber == Units[i]))
														 .GroupBy(x => x.m_Occurences[0].m_Page.sNumber)
														 .Select(grp => grp.First().m_Occurences[0].m_Page.sNumber).ToList();
					}
					else
					{	UnitsList     = m_ItemList.m_ItemList.Where(x => (x.m_Occurences[0].m_Unit != null) && 
																	  (x.m_Occurences[0].m_Paragraph != null) && 
																	  (x.m_Occurences[0].m_Unit.sNumber == Units[i]))
														 .GroupBy(x => x.m_Occurences[0].m_Paragraph.sNumber)
														 .Select(grp => grp.First().m_Occurences[0].m_Paragraph.sNumber).ToList();
					}
					UnitsList.Sort(new OrdinalStringComparer());
					for(int j = 0; j < UnitsList.Count; j++)	
					{	UnitTempOld		  = new CUnit(m_DataPool.m_DataPool)
											{	ID  = 2000000+(Int32.Parse(Units[i]) * 1000) + Int32.Parse(UnitsList[j])
											};
						if(IsPage)
						{	UnitTempOld.Items.AddRange(m_ItemList.m_ItemList.Where(x => (x.m_Occurences[0].m_Unit != null) && 
																						(x.m_Occurences[0].m_Page != null) && 
																						(x.m_Occurences[0].m_Unit.sNumber == Units[i]) && 
																						(x.m_Occurences[0].m_Page.sNumber == UnitsList[j])).ToList());
							// A sub-unit shows the display value of its first item's page (or
							// paragraph, below).
							UnitTempOld.Display = Int32.Parse((UnitTempOld.Items[0] as CProductItemsListObj).m_Occurences[0].m_Page.sDisplay);
						}
						else
						{	UnitTempOld.Items.AddRange(m_ItemList.m_ItemList.Where(x => (x.m_Occurences[0].m_Unit != null) && 
																						(x.m_Occurences[0].m_Paragraph != null) && 
																						(x.m_Occurences[0].m_Unit.sNumber == Units[i]) && 
																						(x.m_Occurences[0].m_Paragraph.sNumber == UnitsList[j])).ToList());
							UnitTempOld.Display = Int32.Parse((UnitTempOld.Items[0] as CProductItemsListObj).m_Occurences[0].m_Paragraph.sDisplay);
						}
						UnitTemp.Items.Add(UnitTempOld);
					}
					// A unit's display value comes from the first item of its first sub-unit.
					UnitTemp.Display = Int32.Parse(((UnitTemp.Items[0] as CUnit).Items[0] as CProductItemsListObj).m_Occurences[0].m_Unit.sDisplay);
					m_NewUnitList.Add(UnitTemp);
				}

				// Marks the ends of the tree for the UI.
				m_NewUnitList[0].IsFirst = true;
				m_NewUnitList[m_NewUnitList.Count-1].IsLast = true;

				// Saved expansion and selection flags are reapplied only after the tree is
				// complete, because they are matched by ID.
				SerializeNewUnitList(false, nLangIdx);
			}
            catch(Exception e)
            {   App.HandleError(e);
            }
		}

		// UserData
		public void	CreateUserDataList(int nLangIdx)
		{	try
			{	m_UserDataList = App.DataProvider.UserData.LoadUserData<List<CUserDataListObj>>(-1, UserDataSaveMode.ProductUserDataAll, nLangIdx);
				// Loads the stored list for this language. If none exists, it creates one blank
				// entry per item and saves it right away.
				if(m_UserDataList == null)
				{	m_UserDataList = new List<CUserDataListObj>();
					if((m_ItemList != null) && (m_ItemList.m_ItemList != null))
					{	CUserDataListObj	UserData = null;
						for(int i = 0; i < m_ItemList.m_ItemList.Count; i++)
						{	UserData = new CUserDataListObj{sID = m_ItemList.m_ItemList[i].sID};
							m_UserDataList.Add(UserData);
						}
						App.DataProvider.UserData.SaveUserData(m_UserDataList, -1, UserDataSaveMode.ProductUserDataAll, nLangIdx);
					}
				}
				else
				{	if((m_ItemList != null) && (m_ItemList.m_ItemList != null) && (m_UserDataList.Count < m_ItemList.m_ItemList.Count))
					{	CUserDataListObj	UserData = null;
						for(int i = 0; i < m_ItemList.m_ItemList.Count; i++)
						{	UserData = new CUserDataListObj{sID = m_ItemList.m_ItemList[i].sID};
							if(m_UserDataList.IndexOf(UserData) == -1)
							{	m_UserDataList.Add(UserData);
							}
						}
						App.DataProvider.UserData.SaveUserData(m_UserDataList, -1, UserDataSaveMode.ProductUserDataAll, nLangIdx);
					}
				}
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
		}
		/// <summary>
		/// Saves with -1 as the language index.
		/// </summary>
		public void	SaveUserDataAll()
		{	App.DataProvider.UserData.SaveUserData(m_UserDataList, -1, UserDataSaveMode.ProductUserDataAll, -1);
		}
		/// <summary>
		/// Returns two ratios: the share of items whose sState[1] is "2" and the share whose
		/// sState[2] is "2". For a unit (bIsUnit) it sums over all of the unit's sub-units;
		/// otherwise it uses the one sub-unit found in the flat list. VBTA mode looks the node up
		/// in the VBTA filter lists instead. Example: 4 items, 1 with sState[1] "2" and 2 with
		/// sState[2] "2", gives [0.25, 0.5].
		/// </summary>
		public List<double>	GetUserDataPercent(int nNodeID, bool bIsUnit)
		{	List<double>								dRatio	 = new List<double>{0d,0d};
			// Running totals: hits for state 1, hits for state 2, and item count.
			List<int>									aListTemp = new List<int>{0,0,0};
			try
			{	CUnit	UnitTemp	= null;
				if(!App.DataProvider.IsVBTA)
				{	UnitTemp = bIsUnit ? m_NewUnitList.FirstOrDefault(x => x.ID == nNodeID) : m_NewUnitListFlat.FirstOrDefault(x => x.ID == nNodeID);
				}
				else
				{	UnitTemp = bIsUnit ? App.VBTA.Logic.FilterList.FirstOrDefault(x => x.ID == nNodeID) : App.VBTA.Logic.FilterListFlat.FirstOrDefault(x => x.ID == nNodeID);
				}
				if(UnitTemp != null)
				{	if(bIsUnit)
					{	for(int i = 0; i < UnitTemp.Items.Count; i++)
						{	CalculateUserDataSum((CUnit)UnitTemp.Items[i]);
						}
					}
					else
					{	CalculateUserDataSum(UnitTemp);
					}
					// A node that is not found, or that has no items, leaves the divisor at zero
					// and returns [0, 0].
					double div = Convert.ToDouble(aListTemp[2]);
					if(div != 0)
					{	dRatio[0] = Convert.ToDouble(aListTemp[0]) / div;
						dRatio[1] = Convert.ToDouble(aListTemp[1]) / div;
					}
				}
				return(dRatio);
			}
			catch(Exception e)
            {   App.HandleError(e);
				dRatio[0] = 0d;
				dRatio[1] = 0d;
			}
			return(dRatio);

			// Local function that adds into the captured aListTemp; an item with no user data
			// entry still counts toward the total.
			void					CalculateUserDataSum(CUnit aUnit)
			{	if(m_UserDataList != null)
				{	int				nResult0	= 0;
					int				nResult1	= 0;
					string			ID			= "";
					CUserDataListObj			TempData	= null;
					for(int j = 0; j < aUnit.Items.Count; j ++)
					{	ID			= (aUnit.Items[j] as CProductItemsListObj).sID;
						TempData	= m_UserDataList.FirstOrDefault(x => x.sID == ID);
						if(TempData != null)
						{	nResult0 += (TempData.sState[1] == "2" ? 1 : 0);
							nResult1 += (TempData.sState[2] == "2" ? 1 : 0);
						}
					}
					aListTemp[0] += nResult0;
					aListTemp[1] += nResult1;
					aListTemp[2] += (aUnit.Items.Count);
				}
			}
		}	

		/// <summary>
		/// Always loads the stored selection first; with bLoadOnly it stops there. Otherwise it
		/// rebuilds the selection from every item in a selected sub-unit, reusing the stored entry
		/// for an ID so its state is kept, or adding a blank one.
		/// </summary>
		public void	CreateUserDataListSelected(bool bLoadOnly, int nLangIdx)
		{	try
			{	bool bTemp = true;
				m_UserDataListSelected = App.DataProvider.UserData.LoadUserData<List<CUserDataListObj>>(-1, UserDataSaveMode.ProductUserDataSelected, nLangIdx);
				if(bLoadOnly)
				{	return;
				}
				List<CUserDataListObj>	UserDataListSelectedTemp = new List<CUserDataListObj>();
				string						ID = "";
				CUserDataListObj			TempData = null;
				for(int i = 0; i < m_NewUnitList.Count; i++)
				{	for(int j = 0; j < m_NewUnitList[i].Items.Count; j++)
					{	if((m_NewUnitList[i].Items[j] as CUnit).IsSelected)
						{	for(int k = 0; k < (m_NewUnitList[i].Items[j] as CUnit).Items.Count; k++)
							{	ID = ((m_NewUnitList[i].Items[j] as CUnit).Items[k] as CProductItemsListObj).sID;
								if(m_UserDataListSelected != null)
								{	TempData = m_UserDataListSelected.FirstOrDefault(x => (x.sID == ID));
								}
								if((TempData != null) && bTemp)
								{	UserDataListSelectedTemp.Add(TempData);
								}
								else
								{	UserDataListSelectedTemp.Add(new CUserDataListObj
									{	sID		= ID
									});
								}
							}
						}
					}
				}
				// The rebuilt list is saved before it replaces the in-memory contents.
				App.DataProvider.UserData.SaveUserData(UserDataListSelectedTemp, -1, UserDataSaveMode.ProductUserDataSelected, nLangIdx);
				if(m_UserDataListSelected == null)
				{	m_UserDataListSelected = new List<CUserDataListObj>();
				}
				else
				{	m_UserDataListSelected.Clear();
				}
				m_UserDataListSelected.AddRange(UserDataListSelectedTemp);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
		}
		/// <summary>
		/// Merges aList into the stored selection. Intersect keeps the stored entries that equal
		/// entries in aList, and Distinct keeps the first copy, so matching stored entries win.
		/// Example: stored {A, B} and aList {B, C} give {B (stored), C}; stored entries not in
		/// aList are dropped.
		/// </summary>
		public void	CreateUserDataListSelected(List<CUserDataListObj>	aList, int nLangIdx)
		{	try
			{	m_UserDataListSelected = App.DataProvider.UserData.LoadUserData<List<CUserDataListObj>>(-1, UserDataSaveMode.ProductUserDataSelected, nLangIdx);
				if(m_UserDataListSelected == null)
				{	m_UserDataListSelected = new List<CUserDataListObj>();
				}
				List<CUserDataListObj>	UserDataListSelectedTemp = m_UserDataListSelected.Intersect(aList).ToList();	// Copy Doubles
				m_UserDataListSelected.Clear();
				if((UserDataListSelectedTemp != null) && (UserDataListSelectedTemp.Count > 0))
				{	m_UserDataListSelected.AddRange(UserDataListSelectedTemp);
				}
				m_UserDataListSelected.AddRange(aList);
				m_UserDataListSelected = m_UserDataListSelected.Distinct().ToList();			// Remove Doubles
				App.DataProvider.UserData.SaveUserData(m_UserDataListSelected, -1, UserDataSaveMode.ProductUserDataSelected, nLangIdx);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
		}
		/// <summary>
		/// Fills the full list from aList only when it is empty, then saves it whether or not
		/// anything was added.
		/// </summary>
		public void CreateUserDataListFullVBTA(List<CUserDataListObj>	aList, int nLangIdx)	// This is for VBTA only
		{	try
			{	if(m_UserDataList == null)
				{	m_UserDataList = new List<CUserDataListObj>();
				}
				if(m_UserDataList.Count == 0)
				{	m_UserDataList.AddRange(aList);
				}
				App.DataProvider.UserData.SaveUserData(m_UserDataList, -1, UserDataSaveMode.ProductUserDataAll, nLangIdx);
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
		}
		/// <summary>
		/// Saves with -1 as the language index.
		/// </summary>
		public void	SaveUserDataSelected()
		{	App.DataProvider.UserData.SaveUserData(m_UserDataListSelected, -1, UserDataSaveMode.ProductUserDataSelected, -1);
		}
		/// <summary>
		/// Lists blank entries for every item at or before aItem's position: all items in lower
		/// units, plus items in the same unit whose page (or paragraph, if there is no page) is at
		/// or below aItem's. Example: aItem in unit 2 page 5 gives all of unit 1 and unit 2 pages
		/// up to 5. Returns null after a reported error.
		/// </summary>
		public List<CUserDataListObj>	CreateUserDataListLessThan(CProductItemsListObj aItem)
		{	try
			{	List<CUserDataListObj>	aList    = new List<CUserDataListObj>();
				CUserDataListObj		aTempObj = null;
				int						nUnit    = Convert.ToInt32(aItem.m_Occurences[0].m_Unit.sNumber);
				// The position falls back to the paragraph number when the occurrence has no page.
				int						nPage    = aItem.m_Occurences[0].m_Page != null ? Convert.ToInt32(aItem.m_Occurences[0].m_Page.sNumber) : Convert.ToInt32(aItem.m_Occurences[0].m_Paragraph.sNumber);
				List<CProductItemsListObj>	listTemp0 = m_ItemList.m_ItemList.Where(x => Convert.ToInt32(x.m_Occurences[0].m_Unit.sNumber) < nUnit).ToList();
				List<CProductItemsListObj>	listTemp1 = m_ItemList.m_ItemList.Where(x => Convert.ToInt32(x.m_Occurences[0].m_Unit.sNumber) == nUnit && 
																						(x.m_Occurences[0].m_Page != null  
																							?	Convert.ToInt32(x.m_Occurences[0].m_Page.sNumber) <= nPage 
																							:	Convert.ToInt32(x.m_Occurences[0].m_Paragraph.sNumber) <= nPage)).ToList();
				if((listTemp0 != null) && (listTemp1 != null))
				{	listTemp0.AddRange(listTemp1);
				}
				else if(listTemp1 != null)
				{	listTemp0 = listTemp1;
				}
				listTemp1 = null;
				
				if(listTemp0 != null)
				{	for(int i = 0; i < listTemp0.Count; i++)
					{	aTempObj = new CUserDataListObj{sID = listTemp0[i].sID};
						aList.Add(aTempObj);
					}
					return(aList);
				}
			}
			catch(Exception e)
            {   App.HandleError(e);
            }
			return(null);
		}
	}
}
