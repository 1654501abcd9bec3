/*
 * Sets up the dependency container and runs app startup. The static ConfigureContainer registers
 * services, mostly as singletons with the per-organization repositories transient, then registers
 * each web-callback class; the constructor keeps that container and publishes itself as instance.
 * Setup installs the XLabs resolver, awaits the one-time state rehydration, resolves long-lived
 * services so they get built, autodiscovers web callbacks and builds the navigation page. OnStart
 * points the shared web view at Uri or the bundled page, runs the same guarded state setup, then
 * starts the ConnectionOverseer task. PageSwitchSignal reports the type name of each popped page.
 */
using SimpleInjector;
using System;
using Xamarin.Forms;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions.Contracts;
using XLabs.Serialization;
using XLabs.Serialization.JsonNET;
using XLabs.Ioc;
using XLabs.Ioc.SimpleInjectorContainer;
using Plugin.BLE;

namespace PelsaRix
{
    public class App : Application
    {
        /// <summary>
        /// Guards SetUpStateSystem so firmware extraction and state rehydration run at most once
        /// per App instance, whether Setup or OnStart reaches it first.
        /// </summary>
        bool stateSystemInitialized = false;
        /// <summary>
        /// Holds the container passed to the constructor; ConfigureContainer must have filled it
        /// before any GetInstance call, since Simple Injector locks registration after the first
        /// resolve.
        /// </summary>
        public SimpleInjector.Container Container { get; }
        public Uri Uri { get; set; }
        public ILogPrinter LogPrinter { get; set; }
        public IFileAccessHelper FileHelper { get; set; }
        /// <summary>
        /// Assigned only at the end of the first SetUpStateSystem, after rehydration, so the
        /// persister is created once state has been loaded.
        /// </summary>
        AppStatePersister appStatePersister { get; set; }
        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed App.
        /// </summary>
        public static App instance { get; private set; }
        /// <summary>
        /// Raised from the navigation page's Popped handler; exposed only as IObservable so outside
        /// code can subscribe but not push values.
        /// </summary>
        readonly System.Reactive.Subjects.Subject<string> pageSwitchSignal = new System.Reactive.Subjects.Subject<string>();
        // The type name of each page the navigation page pops, e.g. "ZXingScannerPage".
        public IObservable<string> PageSwitchSignal => pageSwitchSignal;

        public App(SimpleInjector.Container container)
        {
            Container = container;
            instance = this;
        }

