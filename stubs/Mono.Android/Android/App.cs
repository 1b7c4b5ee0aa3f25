// Stand-in for Mono.Android (Android.App): Application.Context, Activity with its lifecycle and results,
// the [Activity] manifest attribute, and the system side that starts activities and answers their requests.
using System;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Application : Context
    {
        private static Context s_Context;

        /// <summary>The application's context.</summary>
        public static Context Context => s_Context ?? (s_Context = new Application());
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    public class Activity : Context
    {
        public Window Window { get; }

        public bool IsFinishing { get; private set; }

        public Activity()
        {
            Window = new Window(this);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }

        /// <summary>The device's back button.</summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void Finish()
        {
            IsFinishing = true;
        }

        /// <summary>Starts <paramref name="intent"/>; its answer comes back through OnActivityResult (see ActivityThread).</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            ActivityThread.StartRequest(intent, requestCode, (resultCode, data) => OnActivityResult(requestCode, resultCode, data));
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        internal void PerformStart() => OnStart();
        internal void PerformStop() => OnStop();
    }

    /// <summary>The manifest entry of an activity.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    /// <summary>A request an activity started for a result (e.g. a file chooser), waiting for the user's answer.</summary>
    public sealed class ActivityRequest
    {
        private readonly Action<Result, Intent> m_OnResult;

        internal ActivityRequest(Intent intent, int requestCode, Action<Result, Intent> onResult)
        {
            Intent = intent;
            RequestCode = requestCode;
            m_OnResult = onResult;
        }

        /// <summary>What was started (for a chooser, the real request is in its ExtraIntent).</summary>
        public Intent Intent { get; }

        public int RequestCode { get; }

        /// <summary>The intent of the request: the one a chooser wraps, else the request's own.</summary>
        public Intent ChosenIntent => Intent.GetParcelableExtra(Intent.ExtraIntent) as Intent ?? Intent;

        internal void Deliver(Result resultCode, Intent data) => m_OnResult(resultCode, data);
    }

    /// <summary>
    /// The system side of the stand-in device (used by the Launcher and tests): it starts activities through their
    /// lifecycle, keeps the one request that waits for the user (StartActivityForResult, media pickers), and answers it.
    /// </summary>
    public static class ActivityThread
    {
        /// <summary>The request waiting for the user's answer, or null.</summary>
        public static ActivityRequest PendingRequest { get; private set; }

        /// <summary>Creates the activity and runs OnCreate and OnStart, as Android does when the app starts.</summary>
        public static Activity Launch(Type activityType)
        {
            Activity aActivity = (Activity)System.Activator.CreateInstance(activityType);
            aActivity.PerformCreate(null);
            aActivity.PerformStart();
            return aActivity;
        }

        /// <summary>Sends the activity to the background (OnStop); Restart brings it back (OnStart).</summary>
        public static void Stop(Activity activity)
        {
            activity.PerformStop();
        }

        public static void Restart(Activity activity)
        {
            activity.PerformStart();
        }

        /// <summary>Starts a request that waits for the user; a new one replaces (cancels) an unanswered one.</summary>
        public static void StartRequest(Intent intent, int requestCode, Action<Result, Intent> onResult)
        {
            ActivityRequest aOld = PendingRequest;
            PendingRequest = new ActivityRequest(intent, requestCode, onResult);
            aOld?.Deliver(Result.Canceled, null);
        }

        /// <summary>
        /// The user chose the file <paramref name="sPath"/>: the request gets Ok with Data = its Uri. The documents UI
        /// (open or create document, also in a chooser) hands a document's content:// Uri and creates a new document empty;
        /// other requests get the file's Uri.
        /// </summary>
        public static bool AnswerFile(string sPath)
        {
            ActivityRequest aRequest = PendingRequest;
            if (aRequest == null)
            {
                return false;
            }
            PendingRequest = null;
            string sAction = aRequest.ChosenIntent.Action;
            if (sAction == Intent.ActionCreateDocument && !System.IO.File.Exists(sPath))
            {
                System.IO.File.Create(sPath).Dispose();
            }
            aRequest.Deliver(Result.Ok, new Intent { Data = sAction == Intent.ActionOpenDocument || sAction == Intent.ActionCreateDocument
                ? ContentResolver.AddDocument(sPath) : Android.Net.Uri.FromFile(new Java.IO.File(System.IO.Path.GetFullPath(sPath))) });
            return true;
        }

        /// <summary>The user backed out of the request: it gets Canceled without data.</summary>
        public static bool CancelRequest()
        {
            ActivityRequest aRequest = PendingRequest;
            if (aRequest == null)
            {
                return false;
            }
            PendingRequest = null;
            aRequest.Deliver(Result.Canceled, null);
            return true;
        }
    }
}
