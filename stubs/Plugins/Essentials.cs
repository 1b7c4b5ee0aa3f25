// Stand-in for Xamarin.Essentials: device info, display info and the e-mail composer, as VTA calls them.
using System;
using System.Collections.Generic;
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
}
