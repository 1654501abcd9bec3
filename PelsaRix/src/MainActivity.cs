using System.Linq;
using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace PelsaRix
{
    [Activity(Label = "PelsaRix", MainLauncher = true, Name = "com.peltatec.pelsarix.pelsarix.MainActivity")]
    public class MainActivity : FormsAppCompatActivity
    {
        BackgroundManagerEventSource backgroundManagerEventSource;

        /// <summary>
        /// Builds the container with the Android registrations, then the shared ones, and starts
        /// the app once its setup has finished.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Xamarin.Forms.Forms.Init(this, bundle);

            var container = new SimpleInjector.Container();

            // Created here, before the activity starts, so that it sees this activity's start.
            backgroundManagerEventSource = new BackgroundManagerEventSource(Application);

            // The activity is the Context, so context-dependent services such as Vibrator are
            // built from it.
            BackgroundNotificationService.RegisterPlatformServices(container, this);
            container.RegisterInstance<IBackgroundManagerEventSource>(backgroundManagerEventSource);

            var path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            App.ConfigureContainer(container, path);

            var app = new App(container);
            await app.Setup();

            LoadApplication(app);
        }

        /// <summary>
        /// Every back press goes to the back button stream with the name of the page shown. On the
        /// main page the web page decides what back means (AppStateService.OnBackButtonPressed); on
        /// any other page, such as the QR scanner, Xamarin.Forms pops it.
        /// </summary>
        public override void OnBackPressed()
        {
            var page = ShownPage();
            backgroundManagerEventSource?.HandleBackButtonPressed(page?.GetType().Name ?? string.Empty);
            if (!(page is MainPage))
            {
                base.OnBackPressed();
            }
        }

        public static Page ShownPage()
        {
            var mainPage = Xamarin.Forms.Application.Current?.MainPage;
            var modalPage = mainPage?.Navigation.ModalStack.LastOrDefault();
            if (modalPage != null)
            {
                return modalPage;
            }
            return (mainPage as NavigationPage)?.CurrentPage ?? mainPage;
        }
    }
}
