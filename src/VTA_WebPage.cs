using System;
using System.Collections.Generic;
using System.Linq;

namespace VTA {
	[Xamarin.Forms.Xaml.XamlFilePathAttribute(@"D:\VS2017\Projekte\VTA-New\VTA\VTA\x_VTA_WebPage\VTA_WebPage.xaml")]
	public sealed class VTA_WebPage : CPageBaseGrid {
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private CPageBaseGrid VTA_WebPagePage;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private CMyWebView aWebView;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private Xamarin.Forms.ListView aListView;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private Xamarin.Forms.ScrollView aSVContent;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private Xamarin.Forms.StackLayout aStackContent;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private CMyLabel aStackContentCaption;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private CMyLabel aStackContentText;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private CMyGrid aOptOutGrid;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private CMyLabel aCaptionOptOut;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private VTA_UserControl.ButtonStateControl aBtnInfoOptOut;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private VTA_UserControl.ToggleSwitchControl aToggleOptOut;
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private VTA_UserControl.ButtonStateControl aBtnBack;

        public Xamarin.Forms.GridLength MasterGridLeftRight {
         get => (Xamarin.Forms.GridLength)GetValue(MasterGridLeftRightProperty);
         set => SetValue(MasterGridLeftRightProperty, value);
        }
        public Xamarin.Forms.GridLength MasterGridMiddle {
         get => (Xamarin.Forms.GridLength)GetValue(MasterGridMiddleProperty);
            set => SetValue(MasterGridMiddleProperty, value);
        }

        List<string> m_LicenseFiles = new List<string>();

        public static readonly Xamarin.Forms.BindableProperty MasterGridLeftRightProperty = Xamarin.Forms.BindableProperty.Create("MasterGridLeftRight", typeof(Xamarin.Forms.GridLength), typeof(VTA.VTA_WebPage), default(Xamarin.Forms.GridLength), Xamarin.Forms.BindingMode.OneWay);
        public static readonly Xamarin.Forms.BindableProperty MasterGridMiddleProperty = Xamarin.Forms.BindableProperty.Create("MasterGridMiddle", typeof(Xamarin.Forms.GridLength), typeof(VTA.VTA_WebPage), default(Xamarin.Forms.GridLength), Xamarin.Forms.BindingMode.OneWay);

