/*
 * Shows one product line as a view cell with a caption label and a scroll view of products, built
 * from a CVTA_ShopPageLogicProductLines object set as the binding context of the cell's root grid.
 * SetData and the finalizer both expect the same tree: the root CMyGrid holds a CMyGrid at child
 * 0, which holds a CMyLabel at 0 and a CMyScrollView at 1. SetData fills captions, items and
 * visibility from that logic object. The finalizer walks the same path to call CleanUp on the
 * scroll view before it drops the view and the context. Appearing is forwarded from the base event
 * through a new event, and a bindable object tag is exposed.
 */
using System;
using AndroidX.AppCompat.Widget;
using Xamarin.Forms;
using static VTA.App;

namespace VTA
{
    public class CMyViewCellProductLinesList : ViewCell
    {
        #region " Neuer Event: Appearing"
        /// <summary>
        /// This hides ViewCell.Appearing, so only references typed as this class subscribe to the
        /// forwarded event.
        /// </summary>
        public new event EventHandler Appearing;
        #endregion

        /* Bindings Anfang
         ******************************************************************** */
        public object MyTag
        {
            get => GetValue(MyTagProperty);
            set => SetValue(MyTagProperty, value);
        }
        /* *******************************************************************
         * Bindings Ende
         */

        public static readonly BindableProperty MyTagProperty = BindableProperty.Create(
                                                                      propertyName: "MyTag",
                                                                      returnType: typeof(object),
                                                                      declaringType: typeof(CMyViewCellProductLinesList),
                                                                      defaultValue: null,
                                                                      defaultBindingMode: BindingMode.TwoWay,
                                                                      propertyChanged: null,
                                                                      propertyChanging: null,
                                                                      validateValue: null,
                                                                      coerceValue: null,
                                                                      defaultValueCreator: null);
        /// <summary>
        /// Konstruktor
        /// </summary>
        public CMyViewCellProductLinesList() : base()
        {
            try
            {
                // Ties the base event to the forwarder for the whole life of the instance.
                base.Appearing += CMyViewCellProductLinesList_Appearing;
            }
            catch { }
        }

