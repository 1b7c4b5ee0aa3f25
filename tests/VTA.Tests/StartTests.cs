/*
 * Starts the app through the Launcher's Phone directly, with no package server, and gives each
 * test a fresh temporary data folder. It checks the first MyProducts screen, the back button and
 * the menu tap, then the resource dictionaries merged at start and the navigation history around a
 * web page. Texts are fetched from the app's resources through OnMain, so the assertions follow
 * whatever the resources hold.
 */
using System;
using System.IO;
using System.Linq;
using Launcher;
using Xamarin.Forms;
using Xunit;

namespace VTA.Tests
{
    /// <summary>"See my products": the start through MainActivity and App on the Launcher's phone, and the rules it rests on.</summary>
    public class StartTests
    {
        /// <summary>
        /// A new GUID per call means no two tests share files on disk.
        /// </summary>
        private static string NewDataDir() => Path.Combine(Path.GetTempPath(), "vta-tests-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void Start_ShowsMyProductsWithItsEmptyState_AndBackStaysThere()
        {
            using (Phone aPhone = Phone.Start(NewDataDir()))
            {
                string sScreen = aPhone.StartOutput;
                // Read on the main thread from the resources, so the checks below do not fix the
                // wording.
                string sEmpty = aPhone.OnMain(() => App.GetResString("VTA_ShopPage_Text_MyProducts_Empty"));
                string sAddProduct = aPhone.OnMain(() => App.GetResString("VTA_ShopPage_Btn_AddProduct"));
                string sAddWords = aPhone.OnMain(() => App.GetResString("VTA_ShopPage_BtnAddUserWords"));

                Assert.Contains("VTA_MyProductsPage", sScreen);
                Assert.Contains("PageHeaderTemplate Header", sScreen);
                Assert.Contains("PageCaption \"Vokabeltrainer\"", sScreen);
                Assert.Contains("ButtonStateControl BtnMenu [tap]", sScreen);
                Assert.Contains("aLabel \"" + sEmpty + "\"", sScreen);
                Assert.Contains("ButtonStateControl aBtnAddProduct [tap]", sScreen);
                Assert.Contains("\"" + sAddProduct + "\"", sScreen);
                Assert.Contains("ButtonStateControl aBtnAddUserWords [tap]", sScreen);
                Assert.Contains("\"" + sAddWords + "\"", sScreen);
                Assert.DoesNotContain("[crash]", sScreen);

                // MyProducts keeps the device's back button: the app stays open on the same page
                string sAfterBack = aPhone.Run("back");
                Assert.False(aPhone.IsClosed);
                Assert.Contains("aLabel \"" + sEmpty + "\"", sAfterBack);
                Assert.Equal(PageType.VTA_MyProductsPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));

                // the menu button is pressed through the TouchTracking effect and opens the menu
                string sMenu = aPhone.Run("tap BtnMenu");
                // The tap is only reported as handled after the pressed and then the released
                // touch have gone through the effect.
                Assert.Contains("tapped ButtonStateControl BtnMenu (touch: Pressed, Released)", sMenu);
                Assert.Contains("\"" + aPhone.OnMain(() => App.GetResString("VTA_caption_shop")) + "\"", sMenu);
            }
        }

        [Fact]
        public void Start_MergesGlobalAndPhoneResources_ForThePortraitPhone()
        {
            using (Phone aPhone = Phone.Start(NewDataDir()))
            {
                // The order matters: global, phone and phone-controls dictionaries, exactly these
                // three.
                Type[] aDicts = aPhone.OnMain(() => Application.Current.Resources.MergedDictionaries.Select(d => d.GetType()).ToArray());

                Assert.Equal(new[] { typeof(GlobalResDict), typeof(PhoneResDict), typeof(ControlsResDict_Phone) }, aDicts);
                Assert.Equal(Orientation.DeviceOrientations.Portrait, aPhone.OnMain(() => App.Orientation));
            }
        }

        [Fact]
        public void NaviHelper_RemembersThePageBeforeAWebPage_AndNavigateBackReturnsToIt()
        {
            using (Phone aPhone = Phone.Start(NewDataDir()))
            {
                string sLicences = aPhone.OnMain(() => App.GetResString("VTA_caption_openSourceLicences"));
                aPhone.OnMain(() => App.Navigate(PageType.VTA_WebPage, new CNaviParamsObj { sStartCommand = sLicences }));
                // Navigate returns before the page is shown. Settle waits for it, so CurPageType
                // and the history can be read.
                aPhone.Settle();

                Assert.Equal(PageType.VTA_WebPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));
                // The history holds only the page left for the web page.
                Assert.Equal(new[] { PageType.VTA_MyProductsPage }, aPhone.OnMain(() => App.NaviHelper.m_NavHistory.Select(h => h.aPageType).ToArray()));
                Assert.Contains("VTA_WebPage", aPhone.Screen());

                aPhone.OnMain(() => App.NavigateBack());
                aPhone.Settle();

                Assert.Equal(PageType.VTA_MyProductsPage, aPhone.OnMain(() => App.NaviHelper.CurPageType));
                // NavigateBack takes that entry off, so the history is empty again.
                Assert.Empty(aPhone.OnMain(() => App.NaviHelper.m_NavHistory.ToArray()));
                Assert.Contains("VTA_MyProductsPage", aPhone.Screen());
            }
        }
    }
}
