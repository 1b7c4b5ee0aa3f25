// Stand-in for Xamarin.Forms (Platform.Android): FormsAppCompatActivity, the activity that hosts the Forms
// Application. It passes the activity's lifecycle and the back button on to the app, and shows MainPage through
// its FormsPlatform (also when the app sets another MainPage).
using System.ComponentModel;
using Android.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private bool m_bStarted;

        /// <summary>The Forms application loaded by LoadApplication.</summary>
        public Application FormsApplication { get; private set; }

        /// <summary>The platform that shows the application's MainPage on this activity's screen.</summary>
        public FormsPlatform FormsPlatform { get; private set; }

        protected void LoadApplication(Application application)
        {
            FormsApplication = application;
            FormsPlatform = new FormsPlatform(this);
            application.PropertyChanged += OnApplicationPropertyChanged;
            FormsPlatform.SetPage(application.MainPage);
        }

        private void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                FormsPlatform.SetPage(FormsApplication.MainPage);
            }
        }

        /// <summary>First start: Application.OnStart; later starts (back from the background): OnResume.</summary>
        protected override void OnStart()
        {
            base.OnStart();
            if (FormsApplication == null)
            {
                return;
            }
            if (m_bStarted)
            {
                FormsApplication.SendResume();
            }
            else
            {
                m_bStarted = true;
                FormsApplication.SendStart();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            FormsApplication?.SendSleep();
        }

        /// <summary>The back button goes to the Forms page first; if the page does not handle it, the activity finishes.</summary>
        public override void OnBackPressed()
        {
            if (FormsApplication?.MainPage?.SendBackButtonPressed() == true)
            {
                return;
            }
            base.OnBackPressed();
        }
    }
}