        /// <summary>
        /// dbPath is captured by the ISQLiteConnectionFactory delegate and used only when that
        /// factory is first resolved.
        /// </summary>
        public static void ConfigureContainer(SimpleInjector.Container container, string dbPath)
        {
            // A delegate registration with no lifestyle is transient, so each resolve yields a new
            // serializer.
            container.Register<IJsonSerializer>(() =>
            {
                return new XLabs.Serialization.JsonNET.JsonSerializer();
            });
            container.Register<PelsaRixWebView>(Lifestyle.Singleton);
            container.Register<DemoService>(Lifestyle.Singleton);
            container.Register<OrganizationHandlesRepository>(Lifestyle.Singleton);
            container.Register<UserHandlesRepository>(Lifestyle.Singleton);
            container.Register<OrganizationHandlesFactory>(Lifestyle.Singleton);
            container.Register<UserHandlesFactory>(Lifestyle.Singleton);
            container.Register<OrganizationApiFactory>(Lifestyle.Singleton);
            container.Register<UserApiFactory>(Lifestyle.Singleton);
            container.Register<OrgSyncEngineFactory>(Lifestyle.Singleton);
            container.Register<UserSyncEngineFactory>(Lifestyle.Singleton);
            container.Register<OrgModelRepositoryFactory>(Lifestyle.Singleton);
            container.Register<UserModelRepositoryFactory>(Lifestyle.Singleton);
            container.Register<OrganizationRepository>(Lifestyle.Singleton);
            container.Register<BatteryRepository>(Lifestyle.Singleton);
            container.Register<ScheduledMaintenanceTaskRepository>(Lifestyle.Singleton);
            container.Register<MaintenanceTaskRepository>(Lifestyle.Singleton);
            container.Register<MaintenanceEventRepository>(Lifestyle.Singleton);
            container.Register<MaintenanceEventDataRepository>(Lifestyle.Singleton);
            container.Register<FilterService>(Lifestyle.Singleton);
            container.Register<NotificationService>(Lifestyle.Singleton);
            container.Register<Config>(Lifestyle.Singleton);
            container.Register<BatteryTrackerService>(Lifestyle.Singleton);
            container.Register<BatteryTrackerCommandFactory>(Lifestyle.Singleton);
            container.Register<BatteryTrackerUartCommandFactory>(Lifestyle.Singleton);
            container.Register<BatteryTrackerEventRepository>(Lifestyle.Singleton);
            container.Register<BatteryTrackerUartDiagService>(Lifestyle.Singleton);
            container.Register<LocalExceptionRepository>(Lifestyle.Singleton);
            container.Register<BatteryTrackerFirmwareRepository>(Lifestyle.Singleton);
            container.Register<SyncRepository>(Lifestyle.Singleton);
            container.Register<FakeRaptor>(Lifestyle.Singleton);
            container.Register<NotificationBase>(Lifestyle.Singleton);
            container.Register<AppStorageMigrations>(Lifestyle.Singleton);
            container.Register<LoggingService>(Lifestyle.Singleton);
            container.Register<IQRCodeScanner, QRCodeScanner>(Lifestyle.Singleton);
            container.Register<BatteryTrackerStatusInterpreter>(Lifestyle.Singleton);
            container.Register<BatteryReadingProcessorFactory>(Lifestyle.Singleton);
            // The delegate runs once, on first resolve; IFileAccessHelper is taken from the
            // container at that moment.
            container.RegisterSingleton<ISQLiteConnectionFactory>(() =>
            {
                return new SQLiteConnectionFactory(container.GetInstance<IFileAccessHelper>(), dbPath);
            });
            // The Plugin.BLE adapter is read from CrossBluetoothLE.Current once and the same
            // adapter is reused for every IAdapter dependency.
            container.Register<IAdapter>(() =>
            {
                return CrossBluetoothLE.Current.Adapter;
            }, Lifestyle.Singleton);
            container.Register<AppStateHolder>(Lifestyle.Singleton);
            container.Register<AppStateUtils>(Lifestyle.Singleton);
            container.Register<ConnectionOverseer>(Lifestyle.Singleton);
            container.Register<IDeviceManager, DeviceManager>(Lifestyle.Singleton);

            // One singleton registration is shared by both interfaces so IWorkManagerProcess and
            // IWorkManagerRequests resolve to the same WorkManager; two separate Register calls
            // would each build their own instance.
            var workManagerRegistration = Lifestyle.Singleton.CreateRegistration<WorkManager>(container);
            container.AddRegistration(typeof(IWorkManagerProcess), workManagerRegistration);
            container.AddRegistration(typeof(IWorkManagerRequests), workManagerRegistration);

            container.Register<RequestedWork>(Lifestyle.Singleton);

            container.Register<ScanningConditions>(Lifestyle.Singleton);
            container.Register<ScanningActions>(Lifestyle.Singleton);

            container.Register<IConnectionActions, ConnectionActions>(Lifestyle.Singleton);
            container.Register<IWorkActions, WorkActions>(Lifestyle.Singleton);
            container.Register<IWorkConditions, WorkConditions>(Lifestyle.Singleton);

            container.Register<ConnectionWorker>(Lifestyle.Singleton);

            container.Register<AmbientWorkManager>(Lifestyle.Singleton);
            container.Register<IOrgTrackersInfo, OrgTrackersInfo>(Lifestyle.Singleton);

            // The first resolve of IAppStorage runs MigrateIfNecessary before the AppStorage is
            // built, so stored preferences are migrated before anything reads them through this
            // interface.
            container.RegisterSingleton<IAppStorage>(() =>
            {
                var migrator = container.GetInstance<AppStorageMigrations>();
                var preferences = container.GetInstance<IPersistentStorage>();

                migrator.MigrateIfNecessary();

                return new AppStorage(preferences);
            });

            container.Register<BackgroundManager>(Lifestyle.Singleton);


            // Setup our sqlite service to build new sqlite connections.
            container.Register<IAsyncDb, OrgAsyncDb>(Lifestyle.Transient);

            // Transient: every resolve builds a fresh repository, so each consumer gets its own
            // instance.
            container.Register<UserOrganizationRepository>(Lifestyle.Transient);
            container.Register<OrgBatteryRepository>(Lifestyle.Transient);
            container.Register<OrgChargerRepository>(Lifestyle.Transient);
            container.Register<OrgLocalExceptionRepository>(Lifestyle.Transient);
            container.Register<OrgScheduledMaintenanceTaskRepository>(Lifestyle.Transient);
            container.Register<OrgMaintenanceTaskRepository>(Lifestyle.Transient);
            container.Register<OrgMaintenanceEventRepository>(Lifestyle.Transient);
            container.Register<OrgMaintenanceEventDataRepository>(Lifestyle.Transient);
            container.Register<OrgSyncRepository>(Lifestyle.Transient);

            // Transient serializer whose UnderscoreContractResolver maps property names to
            // snake_case, e.g. ApiHost becomes api_host.
            container.Register<Newtonsoft.Json.JsonSerializer>(() => new Newtonsoft.Json.JsonSerializer
            {
                ContractResolver = new UnderscoreContractResolver()
            });

            // Built by hand, before it is registered, so its HasWebCallbackTypes can be read
            // during configuration; the delegate hands back this same object on every resolve.
            var callbackRepo = new WebCallbackRepository(container);
            container.Register<WebCallbackRepository>(() => { return callbackRepo; }, Lifestyle.Singleton);
            // Runs last, so every registration above is visible when checking which callback types
            // are already registered.
            RegisterWebCallbacks(container, callbackRepo.HasWebCallbackTypes);
        }