        public VTA_WebPage()
        {
            try
            {
                this.InitializeComponent();

                MasterGridLeftRight = (Xamarin.Forms.GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (Xamarin.Forms.GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                m_LicenseFiles = new List<string>();

            }
            catch(Exception e)
            {
                App.HandleError(e);
            }

        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent()
        {
            Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(VTA_WebPage));
            VTA_WebPagePage = Xamarin.Forms.NameScopeExtensions.FindByName<CPageBaseGrid>(this, "VTA_WebPagePage");
            aWebView = Xamarin.Forms.NameScopeExtensions.FindByName<CMyWebView>(this, "aWebView");
            aListView = Xamarin.Forms.NameScopeExtensions.FindByName<Xamarin.Forms.ListView>(this, "aListView");
            aSVContent = Xamarin.Forms.NameScopeExtensions.FindByName<Xamarin.Forms.ScrollView>(this, "aSVContent");
            aStackContent = Xamarin.Forms.NameScopeExtensions.FindByName<Xamarin.Forms.StackLayout>(this, "aStackContent");
            aStackContentCaption = Xamarin.Forms.NameScopeExtensions.FindByName<CMyLabel>(this, "aStackContentCaption");
            aStackContentText = Xamarin.Forms.NameScopeExtensions.FindByName<CMyLabel>(this, "aStackContentText");
            aOptOutGrid = Xamarin.Forms.NameScopeExtensions.FindByName<CMyGrid>(this, "aOptOutGrid");
            aCaptionOptOut = Xamarin.Forms.NameScopeExtensions.FindByName<CMyLabel>(this, "aCaptionOptOut");
            aBtnInfoOptOut = Xamarin.Forms.NameScopeExtensions.FindByName<VTA_UserControl.ButtonStateControl>(this, "aBtnInfoOptOut");
            aToggleOptOut = Xamarin.Forms.NameScopeExtensions.FindByName<VTA_UserControl.ToggleSwitchControl>(this, "aToggleOptOut");
            aBtnBack = Xamarin.Forms.NameScopeExtensions.FindByName<VTA_UserControl.ButtonStateControl>(this, "aBtnBack");
        }

        ~VTA_WebPage()
        {
            CleanUp();
        }
        public override void CleanUp()
        {
            try
            {
                if (m_bCleanUpDone)
                    return;
                if (m_LicenseFiles != null)
                    m_LicenseFiles.Clear();
                m_LicenseFiles = null;

                base.CleanUp();
            }
            catch { }
        }

        string ReplaceHRef(string sText)
        {
            string sWebPageHtml = "";
            string sLinksBWStart = "<a href=\\\"";
            int nLinksBWStart = sLinksBWStart.Length;
            int nBWS = sText.IndexOf(sLinksBWStart);
            int nBWE = -1;
            if (nBWS > -1)
            {
                while (nBWS > -1)
                {
                    sWebPageHtml += sText.Substring(0, nBWS + nLinksBWStart);
                    sText = sText.Substring(nBWS + nLinksBWStart);
                    nBWS = sText.IndexOf(">") + 1;
                    sText = sText.Substring(nBWS);
                    nBWE = sText.IndexOf("</a>");
                    sWebPageHtml += sText.Substring(0, nBWE) + "\">";
                    nBWS = sText.IndexOf(sLinksBWStart);
                }
                sWebPageHtml += sText;
            }
            else
                sWebPageHtml = sText;
            sWebPageHtml = sWebPageHtml.Replace("<a href=\\\"", "<a href=\"");
            return sWebPageHtml;
        }

        void aWebView_Navigating(object sender, Xamarin.Forms.WebNavigatingEventArgs e)
        {
            string sFileName = "file:///";
            if (e.Url.ToLower().IndexOf("www.") > -1)
                sFileName += e.Url.Substring(e.Url.ToLower().IndexOf("www."));
            else
                sFileName += System.IO.Path.GetFileName(e.Url);
            HandleNavigating(sFileName);
        }
        void aWebView_MyNavigating(string sURL)
        { 
            string sFileName = "file:///";
            if (sURL.ToLower().IndexOf("www.") > -1)
                sFileName += sURL.Substring(sURL.ToLower().IndexOf("www."));
            else
                sFileName += System.IO.Path.GetFileName(sURL);
            HandleNavigating(sFileName);
        }
        void HandleNavigating(string sURL)
        {
            string sFileName = sURL.Replace("file:///", "http://").Replace("%22", "").Replace("%20", " ").Replace("ms-appx-web://", "http:");
            if (sFileName.IndexOf("@") > -1)
                sFileName = sFileName.Replace("http://", "mailto:").Replace("ms-appx-web://", "mailto:");
            if(sFileName.ToLower().IndexOf("http://vokabeltrainer im") > -1)
            {
                sFileName = string.Format("https://play.google.com/store/apps/details?id={0}", "com.example.vocabtrainer");
            }
            else
            {
                if (sFileName.IndexOf("www.csvosl.de") > -1)
                {
                    DoHandleOpenSource();
                    return;
                }
                else
                {
                    if (sFileName.IndexOf("www.senderrorlog.de") > -1)
                    {
                        App.DPFF.SendLogFileAsMail();
                        App.Navigate(PageType.VTA_WebPage, aParent.ParamObject, true);
                        return;
                    }
                    else
                    {
                        if (sFileName.IndexOf("www.bqvzg.de") > -1)
                        {
                            aParent.ParamObject.sStartCommand = App.GetResString("VTA_caption_quellenverzeichnis", true) + "_global";
                            App.Navigate(PageType.VTA_WebPage, aParent.ParamObject, true);
                            return;
                        }
                        else
                        {
                            if (sFileName.IndexOf("www.bqvz.de") > -1)
                            {
                                aParent.ParamObject.sStartCommand = App.GetResString("VTA_caption_quellenverzeichnis", true);
                                App.Navigate(PageType.VTA_WebPage, aParent.ParamObject, true);
                                return;
                            }
                        }
                    }
                }
            }
            Xamarin.Forms.Device.OpenUri(new Uri(sFileName));
            App.Navigate(PageType.VTA_WebPage, aParent.ParamObject, true);

        }

        void OnTimerToggle(int nID)
        {
            aToggleOptOut.IsOn = App.DataProvider.UserData.AppGlobalsData.bTrackingIsActive;
        }
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();

                if (aParent.ParamObject.CallingPage != PageType.VTA_WebPage)
                    aParent.ParamObject.ReturnPage = aParent.ParamObject.CallingPage;
                else
                    aParent.ParamObject.CallingPage = aParent.ParamObject.ReturnPage;

                aOptOutGrid.IsVisible = false;
                App.TimerAddObject(this, OnTimerToggle, 100, true);


                string sTitle = "";
                string sMyHTMLPage = null;
                bool bMakeBody = true;

                VTA_WebPage_OnOrientationChanged(this, null);
                App.AddOrientationChangedHandler(VTA_WebPage_OnOrientationChanged);
                if (aParent.ParamObject.sStartCommand == "Open Source Lizenzen")
                {
                    sTitle = aParent.ParamObject.sStartCommand;
                    DoHandleOpenSource();
                }
                else if (aParent.ParamObject.sStartCommand == App.GetResString("VTA_caption_Datenschutz", true))
                {
                    aOptOutGrid.IsVisible = true;
                    sMyHTMLPage = App.Impressum.Datenschutz;
                    if (string.IsNullOrEmpty(sMyHTMLPage))
                        sMyHTMLPage = App.GetResString("VTA_datenschutz_text", false);

                    sTitle = aParent.ParamObject.sStartCommand;
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_PrivacyVisited, "1");
                }
                else if (aParent.ParamObject.sStartCommand == App.GetResString("VTA_caption_feedback", true))
                {
                    sMyHTMLPage = App.GetResString("VTA_feedback_text_xamarin_android", false);
                    sTitle = aParent.ParamObject.sStartCommand;
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_FeedbackVisited, "1");
                }
                else if (aParent.ParamObject.sStartCommand == App.GetResString("VTA_caption_impressum", true))
                {
                    sMyHTMLPage = App.Impressum.Impressum;
                    if (string.IsNullOrEmpty(sMyHTMLPage))
                        sMyHTMLPage = App.GetResString("VTA_impressum_text", false);
                    sTitle = aParent.ParamObject.sStartCommand;

                    string sCurVer = "<div></br>App-Version: {0}<br/><br/></div>";
                    sCurVer = string.Format(sCurVer, Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName.ToString() + "." + Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionCode.ToString());
                    sMyHTMLPage += sCurVer;
                    sMyHTMLPage += string.Format("<div>Rechte und Lizenzen:<br/><br/><a href=\"www.csvosl.de\">{0}</a><br/><br/></div>", App.GetResString("VTA_caption_openSourceLicences", true));

                    App.Tracking.TrackEvent(TrackingFlags.Tracking_ImpressumVisited, "1");

                }
                else if (aParent.ParamObject.sStartCommand == App.GetResString("VTA_caption_hilfe", true))
                {
                    sMyHTMLPage = App.GetResString("VTA_hilfe_text", false);
                    sTitle = aParent.ParamObject.sStartCommand;
                }
                else if (aParent.ParamObject.sStartCommand.IndexOf(App.GetResString("VTA_caption_quellenverzeichnis", true)) > -1)
                {
                    if (aParent.ParamObject.sStartCommand.IndexOf("_global") < 0)
                    {
                        sMyHTMLPage = App.DPFF.ReadZipFile(App.DataProvider.ProductMetaData.sBQVZ);
                        sTitle = App.GetResString("VTA_caption_quellenverzeichnis", true);
                    }
                    else
                    {
                        sMyHTMLPage = App.DPFF.ReadFileAsString("App_Rechte_Lizenzen.html");
                        sTitle = aParent.ParamObject.sStartCommand.Replace("_global", "");
                    }

                    int nStart = sMyHTMLPage.IndexOf("<body>");
                    if (nStart > -1)
                    {
                        nStart += "<body>".Length;
                        sMyHTMLPage = sMyHTMLPage.Substring(nStart, sMyHTMLPage.Length - nStart);
                        sMyHTMLPage = sMyHTMLPage.Replace("</body>", "").Replace("</html>", "");
                    }
                }

