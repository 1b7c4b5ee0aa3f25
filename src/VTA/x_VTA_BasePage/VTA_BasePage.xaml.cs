/*
 * Hosts one swappable content grid under a shared header and menu, and passes header actions, back
 * presses and orientation changes on to whichever content subscribed to its events. SetNewContent
 * swaps that content on the main thread. It first drops the previous content's subscribers, closes
 * or reports time-tracking intervals and closes the menu. It then trims image caches, completes
 * the navigation parameters and creates the new grid from its page type. OnAppearing waits briefly
 * for catalog data and then navigates either to the start page or back to the current page. IsBusy
 * blocks input at once but delays the visible indicator through a one-second timer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VTA
{
	public sealed partial class VTA_BasePage : CMyContentPage
	{
		#region MEMBERS_AND_PROPERTIES

		#region MEMBERS

		/// <summary>
		/// Set only when CleanUp gets past its page-type check, so the finalizer does not repeat a
		/// completed cleanup.
		/// </summary>
		private bool m_bCleanUpDone = false;
		private bool m_bIsFirstPage = true;
        /// <summary>
        /// Start times taken from Environment.TickCount; zero means no interval is running for that
        /// area.
        /// </summary>
        long m_lTicksStartExec = 0;
        long m_lTicksStartShop = 0;
        long m_lTicksStartDict = 0;
        bool m_bIsBusy = false;
        /// <summary>
        /// Set while a queued content swap runs, so SetNewContent ignores further calls until it
        /// ends.
        /// </summary>
        bool m_bLoading = false;

        #endregion
        #region EVENTS

        public event VTA_BasePage_OrientationChangedEvent VTA_BasePage_OrientationChangedEvent;
		public event VTA_BasePage_BackActionEvent VTA_BasePage_BackActionEvent;
		public event VTA_UserControl.OnActionDone VTA_BasePage_HeaderOnActionDone;

		#endregion

		#region PUBLIC_PROPERTIES

		public VTA_UserControl.PageHeaderTemplate PageHeader { get { return Header; } }
		public CNaviParamsObj ParamObject { get { return m_ParamObject; } }
        /// <summary>
        /// Fires 1000 ms after IsBusy was set to true. It removes its own timer ID so it runs once,
        /// then turns the blocker into the visible busy state.
        /// </summary>
        void OnTimerBusy(int nID)
        {
            App.TimerRemoveObject(this, nID);
            aBlocker.BackgroundColor = App.GetResColor("VTA_White_Alpha50");
            aBlockerIndicator.IsRunning = true;
            aBlockerIndicator.Opacity = 1;
            this.ForceLayout();
        }
        /// <summary>
        /// Input is blocked immediately, but the indicator stays at opacity 0 until OnTimerBusy
        /// runs. Short operations therefore show no spinner. Setting false removes timer 567, which
        /// cancels a pending switch.
        /// </summary>
        public bool IsBusy
        {
            set
            {
                m_bIsBusy = value;
                aBlocker.IsVisible = value;
                aBlockerIndicator.Opacity = 0;
                aBlocker.BackgroundColor = App.GetResColor("VTA_White_Alpha05");
                if (value)
                {
                    App.TimerAddObject(this, OnTimerBusy, 1000, true, 567);
                }
                else
                {
                    App.TimerRemoveObject(this, 567);
                }
                this.ForceLayout();
            }
            get { return m_bIsBusy; }
        }
        /// <summary>
        /// Shows the full busy state without delay. Unlike IsBusy, it neither adds nor removes
        /// timer 567.
        /// </summary>
        public bool IsBusyImmediate
        {
            set
            {
                m_bIsBusy = value;
                aBlocker.IsVisible = value;
                aBlocker.BackgroundColor = App.GetResColor("VTA_White_Alpha50");
                aBlockerIndicator.IsRunning = true;
                aBlockerIndicator.Opacity = 1;
                this.ForceLayout();
            }
            get { return m_bIsBusy; }
        }

        public VTA_UserControl.MenuControl Menu { get { return aMenu; } }

		#endregion

		#endregion

		#region CTOR_AND_DTOR

		public VTA_BasePage() : base()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Only this constructor hooks the header and orientation handlers; the parameterless one
		/// just builds the UI.
		/// </summary>
		public VTA_BasePage(CNaviParamsObj aParam) : base(aParam)
		{
			try
			{
				InitializeComponent();

				Header.OnActionDone += Header_OnActionDone;

				App.AddOrientationChangedHandler(VTA_BasePage_OrientationChanged);
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		~VTA_BasePage()
		{
			if (m_bCleanUpDone) return;

			CleanUp();
		}

		public override void CleanUp()
		{
			try
			{
				// While the current page is the web or service page, nothing is unhooked and
				// m_bCleanUpDone stays false, so a later call or the finalizer tries again.
				if (App.NaviHelper.CurPageType == PageType.VTA_WebPage || App.NaviHelper.CurPageType == PageType.VTA_ServicePage) { return; }

				m_bCleanUpDone = true;

				Header.OnActionDone -= Header_OnActionDone;

				App.RemoveOrientationChangedHandler(VTA_BasePage_OrientationChanged);

				Header.CleanUp(false);
				base.CleanUp();
			}
			catch { }
		}

		#endregion

		#region METHODS

		private void VTA_BasePage_OrientationChanged(object sender, EventArgs e)
		{
			VTA_BasePage_OrientationChangedEvent?.Invoke();
		}

		protected override async void OnAppearing()
		{
			try
			{
				base.OnAppearing();

				// Polls every 100 ms. The counter is checked after each delay, so at most 21 waits
				// (about 2.1 s) pass before continuing without the data.
				int nWaitCounter = 0;
				while (!App.DataProvider.CatalogData.CatalogDataAvailable)
				{
					await Task.Delay(100);

					if (nWaitCounter >= 20) { break; }
					nWaitCounter++;
				}

				// Reached when the page reappears with current and target page equal, for example
				// after a rotation. Only web, service and user-words pages are re-navigated with
				// the stored parameters; the others fall through to start-page navigation.
				if (App.NaviHelper.CurPageType != PageType.None && App.NaviHelper.CurPageType == App.NaviHelper.TargetPageType)
				{
					if (App.NaviHelper.CurPageType == PageType.VTA_WebPage || App.NaviHelper.CurPageType == PageType.VTA_ServicePage || App.NaviHelper.CurPageType == PageType.VTA_UserWordsPage)
					{
						// necessary for orientation change, otherwit UserWords List is not shown until you switch to another page and back
						App.Navigate(App.NaviHelper.CurPageType, App.NaviHelper.TargetParam, true, false, false, false, true);
						return;
					}
				}

				// Uses the configured start page, or the products page when none is set.
				if (App.StartPage != PageType.None)
				{
					App.Navigate(App.StartPage, App.StartParams, false, false, false, false, true);
				}
				else
				{
					App.Navigate(PageType.VTA_MyProductsPage, null, false, false, false, false, true);
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		protected override void OnDisappearing()
		{
			try
			{
				base.OnDisappearing();

				// CleanUp may still return early through its page-type check.
				CleanUp();
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		protected override bool OnBackButtonPressed()
		{
			try
			{
				// True only when a subscriber reports the back press as handled; false lets the
				// platform run its default back behaviour.
				return BackAction();
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}

			return false;
		}

		#endregion

		#region EVENT_HANDLING

		async private void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
		{
			try
			{
				// Home and any unlisted type reach subscribers, while Shop and Menu are handled
				// only here.
				if (type == HeaderElementTypes.Home)
				{
					// Workaround -> NavigationHelper settings are reseted in State Action
					VTA_BasePage_HeaderOnActionDone?.Invoke(sender, type, param);

					App.Navigate(PageType.VTA_MyProductsPage, new CNaviParamsObj(), false, false, false, true, true);
				}
				else if (type == HeaderElementTypes.Shop)
				{
					App.Navigate(PageType.VTA_ShopFilterPage, new CNaviParamsObj(), false, false, false, false, true);
				}
				else if (type == HeaderElementTypes.Menu)
				{
					// Toggles the menu, then syncs the header's menu state with the result.
					await aMenu.MenuSowHide(!aMenu.IsMenuOpen);

					PageHeader.MenuIsOpen(aMenu.IsMenuOpen);
				}
				else
				{
					VTA_BasePage_HeaderOnActionDone?.Invoke(sender, type, param);
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		private bool BackAction()
		{
		    try
			{
				// Null when nobody subscribed; with several subscribers, the last handler's result
				// counts.
				bool? bHandled = VTA_BasePage_BackActionEvent?.Invoke();
				return bHandled ?? false;
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}

			return false;
		}

		private void AMenu_MenuControlStateChanged(object sender)
		{
			try
			{
				// Keeps the header's menu indicator in line with the menu's actual open state.
				PageHeader.MenuIsOpen(aMenu.IsMenuOpen);
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}
        /// <summary>
        /// Passing None closes and reports every running interval; SessionStarted restarts the
        /// interval for the current page.
        /// </summary>
        public void SessionEnded()
        {
            CheckTrackingEvents(PageType.None);
        }

        public void SessionStarted()
        {
            CheckTrackingEvents(App.NaviHelper.CurPageType);
        }

        /// <summary>
        /// Handles three areas: exec, dictionary and shop. Entering an area restarts its start
        /// time; any other target reports whole elapsed seconds if a timer ran, then resets it to
        /// zero. Example: exec entered at tick 10000 and left at 75500 in Training mode reports
        /// "TrainingPage#65".
        /// </summary>
        void CheckTrackingEvents(PageType aTarget)
        {
	        try
	        {
		        if(aTarget == PageType.VTA_ExecPage)
		        {
			        m_lTicksStartExec = Environment.TickCount;
		        }
		        else
		        {
			        if(m_lTicksStartExec > 0)
			        {
				        // An unmatched mode leaves the prefix empty, so the event reads
				        // "#seconds".
				        string strExecMode = "";
				        switch(App.DataProvider.UserData.ProductSettingsData.nLastExecMode)
				        {
					        case (int)CurrentExecMode.WarmUp: strExecMode = "WarmUpPage"; break;
					        case (int)CurrentExecMode.Training: strExecMode = "TrainingPage"; break;
					        case (int)CurrentExecMode.Battle: strExecMode = "BattlePage"; break;
				        }
				        App.Tracking.TrackEvent(TrackingFlags.Tracking_LearningTime, strExecMode+"#"+((Environment.TickCount - m_lTicksStartExec) / 1000).ToString()); 
			        }
			        m_lTicksStartExec = 0;
		        }

		        if(aTarget == PageType.VTA_DictionaryPage)
		        {
			        m_lTicksStartDict = Environment.TickCount;
		        }
		        else
		        {
			        if(m_lTicksStartDict > 0)
			        {
				        App.Tracking.TrackEvent(TrackingFlags.Tracking_DictTime, ((Environment.TickCount - m_lTicksStartDict) / 1000).ToString()); 
			        }
			        m_lTicksStartDict = 0;
		        }

		        if(aTarget == PageType.VTA_ShopFilterPage || aTarget == PageType.VTA_ShopPage)
		        {
			        m_lTicksStartShop = Environment.TickCount;
		        }
		        else
		        {
			        if(m_lTicksStartShop > 0)
			        {
				        App.Tracking.TrackEvent(TrackingFlags.Tracking_ShopTime, ((Environment.TickCount - m_lTicksStartShop) / 1000).ToString()); 
			        }
			        m_lTicksStartShop = 0;
		        }
           }
	        catch(Exception ex)
	        {
		        App.HandleError(ex);
	        }
        }
        public bool IsLoading => m_bLoading;
        public async void SetNewContent(PageType aTarget, CNaviParamsObj aParam, bool bBack = false, bool bWithAnim = true, bool bReload = false)
        {
	        try
	        {
		        // The actual swap is queued onto the main thread; m_bLoading is cleared after it
		        // whether or not it failed.
		        if(m_bLoading)
		        {
			        return;
		        }
		        Device.BeginInvokeOnMainThread(() =>
		        {
			        try
			        {
				        m_bLoading = true;
		                IsBusy = true;
	
		                // Detaching the old content's handlers and clearing all three events
		                // before the swap stops the old content from being held by this page.
		                // Errors here are ignored so the swap continues.
		                try // proaktiv, sonst Memory Leak
		                {
		                	if(PageContent.Children.Count>0)
		                	{
		                        ((CPageBaseGrid)PageContent.Children[0]).RemoveEventHandler();
		                    }
	                        VTA_BasePage_OrientationChangedEvent = null;
	                        VTA_BasePage_BackActionEvent = null;
	                        VTA_BasePage_HeaderOnActionDone = null;
		                }
		                catch { }
		                
		                // Runs before CallingPage is updated, using the target to close the
		                // intervals of the page being left.
		                CheckTrackingEvents(aTarget);
	
		                // Clean Up before set new page
		                aMenu.MenuSowHide(false);
		                PageHeader.MenuIsOpen(false);
		                aMenu.AddRemoveMenuRestoreButton(false, null);
	
		                // Catalog data is re-read only when going back to the products page.
		                if (aTarget == PageType.VTA_MyProductsPage & bBack)
		                {
			                App.DataProvider.ReadCatalogData();
		                }
	
		                // The local cache is always dropped; store-page images are kept only for
		                // the products, shop filter, shop and web targets.
		                App.DataProvider.ImageCacheList_RemoveCached(ImageCacheModeFlags.CacheLocal);
	
		                if (aTarget != PageType.VTA_MyProductsPage && aTarget != PageType.VTA_ShopFilterPage && aTarget != PageType.VTA_ShopPage && aTarget != PageType.VTA_WebPage)
		                {
			                App.DataProvider.ImageCacheList_RemoveCached(ImageCacheModeFlags.CacheStorePagesOnly);
		                }
		                
		                m_ParamObject = aParam;
		                if (m_ParamObject == null)
		                {
			                m_ParamObject = new CNaviParamsObj();
		                }
		                // A reload keeps an already set calling page; otherwise the calling page
		                // becomes the page being left. Example: reloading a dictionary page opened
		                // from products keeps products.
		                if (!bReload || m_ParamObject.CallingPage == PageType.None)
		                {
			                m_ParamObject.CallingPage = App.NaviHelper.CurPageType;
		                }
	
		                App.DataProvider.StopAudio();
	
		                PageContent.Children.Clear();
	
		                // The mapped type must derive from CPageBaseGrid, or the cast throws and
		                // the catch below reports it.
		                CPageBaseGrid aPage = (CPageBaseGrid)Activator.CreateInstance(App.NaviHelper.PageTypeToType(aTarget)); 
		                aPage.Opacity = 1;
		                PageContent.Children.Add(aPage);
			        }
			        catch(Exception ex)
			        {
				        App.HandleError(ex);
			        }
			        m_bLoading = false;
			        return;
		        });
	        }
	        catch(Exception ex)
	        {
		        // Reached only for failures before queueing, so both flags are reset here.
		        App.HandleError(ex);
		        m_bLoading = false;
		        IsBusy = false;
	        }
        }

		#endregion
	}
}
