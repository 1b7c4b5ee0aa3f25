/*
 * A list cell that shows a user word unit from its CUserWordsUnit binding context when SetData is
 * called, forwarding base Appearing through its own event. The main grid's children are assumed to
 * be a two-label stack (0), an expand/collapse button grid (1), a grid holding a caption stack (2)
 * and another grid (3). Fake units show only the caption in grid 2. Real units show grid 3 and the
 * label stack. The stack holds either a root caption with a vocabulary count or a source and
 * target text pair. Errors from casts or indexes go to App.HandleError.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace VTA
{
    public class CMyViewCellUserWordsList : ViewCell
    {
        /// <summary>
        /// One-way bindable slot of any type with a null default; this cell never reads it.
        /// </summary>
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(Object), typeof(CMyViewCellUserWordsList), null, BindingMode.OneWay, null, null, null, null, null);
        public Object MyTag
        {
            set { SetValue(MyTagProperty, value); }
            get { return GetValue(MyTagProperty); }
        }

        /// <summary>
        /// Hides ViewCell.Appearing; subscribers receive events only through the forwarding handler
        /// below.
        /// </summary>
        public new event EventHandler Appearing;

        public CMyViewCellUserWordsList()
        {
            try
            {
                base.Appearing += CMyViewCellUserWordsList_Appearing;
            }
            catch { }
        }
        void CMyViewCellUserWordsList_Appearing(object sender, EventArgs e)
        {
            // Forwards sender and args unchanged; nothing happens without subscribers.
            Appearing?.Invoke(sender, e);
        }

        /// <summary>
        /// Call after BindingContext is set; a null context leaves the cell as it was.
        /// </summary>
        public void SetData()
        {
            try
            {
                if (this.BindingContext != null)
                {
                    CMyGrid MyGrid = (CMyGrid)View;
                    CMyGrid MyMainGrid = (CMyGrid)MyGrid.Children[0];
                    
                    // The cast fails for any other context type, which ends in the catch below.
                    CUserWordsUnit MyUnitObj = (CUserWordsUnit)this.BindingContext;

                    // #### Set Has Children Image
                    ((CMyGrid)MyMainGrid.Children[1]).Opacity = MyUnitObj.IsRoot ? 1 : 0;
                    // When IsExpanded is true, button 0 is invisible and ignores taps while button
                    // 1 is active; when false, the reverse holds.
                    if (MyUnitObj.IsRoot)
                    {
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[0]).Opacity = MyUnitObj.IsExpanded ? 0 : 1;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[0]).InputTransparent = MyUnitObj.IsExpanded;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[1]).Opacity = MyUnitObj.IsExpanded ? 1 : 0;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[1]).Children[1]).InputTransparent = !MyUnitObj.IsExpanded;
                    }

                    // A fake row sets grid 2 to offset 0 so it is on screen and hides stack 0 and
                    // grid 3. Only IsRoot changes the button grid's opacity here, and its
                    // IsVisible stays as a recycled cell left it.
                    if (MyUnitObj.IsFake)
                    {
                        ((CMyGrid)MyMainGrid.Children[3]).Opacity = 0;
                        ((CMyGrid)MyMainGrid.Children[2]).TranslationX = 0;

                        // #### Set Caption Info
                        ((CMyLabel)((CMyStackLayout)((CMyGrid)MyMainGrid.Children[2]).Children[0]).Children[1]).Text = MyUnitObj.CaptionPlain;

                        // #### Set Context Opacity
                        ((CMyStackLayout)MyMainGrid.Children[0]).Opacity = 0;
                    }
                    else
                    {
                        ((CMyGrid)MyMainGrid.Children[3]).Opacity = 1;
                        ((CMyGrid)MyMainGrid.Children[2]).TranslationX = 5000;

                        // #### Set Context Opacity
                        ((CMyStackLayout)MyMainGrid.Children[0]).Opacity = 1;

                        // #### Set Foreground For Caption Label
                        ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[0]).TextColor = App.GetResColor("VTA_Black");
                        ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).TextColor = App.GetResColor("VTA_Grey_99");

                        // The colours were reset to black and grey above, so only expanded roots
                        // keep the highlight colours.
                        if (MyUnitObj.IsRoot)
                        {
                            // #### Set Has Children Image
                            ((CMyGrid)MyMainGrid.Children[1]).IsVisible = true;

                            // #### Set Caption Info
                            ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[0]).Text = MyUnitObj.CaptionPlain;

                            // #### Set Context Info
                            ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Text = string.Format(App.GetResString("VTA_UserWordsPage_Label_VocCount", true), MyUnitObj.Items.Count);

                            if (MyUnitObj.IsExpanded)
                            {
                                // #### Set Foreground For Caption Label
                                ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[0]).TextColor = App.GetResColor("VTA_Himmel");
                                ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).TextColor = App.GetResColor("VTA_Himmel_SubHeadLine");
                            }
                        }
                        else
                        {
                            // #### Set Has Children Image
                            ((CMyGrid)MyMainGrid.Children[1]).IsVisible = false;

                            // #### Set Caption Info
                            ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[0]).Text = MyUnitObj.SourceText;

                            // #### Set Context Info
                            ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[0]).Children[1]).Text = MyUnitObj.TargetText;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported instead of rethrown, so the cell may be left partly
                // updated.
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Runs on the finalizer thread, so subscriber cleanup is posted to the main thread and
        /// exceptions are ignored.
        /// </summary>
        ~CMyViewCellUserWordsList()
        {
            try
            {
                base.Appearing -= CMyViewCellUserWordsList_Appearing;
                UnapplyBindings();
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (Appearing != null)
                        {
                            // Each subscriber is removed one by one before the field is cleared.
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
