using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;
#if __ANDROID__
using Android.Content;
#endif
#if __IOS__
using Foundation;
using UIKit;
#endif

namespace VTA
{
	public class CVTA_MyProductsPageLogic : BindableObject, INotifyPropertyChanged
	{
		public static readonly BindableProperty m_ListInstalled = BindableProperty.Create(nameof(InstalledList), typeof(ObservableCollection<CVTA_ShopPageLogicProductLines>),
			typeof(CVTA_MyProductsPageLogic), null, defaultValueCreator: bindable => new ObservableCollection<CVTA_ShopPageLogicProductLines>());
		public ObservableCollection<CVTA_ShopPageLogicProductLines> InstalledList
		{
			get { return (ObservableCollection<CVTA_ShopPageLogicProductLines>)GetValue(m_ListInstalled); }
			set { SetValue(m_ListInstalled, value); }
		}
		public event CVTA_MyProductsPageDLCompletedHandler DownloadCompleted;

		//________________________________________________________________________________
		public CVTA_MyProductsPageLogic() : base()
		{
		}
		//________________________________________________________________________________
		~CVTA_MyProductsPageLogic()
		{
			try
			{
				UnapplyBindings();
				ClearInstalledList();

				InstalledList = null;
			}
			catch { }
		}
		//________________________________________________________________________________
		private void ClearInstalledList()
		{
			try
			{
				if (InstalledList != null)
					InstalledList.Clear();
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}
		//________________________________________________________________________________
		public void FillNewObject_Helper(CPackageMetaObj aMetaObj, CVTA_ShopPageLogicListObjListView aObj, CVMAAvailableProduct aAvailObj = null)
		{
			try
			{
				if (aObj != null && aMetaObj != null)
				{
					aObj.aIsDLActive = false;
					if (aMetaObj.m_NewMetaData.productColor != null && aMetaObj.m_NewMetaData.productColor.Length < 9)
					{
						aMetaObj.m_NewMetaData.productColor = aMetaObj.m_NewMetaData.productColor.Replace("#", "#FF");
					}

					if (!String.IsNullOrEmpty(aMetaObj.m_NewMetaData.productColor))
					{
						aObj.aColor = Color.FromUint(uint.Parse(aMetaObj.m_NewMetaData.productColor.Replace("#", ""), NumberStyles.HexNumber));
						aObj.aColorActive = aObj.aColor.WithSaturation(aObj.aColor.Luminosity * 0.8);
					}

					CVMAAvailableProduct aAvailVersion = null;

					aObj.aProductPrice = App.Shop.GetPriceByProductID(aMetaObj.sProductID.Replace("_demo", ""));

					if (App.DataProvider.CatalogData.CatalogDataAvailable)
					{
						aObj.aHasDemo = App.DataProvider.CatalogData.GetCatalogProductByID(aMetaObj.sProductID.Replace("_demo", "") + "_demo") != null;
					}

					aAvailVersion = App.DataProvider.InstalledProducts.GetProductByID(aMetaObj.sProductID.Replace("_demo", "") + "_demo");
					aObj.aIsDemo = aAvailVersion != null && aMetaObj.bDemo;
					
					if (aAvailVersion == null)
					{
						aAvailVersion = App.DataProvider.InstalledProducts.GetProductByID(aMetaObj.sProductID);
					}
					
					aObj.aIsInstalled = aAvailVersion != null || aObj.aIsDemo;

					if (aObj.aIsInstalled)
					{
						aObj.aIsLegal = aAvailVersion.bIsLegal;
						if (!aObj.aIsDemo)
							aObj.aIsLegal &= !App.Shop.IsPurchasePending(aMetaObj.sProductID.Replace("_demo", ""));
					}

					if (aAvailObj != null)
					{
						if (aObj.aIsInstalled)
						{
							aObj.aHasUpdate = aMetaObj.sProductVersion != aAvailObj.sProductVersion || aAvailObj.bIsInUpdate;
						}
						aObj.aIsDLActive = App.DownloadProvider.FindDownloadByPID(aAvailObj.sProductID);
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}
		//________________________________________________________________________________
		public void CreateInstalledLists(int nCols, bool bCreateNew = false)
		{
			try
			{
				CCatalogData aCatalogData = App.DataProvider.CatalogData;
				CShop aShop = App.Shop;
				List<CDownloadProviderListObj> aDLList = App.DownloadProvider.DLList;

				List<CVTA_ShopPageLogicProductLines> aResultList = new List<CVTA_ShopPageLogicProductLines>();
				if (App.DataProvider.InstalledProducts.ProductsList != null)
				{
					if (m_ListInstalled == null)
						InstalledList = new ObservableCollection<CVTA_ShopPageLogicProductLines>();
					else if (bCreateNew)
						ClearInstalledList();

					CVTA_ShopPageLogicProductLines aLine = null;
					CVTA_ShopPageLogicListObjListView aItem = null;

					for (int j = 0; j < 3; ++j)
					{
						List<CVMAAvailableProduct> aProductList = null;
						if (j == 0)
						{
							aProductList = new ObservableCollection<CVMAAvailableProduct>(App.DataProvider.InstalledProducts.ProductsList.Where(x => x.aMetaObj != null && (x.aMetaObj.sIsVBTA == null || (x.aMetaObj.sIsVBTA != null && x.aMetaObj.sIsVBTA == "0")))).OrderBy(x => x.sProductName).ToList();
						}
						else if (j == 1)
						{
							aProductList = new ObservableCollection<CVMAAvailableProduct>(App.DataProvider.InstalledProducts.ProductsList.Where(x => x.aMetaObj != null && x.aMetaObj.sIsVBTA != null && x.aMetaObj.sIsVBTA == "1")).OrderBy(x => x.sProductName).ToList();
						}
						else if (j == 2)
						{
							aProductList = new ObservableCollection<CVMAAvailableProduct>(App.DataProvider.InstalledProducts.ProductsList.Where(x => x.aMetaObj != null && x.aMetaObj.sIsVBTA != null && x.aMetaObj.sIsVBTA == "-1")).OrderBy(x => x.sProductName).ToList();
						}

						CPackageMetaObj aMetaObj = null;
						int aCnt = 0;
						for (int i = 0; i < aProductList.Count; ++i)
						{
							CVMAAvailableProduct aPrd = aProductList[i];
							aMetaObj = aPrd.aMetaObj;

							if (aCatalogData.CatalogDataAvailable)
							{
								aMetaObj = App.DataProvider.CatalogData.GetCatalogProductByID(aPrd.sProductID);
							}

							if (aMetaObj == null)
							{
								aMetaObj = App.DataProvider.InstalledProducts.GetProductByID(aPrd.sProductID).aMetaObj;
							}


							if (aMetaObj != null)
							{
								if (aMetaObj.m_NewMetaData == null)
								{
									aMetaObj.m_NewMetaData = new CNewMetaData(aMetaObj.sPrimaryTargetLocale);
								}

								string aPath = "";
								if (aMetaObj.sProductVersion == "0.7" && App.DPFF.ExistsIsolatedStorageFile(Path.Combine(App.DPFF.GetLocalPath(), aMetaObj.sProductID, aMetaObj.sProductID + "_old.png")))
								{
									aPath = Path.Combine(App.DPFF.GetLocalPath(), aMetaObj.sProductID, aMetaObj.sProductID + "_old.png");
								}
								else
								{
									aPath = Path.Combine(App.DPFF.GetLocalPath(), aMetaObj.sProductID, aMetaObj.sProductID + ".png");
								}

								if (App.DPFF.ExistsIsolatedStorageFile(aPath))
								{
									aMetaObj.sProductImage = aPath;
								}
								else
								{
									aPath = Path.Combine(App.DPFF.GetLocalPath(), aMetaObj.sProductID, "productdata", aMetaObj.sPicturePath, "icon.png");
									if (App.DPFF.ExistsIsolatedStorageFile(aPath))
									{
										aMetaObj.sProductImage = aPath;
									}
									else
									{
										aPath = Path.Combine(App.DPFF.GetLocalPath(), aMetaObj.sProductID, "productdata", aMetaObj.sPicturePath, "image.png");
										if (App.DPFF.ExistsIsolatedStorageFile(aPath))
										{
											aMetaObj.sProductImage = aPath;
										}
									}
								}

								if (aMetaObj.sGroupName == null && j == 2)
								{
									aMetaObj.sGroupName = "_Fake";
								}

								if (bCreateNew)
									aItem = new CVTA_ShopPageLogicListObjListView();
								else
								{
									for (int k = 0; k < InstalledList.Count; ++k)
									{
										if (InstalledList[k].Count > 0)
										{
											aItem = InstalledList[k][0].ProductList.FirstOrDefault(y => y.aPackageMetaObj.sProductID == aPrd.sProductID || y.aPackageMetaObj.sProductID == aPrd.sProductID + "_demo");
											if (aItem != null)
												break;
										}
									}
								}

								if (aItem != null)
								{
									FillNewObject_Helper(aMetaObj, aItem, aPrd);
									aItem.aPackageMetaObj = aMetaObj;

									if (!bCreateNew)
									{
										aItem.Updated = false;
										aItem.Updated = true;
									}

									if (bCreateNew)
									{
										if (nCols == -1)
										{
											aLine = aResultList.FirstOrDefault(x => x.Caption == aMetaObj.sGroupName);
											if (aLine == null)
											{
												aLine = new CVTA_ShopPageLogicProductLines();
												aLine.Group = aMetaObj.sGroupName;
												aLine.Caption = aMetaObj.sGroupName;
												aLine.IsExpandable = true;
												aLine.Add(new CVTA_ShopPageLogicProductLinesListObj());
												aResultList.Add(aLine);
											}
										}
										aLine = new CVTA_ShopPageLogicProductLines();
										aLine.Group = aMetaObj.sGroupName;
										aLine.Caption = aMetaObj.sGroupName + "_Fake";
										aLine.Add(new CVTA_ShopPageLogicProductLinesListObj());
										aLine[0].ProductList.Add(aItem);
										aResultList.Add(aLine);
									}
								}
							}
						}

						if (bCreateNew)
						{
							if (aResultList.Count > 0)
							{
								string aTxtGroup = App.GetResString("VTA_ListGroup_Vocabulary", true);
								if (j == 1)
									aTxtGroup = App.GetResString("VTA_ListGroup_Verbs", true);
								else if (j == 2)
									aTxtGroup = App.GetResString("VTA_ListGroup_UserWords", true);
								InstalledList.Add(new CVTA_ShopPageLogicProductLines() { Group = aTxtGroup, Caption = aTxtGroup });

								aResultList = aResultList.OrderBy(x => x.Group == x.Caption ? x.Group + " " + x.Caption : x.Group + x.Caption).ToList();

								aCnt = 0;
								for (int i = 0; i < aResultList.Count; ++i)
								{
									if (aResultList[i].IsExpandable || ((nCols > 0) && (i % nCols == 0)))
									{
										aLine = aResultList[i];
										InstalledList.Add(aLine);
										if (!aResultList[i].IsExpandable)
										{
											aCnt += 1;
										}
										else
											aCnt = 0;
									}
									else if (!aResultList[i].IsExpandable)
									{
										aLine[0].ProductList.Add(aResultList[i][0].ProductList[0]);
										aCnt += 1;
									}
								}
							}
							aResultList.Clear();
						}
					}
					aResultList = null;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}
		//________________________________________________________________________________
		public int GetMaxRowCountOfList()
		{
			int aResult = 1;
			for (int i = 0; i < InstalledList.Count; ++i)
			{
				if (InstalledList[i].Count > 0)
				{
					aResult = InstalledList[i][0].ProductList.Count > aResult ? InstalledList[i][0].ProductList.Count : aResult;
				}
			}
			return aResult;
		}
		//________________________________________________________________________________
		public int GetCountOfList()
		{
			int aResult = 0;
			for (int i = 0; i < InstalledList.Count; ++i)
			{
				if (InstalledList[i].Count > 0)
				{
					aResult += InstalledList[i][0].ProductList.Count;
				}
			}
			return aResult;
		}
		//________________________________________________________________________________
		void DataProvider_OperationCompleted(string sProductID, DownloadType aDLT)
		{
			try
			{
				if (aDLT == DownloadType.DLT_Package)
				{
					if (DownloadCompleted != null)
						DownloadCompleted(sProductID, aDLT);
					BuyProductCompleted(sProductID);
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}
		//________________________________________________________________________________
		public void BuyProductCompleted(string sProductID)
		{

		}
		//________________________________________________________________________________
		private async Task<bool> CheckDataVolume(string sPID)
		{
			try
			{
				if (!App.CheckInternet.HasWLAN())
				{
					int rSizeInMB = Convert.ToInt32(App.DataProvider.CatalogData.GetCatalogProductByID(sPID).sSizeInBytes) / (1024 * 1024);
					if (rSizeInMB > 10)
					{
						bool aAnswer = await App.RootFrame.DisplayAlert(App.GetResString("VTA_ShopPage_ProductWidget_Dialog_DataVolumeCaption", true),
							string.Format(App.GetResString("VTA_ShopPage_ProductWidget_Dialog_DataVolumeText", true), rSizeInMB.ToString()),
							App.GetResString("VTA_MyProductsPage_ProductWidget_Dialog_AnswerLoad", true), App.GetResString("VTA_MyProductsPage_ProductWidget_Dialog_AnswerCancel", true));

						return aAnswer;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return true;
		}
		//________________________________________________________________________________
		public async Task<bool> BuyProduct(string sPID)
		{
			try
			{
				bool aResult = await CheckDataVolume(sPID);
				if (aResult)
				{
					App.DataProvider.OperationCompleted -= DataProvider_OperationCompleted;
					App.DataProvider.OperationCompleted += DataProvider_OperationCompleted;
					bool rResult = await App.DataProvider.BuyProduct(sPID);
					return rResult;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}
		//________________________________________________________________________________
		public async Task<bool> DeleteProduct(string sPID)
		{
			try
			{
				bool aResult = await App.RootFrame.DisplayAlert(App.GetResString("VTA_ShopPage_ProductWidget_Dialog_DeleteCaption", true),
					App.GetResString("VTA_ShopPage_ProductWidget_Dialog_DeleteText", true),
					App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerDelete", true), App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerKeep", true));

				if (aResult)
				{
					CVMAAvailableProduct aPrd = App.DataProvider.InstalledProducts.GetProductByID(sPID);
					if (aPrd != null)
					{
						App.DataProvider.DeleteProduct(sPID, aPrd.bIsDemo ? 0 : 2);
						if (aPrd.sProductVersion == "0.7")
						{
							App.Tracking.TrackEvent(TrackingFlags.Tracking_MyWordsDeleted, App.DataProvider.InstalledProducts.GetMyWordsPackageCount().ToString());
						}
					}
					return true;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}
		//________________________________________________________________________________
		public async Task<bool> DoUpdate(string sPID)
		{
			try
			{
				bool aResult = await CheckDataVolume(sPID);
				if (aResult)
				{
					CVMAAvailableProduct aAvailPrd = App.DataProvider.InstalledProducts.GetProductByID(sPID);
					if (aAvailPrd != null)
					{
						aAvailPrd.bIsInUpdate = true;
						App.DataProvider.InstalledProducts.WriteFile("packages.json", true);
					}

					await App.DataProvider.DownloadProductByID(sPID);
					return true;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}
		//________________________________________________________________________________
		public async Task<bool> DoRestore(string sPID)
		{
			try
			{
				bool aResult = await CheckDataVolume(sPID);
				if (aResult)
				{
					CPackageMetaObj aCP = App.DataProvider.CatalogData.GetCatalogProductByID(sPID);
					App.DataProvider.InstalledProducts.AddProduct(aCP, sPID + ".pkg", true);
					App.DataProvider.InstalledProducts.WriteFile("packages.json", true);
					await App.DataProvider.DownloadProductByID(sPID);
					App.Tracking.TrackEvent(TrackingFlags.Tracking_PackageRecovered, sPID);
					return true;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}
		//________________________________________________________________________________
		public async Task<bool> RestoreAll()
		{
			try
			{
				List<string> aList = App.Shop.GetPurchasedProducts();
				if (aList != null)
				{
					for (int i = 0; i < aList.Count; ++i)
					{
						if (App.DataProvider.InstalledProducts.GetProductByID(aList[i]) == null)
						{
							await DoRestore(aList[i]);
						}
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}
		//________________________________________________________________________________
		public async Task<bool> CancelDownload(string sPID)
		{
			try
			{
				bool aResult = await App.RootFrame.DisplayAlert(App.GetResString("VTA_ShopPage_ProductWidget_Dialog_CancelDownloadCaption", true),
					App.GetResString("VTA_ShopPage_ProductWidget_Dialog_CancelDownloadText", true),
					App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerYes", true), App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerNo", true));

				if (aResult)
				{
					bool bAborted = await App.DownloadProvider.AbortDownload(sPID);
					if (bAborted)
					{
						CVMAAvailableProduct aPrd = App.DataProvider.InstalledProducts.GetProductByID(sPID);
						if (aPrd != null && aPrd.bIsInUpdate)
						{
							aPrd.bIsInUpdate = false;
							App.DataProvider.InstalledProducts.WriteFile("packages.json", true);
							App.DataProvider.RemoveDownloadedProduct(sPID + ".pkg");
							return true;
						}
						
						App.DataProvider.InstalledProducts.RemoveProduct(sPID);
						App.DataProvider.RemoveDownloadedProduct(sPID + ".pkg");
						return true;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}
	}
}
