/*
 * Supplies the data behind a shop filter page: a sortable list entry with caption, text, colour
 * and line and product lists, two bindable grid-length properties on the page, and a logic object
 * holding the chosen filters and their pick lists. The logic object reads the loaded catalogue and
 * shop to decide whether any priced product of class "-1" exists and to collect the languages of
 * priced products. Both checks run only with internet and with catalogue and shop data flagged
 * available, and otherwise return false. Exceptions go to App.HandleError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static VTA.CMyExtensions;
namespace VTA
{
	public class CVTA_ShopFilterPageListObj : BindableObject, IComparable<CVTA_ShopFilterPageListObj>, System.ComponentModel.INotifyPropertyChanged
	{
		public Color aColor = App.GetResColor("VTA_Himmel");
		public string sCaption = "Empty";
		public string sDescription = "Ich bin ein Marketingtext und kann nach Herzenslust befüllt werden mit allerlei Infos zur den Titeln.";
		public string sBtnText = "";
		public string sImage = "";
		/// <summary>
		/// Hides the base event; because the class lists INotifyPropertyChanged again, interface
		/// subscribers attach to this event.
		/// </summary>
		public new event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		public List<string> aListLines = new List<string>();
		public List<string> aListProducts = new List<string>();

		public CVTA_ShopFilterPageListObj() : base() { }
		~CVTA_ShopFilterPageListObj()
		{
			aListLines.Clear();
			aListLines = null;
			aListProducts.Clear();
			aListProducts = null;
		}
		/// <summary>
		/// Orders entries by caption; a null other counts as smaller, so nulls sort first.
		/// </summary>
		public int CompareTo(CVTA_ShopFilterPageListObj other)
		{
			if (other == null)
			{
				return 1;
			}
			return sCaption.CompareTo(other.sCaption);
		}
		/// <summary>
		/// Raises only the event declared here, since the base implementation is not called.
		/// </summary>
		protected override void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}
	}


    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class VTA_ShopFilterPage : CPageBaseGrid
    {
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create(nameof(MasterGridLeftRight), typeof(GridLength), typeof(VTA_ShopFilterPage), default(GridLength), BindingMode.TwoWay);
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create(nameof(MasterGridMiddle), typeof(GridLength), typeof(VTA_ShopFilterPage), default(GridLength), BindingMode.TwoWay);

	}
	public class CVTA_ShopFilterPageLogic : BindableObject, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Set true only when CheckForAdultsAvailable gets as far as counting the filtered
		/// products.
		/// </summary>
		public bool Initialized { get; private set; }
		public string[] States { get { return m_States; } }
		public string[] Classes { get { return m_Classes; } }
		public string[] Languages { get { return m_Languages; } }
		public bool HasAdult { get; set; }
		public string PupilAdult { get; set; }
		public string State { get; set; }
		public string Class { get; set; }
		public string Language { get; set; }
		/// <summary>
		/// The first entry comes from the resource string, followed by the 16 state names.
		/// </summary>
		private string[] m_States = { App.GetResString("VTA_ShopFilterPage_ListEntry_All", true), "Baden-Württemberg", "Bayern", "Berlin", "Brandenburg", "Bremen", "Hamburg", "Hessen", "Mecklenburg-Vorpommern", "Niedersachsen", "Nordrhein-Westfalen", "Rheinland-Pfalz", "Saarland", "Sachsen", "Sachsen-Anhalt", "Schleswig-Holstein", "Thüringen" };
		private string[] m_Classes = { App.GetResString("VTA_ShopFilterPage_ListEntry_All", true), "5", "6", "7", "8", "9", "10", "11", "12", "13" };
		/// <summary>
		/// Starts empty and grows through GetLanguages; later calls keep earlier entries.
		/// </summary>
		private string[] m_Languages = { };
		public CVTA_ShopFilterPageLogic() : base()
		{
			try
			{
				// Runs the check once at construction, so HasAdult reflects the catalogue as
				// loaded at that moment.
				HasAdult = CheckForAdultsAvailable();
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}
		~CVTA_ShopFilterPageLogic()
		{

		}
		public bool CheckForAdultsAvailable()
		{
			try
			{
				if (App.HasInternet == true)
				{
					CCatalogData oData = App.DataProvider.CatalogData;
					CShop oShop = App.Shop;
					if (oData != null && oData.CatalogDataAvailable == true && oShop != null && oShop.ShopDataAvailable == true)
					{
						// Keeps non-demo products whose sIsVBTA is null or "0", sorted by product
						// name.
						var lProducts = oData.ProductsList.Where(x => x.bDemo == false && (x.sIsVBTA == null || (x.sIsVBTA != null && x.sIsVBTA == "0"))).OrderBy(x => x.sProductName); //ohne VBTA Titeln	
						if (lProducts != null)
						{
							List<CPackageMetaObj> TempL = new List<CPackageMetaObj>();
							//Nur Künstliche
							TempL = lProducts.ToList();
							// Narrows to products whose productClass is "-1".
							TempL = TempL.Where(x => x.m_NewMetaData.productClass == "-1").ToList();
							// Walks backwards so RemoveAt does not shift entries not yet visited;
							// products without a shop price are dropped.
							for (int i = TempL.Count - 1; i >= 0; i--)
							{
								if (oShop.GetPriceByProductID(TempL[i].sProductID) == null)
								{
									TempL.RemoveAt(i);
								}
							}
							Initialized = true;
							// True when at least one priced product of that class remains.
							return TempL.Count > 0;
						}
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
			return false;
		}
		public bool GetLanguages()
		{
			try
			{
				if (App.HasInternet == true)
				{
					CCatalogData oData = App.DataProvider.CatalogData;
					CShop oShop = App.Shop;
					if (oData != null && oData.CatalogDataAvailable == true && oShop != null && oShop.ShopDataAvailable == true)
					{
						var lProducts = oData.ProductsList.Where(x => x.bDemo == false && (x.sIsVBTA == null || (x.sIsVBTA != null && x.sIsVBTA == "0"))).OrderBy(x => x.sProductName); //ohne VBTA Titeln	
						if (lProducts != null)
						{
							List<CPackageMetaObj> TempL = new List<CPackageMetaObj>();
							TempL = lProducts.ToList();
							for (int i = TempL.Count - 1; i >= 0; i--)
							{
								if (oShop.GetPriceByProductID(TempL[i].sProductID) == null)
								{
									TempL.RemoveAt(i);
								}
							}
							string sLang = "";
							// Collects one key per priced product, skipping keys already in the
							// array.
							for (int i = TempL.Count - 1; i >= 0; i--)
							{
								// Key is the lower-cased locale, a '#', then the description, e.g.
								// "DE-de" and "Deutsch" give "de-de#Deutsch".
								sLang = TempL[i].sPrimaryTargetLocale.ToLower() + "#" + TempL[i].sLanguageDescription;
								if (m_Languages.FirstOrDefault(x => x == sLang) == null)
								{
									m_Languages = m_Languages.Append(sLang).ToArray();
								}
							}
							// Sorting by the whole key orders languages by locale first.
							m_Languages = m_Languages.OrderBy(x => x).ToArray();
							// Returns true even when no priced products yield any language.
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
			
				return false;
		}
	}
}
