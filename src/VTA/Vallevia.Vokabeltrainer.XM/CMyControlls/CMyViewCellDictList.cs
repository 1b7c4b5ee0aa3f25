/*
 * A list cell that fills a fixed set of child views from a CDictListObj binding context when
 * SetData is called, and re-raises its base Appearing through its own event. The cell assumes View
 * is a CMyGrid whose first child is another grid holding a caption label at index 0, a word stack
 * at index 1 and a button grid at index 2. Root entries show the caption and an expand/collapse
 * button pair. Other entries show the word and its translation, plus a third button when the
 * button grid has one. Any cast or index mismatch is caught and passed to App.HandleError.
 */
using System;
using Xamarin.Forms;

namespace VTA
{
    public class CMyViewCellDictList : ViewCell
    {
        /// <summary>
        /// One-way bindable slot of any type with a null default; nothing in this cell reads it.
        /// </summary>
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(Object), typeof(CMyViewCellDictList), null, BindingMode.OneWay, null, null, null, null, null);
        public Object MyTag
        {
            set { SetValue(MyTagProperty, value); }
            get { return GetValue(MyTagProperty); }
        }

        /// <summary>
        /// The new modifier hides ViewCell.Appearing, so subscribers to this cell get events only
        /// through the forwarding handler below.
        /// </summary>
        public new event EventHandler Appearing;

        public CMyViewCellDictList()
        {
            try
            {
                // The finalizer detaches this hookup again.
                base.Appearing += CMyViewCellDictList_Appearing;
            }
            catch { }
        }
        void CMyViewCellDictList_Appearing(object sender, EventArgs e)
        {
            // Passes the base event's sender and args on unchanged; with no subscribers nothing
            // happens.
            Appearing?.Invoke(sender, e);
        }

        /// <summary>
        /// Call after BindingContext is set; with a null context nothing changes, so a recycled
        /// cell keeps its previous look.
        /// </summary>
        public void SetData()
        {
            try
            {
                if (this.BindingContext != null)
                {
                    // Both casts fail if the cell template does not use CMyGrid at these
                    // positions, which lands in the catch below.
                    CMyGrid MyGrid = (CMyGrid)View;
                    CMyGrid MyMainGrid = (CMyGrid)MyGrid.Children[0];

                    CDictListObj MyDictObj = (CDictListObj)this.BindingContext;

                    // #### Set Has Children Image
                    ((CMyGrid)MyMainGrid.Children[2]).Opacity = MyDictObj.IsRoot ? 1 : 0;

                    // #### Set Foreground For Caption Label
                    ((CMyLabel)MyMainGrid.Children[0]).TextColor = App.GetResColor("VTA_Black");

                    // For a root row with IsExpanded true, button 0 gets opacity 0 and ignores
                    // input while button 1 shows and takes taps; with false it is the other way
                    // round, so exactly one of the pair is usable.
                    if (MyDictObj.IsRoot)
                    {
                        // #### Set Foreground For Button State
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[0]).Opacity = MyDictObj.IsExpanded ? 0 : 1;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[0]).InputTransparent = MyDictObj.IsExpanded;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[1]).Opacity = MyDictObj.IsExpanded ? 1 : 0;
                        ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[1]).InputTransparent = !MyDictObj.IsExpanded;
                        // The optional third button belongs to word rows; root rows hide it so
                        // only the expand/collapse pair shows.
                        if (((CMyGrid)MyMainGrid.Children[2]).Children.Count > 2)
                            ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[2]).Opacity = 0;

                        // #### Set To Visible
                        ((CMyLabel)MyMainGrid.Children[0]).IsVisible = true;

                        // #### Set Caption Info
                        ((CMyLabel)MyMainGrid.Children[0]).Text = MyDictObj.Caption;

                        // #### Set UnVisible
                        ((CMyStackLayout)MyMainGrid.Children[1]).IsVisible = false;

                        // #### Set Background Color
                        MyGrid.BackgroundColor = App.GetResColor("VTA_White");

                        // The caption colour was reset to black above, so a row that goes from
                        // expanded to collapsed loses this highlight.
                        if (MyDictObj.IsExpanded)
                        {
                            // #### Set Foreground For Caption Label
                            ((CMyLabel)MyMainGrid.Children[0]).TextColor = App.GetResColor("VTA_Himmel");
                        }
                    }
                    else
                    {
                        // #### Set Background Transparent
                        MyGrid.BackgroundColor = Color.Transparent;

                        // #### Set Caption UnVisible
                        ((CMyLabel)MyMainGrid.Children[0]).IsVisible = false;
                        // #### Set To Visible
                        ((CMyStackLayout)MyMainGrid.Children[1]).IsVisible = true;

                        // #### Set Data Info
                        ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[1]).Children[0]).Text = MyDictObj.WordPlain;
                        ((CMyLabel)((CMyStackLayout)MyMainGrid.Children[1]).Children[1]).Text = MyDictObj.TranslationPlain;

                        // #### Set Speak Context
                        if (((CMyGrid)MyMainGrid.Children[2]).Children.Count > 2)
                        {
                            ((CMyGrid)MyMainGrid.Children[2]).Opacity = 1;
                            ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[0]).Opacity = 0;
                            ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[1]).Opacity = 0;
                            ((VTA_UserControl.ButtonStateControl)((CMyGrid)MyMainGrid.Children[2]).Children[2]).Opacity = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported rather than rethrown, so a bad row leaves the cell partly
                // updated.
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Runs on the finalizer thread, so clearing the Appearing subscribers is posted to the
        /// main thread and all exceptions are swallowed.
        /// </summary>
        ~CMyViewCellDictList()
        {
            try
            {
                base.Appearing -= CMyViewCellDictList_Appearing;
                UnapplyBindings();
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (Appearing != null)
                        {
                            // Removes each subscriber one by one, then clears the field.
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
