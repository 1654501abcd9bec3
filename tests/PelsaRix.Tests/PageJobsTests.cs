using System;
using System.Linq;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using Android.Bluetooth;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using SimpleInjector;
using ZXing.Net.Mobile.Forms;

namespace PelsaRix
{
    /// <summary>
    /// Filters (J13), notifications (J15), the app shell (J18), QR scanning (J3) and the classic
    /// Bluetooth serial device (J19), through the app's container with the Android stand-ins.
    /// </summary>
    public class PageJobsTests : UnitTestBase
    {
        /// <summary>
        /// Upper bound for waiting on the scanner page, the end of a scan session and serial data;
        /// a wait past it fails the test with a TimeoutException instead of hanging.
        /// </summary>
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Platform registrations a test adds, as MainActivity does, before the container is used.
        /// </summary>
        Action<Container> platform;

        /// <summary>
        /// The Android notifications the reminder goes through (J15).
        /// </summary>
        static readonly Action<Container> NotificationPlatform = c =>
        {
            // Singleton, so everything that asks for a Context in this container gets the same
            // wrapper.
            c.Register<Android.Content.Context>(() => new Android.Content.ContextWrapper(), Lifestyle.Singleton);
            c.Register<INotificationIntegration, NotificationIntegration>(Lifestyle.Singleton);
        };

        public override void RegisterDIAssets()
        {
            base.RegisterDIAssets();
            // platform is null unless the test assigned it, so by default only the base
            // registrations are made.
            platform?.Invoke(container);
        }

        [Test]
        public async Task TogglingALocationFilterNarrowsTheFilteredLists()
        {
            SetUpContainerWithCurrentOrganization();
            var north = FakeBattery(b => b.Location = "North");
            var south = FakeBattery(b => b.Location = "South");
            FakeMaintenanceTask(north);
            FakeMaintenanceTask(south);
            await InsertFakes();
            var filters = container.GetInstance<FilterService>();
            var batteries = container.GetInstance<BatteryRepository>();

            // The Location options are the distinct locations of the stored batteries.
            CollectionAssert.AreEquivalent(new[] { "North", "South" }, (await filters.GetOptionsForFilter("Location")).Options.Select(o => o.Key));
            // ToggleFilter returns the values now active for that filter.
            CollectionAssert.AreEqual(new[] { "North" }, await filters.ToggleFilter("Location", "North"));

            Assert.AreEqual(1, await filters.GetFilterCountForGroup("todo"));
            Assert.IsTrue((await filters.GetOptionsForFilter("Location")).Options.Single(o => o.Key == "North").IsActive);
            CollectionAssert.AreEqual(new[] { north.Id }, (await batteries.FindAllFiltered()).Select(b => b.Id));
            CollectionAssert.AreEqual(new[] { north.Id }, (await container.GetInstance<ToDoListRepository>().FindAllFiltered()).SelectMany(e => e.EquipmentIds));

            // After clearing, both batteries are listed again.
            await filters.ClearAllFilters();
            Assert.AreEqual(2, (await batteries.FindAllFiltered()).Count());
        }

        [Test]
        public async Task TheQrCodeFilterIsSingleSelectAndNarrowsWithTheOthers()
        {
            SetUpContainerWithCurrentOrganization();
            var withCode = FakeBattery(b => b.Location = "North");
            var withoutCode = FakeBattery(b => { b.Location = "South"; b.BarcodeString = null; });
            await InsertFakes();
            var filters = container.GetInstance<FilterService>();
            var batteries = container.GetInstance<BatteryRepository>();

            // "false" selects batteries without a barcode string, so only the battery whose
            // BarcodeString was cleared remains.
            await filters.ToggleFilter("BarcodeString", "false");
            CollectionAssert.AreEqual(new[] { withoutCode.Id }, (await batteries.FindAllFiltered()).Select(b => b.Id));
            await filters.ToggleFilter("Location", "North");
            // Filters of different kinds combine: no battery is both without a code and in North.
            CollectionAssert.IsEmpty(await batteries.FindAllFiltered());

            // Toggling "true" replaces "false" instead of adding to it, so the active values are
            // just "true".
            CollectionAssert.AreEqual(new[] { "true" }, await filters.ToggleFilter("BarcodeString", "true"));
            CollectionAssert.AreEqual(new[] { withCode.Id }, (await batteries.FindAllFiltered()).Select(b => b.Id));
            // Two filters are active in the battery group: the barcode filter and the location
            // filter.
            Assert.AreEqual(2, await filters.GetFilterCountForGroup("battery"));
        }

