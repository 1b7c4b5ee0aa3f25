/*
 * Starts the Forms app and turns the system file chooser's results into local file paths for the
 * app. OnCreate initialises the current-activity plugin, Xamarin.Essentials and Forms before
 * LoadApplication creates App. OnActivityResult copies a chosen document into the cache, hands
 * that path and the request code to OnActivityResultHandler, copies the file back to the document
 * when the request was a save, and deletes the cache copy. Any failure goes to App.HandleError.
 * Permission results are passed to Plugin.Permissions before the base class sees them.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.DocumentFile.Provider;
using Plugin.CurrentActivity;

namespace VTA.Droid
{
    // Das Activity-Attribut ist das Manifest der App
    [Activity(Label = "Vokabeltrainer", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Ergebnis der Dateiauswahl (ACTION_OPEN_DOCUMENT / ACTION_CREATE_DOCUMENT): Dateipfad oder null
        public event OnActivityResultHandler OnActivityResultHandler;
        // Anfragecode von "Speichern unter" (ACTION_CREATE_DOCUMENT) in CVTA_ServicePageLogic und CVTA_UserWordsPageLogic
        private const int WRITE_REQUEST_CODE = 43;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            global::Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            LoadApplication(new App());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            try
            {
                string sPath = null;
                // A cancelled or empty result leaves sPath null: the handler then gets null, and
                // nothing is copied back or deleted.
                if (resultCode == Result.Ok && data != null && data.Data != null)
                {
                    // Die Dateiauswahl liefert eine content://-Uri, keinen Dateipfad: die App liest und schreibt eine Kopie im Cache
                    sPath = Path.Combine(CacheDir.AbsolutePath, DocumentFile.FromSingleUri(this, data.Data).Name);
                    using (Stream aIn = ContentResolver.OpenInputStream(data.Data))
                    using (Stream aOut = File.Create(sPath))
                        aIn.CopyTo(aOut);
                }
                // The handler runs synchronously before the copy back. For a save request,
                // whatever it has written to the cache file by the time Invoke returns is what
                // reaches the chosen document.
                OnActivityResultHandler?.Invoke(sPath, requestCode);
                if (sPath != null)
                {
                    if (requestCode == WRITE_REQUEST_CODE)
                    {
                        using (Stream aIn = File.OpenRead(sPath))
                        using (Stream aOut = ContentResolver.OpenOutputStream(data.Data))
                            aIn.CopyTo(aOut);
                    }
                    File.Delete(sPath);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