                if (aParent.ParamObject.sStartCommand != App.GetResString("VTA_caption_openSourceLicences", true))
                {

                    string sEmFont = "";
                    using (var reader = new System.IO.StreamReader(App.ResManager.GetAsset("Assets/EmbeddedFont.txt")))
                    {
                        sEmFont = reader.ReadToEnd();
                    }
                    var htmlContent = sMyHTMLPage;
                    string sCenter = "html, body { height: 100%; } .parent { height: 100%; display: table; text-align: justify; margin-left: auto; margin-right: auto; } .parent > .child { display: table-cell; vertical-align: middle; horizontal-align: middle; }";
                    sCenter = "";
                    if (bMakeBody)
                    {
                        htmlContent = "<head><meta charset='UTF-8'><style>" + sEmFont
                            + " " + sCenter + " body {font-family: CV Source Sans; font-size: 16px;} h1 {font-family: CV Source Sans; font-size: 20px;} h2 {font-family: CV Source Sans; font-size: 18px;} .text {font-family: CV Source Sans; font-size: 16px;}</style></head><html><body><section class='parent' ><div class='child'>"
                            + ReplaceHRef(sMyHTMLPage)
                            + "</div></section></body></html>";
                    }

                    Xamarin.Forms.HtmlWebViewSource htmlSource = new Xamarin.Forms.HtmlWebViewSource();
                    htmlSource.Html = htmlContent;
                    aWebView.Source = htmlSource;
                }

