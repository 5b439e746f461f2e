// Stands in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that loads a Xamarin.Forms
// application, shows its pages and forwards the life cycle (start, sleep, resume) and the back button to it.
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool paused;

        /// <summary>Makes the application current, shows its main page and starts it.</summary>
        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized) Forms.Init(this, null);
            this.application = application;
            Application.SetCurrentApplication(application);
            Forms.Activity = this;
            application.SendStart();
            PageHost.Attach(application);
        }

        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            PageHost.Pause();
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (!paused) return;
            paused = false;
            PageHost.Resume();
        }

        public override void OnBackPressed()
        {
            if (application != null && PageHost.BackPressed()) return;
            base.OnBackPressed();
        }
    }
}
