/*
 * When shown, the page registers OnTimer with the app timer, and that callback navigates to
 * App.NaviHelper's current page type with its stored target parameter.
 */
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class VTA_EmptyPage : CPageBaseGrid
    {
        public VTA_EmptyPage()
        {
            InitializeComponent();
        }

        ~VTA_EmptyPage()
        {
        }

        private void OnTimer(int nID)
        {
            // The timer ID is ignored, and the page re-enters whatever destination NaviHelper
            // currently holds.
            App.Navigate(App.NaviHelper.CurPageType, App.NaviHelper.TargetParam, true, false, false, false, true);
        }

        protected override void OnAppearing()
        {
            App.TimerAddObject(this, new MyTimerEvent(OnTimer), 50d, true, 1);
        }
    }
}
