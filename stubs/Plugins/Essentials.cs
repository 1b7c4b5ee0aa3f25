// Stand-in for Xamarin.Essentials: device info, display info, the e-mail composer and text-to-speech (the device's
// voices and speaking, with SpeechOptions.Speed, which VTA sets), as VTA calls them.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>Called by MainActivity.OnCreate; the stand-in needs no setup.</summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }
    }

    /// <summary>The stand-in device (the Launcher's phone).</summary>
    public static class DeviceInfo
    {
        public static string Idiom => "Phone";

        public static string Platform => "Android";

        public static string Manufacturer => "VTA";

        public static string Model => "Launcher";

        public static string Name => System.Environment.MachineName;

        public static string VersionString => Android.OS.Build.VERSION.Release;
    }

    public static class DeviceDisplay
    {
        /// <summary>The device's screen in pixels, with its density (from Android's DisplayMetrics).</summary>
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                Android.Util.DisplayMetrics aMetrics = Android.App.Application.Context.Resources.DisplayMetrics;
                return new DisplayInfo(aMetrics.WidthPixels, aMetrics.HeightPixels, aMetrics.Density);
            }
        }
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public List<string> To { get; set; }

        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public static class Email
    {
        /// <summary>Raised when the app hands a mail to the device's mail composer (the Launcher prints it).</summary>
        public static event Action<EmailMessage> Composed;

        public static Task ComposeAsync(EmailMessage message)
        {
            Composed?.Invoke(message);
            return Task.CompletedTask;
        }
    }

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
