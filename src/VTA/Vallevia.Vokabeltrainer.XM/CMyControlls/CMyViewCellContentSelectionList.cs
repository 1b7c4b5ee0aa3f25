/*
 * Fills a content-selection list cell from the CUnit bound as its BindingContext, working on a
 * fixed tree of child views that it finds by index and casts. The constructor passes the base
 * Appearing event on through a new event of the same name. SetData, called from outside, reads the
 * unit and progress data from App.DataProvider, then sets texts, colors, opacities, visibility and
 * offsets. The View must have exactly the nesting SetData expects, or a cast or index fails and
 * App.HandleError receives the exception. The finalizer detaches the handler, unapplies bindings
 * and clears subscribers on the main thread.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace VTA
{
    public class CMyViewCellContentSelectionList : ViewCell
    {
        /// <summary>
        /// Bindable slot for any object, default null and one-way; this class never reads it
        /// itself.
        /// </summary>
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(Object), typeof(CMyViewCellContentSelectionList), null, BindingMode.OneWay, null, null, null, null, null);
        public Object MyTag
        {
            set { SetValue(MyTagProperty, value); }
            get { return GetValue(MyTagProperty); }
        }

        /// <summary>
        /// Hides ViewCell.Appearing, so handlers attached through this type are reached only by the
        /// re-raise in CMyViewCellContentSelectionList_Appearing, with the base event's sender.
        /// </summary>
        public new event EventHandler Appearing;

        public CMyViewCellContentSelectionList()
        {
            try
            {
                base.Appearing += CMyViewCellContentSelectionList_Appearing;
            }
            catch { }
        }
        void CMyViewCellContentSelectionList_Appearing(object sender, EventArgs e)
        {
            // Forwards the base event to whoever subscribed to the hiding event; with no
            // subscribers nothing happens.
            Appearing?.Invoke(sender, e);
        }

        public void SetData()
        {
            try
            {
                // Without a bound unit the method returns and leaves the cell as it is.
                if (this.BindingContext != null)
                {
                    // Expected layout: the cell View is a grid whose child 0 is the progress bar
                    // grid and child 1 the main grid. The main grid holds the caption stack (0),
                    // the expand buttons (1), the plain label for fake units (2), the toggle (3)
                    // and the cache marker (4).
                    CMyGrid MyGrid = (CMyGrid)View;
                    CMyGrid MyMainGrid = (CMyGrid)MyGrid.Children[1];

                    CUnit MyUnitObj = (CUnit)this.BindingContext;
                    bool blnIsVBTA = App.DataProvider.IsVBTA;

                    // #### Set state to UserData Context

                    List<double> arrUserData = null;
                    // User data is fetched only for real units outside VBTA mode. Every later read
                    // of index 0 or 1 sits behind the same conditions, so the null list is never
                    // read.
                    if ((!MyUnitObj.IsFake) && (!blnIsVBTA))
                        arrUserData = App.DataProvider.ProductData.GetUserDataPercent(MyUnitObj.ID, MyUnitObj.IsRoot);

                    // #### Set Has Children Image
                    ((CMyGrid)MyMainGrid.Children[1]).Opacity = MyUnitObj.IsRoot ? 1 : 0;
                    ((VTA_UserControl.ToggleSwitchControl)MyMainGrid.Children[3]).Opacity = MyUnitObj.IsRoot ? 0 : 1;
                    ((VTA_UserControl.ToggleSwitchControl)MyMainGrid.Children[3]).TranslationX = MyUnitObj.IsRoot ? 3000 : 0;

                    // #### Set UserCache Context
                    ((CMyGrid)MyMainGrid.Children[4]).Opacity = 0;

                    // #### Set UserCache Fore Color
                    ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[0]).TextColor = App.GetResColor("VTA_Black");
                    ((CMyLabel)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[0]).TextColor = App.GetResColor("VTA_Grey_99");
                    ((CMyLabel)((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[0]).TextColor = App.GetResColor("VTA_Grey_99");
                    ((CMyImage)((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[1]).TintColor = App.GetResColor("VTA_Grey_99");

                    // The default colors and hidden marker above are written before this branch,
                    // so that a second SetData call resets what a previous unit left. For roots
                    // the toggle is also moved 3000 units right as well as made transparent.
                    // Expanded roots then swap the two button states, one visible and
                    // hit-testable, the other transparent and input-transparent, and override the
                    // colors with the highlight set.
                    if (MyUnitObj.IsRoot)
                    {
                        // #### Set Foreground For Button State
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[0]).Opacity = MyUnitObj.IsExpanded ? 0 : 1;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[0]).InputTransparent = MyUnitObj.IsExpanded;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[1]).Opacity = MyUnitObj.IsExpanded ? 1 : 0;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[1]).InputTransparent = !MyUnitObj.IsExpanded;
                        // Highlight colors apply only while the root is expanded. A collapsed root
                        // keeps the black and grey defaults set above.
                        if (MyUnitObj.IsExpanded)
                        {
                            ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[0]).TextColor = App.GetResColor("VTA_Himmel");
                            ((CMyLabel)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[0]).TextColor = App.GetResColor("VTA_Himmel_SubHeadLine");
                            ((CMyLabel)((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[0]).TextColor = App.GetResColor("VTA_Himmel_SubHeadLine");
                            ((CMyImage)((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[1]).TintColor = App.GetResColor("VTA_Himmel_SubHeadLine");
                        }
                    }
                    else
                    {
                        // #### Set Toggle For Selection State
                        if (((VTA_UserControl.ToggleSwitchControl)MyMainGrid.Children[3]).IsOn != MyUnitObj.IsSelected)
                            ((VTA_UserControl.ToggleSwitchControl)MyMainGrid.Children[3]).IsOn = MyUnitObj.IsSelected;

                        // #### Set UserCache Context
                        if ((!MyUnitObj.IsFake) && (!blnIsVBTA))
                            ((CMyGrid)MyMainGrid.Children[4]).Opacity = arrUserData[1] == 1 ? 1 : 0;
                    }

                    // Fake units show only the plain label with CaptionPlain. Real units show the
                    // caption stack instead, and the two opacities are always set as a pair.
                    if (MyUnitObj.IsFake)
                    {
                        // #### Set Even Content Info
                        ((CMyLabel)MyMainGrid.Children[2]).Text = MyUnitObj.CaptionPlain;

                        // #### Set To Visible
                        ((CMyLabel)MyMainGrid.Children[2]).Opacity = 1;
                        // #### Set Content Info
                        ((CMyStackLayout)MyMainGrid.Children[0]).Opacity = 0;
                    }
                    else
                    {
                        // #### Set To Visible
                        ((CMyStackLayout)MyMainGrid.Children[0]).Opacity = 1;
                        // #### Set Even Content Info
                        ((CMyLabel)MyMainGrid.Children[2]).Opacity = 0;

                        // #### Set Caption Info
                        ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[0]).Text = MyUnitObj.CaptionPlain;

                        // #### Set Context Info
                        if (!blnIsVBTA)
                        {
                            ((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[1].IsVisible = false;

                            // arrUserData[0] is a fraction of correct cards: with 40 cards and
                            // 0.33 the product 13.2 is truncated to 13. Further down the same
                            // fraction gives the bar offset: (1 - 0.75) * -1 = -0.25, and on a
                            // 400-wide grid TranslationX becomes -100. The offset is applied only
                            // once Width has left its unmeasured value of -1.
                            string strInfoText = string.Format(App.GetResString("VTA_ContentSelectionPage_CorrectCardsCount", true), (int)((double)MyUnitObj.CardsCount * arrUserData[0]), MyUnitObj.CardsCount);
                            string strSelectedText = "";
                            // The selected count and its image are added only for roots with at
                            // least one selected card. Otherwise the first label gets the info
                            // text followed by trailing spaces.
                            if ((MyUnitObj.IsRoot) && (MyUnitObj.SelectedCardsCount > 0))
                            {
                                strSelectedText = string.Format(App.GetResString("VTA_ContentSelectionPage_SelectedCardsCount", true), MyUnitObj.SelectedCardsCount);
                                ((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[1].IsVisible = true;
                            }

                            ((CMyLabel)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[0]).Text = strInfoText + "       " + strSelectedText;
                            ((CMyLabel)((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[0]).Text = strInfoText;

                            // #### Set UserCache Bar
                            double MyPercentValue = (1 - arrUserData[0]) * -1;
                            ((CMyGrid)MyGrid.Children[0]).MyTag = MyPercentValue;
                            // #### Make UserCache Bar Visible
                            if (MyGrid.Width > -1)
                                ((CMyGrid)MyGrid.Children[0]).TranslationX = MyGrid.Width * MyPercentValue;
                        }
                        else if (MyUnitObj.IsRoot)
                        {
                            // In VBTA mode roots show selected against total cards, and the image
                            // next to the second label stays hidden. Non-root units hide the whole
                            // info grid.
                            string strInfoText = string.Format(App.GetResString("VTA_Verben_CardsSelected", true), MyUnitObj.SelectedCardsCount, MyUnitObj.CardsCount);
                            ((CMyLabel)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[0]).Text = strInfoText;

                            ((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).IsVisible = true;
                            ((CMyGrid)((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Children[1]).Children[1].IsVisible = false;
                        }
                        else
                        {
                            ((CMyGrid)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).IsVisible = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in SetData, including a failed cast from an unexpected layout,
                // goes to App.HandleError and leaves the cell partly updated.
                App.HandleError(ex);
            }
        }

        internal static String ToHexColor(Color aColor)
        {
            // Each channel is scaled to 0–255 and truncated: R 1, G 0.5, B 0 gives 255, 127, 0,
            // which becomes "#ff7f00" after lowercasing. Alpha is dropped.
            return String.Format("#{0:X02}{1:X02}{2:X02}", (int)(aColor.R * 255), (int)(aColor.G * 255), (int)(aColor.B * 255)).ToLower();
        }

        ~CMyViewCellContentSelectionList()
        {
            try
            {
                base.Appearing -= CMyViewCellContentSelectionList_Appearing;
                UnapplyBindings();
                // Clearing the subscribers is posted to the main thread rather than run on the
                // finalizer's thread. Each delegate in the invocation list is removed before the
                // field is set to null, and any exception is swallowed.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (Appearing != null)
                        {
                            foreach (Delegate d in Appearing.GetInvocationList())
                            {
                                Appearing -= (EventHandler)d;
                            }
                            Appearing = null;
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }
    }
}
