/*
 * Plays a card's stored or spoken audio, passes touch events on to subscribers, keeps the host
 * grid's first child as tall as the grid is wide, and collapses the extended-info panel. PlayAudio
 * picks zip audio or text-to-speech by mode, and every entry point sends exceptions to
 * App.HandleError instead of throwing.
 */
using System;
using VTA;
using VTA_UserControl;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using TouchTracking;



namespace VTA_UserControl
{
    public partial class ContentCardControl : CMyGrid
    {
        public void PlayAudio(int nMode)
        {
            //                 nMode 2   - x - Pincode
            //                       1   - m - x                   
            //                       3   - on forward / backward
            try
            {
                // Audio is skipped only when settings exist and have audio turned off; with no
                // settings object, playback still goes ahead.
                if (App.DataProvider.UserData.ProductSettingsData != null && !App.DataProvider.UserData.ProductSettingsData.bExecAudioOn)
                    return;

                if (m_Data != null)
                {
                    // Mode 1 plays only the source-side clip; with no AudioSource, nothing sounds.
                    if (nMode == 1)
                    {
                        if (!string.IsNullOrEmpty(m_Data.AudioSource))
                            App.DataProvider.PlayAudio(m_Data.AudioSource, DataProviderPlayAudioFlags.FromZip, m_Data.WordPlain);
                    }
                    else if (nMode == 2)
                    {
                        // The target clip wins; text-to-speech is used only when no target clip
                        // exists.
                        if (!string.IsNullOrEmpty(m_Data.Audio))
                            App.DataProvider.PlayAudio(m_Data.Audio, DataProviderPlayAudioFlags.FromZip, m_Data.TranslationPlain);
                        else
                        {
                            // ToLower on both sides makes the match case-insensitive, so "de-DE"
                            // and "de-de" count as equal and the translation is spoken; any other
                            // target language speaks the plain word.
                            if (App.DataProvider.CurrentLangTargetID.ToLower() == App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower())
                                App.TTS.Speak(m_Data.TranslationPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1, 0.5f, 1.0f);
                            else
                                App.TTS.Speak(m_Data.WordPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1, 0.5f, 1.0f);
                        }
                    }
                    else if (nMode == 3) //forward / backward
                    {
                        // Mode 3 plays source, then target, in sequence.
                        if (!string.IsNullOrEmpty(m_Data.AudioSource))
                        {
                            // After the source clip starts, the loop polls every 50 ms and waits
                            // synchronously until playback stops, so the target audio or speech
                            // cannot cut it off.
                            App.DataProvider.PlayAudio(m_Data.AudioSource, DataProviderPlayAudioFlags.FromZip, m_Data.WordPlain);
                            //1. "src" auffinden
                            while (App.DataProvider.IsAudioPlaying())
                                Task.Delay(50).Wait();
                        }
                        if (!string.IsNullOrEmpty(m_Data.Audio))
                        //2. "target" auffinden
                        {
                            App.DataProvider.PlayAudio(m_Data.Audio, DataProviderPlayAudioFlags.FromZip, m_Data.TranslationPlain);
                        }
                        else
                        {
                            if (App.DataProvider.CurrentLangTargetID.ToLower() == App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower())
                                App.TTS.Speak(m_Data.TranslationPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1, 0.5f, 1.0f);
                            else
                                App.TTS.Speak(m_Data.WordPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice, -1, 0.5f, 1.0f);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        //Taster kommt aus der "aGridContext"
        public void TouchEffect_TouchAction(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            try
            {
                // With no subscriber attached, the null-conditional call does nothing.
                MyTouchActionEventHandler?.Invoke(sender, args, button);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void Grid_LayoutChanged(object sender, EventArgs e)
        {
            try 
            {
                Grid aGridHost = (Grid)sender;
                // 1-1 is index 0, the host's first child.
                View aGrid1 = aGridHost.Children[1-1];
                // Matching height to width gives a square: a 320-unit-wide host asks for a
                // 320-unit-tall first child.
                aGrid1.HeightRequest = aGridHost.Width;
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        /// <summary>
        /// Restores the collapsed state: zero-height info text, tag "0", the audio button visible
        /// and tappable again, and the default icon.
        /// </summary>
        public void ExternalCloseExtentedInfo()
        {
            try
            { 
                aGridContextInfoText.HeightRequest = 0;
                aBtnContext.MyTag = "0";
                aBtnAudio.Opacity = 1;
                aBtnAudio.InputTransparent = false;
                aBtnContext.SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_ExtentedInfo"];
            }
            catch (Exception ex) { App.HandleError(ex); }
        }

        private void AGridContextInfoText_TouchActionEventHandler(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            // The tag "1" marks the panel as open; a touch then goes through the same handler a
            // press on aBtnContext uses, and a closed panel ignores the touch.
            if ((string)aBtnContext.MyTag == "1") //geöffnet
                aBtn_ButtonStateControlClicked(aBtnContext);
        }
    }
}
