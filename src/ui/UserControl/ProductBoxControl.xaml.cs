/*
 * Renders one product tile and turns taps on it into tagged click events. SetData takes the data
 * object from BindingContext, either directly or from a list indexed by the tile's grid column. It
 * then calls UpdateVisuals, which fills the captions, cover and progress counts and hands the
 * counts to HandleButtons to choose the visible buttons and their string tags. Button clicks and
 * touch taps both end in the ProductBoxControlClicked event carrying a tag, and a long hold raises
 * "delete". While a download is active, DownloadProgressHandler is registered with the download
 * provider; it unregisters itself at full progress, and CleanUp also removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Xamarin.Essentials;
using VTA;
using Plugin.Media.Abstractions;
using System.Net.Http;
using TouchTracking;

using ValleviaShadowEffect;

namespace VTA_UserControl
{
	public partial class ProductBoxControl : CMyGrid
    {
        private ShadowEffect m_ShadowEffect;
        private UriImageSource m_Source;
        /// <summary>
        /// Null until SetData assigns it; UpdateVisuals, HandleButtons and the click and touch
        /// handlers read it without a null check, so SetData must run first.
        /// </summary>
        private CVTA_ShopPageLogicListObjListView m_DataCtx;
        /// <summary>
        /// Touch point recorded on Pressed; on Released only the vertical distance from it is
        /// compared, and under 30 counts as a tap.
        /// </summary>
        Point m_ptStart = new Point(0, 0);
        /// <summary>
        /// Raised with the tag of the chosen action; the click handler awaits it, so a subscriber
        /// returns an awaitable.
        /// </summary>
        public event ProductBoxControlClicked ProductBoxControlClicked;
        /// <summary>
        /// Set while an awaited ProductBoxControlClicked call runs, so a second click in that time
        /// is dropped.
        /// </summary>
        bool m_bInAction;
        /// <summary>
        /// Set by a Holding touch so that the Released which follows a hold does not also trigger a
        /// tap.
        /// </summary>
        private bool HoldingDone;

        public CVTA_ShopPageLogicListObjListView DataCtx { 
            get => m_DataCtx; 
            set => m_DataCtx = value; 
        }

        /// <summary>
        /// Registered for either the plain product ID or its "_demo" variant, so both IDs are
        /// accepted when moving the bar on the right button.
        /// </summary>
        private void DownloadProgressHandler(object sender, string sProductID, double dblProgress)
        {
            try
            {
                if (m_DataCtx != null)
                {
                    if (sProductID == m_DataCtx.aPackageMetaObj.sProductID || sProductID == m_DataCtx.aPackageMetaObj.sProductID + "_demo")
                    {
                        BtnRight.BarValue = dblProgress;
                    }
                    // Once progress reaches 1, both ID variants are unregistered, whatever ID the
                    // report carried, so no further updates reach this tile.
                    if (dblProgress >= 1)
                    {
                        App.DownloadProvider.RemoveProgressHandler(m_DataCtx.aPackageMetaObj.sProductID);
                        App.DownloadProvider.RemoveProgressHandler(m_DataCtx.aPackageMetaObj.sProductID + "_demo");
                    }
                }
            }
            catch (Exception ex1) { App.HandleError(ex1); }
        }

        /// <summary>
        /// Wrapped in BatchBegin and BatchCommit so the many property changes below are applied as
        /// one layout update rather than one per property.
        /// </summary>
        private void UpdateVisuals()
        {
            try
            {
                BatchBegin();

                // Opacity and enabled state are reset first, so dimming from earlier data does not
                // carry over when SetData runs again.
                Opacity = 1;
                IsEnabled = true;
                // Items with aIsLegal false are dimmed to 0.4 when not shown from the shop, or
                // when a purchase is pending for the ID with "_demo" removed.
                if (!m_DataCtx.aIsLegal)
                {
                    if (!m_DataCtx.aCalledFromShop || App.Shop.IsPurchasePending(m_DataCtx.aPackageMetaObj.sProductID.Replace("_demo", "")))
                        Opacity = 0.4;
                }

                // Only ever switched from false to true here: it turns true when a download
                // exists, or is requested, for the product ID or its "_demo" variant.
                if (!m_DataCtx.aIsDLActive)
                    m_DataCtx.aIsDLActive = App.DownloadProvider.FindDownloadByPID(m_DataCtx.aPackageMetaObj.sProductID) ||
                         App.DownloadProvider.FindDownloadByPID(m_DataCtx.aPackageMetaObj.sProductID + "_demo") ||
                         App.DataProvider.RequestedDownloads.IndexOf(m_DataCtx.aPackageMetaObj.sProductID) > -1 ||
                         App.DataProvider.RequestedDownloads.IndexOf(m_DataCtx.aPackageMetaObj.sProductID + "_demo") > -1;

                if (!string.IsNullOrEmpty(m_DataCtx.aPackageMetaObj.sProductName_Title1))
                    aCaption.Text = m_DataCtx.aPackageMetaObj.sProductName_Title1;
                else
                    aCaption.Text = m_DataCtx.aPackageMetaObj.sProductName;


                // A height under 30 is treated as not yet laid out. The label is measured against
                // 500 by 100, and a result under 30 is taken as one line and multiplied by
                // MaxLines. For example, 20 with MaxLines 2 reserves 40.
                if (aCaption.Height < 30)
                {
                    var result = aCaption.Measure(500, 100);
                    aCaption.HeightRequest = result.Request.Height < 30 ? result.Request.Height * aCaption.MaxLines : result.Request.Height;
                }

                if (!string.IsNullOrEmpty(m_DataCtx.aPackageMetaObj.sProductName_Title2))
                    aInfoText.Text = m_DataCtx.aPackageMetaObj.sProductName_Title2;
                else
                    aInfoText.Text = "";

                
                // Shows the verbs caption only when sIsVBTA is "1"; any other value, including
                // null, gives the vocabulary caption.
                aCountCaption.Text = (m_DataCtx.aPackageMetaObj.sIsVBTA != null && m_DataCtx.aPackageMetaObj.sIsVBTA == "1") ? App.GetResString("VTA_ListGroup_Verbs") : App.GetResString("VTA_ListGroup_Vocabulary");
                aCount.Text = m_DataCtx.aPackageMetaObj.sCardsCount;
                aPrice.Text = m_DataCtx.aProductPrice;


                // A locally stored cover at <ID>/<ID>.png is preferred, except for version "0.7",
                // which always uses the sProductImage source.
                if (m_DataCtx.aPackageMetaObj.sProductVersion != "0.7" && App.DPFF.ExistsIsolatedStorageFile(Path.Combine(m_DataCtx.aPackageMetaObj.sProductID, m_DataCtx.aPackageMetaObj.sProductID + ".png")))
                {
                    var iStream = App.DPFF.ReadIsolatedStorageStream(Path.Combine(m_DataCtx.aPackageMetaObj.sProductID, m_DataCtx.aPackageMetaObj.sProductID + ".png"), true);
                    aProductCover.StreamSource = iStream;
                }
                else
                    aProductCover.MySource = m_DataCtx.aPackageMetaObj.sProductImage;

                // The square shadow goes behind covers with equal pixel width and height, and
                // behind every version "0.7" cover; all others get the rectangular shadow.
                if (aProductCover.PixelWidth == aProductCover.PixelHeight || m_DataCtx.aPackageMetaObj.sProductVersion == "0.7")
                    aProductCoverBk.MySource = (string)Application.Current.Resources["VTA_Main_CoverShadow_Square"];
                else
                    aProductCoverBk.MySource = (string)Application.Current.Resources["VTA_Main_CoverShadow_Rect"];

                bool bDone = false;
                double dblProg = 0;
                double dblProgTotal = 0;
                int nCount = 0;
                
                // Starts from the card count text; if it cannot be parsed, nCount stays 0 until
                // overview data replaces it.
                int.TryParse(m_DataCtx.aPackageMetaObj.sCardsCount, out nCount);
                int nVoc = 0;
                int nGiven = 0;
                string sStatistic = "";
                string sStatistic2 = "";
                // Per-product learning data from overview.json; counts are taken from it only when
                // it exists and nLearningItems is not negative.
                COverviewUserData aOverviewUD = App.DataProvider.UserData.LoadFreeTypeUserData<COverviewUserData>("overview.json", m_DataCtx.aPackageMetaObj.sProductID);
                if (aOverviewUD != null && aOverviewUD.nLearningItems > -1)
                {
                    // Sums nCorrect over all learning items. For example, values 2, 0 and 1 give
                    // nGiven 3; with nLearningItems 10 the ratio is 0.3, nCount becomes 10 and
                    // bDone is false.
                    for (int i = 0; i < aOverviewUD.ItemsLearning.Count; i++)
                    {
                        nVoc += aOverviewUD.ItemsLearning[i].nCorrect;
                        nGiven += aOverviewUD.ItemsLearning[i].nCorrect;
                    }

                    dblProgTotal = (double)nVoc / (double)aOverviewUD.nLearningItems;
                    dblProg = (double)nGiven / (double)aOverviewUD.nLearningItems;
                    nCount = aOverviewUD.nLearningItems;
                    bDone = nGiven == nCount;
                }

                
                sStatistic2 = string.Format(App.GetResString("VTA_ShopPage_ProductWidget_ProgressText"), nGiven, nCount);
                sStatistic = string.Format(App.GetResString("VTA_ShopPage_ProductWidget_ProgressCorrectText"), nVoc, nCount);
                

                // The summed correct count and the item total decide between Start, Continue and
                // Replay in the final branch of HandleButtons.
                HandleButtons(nGiven, nCount);

                BatchCommit();
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Resets every button and label to a default layout, then picks exactly one branch in
        /// priority order: sIsVBTA "-1", then aMustRestore, then aCalledFromShop, then an active
        /// download, then the rest. Each MyTag set here is the sTag that
        /// aBtn_ButtonStateControlClicked later reads.
        /// </summary>
        private void HandleButtons(int nDone, int nAll)
        {
            try
            {
                // Defaults: only the right button, price and card count are visible, and the right
                // button is on the normal background colour; the branches below only hide or add
                // to this.
                aBtnUpdate.IsVisible = false;
                BtnLeft.IsVisible = false;
                BtnMiddle.IsVisible = false;
                BtnRight.IsVisible = true;
                aPriceCaption.IsVisible = true;
                aPrice.IsVisible = true;
                aCountCaption.IsVisible = true;
                aCount.IsVisible = true;
                BtnRight.FrameBackground = App.GetResColor("VTA_Himmel");

                // With sIsVBTA "-1" the price is hidden. A card count of "0" offers only edit; any
                // other count offers open on the right and edit in the middle.
                if (m_DataCtx.aPackageMetaObj.sIsVBTA == "-1")
                {
                    aPriceCaption.IsVisible = false;
                    aPrice.IsVisible = false;
                    if (m_DataCtx.aPackageMetaObj.sCardsCount == "0")
                    {
                        BtnRight.Text = "VTA_ProductBoxControl_Btn_Edit";
                        BtnRight.MyTag = "edit";
                    }
                    else
                    {
                        BtnRight.Text = "VTA_ProductBoxControl_Btn_Open";
                        BtnRight.MyTag = "open";
                        BtnMiddle.Text = "VTA_ProductBoxControl_Btn_Edit";
                        BtnMiddle.MyTag = "edit";
                        BtnMiddle.IsVisible = true;
                    }
                }
                else if (m_DataCtx.aMustRestore)
                {
                    aPriceCaption.IsVisible = false;
                    aPrice.IsVisible = false;
                    BtnRight.Text = "VTA_ProductBoxControl_Btn_Restore";
                    BtnRight.MyTag = "restore";
                }
                else if (m_DataCtx.aCalledFromShop)
                {
                    if (m_DataCtx.aIsInstalled)
                    {
                        // Owned or purchase-pending installed items hide the price and show either
                        // download progress or open.
                        if (m_DataCtx.aIsLegal || App.Shop.IsPurchasePending(m_DataCtx.aPackageMetaObj.sProductID))
                        {
                            aPriceCaption.IsVisible = false;
                            aPrice.IsVisible = false;
                            if (m_DataCtx.aIsDLActive)
                            {
                                // Progress is tracked under the "_demo" ID when the item is a demo
                                // whose ID lacks that suffix; otherwise the plain ID is used. This
                                // matches what DownloadProgressHandler accepts.
                                if (m_DataCtx.aIsDemo && !m_DataCtx.aPackageMetaObj.sProductID.Contains("_demo"))
                                    App.DownloadProvider.AddProgressHandler(DownloadProgressHandler, m_DataCtx.aPackageMetaObj.sProductID + "_demo");
                                else
                                    App.DownloadProvider.AddProgressHandler(DownloadProgressHandler, m_DataCtx.aPackageMetaObj.sProductID);

                                // During a download the right button switches to the lighter
                                // colour and carries the "cancel" tag.
                                BtnRight.FrameBackground = App.GetResColor("VTA_Himmel_Light");
                                BtnRight.Text = "VTA_ProductBoxControl_Btn_Load";
                                BtnRight.MyTag = "cancel";
                            }
                            else
                            {
                                BtnRight.AnimateBarValue(false);


                                if (App.NaviHelper.CurPageType == PageType.VTA_ShopPage)
                                    BtnRight.Text = "VTA_ProductBoxControl_Btn_OpenShop";
                                else
                                    BtnRight.Text = "VTA_ProductBoxControl_Btn_Open";

                                BtnRight.MyTag = "open";

                                // A demo shown outside the shop page also gets its price and a
                                // middle buy button.
                                if (m_DataCtx.aIsDemo && App.NaviHelper.CurPageType != PageType.VTA_ShopPage)
                                {
                                    aPriceCaption.IsVisible = true;
                                    aPrice.IsVisible = true;
                                    BtnMiddle.Text = "VTA_ProductBoxControl_Btn_Buy";
                                    BtnMiddle.MyTag = "buy";
                                    BtnMiddle.IsVisible = App.NaviHelper.CurPageType != PageType.VTA_ShopPage;
                                }

                                // When an update exists, the update button takes the place of the
                                // card count caption and value.
                                if (m_DataCtx.aHasUpdate)
                                {
                                    aBtnUpdate.IsVisible = true;
                                    aCountCaption.IsVisible = false;
                                    aCount.IsVisible = false;
                                }
                            }
                        }
                        else
                        {
                            // Installed but neither legal nor pending: buy on the right, with a
                            // demo button in the middle when a demo exists.
                            BtnRight.Text = "VTA_ProductBoxControl_Btn_Buy";
                            BtnRight.MyTag = "buy";

                            if (m_DataCtx.aHasDemo)
                            {
                                if (App.NaviHelper.CurPageType == PageType.VTA_ShopPage)
                                    BtnMiddle.Text = "VTA_ProductBoxControl_Btn_DemoShop";
                                else
                                    BtnMiddle.Text = "VTA_ProductBoxControl_Btn_Demo";

                                BtnMiddle.MyTag = "demo";
                                BtnMiddle.IsVisible = true;
                                if (!m_DataCtx.aIsLegal)
                                    BtnMiddle.IsVisible = false;
                            }
                        }
                    }
                    else
                    {
                        // Not installed: buy on the right; the demo button shows only when a demo
                        // exists and aIsLegal is true.
                        BtnRight.Text = "VTA_ProductBoxControl_Btn_Buy";
                        BtnRight.MyTag = "buy";

                        if (m_DataCtx.aHasDemo)
                        {
                            if (App.NaviHelper.CurPageType == PageType.VTA_ShopPage )
                                BtnMiddle.Text = "VTA_ProductBoxControl_Btn_DemoShop";
                            else
                                BtnMiddle.Text = "VTA_ProductBoxControl_Btn_Demo";

                            BtnMiddle.MyTag = "demo";
                            BtnMiddle.IsVisible = true;
                            if (!m_DataCtx.aIsLegal)
                                BtnMiddle.IsVisible = false;
                        }
                    }
                }
                else if (m_DataCtx.aIsDLActive)
                {
                    // Outside the shop only the plain product ID is registered for progress,
                    // unlike the shop branch, which may use the "_demo" ID.
                    App.DownloadProvider.AddProgressHandler(DownloadProgressHandler, m_DataCtx.aPackageMetaObj.sProductID);

                    BtnRight.FrameBackground = App.GetResColor("VTA_Himmel_Light");
                    BtnRight.Text = "VTA_ProductBoxControl_Btn_Load";
                    BtnRight.MyTag = "cancel";
                }
                else
                {
                    BtnRight.AnimateBarValue(false);
                    // A demo outside the shop opens with the test label and offers buying in the
                    // middle.
                    if (m_DataCtx.aIsDemo)
                    {
                        BtnRight.Text = "VTA_ProductBoxControl_Btn_Test";
                        BtnRight.MyTag = "open";
                        aPriceCaption.IsVisible = true;
                        aPrice.IsVisible = true;
                        BtnMiddle.Text = "VTA_ProductBoxControl_Btn_Buy";
                        BtnMiddle.MyTag = "buy";
                        BtnMiddle.IsVisible = true;
                        if (m_DataCtx.aHasUpdate)
                        {
                            aBtnUpdate.IsVisible = true;
                            aCountCaption.IsVisible = false;
                            aCount.IsVisible = false;
                        }
                    }
                    else
                    {
                        aPriceCaption.IsVisible = false;
                        aPrice.IsVisible = false;
                        // Chooses from learning progress. nDone 0 gives start with tag "open"; 3
                        // of 10 gives continue; 10 of 10 gives start text with tag "replay". If
                        // nDone exceeds nAll, no case matches and the button keeps its earlier
                        // text and tag.
                        if (nDone == 0)
                        {
                            if (App.NaviHelper.CurPageType == PageType.VTA_ShopPage)
                                BtnRight.Text = "VTA_ProductBoxControl_Btn_StartShop";
                            else
                                BtnRight.Text = "VTA_ProductBoxControl_Btn_Start";

                            BtnRight.MyTag = "open";
                        }
                        else if (nDone < nAll)
                        {
                            if (App.NaviHelper.CurPageType == PageType.VTA_ShopPage)
                                BtnRight.Text = "VTA_ProductBoxControl_Btn_ContinueShop";
                            else
                                BtnRight.Text = "VTA_ProductBoxControl_Btn_Continue";
                            BtnRight.MyTag = "continue";
                        }
                        else if (nDone == nAll)
                        {
                            if (App.NaviHelper.CurPageType == PageType.VTA_ShopPage)
                                BtnRight.Text = "VTA_ProductBoxControl_Btn_StartShop";
                            else
                                BtnRight.Text = "VTA_ProductBoxControl_Btn_Start";
                            BtnRight.MyTag = "replay";
                        }

                        if (m_DataCtx.aHasUpdate)
                        {
                            aBtnUpdate.IsVisible = true;
                        }
                    }
                }
                
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Cover caching is disabled, with a one-second validity, and the control registers itself
        /// as a PBC app object; the finalizer reports it again with false.
        /// </summary>
        public ProductBoxControl()
        {
            try
            {
                
                InitializeComponent();

                m_Source = new UriImageSource();

                m_Source.CacheValidity = new TimeSpan(0, 0, 1);
                m_Source.CachingEnabled = false;

                aCard.HasShadow = true;
                App.DoHandleAppObjects(App.AppObjects.PBC, true);
                
            }
            catch (Exception ex)
            { App.HandleError(ex); }
        }

        /// <summary>
        /// Finalizer: unregisters the app object and runs CleanUp, swallowing any exception because
        /// none may escape a finalizer.
        /// </summary>
        ~ProductBoxControl()
        {
            try
            {
                App.DoHandleAppObjects(App.AppObjects.PBC, false);
                CleanUp();
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// Drops bindings, the progress handler for the plain product ID and all references, so the
        /// tile no longer holds or receives product data.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                UnapplyBindings();
                if (m_DataCtx != null && m_DataCtx.aPackageMetaObj != null)
                    App.DownloadProvider.RemoveProgressHandler(m_DataCtx.aPackageMetaObj.sProductID);

                m_ShadowEffect = null;

                m_Source = null;

                m_DataCtx = null;
                BindingContext = null;

                // Event subscribers are detached on the main thread by removing each delegate in
                // the invocation list, then the event field is cleared.
                Device.BeginInvokeOnMainThread(() => {
                    try
                    {
                        if (ProductBoxControlClicked != null)
                        {
                            foreach (ProductBoxControlClicked del in ProductBoxControlClicked.GetInvocationList())
                            {
                                ProductBoxControlClicked -= del;
                            }
                            ProductBoxControlClicked = null;
                        }
                    }
                    catch (Exception ) { }
                });
            }
            catch (Exception ) { }
        }

        

        /// <summary>
        /// A List&lt;object&gt; context is shared across the grid: the tile takes the element at
        /// its Grid.Column and hides itself when that index is past the end. For example, a 3-item
        /// list hides the tile in column 3. Any other context is cast directly; a non-matching type
        /// throws, and the catch passes the error to App.HandleError.
        /// </summary>
        public void SetData()
        {
            try
            {
                if (BindingContext != null && BindingContext.GetType() == typeof(List<object>))
                {
                    List<object>aList = (List<object>)BindingContext;
                    if (aList != null)
                    {
                        int nColumn = (int)GetValue(Grid.ColumnProperty);
                        if (nColumn < aList.Count)
                        {
                            IsVisible = true;
                            DataCtx = (CVTA_ShopPageLogicListObjListView)aList[nColumn];
                            UpdateVisuals();
                        }
                        else
                            IsVisible = false;
                    }
                    else
                        IsVisible = false;
                }
                else
                {
                    DataCtx = (CVTA_ShopPageLogicListObjListView)BindingContext;
                    if (DataCtx != null)
                    {
                        IsVisible = true;
                        UpdateVisuals();
                    }
                }

                // Back-reference so the data object can reach the tile that shows it.
                if (DataCtx != null)
                    DataCtx.aHostObj = this;

            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Asks for confirmation and deletes the product's user data only when the user accepts and
        /// the product is installed. It returns true only in that case, and false on refusal, on a
        /// missing product or on an error.
        /// </summary>
        public async Task<bool> ResetUserDataProduct(string sPID)
        {
            try
            {

                bool IsAccepted = await App.RootFrame.DisplayAlert( App.GetResString("VTA_ShopPage_ProductWidget_Dialog_ResetCaption"),
                                                              string.Format( App.GetResString("VTA_ShopPage_ProductWidget_Dialog_ResetText"), DataCtx.aPackageMetaObj.sProductName),
                                                               App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerReset"),
                                                               App.GetResString("VTA_ShopPage_ProductWidget_Dialog_AnswerResetAbort")
                                                                );
                if (IsAccepted)
                {
                    CVMAAvailableProduct aProduct = App.DataProvider.InstalledProducts.GetProductByID(sPID);
                    if (aProduct != null)
                    {
                        App.DataProvider.UserData.DeleteProductUserData(sPID);
                        return true;
                    }
                }
            }
            catch (Exception ex) { App.HandleError(ex); }
            return false;
        }

        /// <summary>
        /// Reads the tag set by HandleButtons. Learning actions are ignored while a download runs,
        /// and "reset" is handled here before the event is raised. Items with aIsLegal false pass
        /// only delete, buy and demo.
        /// </summary>
        async void aBtn_ButtonStateControlClicked(object sender)
        {
            try
            {
                string sTag = (string)((ButtonStateControl)sender).MyTag;

                if (m_DataCtx.aIsDLActive)
                {
                    if (sTag == "start" || sTag == "continue" || sTag == "replay") return;
                }

                if (sTag == "reset")
                    await ResetUserDataProduct(DataCtx.aPackageMetaObj.sProductID);

                if (!m_bInAction && IsEnabled)
                {
                    if (!m_DataCtx.aIsLegal && sTag != "delete" && sTag != "buy" && sTag != "demo")
                        return;

                    // The flag stays set across the awaited handler, so overlapping clicks are
                    // ignored until it completes.
                    m_bInAction = true;
                    await ProductBoxControlClicked?.Invoke(this, sTag);
                    m_bInAction = false;
                }
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Tap and hold handling for the whole tile: a tap is forwarded to the right button, and a
        /// hold requests deletion.
        /// </summary>
        async void TouchEffect_TouchAction(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            try
            {
                switch (args.Type)
                {
                    case TouchActionType.Pressed:
                        HoldingDone = false;
                        m_ptStart = args.Location;
                        break;
                    case TouchActionType.Entered:
                        if (args.IsInContact)
                        { }
                        break;
                    case TouchActionType.Released:
                        if (!HoldingDone)
                        {
                            // Only vertical movement counts, so a scroll is not a tap. For
                            // example, pressing at Y 100 and releasing at 120 gives 20, a tap,
                            // while releasing at 140 gives 40, ignored.
                            var r = Math.Abs(args.Location.Y - m_ptStart.Y);
                            if (r < 30)
                            {
                                // A short shrink and restore animation runs before the right
                                // button's click is invoked, so the click follows the visual
                                // feedback.
                                await this.ScaleTo(0.95, 50);
                                await Task.Delay(5);
                                await this.ScaleTo(1, 50);
                                await Task.Delay(5);
                                if (BtnRight.IsVisible)
                                    BtnRight.InvokeClick();
                            }
                        }
                        break;
                    case TouchActionType.Holding:
                        HoldingDone = true;
                        // A hold asks for deletion only for installed items that do not need
                        // restoring, and it is not awaited.
                        if (m_DataCtx.aIsInstalled && !m_DataCtx.aMustRestore)
                            ProductBoxControlClicked?.Invoke(this, "delete");
                        break;
                    case TouchActionType.Moved:
                        break;
                    case TouchActionType.Exited:
                        break;
                    case TouchActionType.Cancelled:
                        break;
                }
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Switches the layout between a fixed-width cover and a 4:6 star split, depending on
        /// whether the cover is wider than the resource limit.
        /// </summary>
        private void aProductCover_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                double dblLimit = (double)Application.Current.Resources["ProductBoxControl_CoverMaxWidth"];
                if (aProductCover.Width > dblLimit)
                {
                    
                    
                    aProductCoverBk.WidthRequest = dblLimit;
                    // The cover is narrowed by the extra margin of its shadow background. For
                    // example, limit 120, background margin 10 and cover margin 4 give 120 − (10 −
                    // 4) = 114.
                    aProductCover.WidthRequest = dblLimit - (aProductCoverBk.Margin.HorizontalThickness - aProductCover.Margin.HorizontalThickness);

                    aContent.ColumnDefinitions[0].Width = new GridLength(aProductCoverBk.WidthRequest + aProductCover.Margin.HorizontalThickness + aContentImage.Margin.HorizontalThickness);                    
                    aContent.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

                    // The image grid's first column is given the same fixed width so the two grids
                    // stay aligned.
                    aContentImage.ColumnDefinitions[0].Width = aContent.ColumnDefinitions[0].Width;
                    aContentImage.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

                }
                else
                {
                    // A WidthRequest of -1 removes the explicit width, so both images size
                    // themselves again within the 4:6 star columns.
                    aProductCoverBk.WidthRequest = -1;                    
                    aProductCover.WidthRequest = -1;

                    aContent.ColumnDefinitions[0].Width = new GridLength(4, GridUnitType.Star);
                    aContent.ColumnDefinitions[1].Width = new GridLength(6, GridUnitType.Star);

                    aContentImage.ColumnDefinitions[0].Width = new GridLength(4, GridUnitType.Star);
                    aContentImage.ColumnDefinitions[1].Width = new GridLength(6, GridUnitType.Star);
                }
                // Forces a layout pass so the new column widths take effect at once.
                ForceLayout();
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        private void aProductCover_RenderSizeChanged(object sender, double dblWidth, double dblHeight)
        {
            
        }

        private void aProductCoverLabel_SizeChanged(object sender, EventArgs e)
        {
            
        }
    }
}
