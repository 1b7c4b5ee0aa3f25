/*
 * Wraps the in-app billing plugin to keep three lists: the products the store offers for the
 * catalog's app products, the purchases the store reports, and the purchases still waiting on
 * payment. Each list is saved to its own user data file. Initialize reloads the lists at start,
 * and GetProductLists replaces them from the store and raises data provider events. Lookups such
 * as GetPriceByProductID, IsProductIDActive and GetPurchasedProducts read only the cached lists
 * and match an ID with or without m_sPref. Buy records a finished purchase as owned or a deferred
 * one as pending, and CheckPendingPurchases later acknowledges and drops pending entries once the
 * store reports them settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xamarin.Forms;



namespace VTA

{
    public class CShop
    {
        /// <summary>
        /// Each list is kept twice: the enumerable is what gets saved and compared, and the List
        /// copy serves lookups. Every assignment below rebuilds the copy right after the
        /// enumerable, so the two stay in step.
        /// </summary>
        private IEnumerable<InAppBillingProduct>	m_ProductListAvail;
        private List<InAppBillingProduct>			m_ProductListAvailList;
        private IEnumerable<InAppBillingPurchase>	m_ProductListPurchased;
        private List<InAppBillingPurchase>			m_ProductListPurchasedList;
        private IEnumerable<InAppBillingPurchase>	m_PendingPurchase;
        private List<InAppBillingPurchase>			m_PendingPurchaseList;
        /// <summary>
        /// Makes an overlapping GetProductLists call return false at once instead of starting a
        /// second store query.
        /// </summary>
        private bool								m_bIsBusy = false;
        /// <summary>
        /// True once available products came from the file or the store. GetProductRecord relies on
        /// it before reading m_ProductListAvailList, which is set together with m_ProductListAvail
        /// at both places that assign it.
        /// </summary>
        public	bool								ShopDataAvailable		{ get { return m_ProductListAvail != null; } }
		public	bool								WindowsUserNotLoggedOn	{ get; set; }
		public	string								WindowsUserNotLoggedOnText { get; set; }
		public	bool								PurchaseListLoaded		{ get; set; }



				/// <summary>
				/// Prefix that store product IDs may carry. Lookups accept an ID with or without
				/// it, and GetPurchasedProducts strips it.
				/// </summary>
				private string m_sPref = "de.vallevia.vta.";



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public CShop()
        {
			PurchaseListLoaded		= false;
			WindowsUserNotLoggedOn	= false;
        }



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		~CShop()
        {
			m_ProductListAvail			= null;
			m_ProductListAvailList		= null;
			m_ProductListPurchased		= null;
			m_ProductListPurchasedList	= null;
			m_PendingPurchase			= null;
			m_PendingPurchaseList		= null;
        }



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public void Initialize()
		{
			try
			{
				// Restores the last saved store snapshot so prices and ownership can be answered
				// before any store round trip. A null result leaves the List copy unset as well.
				m_ProductListAvail = App.DataProvider.UserData.LoadFreeTypeUserData<IEnumerable<InAppBillingProduct>>("userdata_001.json", "00000");
				if (m_ProductListAvail != null)
				{
					m_ProductListAvailList = m_ProductListAvail.ToList<InAppBillingProduct>();
				}

				m_ProductListPurchased = App.DataProvider.UserData.LoadFreeTypeUserData<IEnumerable<InAppBillingPurchase>>("userdata_002.json", "00000");
				if (m_ProductListPurchased != null)
				{
					m_ProductListPurchasedList = m_ProductListPurchased.ToList<InAppBillingPurchase>();
				}

				// Pending purchases are rechecked only when this file gave a list.
				// CheckPendingPurchases is async void, so Initialize returns before that check
				// finishes.
				m_PendingPurchase = App.DataProvider.UserData.LoadFreeTypeUserData<IEnumerable<InAppBillingPurchase>>("userdata_003.json", "00000");
				if (m_PendingPurchase != null)
				{
					m_PendingPurchaseList = m_PendingPurchase.ToList<InAppBillingPurchase>();

					CheckPendingPurchases();
				}
			}
			catch
			{
			}	
		}



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		private async void CheckPendingPurchases()
		{
			try
			{
				// Set once any pending entry is settled, so the reload happens at most once per
				// run.
				bool bCompleted = false;
				if ((m_PendingPurchaseList != null) && (m_PendingPurchaseList.Count > 0))
				{
					// Refreshes the purchased list from the store first, because a pending entry
					// is judged by the store's current record and not by its own saved state.
					await GetProductLists();

					if ((m_ProductListPurchasedList != null) && (m_ProductListPurchasedList.Count > 0))
					{
						// Walks backwards so that RemoveAt(i) only shifts entries that were
						// already visited.
						for (int i = m_PendingPurchaseList.Count - 1; i >= 0; i--)
						{
							InAppBillingPurchase aRec = m_ProductListPurchasedList.FirstOrDefault(x => x.ProductId == m_PendingPurchaseList[i].ProductId);
							if (aRec != null)
							{
								// An entry counts as settled once the matching store record has
								// left the Deferred, PaymentPending, Pending and Purchasing
								// states, whatever state it reached. For example, Purchased and
								// Canceled both remove it.
								if (IsPurchasePending(aRec.State) == false)
								{
									bool bConnected = await CrossInAppBilling.Current.ConnectAsync(true);
									if (bConnected)
									{
										await CrossInAppBilling.Current.AcknowledgePurchaseAsync(aRec.PurchaseToken);
									}
									// The entry is dropped even if the connect failed and no
									// acknowledgement was sent.
									bCompleted = true;

									m_PendingPurchaseList.RemoveAt(i);
									m_PendingPurchase = m_PendingPurchaseList.AsEnumerable<InAppBillingPurchase>();
									// Saves after each removal, so the file matches the list even
									// if a later iteration throws.
									App.DataProvider.UserData.SaveFreeTypeUserData(m_PendingPurchase, "userdata_003.json", "00000");
								}
							}
						}

						if (bCompleted)
						{
							App.NavigateReload();
						}
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public async Task<bool> GetProductLists()
		{
			// Returns false without doing anything while another refresh is running. Callers
			// cannot tell this apart from a failed refresh.
			if (m_bIsBusy)
			{
				return false;
			}
			m_bIsBusy = true;

			try
			{
				// Nothing is queried until the catalog is loaded, because the product IDs to ask
				// for come from it.
				if (App.DataProvider.CatalogData.CatalogDataAvailable)
				{
					bool bConnected = await CrossInAppBilling.Current.ConnectAsync(true);
					if (bConnected)
					{
						List<CPackageMetaObj> aList = App.DataProvider.CatalogData.GetProductsByType(false);	// false = App Produkts only
						if (aList != null)
                        {
							List<string> aListIDs = new List<string>();
							if (aListIDs != null)
							{
								for (int i = 0; i < aList.Count; i++)
								{
									aListIDs.Add(aList[i].sProductID);
								}

								IEnumerable<InAppBillingProduct>	m_ProductListAvailTemp		= null;
								IEnumerable<InAppBillingPurchase>	m_ProductListPurchasedTemp	= null;
								List<string> aListIDsTemp = new List<string>();

								IEnumerable<InAppBillingProduct>	aProductsTmp;
								// Queries the store in batches of at most 15 IDs. A batch is sent
								// when it reaches 15 IDs or at the last ID, so 32 IDs go out as
								// 15, 15 and 2, and the results are chained with Concat.
								for (int i = 0; i < aListIDs.Count; i++)
								{
									string sID = aListIDs[i];
									aListIDsTemp.Add(sID);

									// limitation of viewing 15 info elements - split to loop list of 15
									if ((aListIDsTemp.Count == 15) || (i == (aListIDs.Count - 1)))
									{
										string[] aIDs = aListIDsTemp.ToArray();
										aProductsTmp = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, aIDs);
										if (aProductsTmp != null)
										{
											// A batch that returns null is skipped, so products
											// from the other batches still come through.
											m_ProductListAvailTemp = (m_ProductListAvailTemp == null) ? aProductsTmp : m_ProductListAvailTemp.Concat(aProductsTmp);
										}
										aListIDsTemp.Clear();
									}
								}
								aListIDsTemp.Clear();

								// A failure while reading purchases is reported, but the product
								// list below is still updated.
								try
								{
									m_ProductListPurchasedTemp = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
								}
								catch (Exception e)
								{
									App.HandleError(e);
								}

								if (m_ProductListAvailTemp != null)
								{
									// Compares the old and new product lists as JSON with null and
									// default members left out. The change event fires only when
									// some serialized value differs.
									string sTmp1 = JsonConvert.SerializeObject(m_ProductListAvail, new JsonSerializerSettings
									{
										NullValueHandling		= NullValueHandling.Ignore,
										DefaultValueHandling	= DefaultValueHandling.Ignore,
										MissingMemberHandling	= MissingMemberHandling.Ignore
									});
									string sTmp2 = JsonConvert.SerializeObject(m_ProductListAvailTemp, new JsonSerializerSettings
									{
										NullValueHandling		= NullValueHandling.Ignore,
										DefaultValueHandling	= DefaultValueHandling.Ignore,
										MissingMemberHandling	= MissingMemberHandling.Ignore
									});
									bool bIsDataIdentical = (sTmp1 == sTmp2);

									m_ProductListAvail = Enumerable.Empty<InAppBillingProduct>();
									m_ProductListAvail = m_ProductListAvailTemp;
									// The file and the List copy are both rebuilt from the new
									// list, whether or not it changed.
									App.DataProvider.UserData.SaveFreeTypeUserData(m_ProductListAvail, "userdata_001.json", "00000");
									m_ProductListAvailList = m_ProductListAvail.ToList<InAppBillingProduct>();

									if (bIsDataIdentical == false)
									{
										App.DataProvider.InvokeDataProviderEvent(this, DataProviderEventFlags.StoreListAvailableChanged);
									}
								}

								if (m_ProductListPurchasedTemp != null)
								{
									string sTmp1 = JsonConvert.SerializeObject(m_ProductListPurchased, new JsonSerializerSettings
									{
										NullValueHandling		= NullValueHandling.Ignore,
										DefaultValueHandling	= DefaultValueHandling.Ignore,
										MissingMemberHandling	= MissingMemberHandling.Ignore
									});
									string sTmp2 = JsonConvert.SerializeObject(m_ProductListPurchasedTemp, new JsonSerializerSettings
									{
										NullValueHandling		= NullValueHandling.Ignore,
										DefaultValueHandling	= DefaultValueHandling.Ignore,
										MissingMemberHandling	= MissingMemberHandling.Ignore
									});
									bool bIsDataIdentical = (sTmp1 == sTmp2);

									m_ProductListPurchased = Enumerable.Empty<InAppBillingPurchase>();
									m_ProductListPurchased = m_ProductListPurchasedTemp;
									App.DataProvider.UserData.SaveFreeTypeUserData(m_ProductListPurchased, "userdata_002.json", "00000");
									m_ProductListPurchasedList = m_ProductListPurchased.ToList<InAppBillingPurchase>();
									// Marks that ownership now reflects the store and not only the
									// saved file.
									PurchaseListLoaded = true;

									// Raised every time the store returns a purchase list, whether
									// it changed or not.
									App.DataProvider.InvokeDataProviderEvent(this, DataProviderEventFlags.StoreListPurchasedChanged);
								}

								// Cleared before the finally block awaits the disconnect, so a new
								// refresh can start during that await.
								m_bIsBusy = false;
								App.DoCheckDeviceID();

								App.DPFF.DeleteIsolatedStorageDir("_WinStoreSDK_Receipt_Cache");
								
								return true;
							}
						}
					}
				}

			}
			catch (InAppBillingPurchaseException)
			{
				string sMsg = string.Empty;
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			finally
			{
				// Runs on every path through the try, including the false returns when the catalog
				// is missing or the connect fails.
				await CrossInAppBilling.Current.DisconnectAsync();
			}

			// Reached when the catalog, the connection or the ID list was missing, or when an
			// exception was caught.
			m_bIsBusy = false;
			App.DoCheckDeviceID();

			return false;
		}



		//════════════════════════════════════════
		// Rückgabe des InAppBillingProduct
		//════════════════════════════════════════
		private InAppBillingProduct GetProductRecord(string sID)
		{
			try
			{
				if (ShopDataAvailable)
				{
					// Matches the ID as given or with m_sPref in front, so the short and the
					// prefixed form find the same product.
					InAppBillingProduct aProduct = m_ProductListAvailList.FirstOrDefault(x => (x.ProductId == sID) || (x.ProductId == (m_sPref + sID)));
					return aProduct;
				}
				else
				{
					// With no cached products, this starts a refresh without awaiting it and
					// returns null for this call. A later call may then find the product.
					GetProductLists();
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return (null);
		}	



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public string GetPriceByProductID(string sID)
        {
			try
            {
				InAppBillingProduct aProduct = GetProductRecord(sID);
				if (aProduct != null)
				{
					return aProduct.LocalizedPrice;
				}

			}
			catch (Exception e)
            {
				App.HandleError(e);
            }
            // Fallback text returned when the product is unknown or the lookup failed.
            return "-0.00 €";
        }



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public bool IsProductIDAvailable(string sID)
		{
			try
			{
				// Available means the store offers the product. Ownership is checked separately by
				// IsProductIDActive.
				InAppBillingProduct aProduct = GetProductRecord(sID);
				if (aProduct != null)
				{
					return true;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public bool IsProductIDActive(string sID)
		{
			try
			{
				if (m_ProductListPurchasedList != null && (m_ProductListPurchasedList.Count > 0))
				{
					InAppBillingPurchase aRecord = m_ProductListPurchasedList.FirstOrDefault(x => (x.ProductId == sID) || (x.ProductId == (m_sPref + sID)));
					if (aRecord != null)
					{
						// Any other state counts as active, including pending states such as
						// Deferred and Purchasing.
						bool bRet =		(aRecord.State != PurchaseState.Canceled)
									&&	(aRecord.State != PurchaseState.Refunded)
									&&	(aRecord.State != PurchaseState.Failed);
						return bRet;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public PurchaseState GetPurchaseState(string sID)
		{
			try
			{
				if (m_ProductListPurchasedList != null && (m_ProductListPurchasedList.Count > 0))
				{
					InAppBillingPurchase aRecord = m_ProductListPurchasedList.FirstOrDefault(x => (x.ProductId == sID) || (x.ProductId == (m_sPref + sID)));
					if (aRecord != null)
					{
						return aRecord.State;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			// Unknown covers both "no purchase record" and a failed lookup.
			return PurchaseState.Unknown;
		}



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public bool IsPurchasePending(string sID)
		{
			try
			{
				// Checks only whether the pending list holds the ID, not the state of that entry.
				// The overload that takes a PurchaseState judges a state instead.
				if (m_PendingPurchaseList != null && (m_PendingPurchaseList.Count > 0))
				{
					InAppBillingPurchase aRecord = m_PendingPurchaseList.FirstOrDefault(x => (x.ProductId == sID) || (x.ProductId == (m_sPref + sID)));
					if (aRecord != null)
					{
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



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public int GetOwnedProductCount()
		{
			// Counts only owned products the store still offers, because GetPurchasedProducts
			// filters with IsProductIDAvailable. Returns 0 when no purchase list is loaded.
			List<string> aList = GetPurchasedProducts();
			if (aList != null)
			{
				return aList.Count;
			}
			return 0;
		}



		//════════════════════════════════════════
		// Alle gekauften Titel aus dem Katalog
		// Ids ohne Penreference "de.vallevia.vta"
		//════════════════════════════════════════
		public List<string> GetPurchasedProducts()
        {
			try
			{
				if (m_ProductListPurchasedList != null)
				{
					List<string> aList = new List<string>();
					if (aList != null)
					{
						for (int i = 0; i < m_ProductListPurchasedList.Count; i++)
						{
							if (IsProductIDAvailable(m_ProductListPurchasedList[i].ProductId) == true)	// must be checked with the catalog, if it still exists
							{
								// Returned IDs carry no m_sPref prefix, even when the store record
								// had one.
								aList.Add(m_ProductListPurchasedList[i].ProductId.Replace(m_sPref, ""));
							}
						}
						return aList;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			// Returns null, not an empty list, when no purchase list is loaded or an error
			// occurred. An empty list means none of the owned products is offered any more.
			return null;
		}



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public bool IsPurchasePending(PurchaseState aState)
		{	
			// In these four states the payment is not final, and CheckPendingPurchases waits for a
			// store record to leave them.
			if	(		(aState == PurchaseState.Deferred)
					||	(aState == PurchaseState.PaymentPending)	
					||	(aState == PurchaseState.Pending)
					||	(aState == PurchaseState.Purchasing))
			{
				return true;
			}	
			return false;
		}



        //════════════════════════════════════════
        //
        //════════════════════════════════════════
		public async Task<bool> Buy(string sID)
		{
			try
			{
				bool bConnected = await CrossInAppBilling.Current.ConnectAsync(true);
				if (bConnected)
				{
					// The product must be in the cached list. If it is not, no purchase is
					// started, and Buy disconnects and returns false.
					InAppBillingProduct aProduct = GetProductRecord(sID);
					if (aProduct != null)
                    {
						InAppBillingPurchase purchase = await CrossInAppBilling.Current.PurchaseAsync(aProduct.ProductId, ItemType.InAppPurchase);
						if (purchase != null)
						{
							string sId = purchase.Id;
							string sTokenReceipt = purchase.PurchaseToken;
							switch (purchase.State)
							{
								case PurchaseState.Purchased:
									{
										// A completed purchase is acknowledged with its token
										// before it is recorded locally.
										await CrossInAppBilling.Current.AcknowledgePurchaseAsync(sTokenReceipt);

										if (m_ProductListPurchased == null)
										{
											m_ProductListPurchased = Enumerable.Empty<InAppBillingPurchase>();
										}
										// Appends without looking for an earlier record of the
										// same product. Lookups use FirstOrDefault, so the first
										// stored record for an ID decides.
										m_ProductListPurchased = Enumerable.Append<InAppBillingPurchase>(m_ProductListPurchased, purchase);
										App.DataProvider.UserData.SaveFreeTypeUserData(m_ProductListPurchased, "userdata_002.json", "00000");
										m_ProductListPurchasedList = m_ProductListPurchased.ToList<InAppBillingPurchase>();
									}
									break;
							}
							
							// Deferred, payment-pending, pending and purchasing results go to the
							// pending list, which Initialize later hands to CheckPendingPurchases.
							if (IsPurchasePending(purchase.State))
							{
								if (m_PendingPurchase == null)
								{
									m_PendingPurchase = Enumerable.Empty<InAppBillingPurchase>();
								}
								m_PendingPurchase = Enumerable.Append<InAppBillingPurchase>(m_PendingPurchase, purchase);
								m_PendingPurchaseList = m_PendingPurchase.ToList<InAppBillingPurchase>();

								App.DataProvider.UserData.SaveFreeTypeUserData(m_PendingPurchase, "userdata_003.json", "00000");
							}

							// True whenever the store returned a purchase object, whatever its
							// state.
							return true;
                        }
                    }
				}
			}
			catch (InAppBillingPurchaseException e)
			{
				string sMsg = string.Empty;
				// Maps the error code to a short label that is passed to App.ShowMessage along
				// with the exception message.
				switch (e.PurchaseError)
				{
					case PurchaseError.BillingUnavailable:		sMsg = "BillingUnavailable";		break;
					case PurchaseError.DeveloperError:			sMsg = "DeveloperError";			break;
					case PurchaseError.ItemUnavailable:			sMsg = "ItemUnavailable";			break;
					case PurchaseError.GeneralError:			sMsg = "GeneralError";				break;
					case PurchaseError.UserCancelled:			sMsg = "UserCancelled.";			break;
					case PurchaseError.AppStoreUnavailable:		sMsg = "AppStoreUnavailable.";		break;
					case PurchaseError.PaymentNotAllowed:		sMsg = "PaymentNotAllowed.";		break;
					case PurchaseError.PaymentInvalid:			sMsg = "PaymentInvalid";			break;
					case PurchaseError.InvalidProduct:			sMsg = "InvalidProduct";			break;
					case PurchaseError.ProductRequestFailed:	sMsg = "ProductRequestFailed";		break;
					case PurchaseError.RestoreFailed:			sMsg = "RestoreFailed";				break;
					case PurchaseError.ServiceUnavailable:		sMsg = "ServiceUnavailable";		break;
				}

				// A cancel by the user shows nothing, and every other billing error is shown.
				if (e.PurchaseError != PurchaseError.UserCancelled)
				{
					App.ShowMessage(e.Message, sMsg);
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			finally
			{
				// Disconnects on every path through the try, including after a failed connect.
				await CrossInAppBilling.Current.DisconnectAsync();
			}

			return false;
		}
	}
}