        /// <summary>
        /// Destruktor
        /// </summary>
        ~CMyViewCellProductLinesList()
        {
            try
            {
                base.Appearing -= CMyViewCellProductLinesList_Appearing;
                this.UnapplyBindings();
                // This runs later on the main thread, after the rest of the finalizer has already
                // run.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (Appearing != null)
                        {
                            // Iterates a snapshot array, so removing each handler inside the loop
                            // is allowed.
                            foreach (Delegate aDelegate in this.Appearing.GetInvocationList())
                            {
                                Appearing -= (EventHandler)aDelegate;
                            }
                            Appearing = null;
                        }
                    }
                    catch { }
                    return;
                });
                // Any cast or index failure in this walk jumps to the outer catch, so the binding
                // context and view are then not cleared.
                CMyGrid aGridViewChildren = (CMyGrid)this.View;
                if (aGridViewChildren != null)
                {
                    CMyGrid aMainGridViewChildren = (CMyGrid)aGridViewChildren.Children[0];
                    if (aMainGridViewChildren != null)
                    {
                        CMyScrollView aChild = (CMyScrollView)aMainGridViewChildren.Children[1];
                        if (aChild != null)
                        {
                            aChild.CleanUp();
                        }
                    }
                }
                this.BindingContext = null;
                this.View = null;
            }
            catch { }
        }

        #region " Neuer Event: Appearing"
        private void CMyViewCellProductLinesList_Appearing(object sender, EventArgs e)
        {
            // With no subscribers, the event is dropped.
            Appearing?.Invoke(sender, e);
        }
        #endregion

        public void SetData(int nMode = 0)
        {
            try
            {
                // A cell with no parent is left unchanged.
                if (this.Parent != null)
                {
                    CMyGrid aGridViewChildren = (CMyGrid)this.View;
                    if (aGridViewChildren != null)
                    {
                        CMyGrid aMainGridViewChildren = (CMyGrid)aGridViewChildren.Children[0];
                        if (aMainGridViewChildren != null)
                        {
                            // A value of -1 returns the grid to automatic measuring, so the row
                            // can resize to the new content.
                            aGridViewChildren.HeightRequest = -1;
                            // GetType() equality matches only this exact type, so a subclass of
                            // the logic object is skipped and the cell keeps its previous state.
                            if (aGridViewChildren.BindingContext != null && aGridViewChildren.BindingContext.GetType() == typeof(CVTA_ShopPageLogicProductLines))
                            {
                                #region " Invisible per Default"
                                aGridViewChildren.IsVisible = true;
                                #endregion

                                CVTA_ShopPageLogicProductLines aLogicObj = (CVTA_ShopPageLogicProductLines)aGridViewChildren.BindingContext;
                                // The hard-coded child indexes must match the layout; a wrong type
                                // or a missing child throws and is handled by App.HandleError
                                // below.
                                CMyLabel aChild0 = (CMyLabel)aMainGridViewChildren.Children[0];
                                CMyScrollView aChild1 = (CMyScrollView)aMainGridViewChildren.Children[1];
                                if (aChild0 != null && aChild1 != null)
                                {
                                    aChild0.Text = aLogicObj.Caption;
                                    // Only the first element's ProductList feeds the cell; other
                                    // elements of aLogicObj are not read here.
                                    if (aLogicObj.Count > 0 && aLogicObj[0].ProductList != null)
                                    {
                                        // For an empty but non-null list, no text or visibility is
                                        // set; only the size update below runs.
                                        if (aLogicObj[0].ProductList.Count > 0)
                                        {
                                            #region " Prefix *Voc* or *Verb* of Captiontext"
                                            String sPrefix = "";
                                            if (aLogicObj[0].ProductList.Count > 0 && aLogicObj[0].ProductList[0].aPackageMetaObj != null)
                                            {
                                                // A null or "0" sIsVBTA gives "Voc " and any other
                                                // value gives "Verb "; for example, caption "Basics"
                                                // with "1" becomes "Verb Basics". When
                                                // aPackageMetaObj is null, the prefix stays empty.
                                                sPrefix = (aLogicObj[0].ProductList[0].aPackageMetaObj.sIsVBTA == null || aLogicObj[0].ProductList[0].aPackageMetaObj.sIsVBTA == "0") ? "Voc " : "Verb ";
                                            }
                                            #endregion
                                            aChild1.Caption = sPrefix + aLogicObj.Caption;
                                            aChild1.ItemsSource = aLogicObj[0].ProductList;

                                            #region " Visible oder NICHT "
                                            // Any caption that contains "_Fake", such as
                                            // "Line_Fake", hides the label but still shows the
                                            // product list.
                                            aChild0.IsVisible = (aLogicObj.Caption.IndexOf("_Fake") > -1) ? false : true;
                                            // On the my-products page the label is hidden whatever
                                            // the caption is.
                                            if (App.NaviHelper.CurPageType == PageType.VTA_MyProductsPage)
                                            {
                                                aChild0.IsVisible = false;
                                            }
                                            aChild0.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_MyProductsPage_aLVLinesLabel_FontStyle"];
                                            aChild0.TextColor = App.GetResColor("VTA_Black");
                                            aChild1.IsVisible = true;
                                            // Lets bindings on the logic object read IsVisible
                                            // again after the children have been updated.
                                            aLogicObj.OnPropertyChanged("IsVisible");
                                            #endregion
                                        }
                                        // Re-measures the row after the height reset above
                                        // whenever a ProductList exists.
                                        this.ForceUpdateSize();
                                    }
                                    else
                                    {
                                        #region " Visible oder NICHT "
                                        // With no lines or no ProductList, only the caption is
                                        // shown, in the large font style, and the row is not
                                        // re-measured in this branch.
                                        aChild0.IsVisible = true;
                                        aChild0.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_MyProductsPage_aLVLinesLabel_FontStyleLarge"];
                                        aChild0.TextColor = App.GetResColor("VTA_Black");
                                        aChild1.IsVisible = false;
                                        #endregion
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported instead of thrown, so a failed update leaves the cell
                // partly filled.
                App.HandleError(ex);
            }
        }
    }
}
