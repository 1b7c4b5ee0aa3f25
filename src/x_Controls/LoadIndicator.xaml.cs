/*
 * Shows an animated image that starts when IsRunning is set true and resets when set false. The
 * constructor subscribes to the app's orientation-change notifications, and each one reapplies the
 * image width from the application resources; the finalizer unsubscribes. Failures are passed to
 * App.HandleError instead of propagating.
 */
using System;

using Xamarin.Forms;

using VTA;

namespace VTA_UserControl
{
    public partial class LoadIndicator : CMyContentView
    {
        private bool m_bIsRunning;
        public bool IsRunning
        {
            get
            {
                return m_bIsRunning;
            }
            set
            {
                m_bIsRunning = value;
                // The field is stored first, so IsRunning reports the new value even when the
                // animation call fails.
                SetRunning(value);
            }
        }

        public LoadIndicator()
        {
            InitializeComponent();

            App.AddOrientationChangedHandler(LoadIndicator_OnOrientationChanged);
        }
        ~LoadIndicator()
        {
            App.RemoveOrientationChangedHandler(LoadIndicator_OnOrientationChanged);
        }

        private void LoadIndicator_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {
                // The cast throws if the key is missing or its value is not a double.
                aImage.WidthRequest = (double)Application.Current.Resources["VTA_Main_Animation_WidthRequest"];
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
        }
        private void SetRunning(bool bValue)
        {
            try
            {
                if (bValue)
                {
                    aImage.Animate();
                }
                else
                {
                    aImage.AnimationReset();
                }
            }
            catch (Exception exception)
            {
                App.HandleError(exception);
            }
        }
    }
}
