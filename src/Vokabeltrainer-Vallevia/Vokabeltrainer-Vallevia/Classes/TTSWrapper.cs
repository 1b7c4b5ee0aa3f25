/*
 * Wraps Xamarin.Essentials text-to-speech: loads the device locales, builds a list of voice names
 * for a language, speaks text with a chosen voice, and stops speech. The voice list always begins
 * with the m_sSpeechOff entry, so real voices start at index 1. Both Speak and IsTTSAvailable
 * depend on that layout. CreateVoicesListByLangID must run after the locales finish loading and
 * before Speak, which needs at least one real voice in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Essentials;
using System.Threading;

namespace VTA
{
    public class CTTSWrapper
    {
        List<Locale>            m_ListLocales;
        List<string>            m_ListVoices;
        /// <summary>
        /// Shown as the first choice in the voice list. Choosing it makes Speak return without
        /// speaking.
        /// </summary>
        private string          m_sSpeechOff = "Sprachsynthese aus";
        /// <summary>
        /// A new source is created for each Speak call, so StopSpeaking cancels only the most
        /// recent utterance.
        /// </summary>
        CancellationTokenSource m_Cts;
        bool                    m_bIsSpeaking;

        public List<string> ListVoices
        {
            get { return m_ListVoices; }
        }

        public CTTSWrapper()
        {
            Initialize();
        }

        ~CTTSWrapper()
        {
            if (m_ListVoices != null)
            {
                m_ListVoices.Clear();
            }
            m_ListVoices = null;
            if (m_ListLocales != null)
            {
                m_ListLocales.Clear();
            }
            m_ListLocales = null;
        }

        /// <summary>
        /// Runs as async void from the constructor. m_ListVoices exists right away, but
        /// m_ListLocales stays null until GetLocalesAsync completes, and a lookup before that ends
        /// in App.HandleError.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                m_ListVoices    = new List<string>();
                m_ListLocales   = (await TextToSpeech.GetLocalesAsync()).ToList();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void CreateVoicesListByLangID(string sLangID, string sSubLangID = null)
        {
            try
            {
                try
                {
                    // A tag with a dash overrides sSubLangID. For example, "de-AT" becomes
                    // language "de" and country "AT". The inner catch ignores a failed split and
                    // keeps the arguments as passed.
                    if (sLangID.IndexOf("-") > -1)
                    {
                        string[] strArray = sLangID.Split('-');
                        sLangID = strArray[0];
                        sSubLangID = strArray[1];
                    }
                }
                catch { }
                m_ListVoices.Clear();
                // Matches any locale whose language contains sLangID, ignoring case. When a
                // sub-language is given, the country must also match exactly, ignoring case.
                List<Locale> aList = m_ListLocales.Where(v =>
                                v.Language.ToLower().IndexOf(sLangID.ToLower()) > -1
                                &&
                                (sSubLangID != null ? v.Country.ToLower() == sSubLangID.ToLower() : true)).ToList();

                if (aList != null)
                {
                    // ToList never returns null, so the off entry is always added. With no
                    // matching locale the list holds only that entry, and Speak will not speak.
                    m_ListVoices.Add(m_sSpeechOff);
                    for (int i = 0; i < aList.Count; i++)
                    {
                        m_ListVoices.Add(aList[i].Name);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public async void Speak(string sText, string sVoice, float fSpeed = -1, float fVolume = 0.5f, float fPitch = 1f)
        {
            try
            {
                if (sVoice == m_sSpeechOff)
                {
                    return;
                }
                if (!String.IsNullOrEmpty(sText) && m_ListVoices.Count > 1)
                {
                    Locale l = null;
                    // An empty sVoice falls back to m_ListVoices[1], the first real voice. The
                    // Count > 1 check above makes sure that index exists.
                    l = m_ListLocales.FirstOrDefault(x => x.Name == (String.IsNullOrEmpty(sVoice) ? m_ListVoices[1] : sVoice));

                    if (l == null)
                    {
                        return;
                    }
                    // -1 means "use the saved setting". A negative stored TTSSpeed falls back to
                    // 1.0.
                    if (fSpeed == -1)
                    {
                        if (App.DataProvider.UserData.ProductSettingsData.TTSSpeed < 0)
                        {
                            fSpeed = 1.0f;
                        }
                        else
                        {
                            fSpeed = (float)App.DataProvider.UserData.ProductSettingsData.TTSSpeed;
                        }
                    }
                    SpeechOptions aOptions = new SpeechOptions()
                    {
                        Volume  = fVolume,
                        Pitch   = fPitch,
                        Speed   = fSpeed,
                        Locale  = l
                    };

                    m_Cts = new CancellationTokenSource();
                    m_bIsSpeaking = true;
                    await TextToSpeech.SpeakAsync(sText, aOptions, m_Cts.Token);
                    m_bIsSpeaking = false;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void StopSpeaking()
        {
            try
            {
                // Returns when no speech was ever started (m_Cts null makes the expression true)
                // or the latest token is already cancelled.
                if (m_Cts?.IsCancellationRequested ?? true)
                {
                    return;
                }
                m_Cts.Cancel();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public bool IsTTSAvailable()
        {
            try
            {
                // Requires the saved voice to sit at index 1 or later, so the off entry at index 0
                // or a voice missing from the current list both count as unavailable.
                return !string.IsNullOrEmpty(App.DataProvider.UserData.ProductSettingsData.TTSVoice) &&
                    m_ListVoices.IndexOf(App.DataProvider.UserData.ProductSettingsData.TTSVoice) > 0;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        public bool IsSpeaking()
        {
            try
            {
                return m_bIsSpeaking;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }
    }
}
