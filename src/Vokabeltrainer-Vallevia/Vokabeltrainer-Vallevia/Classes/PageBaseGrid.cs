/*
 * Shows a grid only once its first layout has settled, and connects it to the page that hosts it.
 * The grid starts transparent. Its first LayoutChanged forces a measure invalidation, and that
 * second one-shot handler makes it visible and clears the page's IsBusy. Changes to Parent drive
 * the page hookup: before the change, the grid detaches from the old page's back and header
 * events, and after it, the grid finds the new page three levels up and subscribes. Subclasses
 * override the virtual back, header and appearing hooks.
 */
using System;

using Xamarin.Forms;

namespace VTA
{
    public class CPageBaseGrid : CMyGrid
    {
        /// <summary>
        /// Page found by OnAppearing; it stays null unless the ancestor chain matches, and the
        /// event subscriptions belong to it.
        /// </summary>
        protected VTA_BasePage  aParent;
        protected bool          m_bCleanUpDone;

        public CPageBaseGrid()
        {
            try
            {
                // Kept invisible until the MeasureInvalidated handler sets opacity to 1 after the
                // first layout.
                Opacity = 0;
                PropertyChanging    += CPageBaseGrid_PropertyChanging;
                PropertyChanged     += CPageBaseGrid_PropertyChanged;
                LayoutChanged       += CPageBaseGrid_LayoutChanged;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        ~CPageBaseGrid()
        {
            try
            {
                PropertyChanging    -= CPageBaseGrid_PropertyChanging;
                PropertyChanged     -= CPageBaseGrid_PropertyChanged;
                UnapplyBindings();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public virtual void CleanUp()
        {
            // Only the first call gets past here; the flag is set before anything else runs, so
            // repeated calls return at once.
            if (m_bCleanUpDone == true)
            {
                return;
            }

            m_bCleanUpDone = true;

            GC.Collect();
        }

        private void CPageBaseGrid_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            try
            {
                // PropertyChanging fires while Parent still holds the old value, so this detaches
                // from the old page; a first attach, where Parent is still null, is skipped.
                if (e.PropertyName == "Parent" && Parent != null)
                {
                    OnDisappearing();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void CPageBaseGrid_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // PropertyChanged fires after the new value is set; removal, where Parent becomes
                // null, does not call OnAppearing.
                if (e.PropertyName == "Parent" && Parent != null)
                {
                    OnAppearing();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void CPageBaseGrid_LayoutChanged(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribes itself so this runs once, then forces InvalidateMeasure so the next
                // handler fires.
                LayoutChanged -= CPageBaseGrid_LayoutChanged;
                MeasureInvalidated += CPageBaseGrid_MeasureInvalidated;
                this.InvalidateMeasure();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void CPageBaseGrid_MeasureInvalidated(object sender, EventArgs e)
        {
            try
            {
                // Also one-shot, so reveal and busy-clear happen once per grid.
                MeasureInvalidated -= CPageBaseGrid_MeasureInvalidated;

                Opacity = 1;
                if (aParent != null)
                {
                    aParent.IsBusy = false;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        protected virtual void OnAppearing()
        {
            try
            {
                // Types must match exactly, not as subclasses. For example, page > CMyGrid >
                // CMyGrid > this grid finds the page; any other nesting leaves aParent unchanged.
                // A third ancestor that is not a page throws in the cast, and the exception goes
                // to HandleError.
                if (Parent != null           && Parent.GetType()                   == typeof(CMyGrid) &&
                    Parent.Parent != null    && Parent.Parent.GetType()            == typeof(CMyGrid))
                {
                    aParent = (VTA_BasePage)((CMyGrid)((CMyGrid)(Parent)).Parent).Parent;
                    if (aParent != null)
                    {
                        // Each appearance adds one subscription; OnDisappearing removes them, so
                        // only the current page's events reach this grid.
                        aParent.VTA_BasePage_BackActionEvent += AParent_VTA_BasePage_BackActionEvent;
                        aParent.VTA_BasePage_HeaderOnActionDone += Header_OnActionDone;
                        aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        protected virtual void OnDisappearing()
        {
            try
            {
                if (aParent != null)
                {
                    aParent.VTA_BasePage_BackActionEvent -= AParent_VTA_BasePage_BackActionEvent;
                    aParent.VTA_BasePage_HeaderOnActionDone -= Header_OnActionDone;
                }
                
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Same unsubscribe as OnDisappearing, callable from outside; aParent is kept, and removing
        /// an absent handler does nothing.
        /// </summary>
        public void RemoveEventHandler()
        {
            try
            {
                if (aParent != null)
                {
                    aParent.VTA_BasePage_BackActionEvent -= AParent_VTA_BasePage_BackActionEvent;
                    aParent.VTA_BasePage_HeaderOnActionDone -= Header_OnActionDone;
                }

            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Default result is false; subclasses override it to react to the page's back action.
        /// </summary>
        protected virtual bool AParent_VTA_BasePage_BackActionEvent()
        {
            return false;
        }

        protected virtual void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
        }

        public virtual void LoadingDone()
        {
        }
    }
}
