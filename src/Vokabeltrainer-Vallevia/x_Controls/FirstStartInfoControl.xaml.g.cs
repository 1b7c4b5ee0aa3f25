using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA;
using TouchTracking;

namespace VTA_UserControl
{
    public partial class FirstStartInfoControl : VTA.CPageBaseGrid {

        public FirstStartInfoControl ()
        {
            try
            {

                InitializeComponent();

                Opacity = 1;
                aImage.MySource = "installed::Assets/VTA/Wuermer_HG@3x.png";

            }
            catch (Exception e1)
            {
                App.HandleError(e1);
            }
        }

        ~FirstStartInfoControl()
        {
        }

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();

                App.AddOrientationChangedHandler(FirstStartInfoControl_OnOrientationChanged);
            }
            catch (Exception e1)
            {
                App.HandleError(e1);
            }
        }

        protected override void OnDisappearing()
        {
            try
            {
                App.RemoveOrientationChangedHandler(FirstStartInfoControl_OnOrientationChanged);
            }
            catch (Exception e1)
            {
                App.HandleError(e1);
            }

            base.OnDisappearing();
        }

        private void FirstStartInfoControl_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                aFrame.Margin = (Thickness)Application.Current.Resources["VTA_FirstStartInfoControl_aImageGrid_Margin"];
                aContentGrid.Margin = (Thickness)Application.Current.Resources["VTA_FirstStartInfoControl_aContentGrid_Margin"];
            }
            catch (Exception e1)
            {
                App.HandleError(e1);
            }
        }

        void CPageBaseGrid_TouchActionEventHandler(object sender, TouchTracking.TouchActionEventArgs args, TouchTracking.TouchActionButtonType button)
        {
            try
            {

            }
            catch (Exception e1)
            {
                App.HandleError(e1);
            }
        } // void CPageBaseGrid_TouchActionEventHandler(object sender, TouchTracking.TouchActionEventArgs args, TouchTracking.TouchActionButtonType button)

        void OnTimer(int nID)
        {
            try
            {
                App.TimerRemoveObject(this, nID);

                App.DataProvider.UserData.AppGlobalsData.bShowFirstStartInfo = true;
                App.DataProvider.UserData.SaveAppGlobalsData();

            }
            catch (Exception e1)
            {
                App.HandleError(e1);
            }
        }

        void aBtn_ButtonStateControlClicked(object sender)
        {
            try
            {

                App.DataProvider.UserData.AppGlobalsData.bShowFirstStartInfo = true;
                App.DataProvider.UserData.SaveAppGlobalsData();

                if (sender == aBtnClose)
                {
                    IsVisible = false;
                }
                else if (sender == aBtnRestore)
                {
                    ((VTA_MyProductsPage)Parent).ABtnRestore_ButtonStateControlClicked(null);
                }

            }
            catch (Exception e1)
            {
                App.HandleError(e1);
            }
        } // void aBtn_ButtonStateControlClicked(object sender)

	}
}