        [Test]
        public async Task ALocationWithACommaIsOneFilterOption()
        {
            SetUpContainerWithCurrentOrganization();
            var battery = FakeBattery(b => b.Location = "Dock 1, North");
            FakeBattery();
            await InsertFakes();
            var filters = container.GetInstance<FilterService>();

            // The comma stays part of the value: the toggle returns the whole location as one
            // option and it matches the one battery there.
            CollectionAssert.AreEqual(new[] { "Dock 1, North" }, await filters.ToggleFilter("Location", "Dock 1, North"));
            CollectionAssert.AreEqual(new[] { battery.Id }, (await container.GetInstance<BatteryRepository>().FindAllFiltered()).Select(b => b.Id));
        }

        [Test]
        public async Task SettingTheNotificationTimeSchedulesTheAlarmAndADueTaskMakesTheReminder()
        {
            platform = NotificationPlatform;
            SetUpContainerWithCurrentOrganization();
            // A task due now counts as due today for the reminder.
            FakeMaintenanceTask(FakeBattery(), act: t => t.DueDate = DateTime.Now);
            await InsertFakes();
            var integration = container.GetInstance<INotificationIntegration>();
            // Made as App.Setup makes it: it schedules the alarm for the time set so far.
            var notifications = container.GetInstance<NotificationService>();
            // The alarm is cancelled in finally so that a failing assertion does not leave it
            // scheduled.
            try
            {
                using (var console = new CapturedConsole())
                {
                    var time = DateTime.Now.AddHours(-1);
                    await notifications.SetNotificationTime(time);

                    var expected = DateTime.Today + time.TimeOfDay;
                    // An alarm time already passed today moves to tomorrow. At 10:00 the time is
                    // 09:00, so today at 09:00 has passed and the alarm is set for 09:00 tomorrow.
                    // At 00:30 the time is 23:30 of the day before, so today at 23:30 is still
                    // ahead and stays.
                    expected = expected <= DateTime.Now ? expected.AddDays(1) : expected;
                    // Line waits for a console line with the given prefix; the rest of that line
                    // is JSON.
                    var alarm = JObject.Parse((await console.Line("alarm ")).Substring("alarm ".Length));
                    Assert.AreEqual("PelsaRix.NotificationReceiver", (string)alarm["receiver"]);
                    Assert.That((DateTimeOffset)alarm["triggerAt"], Is.EqualTo(new DateTimeOffset(expected)).Within(TimeSpan.FromSeconds(1)));

                    // What BackgroundNotificationService does once the alarm has fired and synced.
                    await container.GetInstance<NotificationIntegration>().ShowNotifications();
                    // The reminder text for the single task due today set up above.
                    StringAssert.Contains("\"text\":\"1 task due today\"", await console.Line("notification ", "due today"));
                }
            }
            finally
            {
                integration.CancelNotifications();
            }
        }

        [Test]
        public async Task ATokenWithoutAnEmailIsSignedOutSoSigningInWithThatTokenSchedulesTheReminder()
        {
            platform = NotificationPlatform;
            SetUpContainerWithCurrentOrganization();
            var integration = container.GetInstance<INotificationIntegration>();
            // Resolved only so that NotificationService is constructed, as in the test before; the
            // instance itself is not used.
            container.GetInstance<NotificationService>();
            var appState = container.GetInstance<AppStateService>();
            try
            {
                using (var console = new CapturedConsole())
                {
                    // A session with a token but no email counts as signed out, so no alarm is
                    // expected from this call.
                    await appState.SetUserInfo(new ApplicationState.UserSession { Token = "token-later" });
                    await appState.SetUserInfo(new ApplicationState.UserSession { Email = "later@example.com", Token = "token-later" });
                    // Signing in with an email and the same token must schedule the alarm.
                    Assert.That(console.CompleteLines(), Has.Some.StartsWith("alarm "));
                }
            }
            finally
            {
                integration.CancelNotifications();
            }
        }