                App.NavigateCompleted(PageType.VTA_WebPage);

                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back, sTitle + "#" + App.GetResString("VTA_HeaderBack_BackText", true), null, null);

            }
            catch (Exception e)
            {
                App.HandleError(e);
            }


        }
        protected override void OnDisappearing()
        {
            try
            {
                App.RemoveOrientationChangedHandler(VTA_WebPage_OnOrientationChanged);
                base.OnDisappearing();
                CleanUp();
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }

        }
        void VTA_WebPage_OnOrientationChanged(object sender, EventArgs e)
        {
            try
            {

                MasterGridLeftRight = (Xamarin.Forms.GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (Xamarin.Forms.GridLength)Xamarin.Forms.Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                aWebView.Margin = (Xamarin.Forms.Thickness)Xamarin.Forms.Application.Current.Resources["VTA_WebPage_aWebView_Margin"];
                aListView.Margin = (Xamarin.Forms.Thickness)Xamarin.Forms.Application.Current.Resources["VTA_WebPage_aWebView_Margin"];
                aSVContent.Margin = (Xamarin.Forms.Thickness)Xamarin.Forms.Application.Current.Resources["VTA_WebPage_aWebView_Margin"];
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

        }

        protected override bool AParent_VTA_BasePage_BackActionEvent()
        {
            return BackAction();
        }

        bool BackAction()
        {
            try
            {
                if (aListView.IsVisible)
                {
                    aListView.IsVisible = false;
                    App.Navigate(PageType.VTA_WebPage, aParent.ParamObject, true, false, false, true, true);
                }
                else
                {
                    if (aSVContent.IsVisible)
                    {
                        aSVContent.IsVisible = false;
                        aListView.IsVisible = true;
                    }
                    else
                        App.NavigateBack();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return true;
        }
        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
            try
            {
                if (type == HeaderElementTypes.Back)
                {
                    BackAction();
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        void DoHandleOpenSource()
        {
            try
            {
                aWebView.IsVisible = false;
                aListView.IsVisible = true;
                List<string> dt = App.ResManager.GetAssetFiles().ToList().Where(x => x.IndexOf("Licenses") > -1).ToList();
                if (dt != null)
                {
                    dt.Sort();
                    string sDisplayName;
                    string sSearch = "Licenses.";
                    string sName;
                    List<string> oLicenses = new List<string>();
                    for (int i = 0; i < dt.Count; i++)
                    {
                        sDisplayName = dt[i];
                        sName = dt[i].Remove(0, sDisplayName.IndexOf(sSearch) + sSearch.Length).Replace(".MIT-License.txt", "/MIT-License.txt").Replace(".License.txt", "/License.txt");
                        sDisplayName = sName.Replace("/MIT-License.txt", "");
                        sDisplayName = sDisplayName.Replace("/License.txt", "");
                        oLicenses.Add(sDisplayName);
                        m_LicenseFiles.Add(sName);
                    }
                    aListView.BindingContext = oLicenses;
                    aListView.ItemsSource = oLicenses;
                }

            }
            catch(Exception e)
            {
                App.HandleError(e);
            }

        }

        void aListView_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            try
            {
                aStackContentCaption.Text = (string)e.Item;
                List<string> dt2 = m_LicenseFiles.Where(x => x.IndexOf((string)e.Item + "/") > -1).ToList();
                var s = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(App.DPFF.ReadFileAsString("installed::Assets/Licenses/" + dt2[0]).ToArray()));
                aStackContentText.Text = s;
                aSVContent.IsVisible = true;
                aListView.IsVisible = false;
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }

        }

        void ABtnBack_ButtonStateControlClicked(object sender)
        {
            BackAction();
        }
        void ABtnInfoOptOut_ButtonStateControlClicked(object sender)
        {
            App.ShowMessage(App.GetResString("VTA_OptOut_Text", true), App.GetResString("VTA_OptOut_Caption", true), MyMsgBoxButtons.OK, null, false);
        }

        void aToggleOptOut_ToggleSwitchControlToggled(object sender, bool bOn)
        {
            try
            {
                if (sender == aToggleOptOut)
                {
                    if (!bOn)
                        App.Tracking.TrackEvent(TrackingFlags.Tracking_OptOutToggled, "out");

                    App.DataProvider.UserData.AppGlobalsData.bTrackingIsActive = bOn;
                    App.DataProvider.UserData.SaveAppGlobalsData();

                    if(bOn)
                        App.Tracking.TrackEvent(TrackingFlags.Tracking_OptOutToggled, "in");
                }
            }
            catch(Exception e)
            {
                App.HandleError(e);
            }

        }

        void AOptOutGrid_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                CMyLabel a = (CMyLabel)sender;
                if (a.Width > 0)
                {
                    var height = a.Measure(Math.Max(50, a.Width), 200).Request.Height;
                    if (a.Height < height)
                        a.HeightRequest = height;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
    }

}
