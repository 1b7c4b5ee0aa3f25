// Stand-in for EssentialsWELREREN, the app's renamed copy of Xamarin.Essentials' text-to-speech
// (with SpeechOptions.Speed added): the device's voices and speaking.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EssentialsWELREREN
{
    public class Locale
    {
        internal Locale(string language, string country, string name)
        {
            Language = language;
            Country = country;
            Name = name;
        }

        public string Language { get; }

        public string Country { get; }

        public string Name { get; }
    }

    public class SpeechOptions
    {
        public Locale Locale { get; set; }

        public float? Pitch { get; set; }

        public float? Volume { get; set; }

        public float? Speed { get; set; }
    }

    public static class TextToSpeech
    {
        // The voices a typical Android phone (German system language) offers.
        private static readonly Locale[] s_Locales =
        {
            new Locale("de", "DE", "Deutsch (Deutschland)"),
            new Locale("de", "AT", "Deutsch (Österreich)"),
            new Locale("en", "US", "Englisch (Vereinigte Staaten)"),
            new Locale("en", "GB", "Englisch (Vereinigtes Königreich)"),
            new Locale("en", "AU", "Englisch (Australien)"),
            new Locale("fr", "FR", "Französisch (Frankreich)"),
            new Locale("es", "ES", "Spanisch (Spanien)"),
            new Locale("es", "US", "Spanisch (Vereinigte Staaten)"),
            new Locale("it", "IT", "Italienisch (Italien)"),
            new Locale("nl", "NL", "Niederländisch (Niederlande)"),
            new Locale("pt", "BR", "Portugiesisch (Brasilien)"),
            new Locale("pt", "PT", "Portugiesisch (Portugal)"),
            new Locale("pl", "PL", "Polnisch (Polen)"),
            new Locale("ru", "RU", "Russisch (Russland)"),
            new Locale("tr", "TR", "Türkisch (Türkei)"),
        };

        /// <summary>Raised for every text the device speaks, with the options (locale, speed) it speaks it with.</summary>
        public static event Action<string, SpeechOptions> Spoken;

        public static Task<IEnumerable<Locale>> GetLocalesAsync()
        {
            return Task.FromResult<IEnumerable<Locale>>(s_Locales);
        }

        public static Task SpeakAsync(string text, SpeechOptions options, CancellationToken cancelToken = default)
        {
            cancelToken.ThrowIfCancellationRequested();
            Spoken?.Invoke(text, options);
            return Task.CompletedTask;
        }
    }
}
