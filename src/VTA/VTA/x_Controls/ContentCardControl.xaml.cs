/*
 * Button taps on this content card go through one handler that compares the sender with the card's
 * named buttons. Audio buttons play a clip from the zip when the card data names one, and the back
 * face can fall back to text-to-speech. Both audio buttons and opening the context panel log a
 * tracking event keyed by page type and item ID. The context button expands or collapses an info
 * panel, keeping its open state as "0" or "1" in MyTag. The image buttons open a picture-capture
 * control and move the current face off-screen.
 */
using System;
using VTA;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Application = Xamarin.Forms.Application;
using String = System.String;

namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContentCardControl : CMyGrid
    {
        /// <summary>
        /// Shared Clicked handler: the branch is picked by reference comparison with sender, so a
        /// sender matching none of the buttons does nothing.
        /// </summary>
        private async void aBtn_Clicked(object sender, EventArgs e)
        {
            // Exceptions from any branch are passed to App.HandleError rather than escaping this
            // async void handler.
            try
            {
                if (sender == this.aBtnAudio)
                {
                    // A recorded clip takes precedence over speech synthesis, and TranslationPlain
                    // goes with it as the third argument.
                    if (!String.IsNullOrEmpty(this.m_Data.Audio))
                    {
                        VTA.App.DataProvider.PlayAudio(this.m_Data.Audio, VTA.DataProviderPlayAudioFlags.FromZip, this.m_Data.TranslationPlain);
                    }
                    else
                    {
                        String sLangTarget = "";
                        // Dictionary cards read the target language from the dictionary's selected
                        // LangIndex, while other cards use the current target ID.
                        if (this.IsDict)
                        {
                            sLangTarget = VTA.App.DataProvider.ProductLangList.LangList[VTA.App.DataProvider.DictLogicData.LangIndex].LangID_Target.ToLower();
                        }
                        else
                        {
                            sLangTarget = VTA.App.DataProvider.CurrentLangTargetID.ToLower();
                        }

                        // Both sides are lowercased, so a target "DE" and a primary locale "de"
                        // match and TranslationPlain is spoken, while any other target speaks
                        // WordPlain.
                        if (sLangTarget == VTA.App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower())
                        {
                            VTA.App.TTS.Speak(this.m_Data.TranslationPlain, VTA.App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1f, 0.5f, 1f);
                        }
                        else
                        {
                            VTA.App.TTS.Speak(this.m_Data.WordPlain, VTA.App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1f, 0.5f, 1f);
                        }
                    }

                    // Detail string is e.g. "ExecPage#" plus the item ID, and every page other
                    // than the exec page is labelled "DictPage".
                    VTA.App.Tracking.TrackEvent(VTA.TrackingFlags.Tracking_AudioButtonExecClicked,
                                                ((VTA.App.NaviHelper.CurPageType == VTA.PageType.VTA_ExecPage) ? "ExecPage" : "DictPage") + "#" + this.m_sItemID);
                }
                else if (sender == this.aBtnAudio_Front)
                {
                    // The front button has no speech fallback, so it plays only when AudioSource
                    // is set, yet the tracking event below fires either way.
                    if (!String.IsNullOrEmpty(this.m_Data.AudioSource))
                    {
                        VTA.App.DataProvider.PlayAudio(this.m_Data.AudioSource, VTA.DataProviderPlayAudioFlags.FromZip, this.m_Data.WordPlain);
                    }

                    VTA.App.Tracking.TrackEvent(VTA.TrackingFlags.Tracking_AudioButtonExecClicked,
                                                ((VTA.App.NaviHelper.CurPageType == VTA.PageType.VTA_ExecPage) ? "ExecPage" : "DictPage") + "#" + this.m_sItemID);
                }
                else if (sender == this.aBtnContext)
                {
                    // "0" means the panel is collapsed, so this branch expands it.
                    if (this.aBtnContext.MyTag.ToString() == "0")
                    {
                        // The target height comes from aGridContextInfoTextFake, plus 20 when that
                        // grid sits at or below the button, e.g. height 120 becomes 140.
                        double dTargetHeight = this.aGridContextInfoTextFake.Height;
                        if (this.aGridContextInfoTextFake.Y >= this.aBtnContext.Y)
                        {
                            dTargetHeight += 20d;
                        }

                        this.aBtnContext.SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_ExtentedInfoFilled"];
                        this.aBtnAudio.FadeTo(0d, 400u, Easing.Linear);
                        this.aBtnAudio.InputTransparent = true;

                        // HeightRequest drives the expand: the animation runs it from 0 to the
                        // target over 400 ms in 16 ms steps, and the 0 set just after starting
                        // keeps the panel collapsed until the first step.
                        this.aGridContextInfoText.HeightRequest = -1d;
                        this.aGridContextInfoText.Animate("In", input => this.aGridContextInfoText.HeightRequest = input, 0d, dTargetHeight, 16u, 400u, Easing.Linear);
                        this.aGridContextInfoText.HeightRequest = 0d;

                        this.aBtnContext.MyTag = "1";
                        this.aBtnContext.TintColor = VTA.App.GetResColor("VTA_White");

                        // The expanded card is scrolled so its end shows.
                        if (this.Parent != null && this.Parent is ScrollView)
                        {
                            ((ScrollView)this.Parent).ScrollToAsync(this, ScrollToPosition.End, true);
                        }

                        VTA.App.Tracking.TrackEvent(VTA.TrackingFlags.Tracking_ContextButtonExecClicked,
                                                    ((VTA.App.NaviHelper.CurPageType == VTA.PageType.VTA_ExecPage) ? "ExecPage" : "DictPage") + "#" + this.m_sItemID);
                    }
                    else
                    {
                        this.aBtnAudio.FadeTo(1d, 400u, Easing.Linear);
                        this.aBtnAudio.InputTransparent = false;

                        // Collapsing animates from the current rendered height down to 0 and
                        // restores the audio button.
                        this.aGridContextInfoText.Animate("In", input => this.aGridContextInfoText.HeightRequest = input, this.aGridContextInfoText.Height, 0d, 16u, 400u, Easing.Linear);

                        this.aBtnContext.SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_ExtentedInfo"];
                        this.aBtnContext.MyTag = "0";
                        this.aBtnContext.TintColor = VTA.App.GetResColor("VTA_Himmel");

                        if (this.Parent != null && this.Parent is ScrollView)
                        {
                            ((ScrollView)this.Parent).ScrollToAsync(this, ScrollToPosition.Start, true);
                        }
                    }
                }
                else if (sender == this.aBtnImgSource_Front)
                {
                    ((ScrollView)this.Parent).InputTransparent = true;
                    // The enclosing ScrollView stops taking input while the picture control is
                    // shown.
                    this.CreatePictureCaptureControl();
                    if (this.aPicCtrl != null)
                    {
                        // The file name comes from the card ID, e.g. ID 42 gives "42_source.png".
                        this.aPicCtrl.Show(true, this.m_Data.ID + "_source.png", "");
                    }

                    // The front face is hidden by making it transparent, ignoring input and
                    // shifting it 3000 units to the right.
                    this.LayoutRoot_Front.InputTransparent = true;
                    this.LayoutRoot_Front.Opacity = 0d;
                    this.LayoutRoot_Front.TranslationX = 3000d;
                }
                else if (sender == this.aBtnImgSource)
                {
                    ((ScrollView)this.Parent).InputTransparent = true;
                    this.CreatePictureCaptureControl();
                    if (this.aPicCtrl != null)
                    {
                        this.aPicCtrl.Show(true, this.m_Data.ID + "_source.png", "");
                    }

                    // The back-face buttons hide LayoutRoot instead of the front layout.
                    this.LayoutRoot.InputTransparent = true;
                    this.LayoutRoot.Opacity = 0d;
                    this.LayoutRoot.TranslationX = 3000d;
                }
                else if (sender == this.aBtnImgTarget)
                {
                    ((ScrollView)this.Parent).InputTransparent = true;
                    this.CreatePictureCaptureControl();
                    if (this.aPicCtrl != null)
                    {
                        // The target image uses the "_target.png" suffix on the same ID.
                        this.aPicCtrl.Show(true, this.m_Data.ID + "_target.png", "");
                    }

                    this.LayoutRoot.InputTransparent = true;
                    this.LayoutRoot.Opacity = 0d;
                    this.LayoutRoot.TranslationX = 3000d;
                }
            }
            catch (Exception ex)
            {
                VTA.App.HandleError(ex);
            }
        }
    }
}
