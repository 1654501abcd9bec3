// Stands in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity of the Xamarin.Forms Android
// platform: LoadApplication makes the app Application.Current and starts it (Application.OnStart)
// once the activity has started; stopping and restarting the activity put the app to sleep and
// resume it; the back key goes to the page shown first.
using System;
using System.Linq;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        global::Xamarin.Forms.Application application;
        bool applicationStarted;

        /// <summary>
        /// Host side (no Xamarin.Forms counterpart): the application LoadApplication set going; set
        /// once its OnStart has run.
        /// </summary>
        public global::Xamarin.Forms.Application StartedApplication => applicationStarted ? application : null;

        protected void LoadApplication(global::Xamarin.Forms.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            global::Xamarin.Forms.Application.Current = application;
            if (IsStarted)
            {
                StartApplication();
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application != null && !applicationStarted)
            {
                StartApplication();
            }
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            if (applicationStarted)
            {
                application.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (applicationStarted)
            {
                application.SendSleep();
            }
        }

        /// <summary>
        /// The top modal page, else the main page (a NavigationPage pops its stack), gets the back
        /// key first; if none handles it, the activity closes.
        /// </summary>
        public override void OnBackPressed()
        {
            var modalStack = application?.MainPage?.Navigation.ModalStack;
            if (modalStack != null && modalStack.Count > 0)
            {
                var top = modalStack.Last();
                if (!top.SendBackButtonPressed())
                {
                    application.MainPage.Navigation.PopModalAsync();
                }
                return;
            }
            if (application?.MainPage?.SendBackButtonPressed() == true)
            {
                return;
            }
            base.OnBackPressed();
        }

        void StartApplication()
        {
            applicationStarted = true;
            application.SendStart();
            application.MainPage?.SendAppearing();
        }
    }
}
