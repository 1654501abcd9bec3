/*
 * Turns a broadcast into a background sync. The receiver starts BackgroundNotificationService. On
 * each intent, the service builds or reuses its container, restores app state, runs a full sync
 * and, if the sync returns true, shows notifications. Setup registers the platform services and a
 * FakeBackgroundManagerEventSource, then passes the container and the personal folder path to
 * App.ConfigureContainer. Failures are logged to the crash reporter and the Android log.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

namespace PelsaRix
{
    [BroadcastReceiver]
    public class NotificationReceiver : BroadcastReceiver
    {
        public NotificationReceiver()
        {

        }

        public override void OnReceive(Context context, Intent intent)
        {
            // The receiver does no work itself; IntentService runs OnHandleIntent on a worker
            // thread.
            Intent service = new Intent(context, typeof(BackgroundNotificationService));
            context.StartService(service);
        }
    }

    [Service]
    [IntentFilter(
        new String[] { "com.peltatec.pelsarix.pelsarix.BackgroundNotificationService" }
    )]
    public class BackgroundNotificationService : IntentService
    {
        // Stays null until setup creates it; a container set before the first intent is used as it
        // is.
        public SimpleInjector.Container container;
        public App app;

        public Uri uri { get; set; }
        public ILogPrinter logPrinter { get; set; }

        public BackgroundNotificationService() : base("BackgroundNotificationService")
        {

        }

        // Waits for the sync and notifications, so the IntentService counts the intent as handled
        // only once they finish.
        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                // Blocking is fine on the IntentService worker thread, and setup has to finish
                // before anything is resolved.
                setup().Wait();
                var syncEngine = container.GetInstance<SyncEngine>();
                // .Result blocks until the sync is done; a faulted sync surfaces as an
                // AggregateException, which the catch below handles.
                if (syncEngine.SyncAll().Result)
                {
                    container.GetInstance<NotificationIntegration>().ShowNotifications().Wait();
                }
            }
            catch(Exception e)
            {
                // The exception is logged and not rethrown, so the service ends this intent
                // normally.
                container.GetInstance<ICrashReporter>().LogEvent(TrackingEvents.AndroidNotificationException);
                Log.Error("PelsaRix", $"Caught an exception in Background Notification Service: {e}");
            }
        }

        /// <summary>
        /// The Android implementations of the platform services, with context as the singleton
        /// Context; MainActivity registers the same ones. The background event source is left to
        /// the caller.
        /// </summary>
        internal static void RegisterPlatformServices(SimpleInjector.Container container, Context context)
        {
            container.Register<Context>(() => context, SimpleInjector.Lifestyle.Singleton);
            container.Register<IBluetoothSerial, BluetoothSerial>(SimpleInjector.Lifestyle.Singleton);
            container.Register<AppStateService>(SimpleInjector.Lifestyle.Singleton);
            container.Register<INotificationIntegration, NotificationIntegration>(SimpleInjector.Lifestyle.Singleton);
            container.Register<ISettings, Settings>(SimpleInjector.Lifestyle.Singleton);
            container.Register<INavigation, Navigation>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IPlatform, DroidPlatform>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IAppVersion, DroidVersion>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IScreenMetrics, ScreenMetrics>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IBackgroundable, DroidBackgroundable>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IFileAccessHelper, DroidFileAccessHelper>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IPersistentStorage, SimpleStorage>(SimpleInjector.Lifestyle.Singleton);
            // The two web APIs are transient, so each resolution gets a new instance; every other
            // registration here is a singleton.
            container.Register<IOrganizationApi, OrganizationApi>(SimpleInjector.Lifestyle.Transient);
            container.Register<IUserApi, UserApi>(SimpleInjector.Lifestyle.Transient);
            container.Register<ILogPrinter, LogPrinter>(SimpleInjector.Lifestyle.Singleton);
            container.Register<ICrashReporter, CrashReporter>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IVibrator, Vibrator>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IPermissionRequests, PermissionRequests>(SimpleInjector.Lifestyle.Singleton);
        }

        async System.Threading.Tasks.Task setup()
        {
            try
            {
                // Fields persist on the service instance, so these null checks let setup run again
                // for later intents.
                if (container == null)
                {
                    container = new SimpleInjector.Container();
                }

                if (logPrinter == null)
                {
                    logPrinter = new LogPrinter();
                }

                // A container already in use (a later intent to this service) keeps its
                // registrations.
                if (!SimpleInjector.Advanced.AdvancedExtensions.IsLocked(container))
                {
                    RegisterPlatformServices(container, this);
                    container.RegisterSingleton<IBackgroundManagerEventSource>(() => new FakeBackgroundManagerEventSource());

                    var path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    App.ConfigureContainer(container, path);
                }

                // All registrations happen above this first GetInstance, because SimpleInjector
                // locks the container on first resolution and rejects any registration after that.
                string firmwareDefaultVersion = container.GetInstance<BatteryTrackerFirmwareRepository>().ExtractDefaultVersion();
                // The default firmware version is read first because rehydration takes it as
                // input.
                await container.GetInstance<AppStateUtils>().RehydrateAppStateHolder(firmwareDefaultVersion);
            }
            catch (Exception e)
            {
                container.GetInstance<ICrashReporter>().LogEvent(TrackingEvents.AndroidNotificationServiceSetupFailure);
                Log.Error("PelsaRix", $"Caught an exception in Background Notification Service setup(): {e}");
                // Rethrowing makes OnHandleIntent skip the sync.
                throw;
            }
        }
    }
}
