/*
 * Builds a slide-in side menu whose visibility is encoded in TranslationX, with 0 meaning open and
 * 3000 meaning pushed off screen. The constructor hooks into package-loaded notifications, which
 * show or collapse the language picker. MenuSowHide syncs the toggles and pickers with the stored
 * product settings on first show per product, then animates the menu's size. SetMenuMode picks
 * which of three panels is visible. Button and switch handlers either navigate, persist settings
 * through App.DataProvider.UserData, or raise this control's events so the hosting page can react.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using VTA;

namespace VTA_UserControl
{
	public partial class MenuControl : CMyGrid
	{
        /// <summary>
        /// Raised after the menu closes from a backdrop tap, after a language picker click, after
        /// the order switch changes, and after a user-words button closes the menu; each is cleared
        /// in the finalizer.
        /// </summary>
        public event MenuControlStateChanged MenuControlStateChanged;
        public event MenuControlLanguageToggled MenuControlLanguageToggled;
        public event MenuControlOrderToggled MenuControlOrderToggled;
        public event MenuControlUserWordsSelected MenuControlUserWordsSelected;

        /// <summary>
        /// Guards MenuSowHide so an animation already running is not restarted; a call made while
        /// it is true skips the animated block and leaves the position unchanged.
        /// </summary>
        private bool m_bAnimating = false;
        /// <summary>
        /// Compared with the current product ID on show; while they differ, MenuSowHide reloads
        /// switches and language pickers from the stored settings and then records the new ID here.
        /// </summary>
        private string m_sPIDInitialized = "0123456789";
        /// <summary>
        /// When false, MenuSowHide only sets TranslationX directly and does not animate the size.
        /// </summary>
        private bool m_bAnimateMenu = true;

        /// <summary>
        /// Resetting to the initial value makes the next MenuSowHide(true) reload the settings UI,
        /// provided the current product ID differs from this value.
        /// </summary>
        public void ResetProductID()
        {
            m_sPIDInitialized = "0123456789";
        }

        public MenuControl()
		{
            try
            {
                // Must run before the handlers below, because they touch named XAML elements such
                // as aMenuSettings and aLangPicker1.
                InitializeComponent();

                // Both subscriptions are removed again in the finalizer; any failure here is
                // passed to App.HandleError rather than thrown.
                App.AddOrientationChangedHandler(VTA_Menu_OnOrientationChanged);
                App.DataProvider.DataProviderNewPackageLoaded += DataProvider_DataProviderNewPackageLoaded;
            }
            catch (Exception except)
            {
                App.HandleError(except);
            }
        }

        ~MenuControl()
        {
            try
            {                
                // Unsubscribes from the app-wide sources first so they stop calling into this
                // instance.
                App.RemoveOrientationChangedHandler(VTA_Menu_OnOrientationChanged);
                App.DataProvider.DataProviderNewPackageLoaded -= DataProvider_DataProviderNewPackageLoaded;
                // Event cleanup is posted to the UI thread, which is where the events are raised;
                // each subscriber is removed one by one, then the field is nulled, and any error
                // is ignored.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (MenuControlStateChanged != null)
                        {
                            foreach (Delegate d in MenuControlStateChanged.GetInvocationList())
                                MenuControlStateChanged -= (MenuControlStateChanged)d;
                            MenuControlStateChanged = null;
                        }

                        if (MenuControlLanguageToggled != null)
                        {
                            foreach (Delegate d in MenuControlLanguageToggled.GetInvocationList())
                                MenuControlLanguageToggled -= (MenuControlLanguageToggled)d;
                            MenuControlLanguageToggled = null;
                        }

                        if (MenuControlOrderToggled != null)
                        {
                            foreach (Delegate d in MenuControlOrderToggled.GetInvocationList())
                                MenuControlOrderToggled -= (MenuControlOrderToggled)d;
                            MenuControlOrderToggled = null;
                        }

                        if (MenuControlUserWordsSelected != null)
                        {
                            foreach (Delegate d in MenuControlUserWordsSelected.GetInvocationList())
                                MenuControlUserWordsSelected -= (MenuControlUserWordsSelected)d;
                            MenuControlUserWordsSelected = null;
                        }
                    }
                    catch
                    {
                        // do nothing
                    }
                });
            }
            catch (Exception except)
            {
                App.HandleError(except);
            }
        }        

        /// <summary>
        /// Registered in the constructor and removed in the finalizer; it takes no action on
        /// orientation changes.
        /// </summary>
        private void VTA_Menu_OnOrientationChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Adds or removes a separator and a restore button below the start-page items in
        /// aMenuContent. The removal side assumes the button was added by the add side, since it
        /// casts child index 13 to ButtonStateControl.
        /// </summary>
        public void AddRemoveMenuRestoreButton(bool bAdd, ButtonStateControlClicked aHandler)
        {
            try
            {
                // All grid changes are posted to the UI thread, so the call returns before the
                // rows exist; errors inside are swallowed silently.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // With 12 as the reference index, the separator goes in grid row 11 and
                        // the button in row 12, and the appended children land at child indices 12
                        // and 13 when exactly 12 children exist.
                        int nMenuRow = 12;


                        if (bAdd)
                        {
                            // A count above 12 means the pair is already present, so a second add
                            // does nothing.
                            if (aMenuContent.Children.Count <= nMenuRow)
                            {
                                CMyStackLayout aMenuSeperator = new CMyStackLayout() { HeightRequest = 1, Orientation = StackOrientation.Vertical, BackgroundColor = App.GetResColor("VTA_Grey_D9"), Margin = (Thickness)Application.Current.Resources["VTA_aMenu_Seperator_Margin"] };
                                aMenuSeperator.SetValue(Grid.RowProperty, nMenuRow - 1);


                                ButtonStateControl aButtonDummy = new ButtonStateControl() { TextFromID = true, Text = "VTA_ShopPage_BtnRestore", VerticalOptions = LayoutOptions.Center, TextHorzOptions = TextAlignment.Start, LineBreakMode = LineBreakMode.NoWrap, TextColorUp = App.GetResColor("VTA_Menu_Text"), TextColorDown = App.GetResColor("VTA_Menu_Text"), ForegroundColor = App.GetResColor("VTA_Menu_Text"), MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_aMenu_FontStyle"] };
                                aButtonDummy.SetValue(Grid.RowProperty, nMenuRow - 1 + 1);
                                aButtonDummy.ButtonStateControlClicked += aHandler;


                                // Two rows are appended only when fewer than 13 definitions exist:
                                // a 1-unit row for the separator and a menu-height row for the
                                // button.
                                if (aMenuContent.RowDefinitions.Count < nMenuRow + 1)
                                {
                                    aMenuContent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1) });
                                    aMenuContent.RowDefinitions.Add(new RowDefinition() { Height = (GridLength)Application.Current.Resources["VTA_Menu_RowHeight"] });
                                }

                                
                                aMenuContent.Children.Add(aMenuSeperator);
                                aMenuContent.Children.Add(aButtonDummy);
                            }
                        }
                        else
                        {
                            if(aMenuContent != null)
                            {
                                // Removes child 13 (the button, after detaching aHandler) and then
                                // child 12 (the separator); the order matters because removing 12
                                // first would shift the button down to index 12.
                                if (aMenuContent.Children.Count > nMenuRow)
                                {                                    
                                    ((ButtonStateControl)aMenuContent.Children[nMenuRow + 1]).ButtonStateControlClicked -= aHandler;
                                    View VDummy = aMenuContent.Children[nMenuRow + 1];
                                    aMenuContent.Children.RemoveAt(nMenuRow + 1);
                                    VDummy = null;
                                    aMenuContent.Children.RemoveAt(nMenuRow);

                                    // Trims row definitions until only 11 remain; for example, 13
                                    // rows drop to 11.
                                    while (aMenuContent.RowDefinitions.Count > nMenuRow - 1)
                                    {
                                        aMenuContent.RowDefinitions.RemoveAt(aMenuContent.RowDefinitions.Count - 1);
                                    }
                                }
                            }                            
                        }
                    }
                    catch
                    {
                        // do nothing
                    }
                });
            }
            catch (Exception except)
            {
                App.HandleError(except);
            } 
        }


        /// <summary>
        /// Runs on the UI thread for each loaded package; the language section is collapsed or
        /// opened based on how many language pairs the product has.
        /// </summary>
        private void DataProvider_DataProviderNewPackageLoaded(string sProductID)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // With zero or one language pair there is nothing to choose, so rows 0
                    // (picker) and 1 (separator) are set to zero height and both views are hidden.
                    if (App.DataProvider.ProductLangList.LangList.Count < 2)
                    {
                        // Collaps MenuSettings - Language
                        aMenuSettings.RowDefinitions[0].Height = new GridLength(0);
                        aMenuSettings.RowDefinitions[1].Height = new GridLength(0);

                        // MenuSettings - Language
                        aLangPickerStack.IsVisible = false;

                        // Seperator - Language
                        aLangPickerSeperator.IsVisible = false;
                    }
                    else
                    {
                        // open MenuSettings - Language
                        aMenuSettings.RowDefinitions[0].Height = (GridLength)Application.Current.Resources["VTA_MenuSettings_RowHeight"];
                        // Row 1 holds the 1-unit separator line, while row 0 takes the standard
                        // settings row height.
                        aMenuSettings.RowDefinitions[1].Height = new GridLength(1);

                        // MenuSettings - Language
                        aLangPickerStack.IsVisible = true;

                        // Seperator - Language
                        aLangPickerSeperator.IsVisible = true;

                        // Only the first two pairs are shown; a pair with IDs "de" and "en"
                        // displays as "DE - EN".
                        aLangPicker1.Text = App.DataProvider.ProductLangList.LangList[0].LangID_Source.ToUpper() + " - " + App.DataProvider.ProductLangList.LangList[0].LangID_Target.ToUpper();
                        aLangPicker2.Text = App.DataProvider.ProductLangList.LangList[1].LangID_Source.ToUpper() + " - " + App.DataProvider.ProductLangList.LangList[1].LangID_Target.ToUpper();
                    }

                    // Forces aMenu to re-measure so the changed row heights take effect.
                    aMenu.ForceLayout();
                }
                catch (Exception except)
                {
                    App.HandleError(except);
                }
            });
        }



        /// <summary>
        /// Shows or hides the menu and completes only after the animation and the polling loops
        /// finish, so callers that await it can rely on the final state.
        /// </summary>
        public async Task MenuSowHide(bool bShow)
        {
            try
            {
                // Open means TranslationX is exactly 0, so showing an open menu or hiding a closed
                // one returns at once.
                if(bShow && this.TranslationX == 0)
                {
                    // already opend
                    return;
                }

                if(!bShow && this.TranslationX != 0)
                {
                    //already closed
                    return;
                }


                // Loads the stored per-product settings into the UI only on the first show after a
                // product change, and only when a package is loaded.
                if (bShow && App.DataProvider.PackageLoaded && m_sPIDInitialized != App.DataProvider.CurrentProductID)
                {
                    m_sPIDInitialized = App.DataProvider.CurrentProductID;
                    aToggleOrder.IsOn = App.DataProvider.UserData.ProductSettingsData.bRandomTrainingOrder;
                    aToggleWithGapExec.IsOn = App.DataProvider.UserData.ProductSettingsData.bWithGapExec;
                    aToggleAudioOff.IsOn = App.DataProvider.UserData.ProductSettingsData.bExecAudioOn;

                    // A negative stored index means no choice was made yet, so it is replaced with
                    // the package's primary language index before the pickers are styled.
                    if (App.DataProvider.UserData.ProductSettingsData.nLangIdx < 0) App.DataProvider.UserData.ProductSettingsData.nLangIdx = App.DataProvider.PackageMetaData.GetPrimaryLanguageIndex();
                    // The picker whose index matches the stored one is styled Primary and the
                    // other Secondary; raw text is used instead of a resource ID, with square
                    // corners.
                    aLangPicker1.ButtonType = App.DataProvider.UserData.ProductSettingsData.nLangIdx == 0 ? ButtonStateControl_ButtonTypes.Primary : ButtonStateControl_ButtonTypes.Secondary;
                    aLangPicker1.TextFromID = false;
                    aLangPicker1.FrameRadius = 0.0f;
                    aLangPicker2.ButtonType = App.DataProvider.UserData.ProductSettingsData.nLangIdx == 1 ? ButtonStateControl_ButtonTypes.Primary : ButtonStateControl_ButtonTypes.Secondary;
                    aLangPicker2.TextFromID = false;
                    aLangPicker2.FrameRadius = 0.0f;
                }


                if (m_bAnimateMenu)
                {                    
                    if (!m_bAnimating)
                    {
                        m_bAnimating = true;
                        bool bWait = true;
                        // The current size is captured before any change and serves as the
                        // full-size target for the animation.
                        double aH = aMenu.Height;
                        double aW = aMenu.Width;
                        
                        if (bShow)
                        {
                            // Shrinks the menu to zero and polls every millisecond until the
                            // layout reports zero width, so it does not flash at full size when
                            // moved on screen.
                            aMenu.HeightRequest = 0;
                            aMenu.WidthRequest = 0;
                            while (aMenu.Width > 0)
                            {
                                await Task.Delay(1);
                            }
         
                            TranslationX = 0;
                            // Runs from 0 to 1 every 16 ms over 250 ms, linearly; at val 0.5 a
                            // 300-wide menu is requested at 150. The finished callback clears
                            // bWait so the loop below can end.
                            aMenu.Animate("In", (val) =>
                            {
                                aMenu.HeightRequest = aH * val;
                                aMenu.WidthRequest = aW * val;                                
                            },0, 1, 16, 250, Easing.Linear, (v, t) => { bWait = false; }, null);

                            while (bWait)
                            {
                                await Task.Delay(1);
                            }
                        }
                        else
                        {
                            // Reverse animation from 1 to 0; the menu stays on screen until it has
                            // shrunk.
                            aMenu.Animate("Out", (val) =>
                            {
                                aMenu.HeightRequest = aH * val;
                                aMenu.WidthRequest = aW * val;
                            }, 1, 0, 16, 250, Easing.Linear, (v, t) => { bWait = false; }, null);

                            while (bWait)
                            {
                                await Task.Delay(1);
                            }
                            // After shrinking, the menu is moved off screen and its size requests
                            // are restored, so the next show captures the full size again.
                            TranslationX = 3000;
                            aMenu.HeightRequest = aH;
                            aMenu.WidthRequest = aW;
                        }

                        // Cleared only after an animation completes, so it stays set if an
                        // exception escapes the block above.
                        m_bAnimating = false;
                    }
                }
                else
                {
                    TranslationX = (bShow) ? 0: 3000;
                }
                                

                // Replays each switch's visual state from its IsOn value, which may have just been
                // set from stored settings.
                if (bShow)
                {
                    aToggleOrder.Animate(aToggleOrder.IsOn);
                    aToggleWithGapExec.Animate(aToggleWithGapExec.IsOn);
                    aToggleAudioOff.Animate(aToggleAudioOff.IsOn);
                }                          
            }
            catch (Exception except)
            {
                App.HandleError(except);
            }
        }

        /// <summary>
        /// True only when TranslationX is exactly 0, the same test MenuSowHide uses.
        /// </summary>
        public bool IsMenuOpen
        {
            get { return this.TranslationX == 0; }
        }

        /// <summary>
        /// Shows exactly one of the three panels for a known mode; a value matching none of the
        /// modes hides all three.
        /// </summary>
        public void SetMenuMode(int nMode)
        {
            aMenuContent.IsVisible = (nMode == MenuModes.Startpage);
            aMenuSettings.IsVisible = (nMode == MenuModes.SelectContent);
            aMenuUserWords.IsVisible = (nMode == MenuModes.UserWords);

            // On the start page, aBQVZ and its separator are hidden and content row 10 is
            // collapsed to zero.
            if(nMode == MenuModes.Startpage)
            {
                aBQVZSeperator.IsVisible = false;
                aBQVZ.IsVisible = false;
                aMenuContent.RowDefinitions[10].Height = 0;
            }
            else if(nMode == MenuModes.SelectContent)
            {
                // The gap-exercise switch, its label and its separator are hidden, and settings
                // row 4 is collapsed, when IsVBTA is true.
                aWithGapExec.IsVisible = !App.DataProvider.IsVBTA;
                aWithGapExecSeperator.IsVisible = !App.DataProvider.IsVBTA;
                aToggleWithGapExec.IsVisible = !App.DataProvider.IsVBTA;
                aMenuSettings.RowDefinitions[4].Height = (App.DataProvider.IsVBTA) ? 0 : (GridLength)Application.Current.Resources["VTA_MenuSettings_RowHeight"];


                // The package-level aBQVZ entry and settings row 8 appear only when the product
                // metadata has a non-empty sBQVZ value.
                aBQVZPackageSeperator.IsVisible = !string.IsNullOrEmpty(App.DataProvider.ProductData.MetaData.sBQVZ);
                aBQVZPackage.IsVisible = !string.IsNullOrEmpty(App.DataProvider.ProductData.MetaData.sBQVZ);
                aMenuSettings.RowDefinitions[8].Height = (string.IsNullOrEmpty(App.DataProvider.ProductData.MetaData.sBQVZ)) ? 0 : (GridLength)Application.Current.Resources["VTA_MenuSettings_RowHeight"];
            }
        }

        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Reacts only when the control itself was tapped, not a child, then closes the menu
            // and notifies listeners after the animation finishes.
            if (sender == this)
            {
                App.DebugOut(this, "aMenu: Width: " + aMenu.Width);
                await MenuSowHide(false);
                MenuControlStateChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Dispatches menu button clicks. Some branches navigate immediately, some keep the menu
        /// open, and the rest fall through to close the menu and open VTA_WebPage with a start
        /// command.
        /// </summary>
        private async void ButtonStateControlClicked(object sender)
        {
            try
            {
                CNaviParamsObj aParams = new CNaviParamsObj();

                // The shop is matched by comparing the button's plain text with the two localized
                // captions, and this check runs before the identity checks below.
                if (((ButtonStateControl)sender).PlainText == App.GetResString("VTA_caption_shop", true) || ((ButtonStateControl)sender).PlainText == App.GetResString("VTA_caption_shopVPP", true))
                {
                    await MenuSowHide(false);
                    App.Navigate(PageType.VTA_ShopFilterPage, aParams, true, false, false, false, true);
                    return;
                }
                else if (sender == aService)
                {
                    // Service and TTS settings navigate without closing the menu first.
                    App.Navigate(PageType.VTA_ServicePage, aParams, true, false, false, false, true);
                    return;
                }
                else if (sender == aBQVZ)
                {
                    // aBQVZ always requests the global variant by adding "_global" to its caption.
                    aParams.sStartCommand = ((ButtonStateControl)sender).PlainText + "_global";
                }
                else if (sender == aBQVZPackage)
                {
                    aParams.sStartCommand = ((ButtonStateControl)sender).PlainText;

                    // The package aBQVZ entry adds "_global" only when the web page is already the
                    // current page.
                    if (App.NaviHelper.CurPageType == PageType.VTA_WebPage)
                    {
                        aParams.sStartCommand += "_global";
                    }                        
                }
                else if (sender == aLangPicker1 || sender == aLangPicker2)
                {
                    // aLangPicker1 maps to index 0 and aLangPicker2 to index 1; the language is
                    // switched, then the choice is saved to product settings.
                    int nLangIdx = (sender == aLangPicker1) ? 0 : 1;
                    App.DataProvider.ToggleProductLanguage(nLangIdx);

                    App.DataProvider.UserData.ProductSettingsData.nLangIdx = nLangIdx;
                    App.DataProvider.UserData.SaveProductSettingsData();

                    // set button state
                    aLangPicker1.ButtonType = ButtonStateControl_ButtonTypes.Secondary;
                    // Both pickers are reset to Secondary before the clicked one is made Primary,
                    // so exactly one is highlighted.
                    aLangPicker2.ButtonType = ButtonStateControl_ButtonTypes.Secondary;
                    ((ButtonStateControl)sender).ButtonType = ButtonStateControl_ButtonTypes.Primary;
                    aLangPicker1.TextFromID = false;
                    aLangPicker1.FrameRadius = 0.0f;
                    aLangPicker2.TextFromID = false;
                    aLangPicker2.FrameRadius = 0.0f;

                    MenuControlLanguageToggled?.Invoke(this);
                    // Tracks the target language ID of the chosen pair; the menu stays open after
                    // a language change.
                    App.Tracking.TrackEvent(TrackingFlags.Tracking_LanguageToggled, App.DataProvider.ProductLangList.LangList[nLangIdx].LangID_Target);
                    return;
                }
                else if (sender == aImportData || sender == aSaveTemplateFile || sender == aUserWordsHelp)
                {
                    await MenuSowHide(false);
                    // Closes the menu, then passes the button's Text (not PlainText) to
                    // subscribers, who decide which user-words action to run.
                    MenuControlUserWordsSelected?.Invoke(this, ((ButtonStateControl)sender).Text);
                    return;
                }
                else if (sender == aTTS)
                {
                    App.Navigate(PageType.VTA_TTSSettingsPage, aParams, true, false, false, false, true);
                    return;
                }
                else
                {
                    // Any other button uses its plain text as the start command for the web page.
                    aParams.sStartCommand = ((ButtonStateControl)sender).PlainText;
                }


                await MenuSowHide(false);

                App.Navigate(PageType.VTA_WebPage, aParams, true, false, false, false, true);
            }
            catch (Exception except)
            {
                App.HandleError(except);
            }
        }

        // -----------
        // SWITCHES
        // -----------
        private void AToggle_ToggleSwitchControlToggled(object sender, bool bOn)
        {
            try
            {
                // Each switch writes its flag into product settings and saves immediately, then
                // records a tracking event; only the order switch also raises an event for
                // listeners.
                if (sender == aToggleOrder)
                {
                    App.DataProvider.UserData.ProductSettingsData.bRandomTrainingOrder = bOn;
                    App.DataProvider.UserData.SaveProductSettingsData();
                    MenuControlOrderToggled?.Invoke(this);

                    App.Tracking.TrackEvent(TrackingFlags.Tracking_TrainingOrderToggled, bOn ? "random" : "sequential");
                }
                else if (sender == aToggleWithGapExec)
                {
                    App.DataProvider.UserData.ProductSettingsData.bWithGapExec = bOn;
                    App.DataProvider.UserData.SaveProductSettingsData();

                    App.Tracking.TrackEvent(TrackingFlags.Tracking_GapExecToggled, bOn ? "on" : "off");
                }
                else if (sender == aToggleAudioOff)
                {
                    // The aToggleAudioOff switch stores its state in bExecAudioOn, matching how
                    // MenuSowHide loads it back into the switch.
                    App.DataProvider.UserData.ProductSettingsData.bExecAudioOn = bOn;
                    App.DataProvider.UserData.SaveProductSettingsData();

                    App.Tracking.TrackEvent(TrackingFlags.Tracking_ExecAudioToggled, bOn ? "on" : "off");
                }
            }
            catch (Exception except)
            {
                App.HandleError(except);
            }
        }


    }
}