        /// <summary>
        /// The flag is set before the first await, so a second call made while rehydration is still
        /// running returns at once without waiting for it.
        /// </summary>
        async System.Threading.Tasks.Task SetUpStateSystem()
        {
            System.Console.WriteLine($"Starting to SetUpStateSystem on thread {System.Threading.Thread.CurrentThread.ManagedThreadId}");
            if (!stateSystemInitialized)
            {

                stateSystemInitialized = true;

                // Extract default firmware from resources
                var bundledFirmwareVersion = Container.GetInstance<BatteryTrackerFirmwareRepository>().ExtractDefaultVersion();

                var appStateUtils = Container.GetInstance<AppStateUtils>();
                System.Console.WriteLine("Started rehydrating app state holder");
                // Rehydration receives the bundled firmware version from ExtractDefaultVersion, so
                // extraction must come first.
                await appStateUtils.RehydrateAppStateHolder(bundledFirmwareVersion);
                System.Console.WriteLine($"Finished rehydrating app state holder. Back in SetUpStateSystem on thread {System.Threading.Thread.CurrentThread.ManagedThreadId}");
                appStatePersister = Container.GetInstance<AppStatePersister>();
            }
            System.Console.WriteLine("Finished SetUpStateSystem");
        }

        public async System.Threading.Tasks.Task Setup()
        {
            // Setup the service locator with Simple Injector
            System.Console.WriteLine($"Beginning Setup() on thread {System.Threading.Thread.CurrentThread.ManagedThreadId}");
            // Only the first Setup call installs the resolver; later calls keep it.
            if (!Resolver.IsSet)
            {
                Resolver.SetResolver(new SimpleInjectorResolver(Container));
            }

            // start the background manager service so that it can overlook things that happen 
            // when the app goes to and from the background.
            var backgroundManager = Container.GetInstance<BackgroundManager>();

            // Awaited before the work manager and notification service are resolved, so they are
            // created against rehydrated state.
            await SetUpStateSystem();
            System.Console.WriteLine($"Back in Setup(), after call to SetUpStateSystem(), on thread {System.Threading.Thread.CurrentThread.ManagedThreadId}");

            // Load our work manager, which triggers its creation.
            var workManager = Container.GetInstance<AmbientWorkManager>();

            // Create our notification service instance
            var notificationService = Container.GetInstance<NotificationService>();

            // Automatically find all @WebCallbacks and register them
            var callbackRepo = Container.GetInstance<WebCallbackRepository>();
            // Runs after the services above are created and before the web view's page is shown.
            callbackRepo.Autodiscover();

            // PelsaRixWebView is a singleton, so the page receives the same web view that OnStart
            // points at Uri or index.html.
            NavigationPage navigationPage = new NavigationPage(Container.GetInstance<MainPage>())
            {
                BarTextColor = Color.White,
            };
            MainPage = navigationPage;
            // e.Page is the page just removed from the stack, so a popped scanner page emits its
            // class name.
            navigationPage.Popped += (sender, e) => pageSwitchSignal.OnNext(e.Page.GetType().Name);

            // Hides the bar on the navigation page itself; MainPage hides it again on each
            // appearance.
            NavigationPage.SetHasNavigationBar(navigationPage, false);
            NavigationPage.SetHasBackButton(navigationPage, false);

        }