        [Test]
        public void OrganizationListsCompareEqualWhenNamesAreNotSet()
        {
            // Both lists hold one entry with only Id set, so names left null must not make them
            // unequal.
            Assert.IsTrue(NotificationSettings.OrganizationListsAreEqual(new[] { new OrgNotification { Id = "a" } }, new[] { new OrgNotification { Id = "a" } }));
        }

        [Test]
        public async Task AnUpdateIsRecommendedWhenTheServersVersionIsNewerThanTheApps()
        {
            SetUpContainerWithCurrentOrganization();
            var appState = container.GetInstance<AppStateService>();
            // The test app version (FakeVersion) is 999.99.99; versions compare by number, not text.
            foreach (var (recommended, update) in new[] { ("999.100.0", true), ("999.99.99", false), ("999.9.100", false) })
            {
                // UpdateState returns a task of a task, and Unwrap makes the await wait for the
                // inner update before the recommendation is read.
                await AppStateHolder.UpdateState(state =>
                {
                    state.RecommendedAppVersion = recommended;
                    return state;
                }).Unwrap();
                // 999.100.0 is newer because its minor part is 100 against 99, although as text
                // "1" sorts before "9". 999.9.100 is older because its minor part is 9 against 99.
                // The version is passed as the failure message.
                Assert.AreEqual(update, await appState.GetUpdateRecommendation(), recommended);
            }
        }

        [Test]
        public async Task HomeStatsCountTheFleetOverdueTasksAndVisibleExceptions()
        {
            SetUpContainerWithCurrentOrganization();
            var battery = FakeBattery();
            FakeCharger();
            FakeMaintenanceTask(battery, act: t => t.DueDate = DateTime.Now.AddDays(-2));
            FakeMaintenanceTask(battery, act: t => t.DueDate = DateTime.Now.AddDays(-2));
            FakeBatteryException(battery);
            FakeLocalException(battery);
            FakeLocalException(battery, e => e.State = (int)BatteryExceptionState.Resolved);
            await InsertFakes();

            var stats = await container.GetInstance<HomeService>().CollectStats();

            // The battery and the charger make a fleet of 2. The two overdue tasks belong to one
            // battery, so 2 tasks but 1 piece of equipment. The server exception and the
            // unresolved local one count, while the resolved one does not.
            Assert.AreEqual((2, 2, 1, 2), (stats.FleetSize, stats.OverdueTaskCount, stats.OverdueEquipmentCount, stats.ExceptionCount));
        }

