/*
 * Lets the user choose a text-to-speech voice, set the speech speed with a slider and play a
 * spoken sample. The constructor and the orientation handler read the grid column widths and the
 * picker list height from application resources. OnAppearing fills the voice picker from
 * App.TTS.ListVoices, or shows a not-installed notice, and puts the stored speed on the slider.
 * The slider handlers snap values to tenths, show them as whole numbers and save the speed when a
 * drag completes. The picker's MyTag is shared state between OnAppearing and the tap and selection
 * handlers, marking a programmatic selection or a press for one event only.
 */
using System;

using VTA_UserControl;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace VTA
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public sealed partial class VTA_TTSSettingsPage : CPageBaseGrid {
        VTA_TTSSettingsPageLogic m_Logic;
        string sTextToSearch;

        /// <summary>
        /// Bindable width for the outer grid columns, read one way and zero-width by default until
        /// the constructor copies the resource value in.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_TTSSettingsPage), new GridLength(), BindingMode.OneWay);
        public GridLength MasterGridLeftRight {
            get {
                return (GridLength)GetValue(MasterGridLeftRightProperty);
            }
            set {
                SetValue(MasterGridLeftRightProperty, value);
            }
        }

        /// <summary>
        /// Middle-column counterpart of MasterGridLeftRight, refreshed from resources at the same
        /// two points.
        /// </summary>
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_TTSSettingsPage), new GridLength(), BindingMode.OneWay);
        public GridLength MasterGridMiddle {
            get {
                return (GridLength)GetValue(MasterGridMiddleProperty);
            }
            set {
                SetValue(MasterGridMiddleProperty, value);
            }
        }

        /// <summary>
        /// Label text that SetValueText produces for a speed of 1.0, compared as a string to
        /// highlight the default speed.
        /// </summary>
        string m_sDefaultValue = "";

        #region Main Class
        public VTA_TTSSettingsPage() {
            try {
                InitializeComponent();

                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
                aViewVoiceSelect_Picker.ListHeight = (double)Application.Current.Resources["PickerControl_ListHeightRequest"];
                aViewVoiceSelect_Picker.ListHeight = (double)Application.Current.Resources["PickerControl_ListHeightRequest"];
                m_Logic = new VTA_TTSSettingsPageLogic();
                // Uses the same truncate-times-ten formatting as SetValueText, so 1.0 gives "10"
                // and the string comparison there matches exactly.
                m_sDefaultValue = Math.Truncate(1.0 * 10).ToString(); 
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Finalizer path into CleanUp, which OnDisappearing also calls.
        /// </summary>
        ~VTA_TTSSettingsPage() {
            CleanUp();
        }

        public override void CleanUp() {
            // Skips the teardown when m_bCleanUpDone is already set; this class never sets the
            // flag itself.
            if (m_bCleanUpDone) return;

            m_Logic = null;

            base.CleanUp();
        }
        #endregion

        #region View Handling
        protected override void OnAppearing() {
            try {
                base.OnAppearing();

                aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
                aParent.PageHeader.TextColor = App.GetResColor("VTA_Grey_33");
                aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");


                // Registered on every appearance and removed again in OnDisappearing, so
                // appearances and disappearances must stay paired to avoid duplicate handlers.
                App.AddOrientationChangedHandler(VTA_TTSSettingsPage_OnOrientationChanged);

                App.NavigateCompleted(PageType.VTA_TTSSettingsPage);
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Back | HeaderElementTypes.HideMenu, App.DataProvider.ProductData.MetaData.sProductName);
               
                App.Tracking.TrackEvent(TrackingFlags.Tracking_TTSSettingsPage_Visited, "1");

                // The picker only gets a real list when more than one voice exists; with zero or
                // one voice it shows the not-installed text plus a description naming the primary
                // target locale in upper case.
                if (App.TTS.ListVoices.Count > 1) {
                    aViewVoiceSelect_Picker.BindingContext = App.TTS.ListVoices;
                    if (!string.IsNullOrEmpty(App.DataProvider.UserData.ProductSettingsData.TTSVoice)) {
                        // Marks the following SetItem as an initial selection, so the selection
                        // handler does not save the voice that is already stored; that handler
                        // clears the tag again.
                        aViewVoiceSelect_Picker.MyTag = "ItemInit";
                        aViewVoiceSelect_Picker.SetItem(App.DataProvider.UserData.ProductSettingsData.TTSVoice);
                    }
                    HandlePickerControlColorSetup(aViewVoiceSelect_Picker);
                } else {
                    aViewVoiceSelect_Picker.SetItem(App.GetResString("VTA_Menu_VoiceSelection_TextNotInstalled", true));
                    aViewNotInstalled_Label.Text = string.Format(App.GetResString("VTA_Menu_VoiceSelection_DescriptionNotInstalled", true), App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToUpper());
                    aViewNotInstalled.IsVisible = true;
                }

                // Slider range 0.1 to 3.0, which the value label shows as 1 to 30 because
                // SetValueText multiplies by ten.
                aSliderSpeed.Minimum = 0.1f;
                aSliderSpeed.Maximum = 3.0;
                // A negative stored speed counts as unset and falls back to 1.0; a stored 0 counts
                // as set, but the slider clamps it to the 0.1 minimum.
                if (App.DataProvider.UserData.ProductSettingsData.TTSSpeed >= 0) {
                    aSliderSpeed.Value = App.DataProvider.UserData.ProductSettingsData.TTSSpeed;
                } else {
                    aSliderSpeed.Value = 1;
                }
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }

        

        /// <summary>
        /// Removes the orientation handler before the base call and only runs CleanUp last, after
        /// base.OnDisappearing has finished.
        /// </summary>
        protected override void OnDisappearing() {
            try {
                App.RemoveOrientationChangedHandler(VTA_TTSSettingsPage_OnOrientationChanged);

                m_Logic = null;
            } catch(Exception ex) {
                App.HandleError(ex);
            }

            base.OnDisappearing();

            CleanUp();
        }
        #endregion

        #region Event Handlers

        #region Back Handling
        /// <summary>
        /// Always reports the back action as handled, because BackAction returns true.
        /// </summary>
        protected override bool AParent_VTA_BasePage_BackActionEvent() {
            return BackAction();
        }

        bool BackAction() {
            try {
                // Chooses the content selection page by the IsVBTA flag and passes the page's
                // ParamObject on unchanged.
                if (!App.DataProvider.IsVBTA) {
                    App.Navigate(PageType.VTA_ContentSelectionPage, aParent.ParamObject, false, false, false, true, true);
                }else {
                    App.Navigate(PageType.VTA_Verben_ContentSelectionPage, aParent.ParamObject, false, false, false, true, true);
                }
            } catch(Exception ex) {
                App.HandleError(ex);
            }

            // Returns true even when navigation threw, since the exception is only passed to
            // App.HandleError.
            return true;
        }

        /// <summary>
        /// Only the Back element is acted on; every other header type is ignored.
        /// </summary>
        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param) {
            try {
                switch (type) {
                    case HeaderElementTypes.Back:
                        BackAction();
                        break;
                }
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }
        #endregion

        #region Screen
        /// <summary>
        /// Re-reads the same resources as the constructor, so column widths and list height follow
        /// whatever the resources hold after the orientation change.
        /// </summary>
        void VTA_TTSSettingsPage_OnOrientationChanged(object sender, EventArgs e) {
            try {
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
                aViewVoiceSelect_Picker.ListHeight = (double)Application.Current.Resources["PickerControl_ListHeightRequest"];
                aViewVoiceSelect_Picker.ListHeight = (double)Application.Current.Resources["PickerControl_ListHeightRequest"];
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// A tap on the voice area closes the open list unless MyTag is "PickerPressed"; the tag is
        /// cleared after every tap, so that marker affects one tap only.
        /// </summary>
        void TapGestureRecognizer_Tapped(object sender, EventArgs e) {
            if (sender == aViewVoiceSelect) {
                if((string)aViewVoiceSelect_Picker.MyTag != "PickerPressed")
                    aViewVoiceSelect_Picker.CloseListView();
            }
            aViewVoiceSelect_Picker.MyTag = null;
        }

        /// <summary>
        /// Applied only when a voice list exists; the not-installed case keeps the picker's own
        /// colours.
        /// </summary>
        void HandlePickerControlColorSetup(PickerControl aPicker) {
            try {
                aPicker.TextColorTitle = App.GetResColor("VTA_White");
                aPicker.TextColorItems = App.GetResColor("VTA_White");
                aPicker.IconTintColor = App.GetResColor("VTA_White");
                aPicker.BackgroundColor = App.GetResColor("VTA_Himmel");
                aPicker.BorderColor = App.GetResColor("VTA_Himmel");
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }
        #endregion

        #region VoiceSelect
        void aViewVoiceSelect_PickerControlStateChanged(object sender, bool bIsOpen) {
        }

        void aViewVoiceSelect_PickerControlSelectionChanged(object sender, object aItem) {
            try {
                // Saves only real user choices: both arguments must be non-null and the "ItemInit"
                // marker absent. The item is cast to string, so a non-string item throws and goes
                // to App.HandleError.
                if(sender != null && aItem != null && (string)aViewVoiceSelect_Picker.MyTag != "ItemInit") {
                    App.DataProvider.UserData.ProductSettingsData.TTSVoice = (string)aItem;
                    App.DataProvider.UserData.SaveProductSettingsData();
                }
                // Cleared after every selection, so only the first selection after initialisation
                // is skipped.
                aViewVoiceSelect_Picker.MyTag = null;
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }
        #endregion

        #region Speed
        /// <summary>
        /// Shows the speed times ten, truncated: 1.5 becomes "15". When the text equals
        /// m_sDefaultValue ("10") it uses the highlight colour and the resource font style,
        /// otherwise black and the SR style.
        /// </summary>
        void SetValueText(double aValue) {
            try {
                aSliderSpeedValue.Text = Math.Truncate(aValue * 10).ToString();
                aSliderSpeedValue.TextColor = m_sDefaultValue == aSliderSpeedValue.Text ? App.GetResColor("VTA_Himmel") : App.GetResColor("VTA_Black");
                // The resource value is converted through int so both branches of the conditional
                // have the same type before the cast back to the enum.
                aSliderSpeedValue.MyFontStyle = (CMyLabelFontSizesStyles)(m_sDefaultValue == aSliderSpeedValue.Text ? (int)(CMyLabelFontSizesStyles)Application.Current.Resources["VTA_TTSSettingsPage_aSliderSpeedValue_FontStyle"] : (int)CMyLabelFontSizesStyles.SR);
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }

        void SliderValueChanged(object sender, ValueChangedEventArgs e) {
            try {
                // Fraction of the value in tenths. For 1.47, 14.7 % 1 is about 0.7, which is at
                // least 0.5, so the base becomes 14.7 + 1 − 0.7 = 15. For 1.42 the fraction is
                // 0.2, so the base becomes 14.
                double dFloatValue = aSliderSpeed.Value * 10 % 1;
                double dRoundingBasePortion;
                if(dFloatValue < 0.5)
                    dRoundingBasePortion = aSliderSpeed.Value * 10 - dFloatValue;
                else
                    dRoundingBasePortion = aSliderSpeed.Value * 10 + 1 - dFloatValue;
                // Rounding to one decimal before SetValueText removes floating-point residue such
                // as 14.9999/10, which would otherwise truncate to "14" instead of "15".
                SetValueText(Math.Round((dRoundingBasePortion / 10), 1));
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Snaps the slider to the nearest tenth, saves that value and then refreshes the label;
        /// the label is only updated live through SliderValueChanged.
        /// </summary>
        void SliderDragCompleted(object sender, EventArgs e) {
            try {
                double dFloatValue = aSliderSpeed.Value * 10 % 1;
                // Exact tenths skip the snap, so Value is only reassigned when it actually
                // changes.
                if(dFloatValue != 0) { // If value has a rest, calculate one value up or down and set that
                    double dRoundingBase; 
                    if (dFloatValue < 0.5)
                        dRoundingBase = aSliderSpeed.Value * 10 - dFloatValue;
                    else
                        dRoundingBase = aSliderSpeed.Value * 10 + 1 - dFloatValue;
                    // Setting Value here raises ValueChanged again, so SliderValueChanged also
                    // runs with the snapped value.
                    aSliderSpeed.Value = Math.Round(dRoundingBase / 10, 1);
                }
                
                // The saved speed is the snapped value, for example 1.5 after a drag that ended at
                // 1.47.
                App.DataProvider.UserData.ProductSettingsData.TTSSpeed = aSliderSpeed.Value;
                App.DataProvider.UserData.SaveProductSettingsData();

                SetValueText(Math.Round((aSliderSpeed.Value), 1));
            } catch(Exception ex) {
                App.HandleError(ex);
            }
        }
        #endregion

        /// <summary>
        /// Picks a random item and speaks its target text when the current target language equals
        /// the primary target locale, ignoring case, and its source text otherwise, using the
        /// stored voice. Nothing is spoken when no item is found.
        /// </summary>
        void ABtnPlaySample_ButtonStateControlClicked(object sender) {
            try {

                CProductItemsListObj aItemsListObj = null;

                if (!App.DataProvider.IsVBTA) {

                    // Get random item from the first unit list
                    if (App.DataProvider.ProductData.NewUnitList != null && App.DataProvider.ProductData.NewUnitList.Count > 0) {
                        // Only the first unit list is sampled. An entry whose exact type is CUnit
                        // leads to a second random pick among its items; any other entry,
                        // including a CUnit subclass, is cast straight to CProductItemsListObj.
                        if (App.DataProvider.ProductData.NewUnitList[0].Items != null && App.DataProvider.ProductData.NewUnitList[0].Items.Count > 0) {

                            int iIndex = App.Random.Next(App.DataProvider.ProductData.NewUnitList[0].Items.Count);
                            Object aObj = App.DataProvider.ProductData.NewUnitList[0].Items[iIndex];
                            if (aObj.GetType() == typeof(CUnit)) {
                                if (((CUnit)aObj).Items != null && ((CUnit)aObj).Items.Count > 0) {
                                    iIndex = App.Random.Next(((CUnit)aObj).Items.Count);
                                    aItemsListObj = (CProductItemsListObj)((CUnit)aObj).Items[iIndex];
                                }
                            } else {
                                aItemsListObj = (CProductItemsListObj)aObj;
                            }


                            if (aItemsListObj != null) {
                                string sTextToSpeak = "";
                                // The word fields hold DataPool indices as strings; int.Parse
                                // throws on a non-numeric value, which ends in App.HandleError.
                                // Only the first correct answer is used.
                                if (App.DataProvider.CurrentLangTargetID.ToLower() == App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower()) {
                                    sTextToSpeak = App.DataProvider.DataPool[int.Parse(aItemsListObj.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText;
                                } else {
                                    sTextToSpeak = App.DataProvider.DataPool[int.Parse(aItemsListObj.m_Source.sWord.sWordOrStimulus)].sText;
                                }

                                App.TTS.Speak(sTextToSpeak, App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1, 0.5f, 1.0f);
                            }

                        }
                    }

                } else {
                    // Get Item from vtaCurrent file
                    var aItemDB = App.VBTA.DBQueryItems($"select * from Items", App.VBTA.DBPath());
                    // Each row's DATA is Base64 of UTF-8 JSON; a random row is decoded and
                    // deserialised, and invalid Base64 throws into App.HandleError.
                    if (aItemDB != null && aItemDB.Count > 0) {
                        byte[] aItemByte = Convert.FromBase64String(aItemDB[App.Random.Next(aItemDB.Count)].DATA);
                        string aItemString = System.Text.Encoding.UTF8.GetString(aItemByte, 0, aItemByte.Length);
                        if (!string.IsNullOrEmpty(aItemString)) {
                            aItemsListObj = Newtonsoft.Json.JsonConvert.DeserializeObject<CProductItemsListObj>(aItemString);
                        }
                    }

                    if (aItemsListObj != null) {
                        string sTextToSpeak = "";
                        if (App.DataProvider.CurrentLangTargetID.ToLower() == App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower()) {
                            // Items read from the database carry their text directly, so no
                            // DataPool lookup is needed here.
                            sTextToSpeak = aItemsListObj.m_Target.m_CorrectAnswers[0].sText;
                        } else {
                            sTextToSpeak = aItemsListObj.m_Source.sWord.sText;
                        }

                        App.TTS.Speak(sTextToSpeak, App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1, 0.5f, 1.0f);
                    }
                }
            } catch(Exception ex) {
                App.HandleError(ex);
            }

        }
        #endregion
    }
}