        /// <summary>
        /// Loads the web content, then makes sure state setup has finished before starting
        /// Bluetooth oversight.
        /// </summary>
        protected override void OnStart()
        {
            System.Console.WriteLine($"Beginning OnStart on thread {System.Threading.Thread.CurrentThread.ManagedThreadId}");
            // A Uri assigned before start takes precedence over the bundled www/index.html.
            if (Uri != null)
            {
                Container.GetInstance<PelsaRixWebView>().Uri = Uri;
            }
            else
            {
                Container.GetInstance<PelsaRixWebView>().LoadFromContent("www/index.html");
            }

            // Run on a pool thread: the blocking wait must not hold the main thread that the
            // setup's awaits resume on.
            System.Console.WriteLine("Executing SetUpStateSystem maybe on a new thread?");
            // Blocks OnStart until setup completes; if Setup already ran it, the call just logs
            // and returns.
            System.Threading.Tasks.Task.Run(SetUpStateSystem).Wait();
            System.Console.WriteLine($"Returned to OnStart after call to SetUpStateSystem on thread {System.Threading.Thread.CurrentThread.ManagedThreadId}");

            // Load our work manager, which triggers its creation.
            var workManager = Container.GetInstance<AmbientWorkManager>();
            var connectionOverseer = Container.GetInstance<ConnectionOverseer>();
            // The factory is a local and is not stored; the name string labels the task that runs
            // OverseeBluetoothActivity.
            var connectionOverseerTaskFactory = new InfiniteTaskFactory("ConnectionOverseer:OverseeBluetoothActivity", connectionOverseer.OverseeBluetoothActivity);
            connectionOverseerTaskFactory.Start();
            System.Console.WriteLine("Finished App:OnStart()");
        }

        protected void LoadFinished(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds a map from service type to registration, then for each callback type either
        /// leaves an existing singleton as is, throws if it exists with another lifestyle, or
        /// registers it as a singleton of itself. Config is registered as a singleton earlier, so
        /// it passes unchanged; a transient registration would throw "X already registered, but not
        /// as Singleton."
        /// </summary>
        static void RegisterWebCallbacks(Container container, System.Collections.Generic.IEnumerable<Type> types)
        {
            var registrations = new System.Collections.Generic.Dictionary<Type, InstanceProducer>();
            foreach (var registration in container.GetCurrentRegistrations())
            {
                registrations.Add(registration.ServiceType, registration);
            }

            foreach (Type type in types)
            {
                if (registrations.ContainsKey(type))
                {
                    if (registrations[type].Lifestyle != Lifestyle.Singleton)
                    {
                        throw new Exception($"{type.Name} already registered, but not as Singleton.");
                    }
                }
                else
                {
                    container.Register(type, type, Lifestyle.Singleton);
                }
            }
        }
    }
}
