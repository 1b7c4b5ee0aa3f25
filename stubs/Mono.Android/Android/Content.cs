// Stand-in for Mono.Android (Android.Content, Android.Content.PM, Android.Content.Res): Context with the app's
// storage and package info, the documents' ContentResolver, Intent, and the manifest enums MainActivity's [Activity] uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        private static PM.PackageManager s_PackageManager;

        /// <summary>
        /// The app's private files folder: the directory named by the environment variable VTA_DATA_DIR if set,
        /// else "VTA" under the user's local application data. Created on demand.
        /// </summary>
        public virtual Java.IO.File FilesDir
        {
            get
            {
                string sDir = System.Environment.GetEnvironmentVariable("VTA_DATA_DIR");
                if (string.IsNullOrEmpty(sDir))
                {
                    sDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData,
                        System.Environment.SpecialFolderOption.Create), "VTA");
                }
                Directory.CreateDirectory(sDir);
                return new Java.IO.File(sDir);
            }
        }

        /// <summary>The app's cache folder: beside the files folder, named like it with ".cache" appended. Created on demand.</summary>
        public virtual Java.IO.File CacheDir
        {
            get
            {
                string sDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(FilesDir.Path)) + ".cache";
                Directory.CreateDirectory(sDir);
                return new Java.IO.File(sDir);
            }
        }

        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

        public virtual string PackageName => PackageManager.AppPackage.PackageName;

        public virtual PM.PackageManager PackageManager => s_PackageManager ?? (s_PackageManager = new PM.PackageManager());

        public virtual Res.Resources Resources { get; } = new Res.Resources();
    }

    /// <summary>
    /// The device's documents provider: a file that the user chose in the file chooser reaches the app as a content:// Uri,
    /// whose Path is no file path (as on Android); only the resolver opens it.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> s_Documents = new Dictionary<string, string>();

        /// <summary>Makes the file <paramref name="sPath"/> a document and returns its Uri.</summary>
        internal static Android.Net.Uri AddDocument(string sPath)
        {
            lock (s_Documents)
            {
                Android.Net.Uri aUri = Android.Net.Uri.FromDocument("com.android.providers.downloads.documents", "msf:" + (s_Documents.Count + 1));
                s_Documents[aUri.ToString()] = Path.GetFullPath(sPath);
                return aUri;
            }
        }

        /// <summary>The file behind a document's Uri.</summary>
        internal static string GetDocumentFile(Android.Net.Uri uri)
        {
            lock (s_Documents)
            {
                return s_Documents.TryGetValue(uri.ToString(), out string sFile) ? sFile : throw new FileNotFoundException("No document " + uri);
            }
        }

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(GetDocumentFile(uri));

        public Stream OpenOutputStream(Android.Net.Uri uri) => File.Create(GetDocumentFile(uri));
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionOpenDocument   = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionChooser        = "android.intent.action.CHOOSER";
        public const string ActionPick           = "android.intent.action.PICK";
        public const string CategoryOpenable     = "android.intent.category.OPENABLE";
        public const string ExtraTitle           = "android.intent.extra.TITLE";
        public const string ExtraIntent          = "android.intent.extra.INTENT";

        private readonly Dictionary<string, Java.Lang.Object> m_Extras = new Dictionary<string, Java.Lang.Object>();
        private readonly List<string> m_Categories = new List<string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; private set; }

        public ICollection<string> Categories => m_Categories;

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent AddCategory(string category)
        {
            m_Categories.Add(category);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            m_Extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return m_Extras.TryGetValue(name, out Java.Lang.Object value) && value != null ? value.ToString() : null;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            return m_Extras.TryGetValue(name, out Java.Lang.Object value) ? value : null;
        }

        /// <summary>The system's app chooser around <paramref name="target"/> (target in ExtraIntent, title in ExtraTitle).</summary>
        public static Intent CreateChooser(Intent target, string title)
        {
            Intent aChooser = new Intent(ActionChooser);
            aChooser.m_Extras[ExtraIntent] = target;
            aChooser.m_Extras[ExtraTitle] = title;
            return aChooser;
        }
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        private PackageInfo m_AppPackage;

        /// <summary>
        /// The installed app: the assembly that holds the [Activity(MainLauncher = true)] class (its "manifest").
        /// Package name = that assembly's name, version name = its informational version (or x.y.z), version code = its
        /// revision number (at least 1).
        /// </summary>
        internal PackageInfo AppPackage
        {
            get
            {
                if (m_AppPackage == null)
                {
                    Assembly aApp = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(PackageManager).Assembly.GetName().Name))
                        .FirstOrDefault(a => GetTypesSafe(a).Any(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true));
                    if (aApp == null)
                    {
                        return new PackageInfo(Assembly.GetEntryAssembly() ?? typeof(PackageManager).Assembly);
                    }
                    m_AppPackage = new PackageInfo(aApp);
                }
                return m_AppPackage;
            }
        }

        private static IEnumerable<Type> GetTypesSafe(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public virtual PackageInfo GetPackageInfo(string packageName, int flags)
        {
            PackageInfo aInfo = AppPackage;
            if (aInfo.PackageName != packageName)
            {
                throw new NameNotFoundException(packageName);
            }
            return aInfo;
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(Assembly assembly)
        {
            AssemblyName aName = assembly.GetName();
            Version aVersion = aName.Version ?? new Version(1, 0, 0, 0);
            string sInfo = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            PackageName = aName.Name;
            VersionName = string.IsNullOrEmpty(sInfo) ? aVersion.ToString(3) : sInfo.Split('+')[0];
            VersionCode = Math.Max(1, aVersion.Revision);
        }

        public string PackageName { get; }

        public string VersionName { get; }

        public int VersionCode { get; }
    }

    /// <summary>Result of a runtime permission request.</summary>
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenLayout = 256,
        UiMode = 512,
        ScreenSize = 1024,
        SmallestScreenSize = 2048,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        Sensor = 4,
        FullSensor = 10,
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Util
{
    /// <summary>The screen of the stand-in device: a 1080 x 1920 pixel phone at density 3 (360 x 640 dp).</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; } = 1080;

        public int HeightPixels { get; } = 1920;

        public float Density { get; } = 3f;
    }
}