        [Test]
        public async Task AKnownBatteryCodeIsAcceptedWhenSelectingAndRejectedWhenRegistering()
        {
            // Starts the looper thread and Forms before the App and its pages are built.
            MainThread.Ensure();
            var context = new Android.Content.ContextWrapper();
            Xamarin.Forms.Forms.Init(context, null);
            platform = c =>
            {
                // The scanner page needs screen metrics, vibration and permission requests
                // registered like on the phone, all over the same context.
                c.Register<Android.Content.Context>(() => context, Lifestyle.Singleton);
                c.Register<IScreenMetrics, ScreenMetrics>(Lifestyle.Singleton);
                c.Register<IVibrator, Vibrator>(Lifestyle.Singleton);
                c.Register<IPermissionRequests, PermissionRequests>(Lifestyle.Singleton);
            };
            SetUpContainerWithCurrentOrganization();
            var battery = FakeBattery();
            await InsertFakes();
            // The app reads the session and organization back from its storage when it sets up.
            var storage = container.GetInstance<IAppStorage>();
            storage.UserSession = AppStateHolder.LatestUserSession;
            storage.CurrentOrganizationId = CurrentOrganizationId;

            // Application.Current is static, so the finally block puts the previous value back for
            // later tests.
            var previousApp = Xamarin.Forms.Application.Current;
            try
            {
                var app = new App(container);
                await app.Setup();
                var service = container.GetInstance<QRCodeScannerService>();

                // As the assertions below show, this session is the selecting one: an unknown code
                // is ignored and the known battery code is taken, and the scans arrive as a single
                // batch.
                var (scans, ended) = Collect(await service.ScanBarcodes("battery", true));
                var page = await ScannerShown(app);
                page.Scan("unknown");
                page.Scan(battery.BarcodeString);
                CollectionAssert.AreEqual(new[] { battery.BarcodeString }, scans.Single());
                // The back key: the navigation page pops the scanner.
                await MainThread.Run(() => app.MainPage.SendBackButtonPressed());
                // The session ends when the scanner is popped.
                await ended.WaitAsync(Patience);

                (scans, ended) = Collect(await service.ScanBarcode("battery", false));
                page = await ScannerShown(app);
                page.Scan(battery.BarcodeString);
                page.Scan("new");
                CollectionAssert.AreEqual(new[] { "new" }, scans.Single());
                // The cancel button is looked up by name in the page's content and clicked on the
                // looper thread, which ends this session as well.
                await MainThread.Run(() => ((Xamarin.Forms.Button)((Xamarin.Forms.Element)page.Content).FindByName("cancelButton")).SendClicked());
                await ended.WaitAsync(Patience);
            }
            finally
            {
                Xamarin.Forms.Application.Current = previousApp;
            }
        }

        [Test]
        public async Task DataFromTheConnectedSerialDeviceArrivesOnOnDeviceData()
        {
            const string address = "00:00:00:00:00:19";
            platform = c => c.Register<IBluetoothSerial, BluetoothSerial>(Lifestyle.Singleton);
            SetUpContainerWithCurrentOrganization();
            var adapter = BluetoothAdapter.DefaultAdapter;
            // The default adapter is process-wide, so the device is bonded only if an earlier run
            // has not done so already.
            if (!adapter.BondedDevices.Any(d => d.Address == address))
            {
                adapter.AddBondedDevice("Serial Device", address);
            }
            var serial = container.GetInstance<BluetoothSerialService>();

            CollectionAssert.Contains((await serial.ListDevices()).Cast<BluetoothDeviceDesc>().Select(d => d.Address), address);
            // The first data item is subscribed before Connect so that a line arriving right after
            // connection is not missed.
            var received = (await serial.OnDeviceData()).FirstAsync().ToTask();
            await serial.Connect(address);
            try
            {
                adapter.SendFromBondedDevices(Encoding.UTF8.GetBytes("hello\n"));
                // The newline ends the line, and the delivered value is the text without it.
                Assert.AreEqual("hello", await received.WaitAsync(Patience));
            }
            finally
            {
                await serial.Disconnect();
            }
            // After Disconnect, sending from the bonded devices is expected to return 0.
            Assert.AreEqual(0, adapter.SendFromBondedDevices(Encoding.UTF8.GetBytes("gone\n")));
        }

        /// <summary>
        /// Records each emission as an array of its barcodes. The returned task completes when the
        /// observable completes and faults when it errors. RunContinuationsAsynchronously keeps a
        /// test's continuation off the thread that ends the session.
        /// </summary>
        static (List<string[]> scans, Task ended) Collect(IObservable<IEnumerable<QRCodeScan>> scanning)
        {
            var scans = new List<string[]>();
            var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            scanning.Subscribe(s => scans.Add(s.Select(c => c.Barcode).ToArray()), e => ended.TrySetException(e), () => ended.TrySetResult(true));
            return (scans, ended.Task);
        }

        static async Task<ZXingScannerPage> ScannerShown(App app)
        {
            // Polls every 20 ms until the navigation page's current page is the scanner, and gives
            // up after Patience.
            for (var waited = TimeSpan.Zero; waited < Patience; waited += TimeSpan.FromMilliseconds(20))
            {
                if (((Xamarin.Forms.NavigationPage)app.MainPage).CurrentPage is ZXingScannerPage page)
                {
                    return page;
                }
                await Task.Delay(20);
            }
            throw new TimeoutException("The QR scanner page was not shown.");
        }
    }
}
