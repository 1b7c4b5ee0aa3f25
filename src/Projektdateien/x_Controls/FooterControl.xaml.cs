/*
 * Shows a footer bar of buttons that highlights the current section and navigates to statistics,
 * content selection or dictionary pages. Setting ActiveIndex stores the index and re-enables the
 * buttons in aGridRoot, leaving its last child untouched. It then disables the button at that
 * index so it reads as the current one. UpdateButtons reapplies the stored index.
 */
namespace VTA_UserControl
{
    using System;
    using Xamarin.Forms;
    using VTA;

    public partial class FooterControl : CMyContentView
    {

        #region Properties

        /// <summary>
        /// -1 means no button is marked. The setter stores the value before applying it, so
        /// UpdateButtons can reapply it later.
        /// </summary>
        int m_ActiveIndex = -1;
        public int ActiveIndex
        {
            get
            {
                return m_ActiveIndex;
            }
            set
            {
                m_ActiveIndex = value;
                SetActiveIndex(value);
            }
        }

        #endregion

        #region Constructors

        public FooterControl()
        {
            try
            {

                InitializeComponent();

            }
            catch (Exception ex)
            {

                App.HandleError(ex);

            }

        }

        ~FooterControl()
        {
        }

        #endregion

        #region Methods

        private void SetActiveIndex(int aIdx)
        {
            try
            {

                // Negative indexes change nothing, so earlier button states stay as they were.
                if (aIdx > -1)
                {

                    // With 4 children and index 1, children 0 to 2 are enabled and child 1 is then
                    // disabled. An index of 3 enables those three and disables none.
                    for (int i = 0; i < aGridRoot.Children.Count - 1; i++)
                    {

                        ButtonStateControl aBtnSC = (ButtonStateControl)aGridRoot.Children[i];
                        aBtnSC.IsEnabled = true;

                    }

                    if ( aIdx >= 0 && aIdx < aGridRoot.Children.Count - 1 )
                    {

                        ButtonStateControl aBtnSC = (ButtonStateControl)aGridRoot.Children[aIdx];

                        // Opacity 1 keeps the disabled button fully visible, so it shows as
                        // current instead of greyed out.
                        aBtnSC.OpacityDisabled = 1;
                        aBtnSC.IsEnabled = false;
                        aBtnSC.TintColor = App.GetResColor("VTA_Black");

                    }
                  
                }

            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        void AButtonStateControlClicked(object sender)
        {
            try
            {

                // The sender is compared by reference with each named button. Any other sender
                // causes no navigation.
                if (sender == aBtnStats)
                {
                    App.Navigate(PageType.VTA_StatisticsPage, new CNaviParamsObj(), false, false, false, false, true);
                }
                else if (sender == aBtnContentSelection)
                {

                    // VBTA uses its own verb content selection
                    if (!App.DataProvider.IsVBTA)
                    {
                        App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj(), false, false, false, false, true);
                    }
                    else
                    {
                        App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj(), false, false, false, false, true);
                    }

                }
                else if (sender == aBtnDict)
                {
                    App.Navigate(PageType.VTA_DictionaryPage, new CNaviParamsObj(), false, false, false, false, true);
                }

            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void UpdateButtons()
        {
            SetActiveIndex(m_ActiveIndex);
        }

        #endregion

    }

}
