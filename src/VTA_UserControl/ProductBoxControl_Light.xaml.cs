/*
 * Shows one shop product as a Xamarin.Forms grid cell, with caption, subtitle and cover image, and
 * raises ProductBoxControlClicked on a short tap or a tagged button press. SetData picks the data
 * object from BindingContext, either directly or by using this control's grid column as an index
 * into a list. It then calls UpdateVisuals, which fills the labels and images inside one batch.
 * Touch handling compares press and release positions and ignores a release that follows a hold.
 * Cover size changes switch the layout columns between a fixed width and a 3:7 star split.
 */
using ValleviaShadowEffect;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductBoxControl_Light : VTA.CMyGrid
    {
        /// <summary>
        /// Set to true by the button handler and reset to false whenever a touch release without a
        /// hold is processed.
        /// </summary>
        private bool m_bBtnClicked = false;
        /// <summary>
        /// Raised with this control and a tag string, taken from the pressed button or from BtnGoOn
        /// on a tap.
        /// </summary>
        public event ProductBoxControlClicked ProductBoxControlClicked;
        private ShadowEffect m_ShadowEffect = null;
        /// <summary>
        /// Created in the constructor with caching disabled and a one-second cache validity, and
        /// cleared in the finalizer.
        /// </summary>
        UriImageSource m_Source = null;

        /// <summary>
        /// Assigned by SetData; UpdateVisuals reads aPackageMetaObj from it, so it must be set
        /// before UpdateVisuals runs.
        /// </summary>
        private VTA.CVTA_ShopPageLogicListObjListView m_DataCtx = null;
        public VTA.CVTA_ShopPageLogicListObjListView DataCtx
        {
            get { return m_DataCtx; }
            set { m_DataCtx = value; }
        }


        /// <summary>
        /// Wraps all property changes between BatchBegin and BatchCommit so they are applied as one
        /// batch; any exception goes to the app error handler.
        /// </summary>
        private void UpdateVisuals()
        {
            try
            {
                // local vars
                //---------------
                // no local vars

                // actions
                //---------------
                BatchBegin();
                IsEnabled = true;

                // Title1 is preferred and sProductName is the fallback; "Verbentrainer" is removed
                // and the rest trimmed, so "Verbentrainer Spanisch" becomes "Spanisch". A null
                // sProductName makes Replace throw, which lands in the catch.
                if (!string.IsNullOrEmpty(m_DataCtx.aPackageMetaObj.sProductName_Title1))
                {
                    aCaption.Text = m_DataCtx.aPackageMetaObj.sProductName_Title1
                                             .Replace("Verbentrainer", "")
                                             .Replace("Verbentrainer", "")
                                             .Trim();
                }
                else
                {
                    aCaption.Text = m_DataCtx.aPackageMetaObj.sProductName
                                             .Replace("Verbentrainer", "")
                                             .Replace("Verbentrainer", "")
                                             .Trim();
                }

                // Below 30 units the caption is treated as not yet laid out and measured against
                // 500x100. A measured height under 30 is multiplied by MaxLines to reserve room,
                // e.g. 20 with MaxLines 2 gives 40; otherwise the measured height is used.
                if (aCaption.Height < 30)
                {
                    SizeRequest sz = aCaption.Measure(500, 100);
                    aCaption.HeightRequest = ((sz.Request.Height < 30) ? (sz.Request.Height * aCaption.MaxLines) : sz.Request.Height);
                }

                if (!string.IsNullOrEmpty(m_DataCtx.aPackageMetaObj.sProductName_Title2))
                {
                    aInfo.Text = m_DataCtx.aPackageMetaObj.sProductName_Title2
                                          .Replace("Verbentrainer", "")
                                          .Replace("Verbentrainer", "")
                                          .Trim();
                }
                else
                {
                    // Cleared explicitly so a second SetData with a context lacking Title2 does
                    // not keep the previous subtitle.
                    aInfo.Text = "";
                }

                // The placeholder resource is assigned first and the product image second.
                aProductCover.MySource = (string)(Application.Current.Resources["VTA_Main_CoverPlaceholder"]);
                aProductCover.MySource = m_DataCtx.aPackageMetaObj.sProductImage;

                // The shadow is chosen from the cover's pixel size at this moment: equal width and
                // height gives the square shadow, anything else the rectangular one.
                if (aProductCover.PixelWidth == aProductCover.PixelHeight)
                {
                    aProductCoverBk.MySource = (string)(Application.Current.Resources["VTA_Main_CoverShadow_Square"]);
                }
                else
                {
                    aProductCoverBk.MySource = (string)(Application.Current.Resources["VTA_Main_CoverShadow_Rect"]);
                }


                BatchCommit();

                // cleanup

            }
            catch (Exception ex)
            {
                VTA.App.HandleError(ex);
            }

        }

        public ProductBoxControl_Light()
        {
            try
            {
                // local vars
                //---------------

                // actions
                //---------------
                InitializeComponent();
                m_Source = new UriImageSource();
                m_Source.CacheValidity = new TimeSpan(0, 0, 1);
                m_Source.CachingEnabled = false;
                aCard.HasShadow = true;
                // Registers this instance under PBCL; the finalizer passes false for the same key.
                VTA.App.DoHandleAppObjects(VTA.App.AppObjects.PBCL, true);

                // cleanup
                //---------------

            }
            catch (Exception ex)
            {
                VTA.App.HandleError(ex);
            }
        }

        /// <summary>
        /// Finalizers run off the UI thread, so event subscribers are removed in a callback posted
        /// to the main thread. Every exception is swallowed, because an unhandled exception in a
        /// finalizer ends the process.
        /// </summary>
        ~ProductBoxControl_Light()
        {
            try
            {
                // cleanup
                //---------------
                VTA.App.DoHandleAppObjects(VTA.App.AppObjects.PBCL, false);
                UnapplyBindings();
                m_ShadowEffect = null;
                m_Source = null;
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (ProductBoxControlClicked != null)
                        {
                            foreach (ProductBoxControlClicked subscriber in ProductBoxControlClicked.GetInvocationList())
                            {
                                ProductBoxControlClicked -= subscriber;
                            }
                            ProductBoxControlClicked = null;
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// With a List&lt;object&gt; context, the grid column is the index: column 2 with a
        /// two-item list hides the control. The type check is exact, so a subclass of
        /// List&lt;object&gt; takes the else branch, where the direct cast throws into the catch. A
        /// null context leaves DataCtx null and the visibility unchanged.
        /// </summary>
        public void SetData()
        {
            try
            {
                if (BindingContext != null && BindingContext.GetType() == typeof(System.Collections.Generic.List<object>))
                {
                    System.Collections.Generic.List<object> oList = (System.Collections.Generic.List<object>)this.BindingContext;
                    if (oList != null)
                    {
                        int nColumn = (int)this.GetValue(Grid.ColumnProperty);
                        if (nColumn < oList.Count)
                        {
                            IsVisible = true;
                            DataCtx = (VTA.CVTA_ShopPageLogicListObjListView)(oList[nColumn]);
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
                    DataCtx = (VTA.CVTA_ShopPageLogicListObjListView)(this.BindingContext);
                    if (DataCtx != null)
                    {
                        IsVisible = true;
                        UpdateVisuals();
                    }
                }

                // Links the data object back to this control so it can reach its host.
                if (DataCtx != null)
                    DataCtx.aHostObj = this;


                // cleanup
                //---------------
            }
            catch (Exception ex)
            {
                VTA.App.HandleError(ex);
            }
        }

        private void aBtn_ButtonStateControlClicked(object sender)
        {
            try
            {
                // MyTag is cast to string and lowercased; a null tag throws here and the event is
                // not raised.
                string sTag = ((string)(((VTA_UserControl.ButtonStateControl)sender).MyTag)).ToLower();
                if (ProductBoxControlClicked != null)
                {
                    ProductBoxControlClicked(this, sTag);
                }
                m_bBtnClicked = true;
            }
            catch (Exception ex)
            {
                VTA.App.HandleError(ex);
            }
        }

        /// <summary>
        /// Location of the last press, used on release to measure vertical travel.
        /// </summary>
        Point m_ptStart = new Point(0, 0);
        /// <summary>
        /// Pressed stores the start point and clears the hold flag, and Holding sets it. A release
        /// without a hold counts as a tap only if vertical travel is under 30: press at y=100 and
        /// release at y=125 gives 25 and fires, while release at y=140 gives 40 and does not. The
        /// tap plays a shrink-and-restore animation, then raises the event with BtnGoOn's tag,
        /// which is not lowercased here.
        /// </summary>
        private async void TouchEffect_TouchAction(object sender, TouchTracking.TouchActionEventArgs args, TouchTracking.TouchActionButtonType button)
        {
            try
            {
                switch (args.Type)
                {
                    case TouchTracking.TouchActionType.Pressed:
                        HoldingDone = false;
                        m_ptStart = args.Location;
                        break;
                    case TouchTracking.TouchActionType.Entered:
                        break;
                    case TouchTracking.TouchActionType.Moved:
                        break;
                    case TouchTracking.TouchActionType.Released:
                        {
                            if (!HoldingDone)
                            {
                                double dDiff = Math.Abs(args.Location.Y - m_ptStart.Y);
                                if (dDiff < 30)
                                {
                                    await this.ScaleTo(0.95, 50);
                                    await Task.Delay(5);
                                    await this.ScaleTo(1.00, 50);
                                    await Task.Delay(5);
                                    if (ProductBoxControlClicked != null)
                                        ProductBoxControlClicked(this, (string)(BtnGoOn.MyTag));
                                }
                                m_bBtnClicked = false;
                            }
                        }
                        break;
                    case TouchTracking.TouchActionType.Cancelled:
                        break;
                    case TouchTracking.TouchActionType.Exited:
                        break;
                    case TouchTracking.TouchActionType.Holding:
                        HoldingDone = true;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                VTA.App.HandleError(ex);
            }
        }

        /// <summary>
        /// True once a Holding action has arrived since the last press; it makes the next release
        /// skip the tap.
        /// </summary>
        private bool HoldingDone = false;
        /// <summary>
        /// Not wrapped in try, so a missing or non-double max-width resource throws from this
        /// handler.
        /// </summary>
        private void aProductCover_SizeChanged(object sender, EventArgs e)
        {
            double dCoverMaxWidth = (double)(Application.Current.Resources["ProductBoxControl_Light_CoverMaxWidth"]);
            if (aProductCover.Width > dCoverMaxWidth)
            {
                aProductCoverBk.WidthRequest = dCoverMaxWidth;
                // The cover is narrowed by the background's extra horizontal margin so it stays
                // inside its shadow image.
                aProductCover.WidthRequest = dCoverMaxWidth - (aProductCoverBk.Margin.HorizontalThickness - aProductCover.Margin.HorizontalThickness);
                // Column 0 is the background width plus the cover and image-grid margins. Both
                // grids share this width so their columns line up.
                aContent.ColumnDefinitions[0].Width = new GridLength(aProductCoverBk.WidthRequest + aProductCover.Margin.HorizontalThickness + aContentImage.Margin.HorizontalThickness);
                aContent.ColumnDefinitions[1].Width = new GridLength((double)1, GridUnitType.Star);
                aContentImage.ColumnDefinitions[0].Width = aContent.ColumnDefinitions[0].Width;
                aContentImage.ColumnDefinitions[1].Width = new GridLength((double)1, GridUnitType.Star);
            }
            else
            {
                // A width request of -1 drops the fixed width and returns the images to default
                // sizing, with the 3:7 star split.
                aProductCoverBk.WidthRequest = -1;
                aProductCover.WidthRequest = -1;

                aContent.ColumnDefinitions[0].Width = new GridLength(3, GridUnitType.Star);
                aContent.ColumnDefinitions[1].Width = new GridLength(7, GridUnitType.Star);
                aContentImage.ColumnDefinitions[0].Width = new GridLength(3, GridUnitType.Star);
                aContentImage.ColumnDefinitions[1].Width = new GridLength(7, GridUnitType.Star);
            }
            // Forces a new layout pass so the changed column widths take effect at once.
            ForceLayout();
        }
    }
}
