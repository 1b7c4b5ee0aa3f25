// Stand-in for Mono.Android (Android.OS, Android.Net, Android.Provider, Android.Resource): the device's OS version,
// its shared storage, Bundle, Uri, and the framework resource ids VTA uses.
using System.IO;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Lollipop = 21,
        N = 24,
        R = 30,
    }

    public static class Build
    {
        /// <summary>The stand-in device runs Android 11 (API level 30).</summary>
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;

            public static string Release => "11";
        }
    }

    public class Bundle : Java.Lang.Object
    {
    }

    /// <summary>The device's shared ("external") storage.</summary>
    public static class Environment
    {
        public const string DirectoryDocuments = "Documents";
        public const string DirectoryPictures = "Pictures";

        /// <summary>
        /// A public folder of shared storage. Shared storage lies beside the app's files folder, in a folder named like it with ".sdcard" appended
        /// (so it stays out of the app's own storage). Like on Android, the folder
        /// itself may not exist yet.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            string sFiles = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Android.App.Application.Context.FilesDir.Path));
            return new Java.IO.File(Path.Combine(sFiles + ".sdcard", type));
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string m_sUri;

        private Uri(string scheme, string path, string uri)
        {
            Scheme = scheme;
            Path = path;
            m_sUri = uri;
        }

        public string Scheme { get; }

        public string Path { get; }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file", file.Path, new System.Uri(file.AbsolutePath).AbsoluteUri);
        }

        /// <summary>The content:// Uri of the document <paramref name="sDocumentId"/> of a documents provider.</summary>
        internal static Uri FromDocument(string sAuthority, string sDocumentId)
        {
            return new Uri("content", "/document/" + sDocumentId, "content://" + sAuthority + "/document/" + System.Uri.EscapeDataString(sDocumentId));
        }

        public override string ToString()
        {
            return m_sUri;
        }
    }
}

namespace Android.Provider
{
    /// <summary>Target of a stray `using static` in src; no members.</summary>
    public sealed class CalendarContract : Java.Lang.Object
    {
    }
}

namespace Android
{
    /// <summary>Android's framework resource ids.</summary>
    public sealed class Resource
    {
        public sealed class Color
        {
            public const int Transparent = 17170445;
        }
    }
}
