/*
 * The Android launcher activity starts the app. It first initializes the current-activity,
 * Essentials and Forms platform layers, then loads `App`. Afterwards it passes picker results to
 * subscribers of `OnActivityResultHandler` as a path plus request code, and permission results to
 * the Permissions plugin.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Plugin.CurrentActivity;

namespace VTA.Droid
{
    // Das Activity-Attribut ist das Manifest der App
    [Activity(Label = "Vokabeltrainer", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Ergebnis der Dateiauswahl (ACTION_OPEN_DOCUMENT / ACTION_CREATE_DOCUMENT): Dateipfad oder null
        public event OnActivityResultHandler OnActivityResultHandler;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // These run before `LoadApplication`, so all of them are ready when `App` is
            // constructed.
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
                // A cancelled pick or a missing Intent or Uri leaves `sPath` null, which
                // subscribers receive together with `requestCode` so they can tell which request
                // it was.
                if (resultCode == Result.Ok && data != null && data.Data != null)
                {
                    // This is the path component of the returned Uri.
                    sPath = data.Data.Path;
                }
                // With no subscribers nothing happens; an exception from a handler goes to
                // `App.HandleError` and does not propagate.
                OnActivityResultHandler?.Invoke(sPath, requestCode);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // Forwarded so the plugin can finish its pending permission requests with these
            // results.
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
