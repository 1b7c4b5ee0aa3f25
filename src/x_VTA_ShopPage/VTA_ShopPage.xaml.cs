/*
 * Shows the shop screen with one tile per purchasable package, built from the local store-product
 * table once the billing client is connected. OnAppearing pushes the system-messages page once
 * and, when online, starts a background fetch of products and purchases if the local table is
 * empty, then waits a fixed timeout. Offline, it clears the content and plays the no-connection
 * animation instead. Fill_Product_List connects billing, reads the active products, sorts them and
 * places the tiles on the main thread. Popups and other pages are requested by setting
 * CSourceData.T_TaskCompletionSources.SyncContextEventType and then passing it to
 * SetSyncContextResult, with F_PopShown stopping a second popup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Views;
using BillingClient.Trivial;
using Lottie.Forms;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using VTA_BasisClasses;
using VTA_InAppBilling;
using VTA_LocalDB;
using VTA_Resources;
using VTA_UserControl;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VTA
{
    /// <summary>
    /// Einkaufsseite-1
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class VTA_ShopPage : CPageBaseGrid
    {
        #region "Konstruktor und Deklarationen"
        public bool Is_Showing_Info_PopUp = false;
        public bool Is_Billing_Connect_Started = false;

        /// <summary>
        /// Gates the show-all handler: when false, the handler still runs its all-purchased check
        /// but returns before asking for the filter page.
        /// </summary>
        public bool Button_Allowed_To_Be_Clicked = true;

        /// <summary>
        /// Set once per page instance, so returning from the pushed messages page (which raises
        /// OnAppearing again) does not push it a second time.
        /// </summary>
        private bool Is_System_Msgs_Page_Pushed = false;

		/// <summary>
		/// Number of 100 ms steps in the billing connection timer, set in the constructor.
		/// </summary>
		public int I_Timer_Countdown_Billing_Connect_Response = 0;

		public VTA_ShopPage()
        {
            try
            {
                InitializeComponent();

                MyToolBar.MyToolBarRightTimeSComVisible = false;

                // The page stays blank until Fill_Product_List puts Aw_Grid back as its content
                // after the tiles are built.
                this.Content = null;

                // Multiplying before dividing keeps integer precision; for a timer constant of 10
                // this gives 10 * 1000 / 100 = 100 steps.
                I_Timer_Countdown_Billing_Connect_Response = CSourceData.T_Const.TIME_BILLING_CONNECTION_TIMER * 1000 / 100;
            }
            catch (Exception T_Excp)
            {
                SendErrorMessage("VTA_ShopPage", "Constructor", "", T_Excp, false);
            }
        }
        #endregion "Konstruktor und Deklarationen"

        /// <summary>
        /// OnAppearing-Event. Wegen des Billigs verlegt, um Timeout zu verstecken
        /// </summary>
        protected override async void OnAppearing()
        {
            try
            {
                await StopFakePageAnimation();

                // The event type must be set before SetSyncContextResult is called, because that
                // call is passed the current type and signals whoever waits on it.
                CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.SystemAndOfferPanelDisplay;
                CSourceData.T_TaskCompletionSources.SetSyncContextResult(CSourceData.T_TaskCompletionSources.SyncContextEventType);

                if (Is_System_Msgs_Page_Pushed == false)
                {
                    Is_System_Msgs_Page_Pushed = true;
                    await Navigation.PushAsync(new VTA_SystemMsgsPage());
                }

                if (DetectNetworkStateInfo() == ENetworkStateInfo.HasInternet)
                {
                    // A fresh completion source on each appearance, since a TaskCompletionSource
                    // can only be completed once; it is completed right away below.
                    CSourceData.T_GlobalTCS.TaskCompletionSource_For_Awaiting_A_Return_From_An_Async_Task = new TaskCompletionSource<bool>();

                    // Hol die StoreProducts, falls nicht schon von einer anderen Seite geholt
                    if (CSourceData.T_Local_DB_Tables.DTB_StoreProduct.CountAllRows() == 0)
                    {
                        // Started with Task.Run and not awaited, so the fetch runs while this
                        // method goes on to the fixed delay.
                        Task.Run(() => Get_Product_List_And_Owned_Purchases_Async_Task()); // nicht awaiten!
                    }

                    // Reserve der Ergebnismenge, um die Shopkacheln nach einer unbestimmten Anzahl von Versuchen (in Intervallen) aufzubauen
                    CSourceData.T_GlobalTCS.TaskCompletionSource_For_Awaiting_A_Return_From_An_Async_Task.SetResult(true); // Irrelevant

                    // Task.Delay takes milliseconds here; the page waits this long whether or not
                    // the background fetch has finished, then shows the product grid.
                    await Task.Delay(CSourceData.T_Const.TIME_OWNED_PACKAGE_LOAD_TIMEOUT);
                    // At this point our FakeView/Animation should get removed or its sitting on top until the offline message is shown ...
                    await StopFakePageAnimation();
                }
                else // No Internet Connection
                {
                    // Falls keine Internetverbindung
                    this.Content = null;

                    // Offline path: the page content was cleared just above, the message is
                    // reported, and the no-connection animation is shown in place of the tiles.
                    SendErrorMessage("No Internet Connection", ENUM_ERROR_TYPES.ERROR_TYPE_MESSAGE, true);

                    // Show Animation to keep user engaged
                    PlayFakePageAnimation();
                }
            }
            catch (Exception T_Excp)
            {
                SendErrorMessage("VTA_ShopPage", "ShopPageOnAppearing", "", T_Excp, false);
            }
        }

        protected async override void OnDisappearing()
        {
            try
            {
                base.OnDisappearing();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Stopt sofort die Anezeige und stellt auf unsichtbar.
        /// </summary>
        /// 
        /// <returns>Nur wegen der AwaitPause drin</returns>
        private async Task StopFakePageAnimation()
        {
            try
            {
                // The exact opposite of the visibility changes in PlayFakePageAnimation: product
                // grid shown, no-results grid hidden.
                aProductSelectionGrid.IsVisible = true;
                aNoResultsGrid.IsVisible = false;
            }
            catch (Exception)
            {
                // Should can catch, nothing to do
            }
        }

        private void PlayFakePageAnimation()
        {
            try
            {
                // MUST CALL ON THE MAIN THREAD (can Lottie)
                Device.InvokeOnMainThreadAsync(() =>
                {
                    aImage.IsAnimationEnabled = CSourceData.T_Const.ANIMATIONS_ENABLED;
                    // Always resets to the no-connection animation, replacing any animation shown
                    // before.
                    aImage.Animation = "vta_no-connection";     // If there was a connection there before gets reset to No Connection Animation
                    aImage.IsVisible = true;
                });

                // The show-all button is hidden while the placeholder is up; Fill_Product_List
                // sets it again per tile.
                aBtnShowAll.IsVisible = false;

                aProductSelectionGrid.IsVisible = false;
                aNoResultsGrid.IsVisible = true;
            }
            catch (Exception)
            {
                // Should can catch, nothing to do
            }
        }

        /// <summary>
        /// Runs in the background from OnAppearing; it calls the billing fetch only while the
        /// network check reports Internet.
        /// </summary>
        public async void Get_Product_List_And_Owned_Purchases_Async_Task()
        {
            try
            {
                bool BoReturn = false;
                int loop_count = 0;
                do
                {
                    if (DetectNetworkStateInfo() == ENetworkStateInfo.HasInternet)
                    {
                        // Loads store products and owned purchases through the billing wrapper;
                        // Fill_Product_List later reads the products from the local store-product
                        // table.
                        await MyCrossInAppBilling.Task_Get_ProductsAndPurchases();
						loop_count++;
                    }
                    else
                    {
                        BoReturn = true;
                    }

                } while (loop_count > 2000);
                return;
            }
            catch (Exception T_Excp)
            {
                SendErrorMessage("VTA_Shop", "Get_Product_List_And_Owned_Purchases", "", T_Excp, false);
            }
        }

        #region "Shopkacheln und DataBinding"
        public async Task Fill_Product_List()
        {
            try
            {
                // Without Internet, no UI is built; only the first caller while no popup is shown
                // asks for the no-Internet window, and later callers reset the event type to None.
                if (DetectNetworkStateInfo() != ENetworkStateInfo.HasInternet)
                {
					// No Internet connection as of ShopPage appearing Try again now and update UI;
					if (F_PopShown == EPopUpWindows.NoneShown)
					{
						F_PopShown = EPopUpWindows.NoInternetWindowShown;
						CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.NoInternetWindow;
						// The signal is posted to the main thread and run on the thread pool; it
						// is fire-and-forget, so the method returns at once.
						Device.BeginInvokeOnMainThread(async () => await Task.Run(() => CSourceData.T_TaskCompletionSources.SetSyncContextResult(CSourceData.T_TaskCompletionSources.SyncContextEventType)));
					}
					else
					{
						CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.None;
					}

					return;
                }

                await Task.Delay(100);

                // The placeholder animation is shown again so the page does not appear frozen
                // while billing connects.
                this.InvokeOnMainThread(() =>
                {
                    // Reload Animation to prevent static display after loading process is finished
                    PlayFakePageAnimation();
                });

                // Throws Exception if Billing Service Connection is lost
                var TaskResult = await Task.Run(MyCrossInAppBilling.Task_Connect_Billing_Client);

                // On timeout, the page is blanked and left on the animation; no tiles are built.
                if (TaskResult == ConResult.Billing_ConnectToClient_Timeout)
                {
                    // Timeout message schon angezeigt

                    this.Content = null;

                    PlayFakePageAnimation();

                    return;
                }

                MyCrossInAppBilling.VerifyIsConnected();

                // A disconnected service stops here, while any other non-OK code marks the
                // no-Internet popup once and still goes on to build tiles from the local data.
                if (MyCrossInAppBilling.PurchaseResultInList.ResponseCode != (int)BillingClient.Trivial.BillingResponseCode.OK)
                {
					if (MyCrossInAppBilling.PurchaseResultInList.ResponseCode == (int)BillingResponseCode.SERVICE_DISCONNECTED)
					{
                        return;
					}
                    else if (F_PopShown == EPopUpWindows.NoneShown)
                    {
						this.Content = null;

						// Internet connection has been lost ... if there was ever one
						F_PopShown = EPopUpWindows.NoInternetWindowShown;
						// Internet connection has been lost ... if there was ever one
						CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.NoInternetWindow;
                    }
                }

                PlayFakePageAnimation();


                // Only rows whose IsActive column equals Constants.TRUE become tiles.
                var MyProductListWithCLRows = new ObservableCollection<StoreProductDataCLTemplate>(CSourceData.T_Local_DB_Tables.DTB_StoreProduct.ReadAllWhere(StoreProductDB.IsActive, Constants.TRUE));

                // With no active rows, the page stays on the animation and the user gets no
                // message.
                if (MyProductListWithCLRows.Count < 1)
                {
                    // No Data for the Product List 
                    // No message to the user ... as we prompt him to wait until the connection to the store is successfully made again ..
                    return;
                }

                // Resets the event type once there are products to show, which also clears the
                // NoInternetWindow type set above.
                CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.None;

                var ConnectionOk = false;
                int Counter = 0;
                // Polls the billing object every 100 ms, at most TIME_BILLING_CONNECTION_TIMER * 3
                // times (for 10 that is 30 polls, about 3 seconds), and stops early once it
                // reports Connected.
                while ((ConnectionOk == false) && Counter < CSourceData.T_Const.TIME_BILLING_CONNECTION_TIMER * 3)
                {
                    if (CrossInAppBillingImplementation.Current.InAppBillingObject != null)
                    {
                        ConnectionOk = CrossInAppBillingImplementation.Current.InAppBillingObject.Connected && true;
                    }
                    await Task.Delay(100);
                    ++Counter;

                    this.Content = null;
                }

                // Tiles are UI elements, so the building, placing and showing all run on the main
                // thread.
                this.InvokeOnMainThread(() =>
                {
                    int CounterVocabPackageForPickerDisplay = 0;
                    int CounterVerbPackageForPickerDisplay = 0;

                    var ToBuyTilesForThisPageCloned = new ObservableCollection<ProductCustomClass>();

                    int PackageCountTmp = 0; // just for record purposes

                    try
                    {
                        // Handling for vocab or vocab verb packages
                        foreach (StoreProductDataCLTemplate TilesForAllPackages_Row in MyProductListWithCLRows)
                        {
                            // Only the vocab packages should be in the list                    
                            if (TilesForAllPackages_Row.IsAddPackage == true)
                            {
                                // Add-on packages never get a tile on this page.
                                continue;
                            }

                            // InApp rows count in the verb counter, vocab-only rows in the vocab
                            // counter; rows matching neither are still added as tiles but counted
                            // nowhere.
                            if (TilesForAllPackages_Row.AutomaticBuying == AutomaticRenewingType.InApp)
                            {
                                ++CounterVerbPackageForPickerDisplay;
                            }
                            else if (TilesForAllPackages_Row.VocableTyp == true && TilesForAllPackages_Row.VerbTyp == false)
                            {
                                ++CounterVocabPackageForPickerDisplay;
                            }

                            // Build Collection of Shoptiles for this Page
                            ToBuyTilesForThisPageCloned.Add(TilesForAllPackages_Row.CloneToMainModelProductCustomClass());

                            PackageCountTmp++;
                        } // foreach (StoreProductDataCLTemplate ....
                    }
                    catch (Exception T_Excp)
                    {
                        SendErrorMessage("VTA_ShopPage", "Fill_FlowList_With_Row_Data(1)", "T_NoConnectControl.Is_No_Connection_Control_Visible: ", T_Excp, false);
                    }

                    try
                    {
                        // If neither counter was raised, this returns from the main-thread lambda
                        // only, so the page keeps the animation and its blank content.
                        if (CounterVocabPackageForPickerDisplay < 1 && CounterVerbPackageForPickerDisplay < 1)
                        {
                            return;
                        }
                    }
                    catch (Exception T_Excp)
                    {
                        SendErrorMessage("VTA_ShopPage", "Fill_FlowList_With_Row_Data(2)", "T_NoConnectControl.Is_No_Connection_Control_Visible: ", T_Excp, false);
                    }

                    // sorting either here or at Task_Get_ProductsAndPurchases when we read/save them
                    var SortedToBuyTilesForThisPageCloned = ToBuyTilesForThisPageCloned.OrderBy(x => Globals.OrderIDForPurchaseSorting(x.ProductID));

                    PackageCountTmp = 0;

                    foreach (ProductCustomClass aPackage in SortedToBuyTilesForThisPageCloned)
                    {
                        // Counted before the tile is filled, so a tile whose fill fails still uses
                        // up its position: if the first one fails, the left grid stays empty.
                        PackageCountTmp++;

                        ShopTile TilesForAllPackages_Row = new ShopTile(this);

                        try
                        {
                            // Fülle die Shop Tile mit anzuzeigenden Daten
                            TilesForAllPackages_Row.Fill_Shop_Tile(aPackage);
                        }
                        catch (Exception T_Excp)
                        {
                            SendErrorMessage("VTA_ShopPage", "Fill_FlowList_With_Row_Data(3)", "T_NoConnectControl.Is_No_Connection_Control_Visible: ", T_Excp, false);
                            continue;
                        }

                        try
                        {
                            // The first tile in sort order goes to the left grid; every later tile
                            // goes to the right grid.
                            if (PackageCountTmp == 1)
                            {
                                // For Better Handling of Imgs on Screens
                                Grid.SetColumnSpan(TilesForAllPackages_Row, 1);
                                ProductSelectionGrid_Left.Children.Add(TilesForAllPackages_Row);
                            }
                            else
                            {
                                // For Better Handling of Imgs on Screens
                                Grid.SetColumnSpan(TilesForAllPackages_Row, 1);
                                ProductSelectionGrid_Right.Children.Add(TilesForAllPackages_Row);
                            }
                        }
                        catch (Exception T_Excp)
                        {
                            SendErrorMessage("VTA_ShopPage", "Fill_FlowList_With_Row_Data(4)", "T_NoConnectControl.Is_No_Connection_Control_Visible: ", T_Excp, false);
                        }

                        try
                        {
                            // The icon is picked from the two type flags; a package with neither
                            // flag set keeps the tile's default icon.
                            if (aPackage.VocableTyp == true && aPackage.VerbTyp == false)
                            {
                                TilesForAllPackages_Row.MyIconImage.Source = CSourceData.CSourceUtilitys_Icons.ConvertToSVGIconSource(Constants.MONOCHROME_VOCAB_PREMIUN_ICON);
                            }
                            else if (aPackage.VerbTyp == true && aPackage.VocableTyp == false)
                            {
                                TilesForAllPackages_Row.MyIconImage.Source = CSourceData.CSourceUtilitys_Icons.ConvertToSVGIconSource(Constants.MONOCHROME_VERB_PREMIUN_ICON);
                            }
                            else if (aPackage.VerbTyp == true && aPackage.VocableTyp == true)
                            {
                                TilesForAllPackages_Row.MyIconImage.Source = CSourceData.CSourceUtilitys_Icons.ConvertToSVGIconSource(Constants.MONOCHROME_VOCAB_VERB_PREMIUN_ICON);
                            }

                            // Hide "Show all packages"
                            if (PackageCountTmp == 2)
                            {
                                aBtnShowAll.IsVisible = false;
                            }
                            else
                            {
                                aBtnShowAll.IsVisible = true;
                                aBtnShowAll.Text = Get_Program_Control_Text_LIB("VTA_ShopFilterPage_Btn_ShowAllPackages");
                            }
                        }
                        catch (Exception T_Excp)
                        {
                            SendErrorMessage("VTA_ShopPage", "Fill_FlowList_With_Row_Data(5)", "T_NoConnectControl.Is_No_Connection_Control_Visible: ", T_Excp, false);
                        }
                    }

                    // Puts the grid back as content and clears the billing-running flag, then
                    // enables the toolbar again, ending the loading state.
                    this.Content = Aw_Grid;
                    aProductSelectionGrid.IsVisible = true;
                    aNoResultsGrid.IsVisible = false;

                    CSourceData.CSourcePublicFlags.Billing_Process_Running = 0;

                    MyToolBar.IsEnabled = true;
                }); // this.InvokeOnMainThread(() =>
            }
            catch (ArgumentOutOfRangeException T_ArgExcp)
            {
                // Handled the same way as any other exception; the separate catch only splits out
                // the exception type.
                SendErrorMessage("VTA_ShopPage", "Fill_FlowList_With_Row_Data", "", T_ArgExcp, false);
            }
            catch (Exception T_Excp)
            {
                SendErrorMessage("VTA_ShopPage", "Fill_FlowList_With_Row_Data", "", T_Excp, false);
            }
        }
        #endregion "Shopkacheln und DataBinding"



        #region "Rectangle und Button- Events, Click, Touch, Tap"
        private void ShopTile_Clicked(object sender, EventArgs e)
        {
            var test = (ShopTile)sender;

            var thisde= test.MyInfoButton.MyTileData.DescriptionLong;

        }

        #endregion "Rectangle und Button- Events, Click, Touch, Tap"

        // Replaced by usercontrol NoConnectionControl
        private void aFake_SizeChanged(object sender, EventArgs e)
        {
        }

        private async void BtnShowAll_ButtonStateControlClicked(object Btn, ButtonStateControlClickedEventArgs BtnClickedEventArgs)
        {
            try
            {
				// When no popup is shown and every purchasable product is already bought, the info
				// window is requested before the filter-page request further down.
				if (F_PopShown == EPopUpWindows.NoneShown && CSourceData.CProductEXTSubscriptionRowCountManager_Instance.GetCountOfPurchasedProducts() == CSourceData.CSourcePublicFlags.TotalNumberOfPurchasableProducts)
				{
					// Control Back/Ok
					F_PopShown = EPopUpWindows.InfoWindowShown;

					CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.InfoWindow;

					await Task.Run(() => CSourceData.T_TaskCompletionSources.SetSyncContextResult(CSourceData.T_TaskCompletionSources.SyncContextEventType));
				}
				else
				{
					// Otherwise the event type is reset, so an earlier type is not passed on by
					// mistake.
					CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.None;
				}
			}
			catch (Exception T_Excp)
			{
				SendErrorMessage("VTA_ShopPage", "BtnShowAll_ButtonStateControlClicked(1): ", "", T_Excp, false);
			}

			// Checked only after the all-purchased branch, so the info window can still be
			// requested while clicks are blocked.
			if (Button_Allowed_To_Be_Clicked == false)
			{
				return;
			}

			await Task.Delay(50);

			// Set just before the signal so the receiver reads ShopFilterPageDisplay as the
			// current type, replacing the type set above.
			CSourceData.T_TaskCompletionSources.SyncContextEventType = SyncContextEventType.ShopFilterPageDisplay;
			try
			{
				await Task.Run(() => CSourceData.T_TaskCompletionSources.SetSyncContextResult(CSourceData.T_TaskCompletionSources.SyncContextEventType));
            }
			catch (Exception T_Excp)
			{
				SendErrorMessage("VTA_ShopPage", "BtnShowAll_ButtonStateControlClicked(2): ", "", T_Excp, false);
			}
		}
    }
}
