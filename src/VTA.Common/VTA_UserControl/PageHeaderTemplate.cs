/*
 * Builds a configurable page header from XAML. The header has a caption, an optional back text and
 * image, and back, close, menu, home, shop and search buttons. It reports every user action
 * through the single OnActionDone event, tagged with a HeaderElementTypes value. Pages call
 * SetHeaderElements with a flag set to choose which parts show; the search row is expanded or
 * collapsed by changing the grid's height request and its third row. Setting TintColor recolors
 * the buttons and, on Android, the window's status bar. CleanUp detaches every handler once, and
 * the finalizer also calls it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.CurrentActivity;
using Android.Graphics;
using Android.Views;
using Color = Xamarin.Forms.Color;
using VTA;

namespace VTA_UserControl
{
    [XamlFilePath("D:\\VS2017\\Projekte\\VTA-New\\VTA\\VTA\\x_Controls\\PageHeaderTemplate.xaml")]
    public partial class PageHeaderTemplate : CMyGrid
    {
        /// <summary>
        /// Set by the first CleanUp call, so later calls, including the one from the finalizer,
        /// return at once.
        /// </summary>
        private bool m_bCleanUpDone;
        /// <summary>
        /// Controls declared in the XAML and assigned by InitializeComponent; Initialize subscribes
        /// to the buttons, so it must run after that call.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyGrid LayoutRoot;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyStackLayout aSeperatorUp;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyStackLayout aSeperatorDown;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyGrid aGridElements;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA_UserControl.ButtonStateControl BtnBack;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyLabel PageBackText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyImage aPageImg;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyLabel PageCaption;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA_UserControl.ButtonStateControl BtnShop;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA_UserControl.ButtonStateControl BtnHome;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA_UserControl.ButtonStateControl BtnMenu;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA_UserControl.ButtonStateControl BtnSearch;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA_UserControl.ButtonStateControl BtnClose;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMyGrid aGridSearch;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private global::VTA.CMySearchBar aSearchBar;

        /// <summary>
        /// The third argument depends on the action: true or false for Search, the text for
        /// SearchText, false for SearchPressed, and null for the button actions.
        /// </summary>
        public event OnActionDone OnActionDone;
        private Xamarin.Forms.Color aWhite = App.GetResColor("VTA_White");

        /// <summary>
        /// Any failure in building or wiring the control goes to App.HandleError, so the
        /// constructor never throws to the page that creates it.
        /// </summary>
        public PageHeaderTemplate()
        {
            try
            {
                InitializeComponent();
                Initialize();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Runs CleanUp if it was never called explicitly; the guard flag keeps a second pass from
        /// happening.
        /// </summary>
        ~PageHeaderTemplate()
        {
            CleanUp();
        }

        /// <summary>
        /// Writes the GC's managed-heap figure into the caption, replacing the page title.
        /// </summary>
        private void OnTimerX(int nID)
        {
            long total = GC.GetTotalMemory(false);
            int all = 0;
            PageCaption.Text = $"total: {total / 0x100000}  all: {all / (1024 * 1024)}";
      }

        /// <summary>
        /// Clears OnActionDone first, so a handler attached before this call is dropped; then hooks
        /// the size change and all six button click events.
        /// </summary>
        public void Initialize()
        {
            try
            {
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

                OnActionDone = null;
                SizeChanged += PageHeaderTemplate_SizeChanged;
                BtnBack.ButtonStateControlClicked += BtnBack_ButtonStateControlClicked;
                BtnClose.ButtonStateControlClicked += BtnClose_ButtonStateControlClicked;
                BtnSearch.ButtonStateControlClicked += BtnSearch_ButtonStateControlClicked;
                BtnMenu.ButtonStateControlClicked += BtnMenu_ButtonStateControlClicked;
                BtnShop.ButtonStateControlClicked += BtnShop_ButtonStateControlClicked;
                BtnHome.ButtonStateControlClicked += BtnHome_ButtonStateControlClicked;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Idempotent: after the first call only the flag check runs. All exceptions are swallowed,
        /// so a partially built control can still be cleaned up without throwing.
        /// </summary>
        public void CleanUp(bool bTimerOnly = false)
        {
            try
            {
                if (m_bCleanUpDone)
                    return;

                m_bCleanUpDone = true;
                SizeChanged -= PageHeaderTemplate_SizeChanged;
                BtnBack.ButtonStateControlClicked -= BtnBack_ButtonStateControlClicked;
                BtnClose.ButtonStateControlClicked -= BtnClose_ButtonStateControlClicked;
                BtnSearch.ButtonStateControlClicked -= BtnSearch_ButtonStateControlClicked;
                BtnMenu.ButtonStateControlClicked -= BtnMenu_ButtonStateControlClicked;
                BtnShop.ButtonStateControlClicked -= BtnShop_ButtonStateControlClicked;
                BtnHome.ButtonStateControlClicked -= BtnHome_ButtonStateControlClicked;

                // Each button gets its own CleanUp after this control has detached from its click
                // event.
                BtnBack.CleanUp();
                BtnSearch.CleanUp();
                BtnClose.CleanUp();
                BtnMenu.CleanUp();
                BtnShop.CleanUp();
                BtnHome.CleanUp();

                // Subscribers are removed one at a time from the invocation list on the main
                // thread, then the field is nulled. Any action raised before this posted work runs
                // still reaches them.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (OnActionDone != null)
                        {
                            foreach (var d in OnActionDone.GetInvocationList())
                            {
                                OnActionDone -= (d as OnActionDone);
                            }
                            OnActionDone = null;
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Re-reads both column widths from the application resources on every resize, so any
        /// change to those resource entries is picked up.
        /// </summary>
        private void PageHeaderTemplate_SizeChanged(object sender, EventArgs e)
        {
            MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
            MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
        }

        /// <summary>
        /// The placeholder is always looked up through GetResString with true.
        /// </summary>
        public void SetSearchTextDefault(string sText, bool bIsID = true)
        {
            aSearchBar.Placeholder = App.GetResString(sText, true);
        }

        /// <summary>
        /// Reuses the current caption text. Because SetHeaderElements stores only the part before
        /// '#', a previous back text is not carried over.
        /// </summary>
        public void SetHeaderElements(HeaderElementTypes ElementTypes)
        {
            SetHeaderElements(ElementTypes, PageCaption.Text);
        }

        /// <summary>
        /// Applies one full header configuration. Every call sets each part again, so nothing from
        /// an earlier flag set survives except the menu icon when neither Menu nor MenuWheel is
        /// given.
        /// </summary>
        public void SetHeaderElements(HeaderElementTypes ElementTypes, string sPageCaption = "my new caption", string sImageName = null, string sResMargin = null)
        {
            try
            {
                // HideHeader hides the whole control, but the remaining settings below are still
                // applied.
                IsVisible = !ElementTypes.HasFlag(HeaderElementTypes.HideHeader);

                // The caption may hold a back text after '#': "Orders#Back" gives caption "Orders"
                // and back text "Back", while "Orders" alone hides the back text.
                var aTexts = sPageCaption.Split('#');
                PageCaption.Text = aTexts[0];
                PageCaption.IsEnabled = false;
                PageCaption.InputTransparent = true;

                if (aTexts.Length > 1)
                {
                    PageBackText.Text = aTexts[1];
                    PageBackText.IsVisible = true;
                }
                else
                {
                    PageBackText.IsVisible = false;
                }

                if (ElementTypes.HasFlag(HeaderElementTypes.Search))
                {
                    // Uses the search button handler itself, so the header grows, Search(true) is
                    // raised and the one-shot timer starts, exactly as if the user had tapped it.
                    BtnSearch_ButtonStateControlClicked(BtnSearch);
                }
                else
                {
                    HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_Control"];
                    // Row 2 is collapsed to zero height here, and
                    // BtnSearch_ButtonStateControlClicked gives it one absolute unit when search
                    // opens.
                    RowDefinitions[2].Height = new GridLength(0);
                    aGridSearch.IsVisible = false;
                    aSearchBar.IsVisible = false;
                }

                // The back button is shown for Back, BackHome, or Search, so an open search always
                // offers a way back.
                BtnBack.IsVisible = (ElementTypes.HasFlag(HeaderElementTypes.Back) || ElementTypes.HasFlag(HeaderElementTypes.BackHome) || ElementTypes.HasFlag(HeaderElementTypes.Search));
                // BackHome swaps the back arrow for the home icon, but the press still reports
                // HeaderElementTypes.Back.
                if (ElementTypes.HasFlag(HeaderElementTypes.BackHome))
                {
                    BtnBack.SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_Home"];
                    BtnBack.SourceImageDown = (string)Application.Current.Resources["VTA_Main_Icon_Home"];
                }
                else
                {
                    BtnBack.SourceImageUp = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_IconImageArrowHeaderBack"];
                    BtnBack.SourceImageDown = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_IconImageArrowHeaderBack"];
                }

                BtnClose.IsVisible = ElementTypes.HasFlag(HeaderElementTypes.Close);

                // MenuWheel wins when both menu flags are set.
                if (ElementTypes.HasFlag(HeaderElementTypes.MenuWheel))
                {
                    BtnMenu.SourceImageUp = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_MenuWheel"];
                    BtnMenu.SourceImageDown = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_MenuWheel"];
                }
                else if (ElementTypes.HasFlag(HeaderElementTypes.Menu))
                {
                    BtnMenu.SourceImageUp = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_Menu"];
                    BtnMenu.SourceImageDown = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_Menu"];
                }

                // Resets any earlier HideBtnMenu so a hidden menu does not stay hidden across
                // calls.
                BtnMenu.Opacity = 1;
                BtnMenu.IsEnabled = true;

                // HideMenu keeps the button in the layout but transparent and disabled;
                // InvisibleMenu below removes it from view entirely.
                if (ElementTypes.HasFlag(HeaderElementTypes.HideMenu))
                {
                    HideBtnMenu();
                }

                BtnMenu.IsVisible = !ElementTypes.HasFlag(HeaderElementTypes.InvisibleMenu);

                BtnHome.IsVisible = ElementTypes.HasFlag(HeaderElementTypes.Home);
                BtnShop.IsVisible = ElementTypes.HasFlag(HeaderElementTypes.Shop);

                // "keeplast" shows the image with whatever source it already has. A null or empty
                // name hides it; any other name sets the source and, if a resource key is given,
                // the margin.
                if (sImageName == "keeplast")
                {
                    aPageImg.IsVisible = true;
                }
                else if (!string.IsNullOrEmpty(sImageName))
                {
                    aPageImg.IsVisible = true;
                    if (sResMargin != null)
                    {
                        aPageImg.Margin = (Thickness)Application.Current.Resources[sResMargin];
                    }

                    // The source is assigned only when it differs, so an unchanged image is not
                    // reloaded.
                    if (aPageImg.MySource != sImageName)
                    {
                        aPageImg.MySource = sImageName;
                    }
                }
                else
                {
                    aPageImg.IsVisible = false;
                }

                // Runs the size handler, which sets PageBackText to a run of spaces, and then
                // forces a layout pass.
                CMyGrid_SizeChanged(aGridElements, null);
                ForceLayout();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Only back, menu, home and shop take the tint; close and search keep their own colors.
        /// </summary>
        private void SetTintColor()
        {
            try
            {
                BtnBack.TintColor = TintColor;
                BtnMenu.TintColor = TintColor;
                BtnHome.TintColor = TintColor;
                BtnShop.TintColor = TintColor;

                // The lower separator blends into the header when the background is the product
                // color; otherwise it is drawn grey.
                if (BackgroundColor == App.DataProvider.ProductColor)
                {
                    aSeperatorDown.BackgroundColor = BackgroundColor;
                }
                else
                {
                    aSeperatorDown.BackgroundColor = App.GetResColor("VTA_Grey_D9");
                }

                // Status bar styling is in its own silent try, so a missing activity or window
                // does not reach App.HandleError.
                try
                {
                    Color c = BackgroundColor;
                    Android.Views.Window window = CrossCurrentActivity.Current.Activity.Window;
                    window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                    window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

                    if (BackgroundColor == App.GetResColor("VTA_White") || BackgroundColor == App.GetResColor("VTA_Grey_F5"))
                    {
                        // For white and light-grey backgrounds the whole visibility value is
                        // replaced by this flag; for any other background only this bit is cleared
                        // and other bits are kept.
                        window.DecorView.SystemUiVisibility = (StatusBarVisibility)8192;
                    }
                    else
                    {
                        window.DecorView.SystemUiVisibility &= (StatusBarVisibility)~8192;
                    }

                    // Forms color channels run from 0 to 1 and are scaled to 0–255 with
                    // truncation: A=1.0 gives 255, R=0.5 gives 127.
                    global::Android.Graphics.Color nativeColor = Android.Graphics.Color.Argb((int)(c.A * 255), (int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));
                    window.SetStatusBarColor(nativeColor);
                }
                catch {}
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        void BtnBack_ButtonStateControlClicked(object sender)
        {
            if (OnActionDone != null)
                OnActionDone(this, HeaderElementTypes.Back, null);
        }

        /// <summary>
        /// The caption itself is ignored. Any other label is pulsed to 90% and back over 30 ms each
        /// and then acts as a back press, so it raises Back after the animation finishes.
        /// </summary>
        private async void LabelTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (sender == PageCaption)
                return;

            uint nLen = 30;
            await ((CMyLabel)sender).ScaleTo(0.9, nLen);
            await ((CMyLabel)sender).ScaleTo(1, nLen);
            BtnBack_ButtonStateControlClicked(BtnBack);
        }

        void BtnClose_ButtonStateControlClicked(object sender)
        {
            if (OnActionDone != null)
                OnActionDone(this, HeaderElementTypes.Close, null);
        }

        /// <summary>
        /// Home and Shop route subscriber exceptions to App.HandleError; the back and close
        /// handlers let them propagate.
        /// </summary>
        void BtnHome_ButtonStateControlClicked(object sender)
        {
            try
            {
                if (OnActionDone != null)
                    OnActionDone(this, HeaderElementTypes.Home, null);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        void BtnShop_ButtonStateControlClicked(object sender)
        {
            try
            {
                if (OnActionDone != null)
                    OnActionDone(this, HeaderElementTypes.Shop, null);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        // Menue-Button: wie BtnMenuClicked_Clicked (PageHeaderTemplate.2) -> OnActionDone(Menu)
        void BtnMenu_ButtonStateControlClicked(object sender) => BtnMenuClicked_Clicked(sender, null);

        /// <summary>
        /// Exposes the menu button to callers, for example as an anchor for positioning.
        /// </summary>
        public VisualElement GetBtnMenu
        {
            get { return BtnMenu; }
        }

        /// <summary>
        /// Overrides the tint on the menu button only; the next TintColor change sets it back to
        /// TintColor.
        /// </summary>
        public void MenuIsOpen(bool bValue)
        {
            BtnMenu.TintColor = bValue ? App.GetResColor("VTA_Black") : App.GetResColor("VTA_Grey_99");
        }

        public void HideBtnMenu()
        {
            BtnMenu.IsEnabled = false;
            BtnMenu.Opacity = 0;
        }

        /// <summary>
        /// Unregisters its own timer on the first tick, so the timer started by opening the search
        /// fires once.
        /// </summary>
        private void OnTimerTick(int nID)
        {
            App.TimerRemoveObject(this, nID);
        }

        /// <summary>
        /// Expands the header to its search height and shows the search row, then tells subscribers
        /// the search opened.
        /// </summary>
        void BtnSearch_ButtonStateControlClicked(object sender)
        {
            try
            {
                HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_Control_WithSearch"];
                RowDefinitions[2].Height = new GridLength(1, GridUnitType.Absolute);
                aGridSearch.IsVisible = true;
                aSearchBar.IsVisible = true;

                if (OnActionDone != null)
                    OnActionDone(this, HeaderElementTypes.Search, true);

                App.TimerAddObject(this, OnTimerTick, 1, true, 1);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Raises two actions in order: first SearchText with the current text, then SearchPressed.
        /// The null check is repeated because the first handler may unsubscribe.
        /// </summary>
        private void aSearchBar_SearchButtonPressed(object sender, EventArgs e)
        {
            try
            {
                if (OnActionDone != null)
                    OnActionDone(this, HeaderElementTypes.SearchText, aSearchBar.Text);

                if (OnActionDone != null)
                    OnActionDone(this, HeaderElementTypes.SearchPressed, false);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Forwards every text change, so subscribers see each keystroke as a SearchText action.
        /// </summary>
        private void aSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (OnActionDone != null)
                    OnActionDone(this, HeaderElementTypes.SearchText, e.NewTextValue);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Mirrors the collapse done by SetHeaderElements without Search. Passing false closes the
        /// search quietly, without raising Search(false).
        /// </summary>
        public void ExternalCloseSearch(bool bInvokeHandler = true)
        {
            try
            {
                HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_Control"];
                RowDefinitions[2].Height = new GridLength(0);
                aGridSearch.IsVisible = false;
                aSearchBar.IsVisible = false;
                // The tag is set and cleared straight away, so it is null again when this returns.
                aSearchBar.MyTag = "hidekeyboard";
                aSearchBar.MyTag = null;

                if (bInvokeHandler)
                {
                    if (OnActionDone != null)
                        OnActionDone(this, HeaderElementTypes.Search, false);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Only makes the search row visible. Unlike the search button it leaves the height and row
        /// size unchanged and raises no action.
        /// </summary>
        public void ExternalOpenSearch()
        {
            try
            {
                aGridSearch.IsVisible = true;
                aSearchBar.IsVisible = true;

            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Shows the search row without resizing the header and replaces its text, then sets and
        /// clears the "clear" tag.
        /// </summary>
        public void ExternalSetSearchString(string sText)
        {
            try
            {
                aGridSearch.IsVisible = true;
                aSearchBar.IsVisible = true;
                aSearchBar.Text = sText;
                aSearchBar.MyTag = "clear";
                aSearchBar.MyTag = null;
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Reflects only the grid's visibility, so it can be true after ExternalOpenSearch even
        /// though the header kept its compact height.
        /// </summary>
        public bool IsSearchVisible()
        {
            return aGridSearch.IsVisible;
        }

        /// <summary>
        /// Called by SetHeaderElements with a null event argument; it only overwrites the back text
        /// with spaces.
        /// </summary>
        void CMyGrid_SizeChanged(object sender, EventArgs e)
        {
            PageBackText.Text = "      ";
        }

        #region Bindable-Properties

        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        /// <summary>
        /// The caption and the back text always share one text color.
        /// </summary>
        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var This = (PageHeaderTemplate)bindable;
            This.PageCaption.TextColor = This.TextColor;
            This.PageBackText.TextColor = This.TextColor;
        }

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }

        /// <summary>
        /// Any tint change also restyles the separator and the Android status bar through
        /// SetTintColor.
        /// </summary>
        private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var This = (PageHeaderTemplate)bindable;
            This.SetTintColor();
        }

        /// <summary>
        /// Set from the application resources during Initialize and again on every size change.
        /// </summary>
        public GridLength MasterGridLeftRight
        {
            get { return (GridLength)GetValue(MasterGridLeftRightProperty); }
            set { SetValue(MasterGridLeftRightProperty, value); }
        }

        public GridLength MasterGridMiddle
        {
            get { return (GridLength)GetValue(MasterGridMiddleProperty); }
            set { SetValue(MasterGridMiddleProperty, value); }
        }

        #endregion
    }
}
