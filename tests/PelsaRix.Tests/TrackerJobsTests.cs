/*
 * Runs the tracker jobs end to end. A test stores fake rows, sets the focused tracker and starts
 * the ConnectionOverseer loop with StartApp. It then calls BatteryTrackerService and checks the
 * results, the stored rows, the uploads and the commands FakeRaptor logged. SetUp brings the app
 * to the foreground and has the raptor advertise Serial; TearDown pauses Bluetooth activity and
 * resets the raptor. Responses are scripted on the raptor before StartApp. First, Within and
 * Eventually bound the waits for results by Patience, so a stalled job fails instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Dalrador.SemVer;
using NUnit.Framework;

namespace PelsaRix
{
    /// <summary>
    /// The tracker jobs as the app runs them: the web call on BatteryTrackerService, the connection
    /// overseer loop App.OnStart starts, the work queue, the link over FakeAdapter, and FakeRaptor
    /// answering as the tracker (it runs firmware 0.17.0 unless told otherwise).
    /// </summary>
    [TestFixture]
    public class TrackerJobsTests : UnitTestBase
    {
        /// <summary>
        /// The serial SetUp advertises, InstalledTracker stores and TenReadingsFixture targets.
        /// </summary>
        const string Serial = "T001";
        /// <summary>
        /// The 30 s bound shared by First, Within, Eventually and the direct Timeout calls.
        /// </summary>
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        FakeRaptor raptor;

        BatteryTrackerService Service => container.GetInstance<BatteryTrackerService>();
        BatteryTrackerRepository Trackers => container.GetInstance<BatteryTrackerRepository>();

        /// <summary>
        /// Adds two singletons to the base registrations: firmware files read from the test output
        /// folder and an API that keeps uploaded records.
        /// </summary>
        public override void RegisterDIAssets()
        {
            base.RegisterDIAssets();
            container.Register<IFileAccessHelper, BundledFirmwareFiles>(SimpleInjector.Lifestyle.Singleton);
            container.Register<IOrganizationApi, UploadsKeepingApi>(SimpleInjector.Lifestyle.Singleton);
        }

        [SetUp]
        public void SetUp()
        {
            MainThread.Ensure();
            SetUpContainerWithCurrentOrganization();
            // The activity resumes: the app is in the foreground.
            ((FakeBackgroundManagerEventSource)container.GetInstance<IBackgroundManagerEventSource>()).HandleAppStartedOrResumed();
            raptor = container.GetInstance<FakeRaptor>();
            raptor.Start();
            // Every test starts with Serial advertised with default values; some tests advertise
            // again to change them.
            raptor.Advertise(Serial);
        }

        [TearDown]
        public void TearDown()
        {
            // This test's app goes idle: no scanning and no work while Bluetooth activity is paused.
            container.GetInstance<ConnectionOverseer>().PauseBluetoothActivity().Wait();
            // Reset runs after the pause, so the raptor's scripts do not carry into the next test.
            raptor.Reset();
        }

        [Test]
        public async Task J7_StatusShowsTheAdvertisedTrackerAsFoundAndConnected()
        {
            // The app scans while the organization has installed trackers (here one not nearby).
            FakeBatteryTracker(FakeBattery());
            await InsertFakes();
            StartApp();

            // Waits for the first status of Serial with Connected set, then for the first map of
            // all statuses that holds Serial.
            var status = await First(await Service.BatteryTrackerStatusUpdates(Serial), s => s.Connected);
            var all = await First(await Service.BatteryTrackerStatusUpdatesAll(), s => s.ContainsKey(Serial));

            Assert.That(status.IsReconstructingTimestamp, Is.False);
            Assert.That(all[Serial].State, Is.EqualTo(EquipmentListState.FOUND));
        }

        [Test]
        public async Task J8_InstallCreatesTheTrackerRowAndASecondInstallOnTheBatteryFails()
        {
            var battery = FakeBattery();
            await InsertFakes();
            await Service.SetFocusedTracker(Serial);
            StartApp();

            var installed = await Within(Service.InstallTracker(battery.Id, Serial));

            var row = await Trackers.FindById(installed.Tracker.Id);
            Assert.That(row.Serial, Is.EqualTo(Serial));
            Assert.That(row.BatteryId, Is.EqualTo(battery.Id));
            // A second install of the same serial on the same battery must fail with
            // BatteryAlreadyHasTrackerException.
            Assert.ThrowsAsync<BatteryAlreadyHasTrackerException>(() => Within(Service.InstallTracker(battery.Id, Serial)));

            // Uninstalling keeps the tracker row but clears its BatteryId.
            await Service.UninstallTracker(row.Id, battery.Id);
            Assert.That((await Trackers.FindById(row.Id)).BatteryId, Is.Null);
        }

        [Test]
        public async Task J9_APollReturnsTheTrackersVoltage()
        {
            var tracker = await InstalledTracker();
            // A global response: any tracker's ReadLatest gets 12345 mV and 21 °C.
            raptor.SetupGlobalResponse(CommandId.ReadLatestCommand, new ReadLatestBLEResponse { Voltage = 12345, AmbientTemperature = 21 });
            await Service.SetFocusedTracker(Serial);
            StartApp();

            var latest = await First(await Service.PollLatestValues(tracker.Id, 2));

            Assert.That(latest.WasSuccessful, Is.True);
            Assert.That(latest.Voltage.InMillivolts, Is.EqualTo(12345u));
            Assert.That(latest.AmbientTemperature.InCelsius, Is.EqualTo(21));
        }

        [Test]
        public async Task J9_ANewPollKeepsRunningWhenTheOldPollsStreamEnds()
        {
            var tracker = await InstalledTracker();
            await Service.SetFocusedTracker(Serial);
            StartApp();

            // Two polls started back to back: the second stops the first.
            var old = await Service.PollLatestValues(tracker.Id, 2);
            var polls = await Service.PollLatestValues(tracker.Id, 2);
            // The new poll stopped the old one: a subscriber of the old stream sees it end.
            old.Subscribe().Dispose();

            // The new poll must still yield a successful value after the old stream ends.
            Assert.That((await First(polls)).WasSuccessful, Is.True);
        }

        [Test]
        public async Task ACommandTheTrackerNacksIsSentAgainAndCompletes()
        {
            var tracker = await InstalledTracker();
            // The scripted answers come in order: the first ReadLatest is nacked with packet 0
            // missing, and the second answers 12500 mV.
            raptor.SetupGlobalResponses(CommandId.ReadLatestCommand, new BLEResponse[]
            {
                new ReadLatestBLEResponse { ShouldNack = true, MissingPacketIndices = new[] { 0 } },
                new ReadLatestBLEResponse { Voltage = 12500 }
            });
            await Service.SetFocusedTracker(Serial);
            StartApp();

            var latest = await First(await Service.PollLatestValues(tracker.Id, 2));

            Assert.That(latest.Voltage.InMillivolts, Is.EqualTo(12500u));
            // Exactly two ReadLatest commands are logged: the nacked one and its resend.
            Assert.That(raptor.CommandLog.Count(entry => entry.Command is ReadLatestCommand), Is.EqualTo(2));
        }

        [Test]
        public async Task J10_AnEventLogReadStoresTheReadingsTheTrackerHolds()
        {
            var config = FakeBatteryTrackerConfiguration(c => c.SyncEventLimit = 100);
            var tracker = await InstalledTracker(config.Id);
            // Worked: the tracker reports event index 3 and each ReadData answer holds one event
            // of fluid level 4. So three AVG_FLUID_LEVEL readings of 4 are expected uploaded, and
            // the tracker's LastSeenExceptionIndex becomes 3.
            raptor.SetupGlobalResponse(CommandId.ReadLatestCommand, new ReadLatestBLEResponse { CurrentEventIndex = 3 });
            raptor.SetupGlobalResponse(CommandId.ReadDataCommand, new ReadDataBLEResponse
            {
                Events = new[] { new EventReading { EventID = 7, Data = FluidLevel.FromInt(4), Timestamp = DateTime.UtcNow.AddHours(-1) } }
            });
            // Replay and Connect record progress before the job starts, so no report is missed.
            var progress = (await Service.GetReadDataStatus(tracker.Id)).Replay();
            progress.Connect();
            await Service.SetFocusedTracker(Serial);
            StartApp();

            await Within(Service.StopPollingAndReadEventLog(tracker.Id));

            // Stored readings go to the cloud at once, and are then deleted from the phone.
            var api = (UploadsKeepingApi)container.GetInstance<IOrganizationApi>();
            // Polls until at least three readings have been uploaded.
            await Eventually(async () => api.Uploaded.OfType<BatteryReadingRecord>().Count() >= 3);
            Assert.That(api.Uploaded.OfType<BatteryReadingRecord>().Select(r => (r.BatteryId, r.ReadingType, r.Value)),
                Is.EqualTo(Enumerable.Repeat((tracker.BatteryId, BatteryReadingType.AVG_FLUID_LEVEL, (int?)4), 3)));
            Assert.That((await Trackers.FindById(tracker.Id)).LastSeenExceptionIndex, Is.EqualTo(3));
            // Take(3).LastAsync yields the third progress report, which must read 3 of 3.
            var last = await progress.Take(3).LastAsync().Timeout(Patience).ToTask();
            Assert.That((last.ReadingsProcessed, last.TotalReadings), Is.EqualTo((3, 3)));
        }

        [Test]
        public async Task J10_AfterTheClockUpdateTheLogIsReadOnTheNextConnection()
        {
            var tracker = await InstalledTracker(FakeBatteryTrackerConfiguration().Id);
            raptor.SetupGlobalResponse(CommandId.ReadLatestCommand, new ReadLatestBLEResponse { CurrentEventIndex = 3 });
            // The tracker's clock is three hours behind; it answers the clock update.
            raptor.SetupGlobalResponse(CommandId.UpdateRtcCommand, new BLEResponse());
            raptor.Advertise(Serial, new BatteryTrackerAdvertisement { CurrentTime = DateTime.UtcNow.AddHours(-3) });
            await Service.SetFocusedTracker(Serial);
            StartApp();

            await Within(Service.StopPollingAndReadEventLog(tracker.Id));

            var commands = raptor.CommandLog.Select(entry => entry.Command).ToList();
            // The command right after UpdateRtc must be a Disconnect; the log is then read on the
            // following connection.
            Assert.That(commands[commands.FindIndex(c => c is UpdateRtcCommand) + 1], Is.InstanceOf<DisconnectCommand>());
        }

        [Test]
        public async Task J11_AFirmwareUpdateSendsTheWholeFileAndTheTrackerComesBackOnIt()
        {
            var tracker = await InstalledTracker();
            // What the organization's sync sets; the tracker restarts on the firmware it was sent.
            AppStateHolder.newestAvailableFirmwareversion = "0.19.0";
            raptor.FirmwareVersionAfterBootload = new SemanticVersion(0, 19, 0);
            await Service.SetFocusedTracker(Serial);
            StartApp();

            // Waits for the update's observable to complete and takes its last progress value.
            var result = await (await Service.UpdateFirmwareWithProgress(tracker.Id)).LastAsync().Timeout(Patience).ToTask();

            // Each bootload command's bytes after its first byte are data; concatenated in log
            // order, they must equal the bundled file byte for byte.
            var sent = raptor.CommandLog.Select(entry => entry.Command).OfType<WriteBootloadDataCommand>().SelectMany(c => c.BytesToSend.Skip(1));
            Assert.That(sent, Is.EqualTo(File.ReadAllBytes(Path.Combine(BundledFirmwareFiles.Bundle, "firmware_image_raptor_0_19_0.bin"))));
            Assert.That(result.NewFirmwareVersion, Is.EqualTo("0.19.0"));
            // The stored row takes the version the tracker came back on.
            Assert.That((await Trackers.FindById(tracker.Id)).FirmwareVersion, Is.EqualTo("0.19.0"));
        }

        [Test]
        public async Task J12_TheNewConfigurationsParametersReachTheTracker()
        {
            var old = FakeBatteryTrackerConfiguration();
            // latest is made after old, with the over-temperature threshold 5 higher.
            var latest = FakeBatteryTrackerConfiguration(c => c.AmbientOverTemperatureThreshold = old.AmbientOverTemperatureThreshold + 5);
            var tracker = await InstalledTracker(old.Id);
            // The command stream is subscribed before the app starts, so the write for this
            // parameter id is not missed.
            var written = raptor.ReceivedCommandStream.Select(entry => entry.Command).OfType<WriteParameterCommand>()
                .FirstAsync(c => c.CurrentParam.ParameterId == ConfigurationParameterId.AMBIENT_OVER_TEMP_THRSHD)
                .Timeout(Patience).ToTask();
            // App.Setup creates the manager of the work nobody asks for, configuration updates among it.
            container.GetInstance<AmbientWorkManager>();
            await Service.SetFocusedTracker(Serial);
            StartApp();

            Assert.That(Convert.ToInt32((await written).ParamValue), Is.EqualTo(latest.AmbientOverTemperatureThreshold));
            // After the write, the tracker row must point at the latest configuration.
            await Eventually(async () => (await Trackers.FindById(tracker.Id)).BatteryTrackerConfigurationId == latest.Id);
        }

        [Test]
        public async Task ATestModeCommandPassesThroughToTheTracker()
        {
            await Service.SetFocusedTracker(Serial);
            StartApp();

            Assert.That(await Within(Service.TESTMODE_EnterTestMode(Serial)), Is.True);

            var received = raptor.CommandLog.Select(entry => entry.Command).OfType<DiagnosticPassthroughCommand>().Single();
            // The expected bytes are built the same way with new factories: the UART
            // enter-test-mode-1 command wrapped in a diagnostic pass-through. Single requires
            // exactly one pass-through to have been sent.
            var sent = new BatteryTrackerCommandFactory().DiagnosticPassthrough(new BatteryTrackerUartCommandFactory().EnterTestMode1());
            Assert.That(received.BytesToSend, Is.EqualTo(sent.BytesToSend));

            // Test mode 2 is entered with its own enter command.
            Assert.That(await Within(Service.TESTMODE_2_EnterTestMode(Serial)), Is.True);
            sent = new BatteryTrackerCommandFactory().DiagnosticPassthrough(new BatteryTrackerUartCommandFactory().EnterTestMode2());
            // The most recent pass-through must be the test-mode-2 enter command.
            Assert.That(raptor.CommandLog.Select(entry => entry.Command).OfType<DiagnosticPassthroughCommand>().Last().BytesToSend, Is.EqualTo(sent.BytesToSend));
        }

        [Test]
        public async Task TestMode2SendsTheFixturesDataToTheTracker()
        {
            await Service.SetFocusedTracker(Serial);
            StartApp();
            var fixture = new TenReadingsFixture(Service);

            Assert.That(await Within(Service.TESTMODE_2_RunTest(Serial, fixture)), Is.True);

            // The pass-through ID, then the UART frame: start, length, subsystem, command, data, checksum.
            var frame = raptor.CommandLog.Select(entry => entry.Command).OfType<DiagnosticPassthroughCommand>().First().BytesToSend;
            var data = fixture.FluidTempBytes.Concat(fixture.AmbientTempBytes).Concat(fixture.AngleBytes).Concat(fixture.VoltageBytes);
            // Worked: the first five bytes (pass-through id, start, length, subsystem, command)
            // are skipped, and Length − 6 also drops the checksum byte. What remains must be the
            // fluid, ambient, angle and voltage bytes in that order.
            Assert.That(frame.Skip(5).Take(frame.Length - 6), Is.EqualTo(data));
        }

        [Test]
        public async Task AParameterValueThatDoesNotFitIsRefusedAndNothingIsWritten()
        {
            await Service.SetFocusedTracker(Serial);
            StartApp();

            // The value 300 does not fit the parameter, so WriteParameter throws
            // OverflowException, and no WriteParameterCommand may be logged.
            Assert.ThrowsAsync<OverflowException>(() => Within(Service.WriteParameter(Serial, (int)ConfigurationParameterId.AMBIENT_OVER_TEMP_THRSHD, 300)));
            Assert.That(raptor.CommandLog.Select(entry => entry.Command).OfType<WriteParameterCommand>(), Is.Empty);
        }

        [Test]
        public async Task ACommandTheTrackersOwnScriptLacksGetsTheDefaultResponse()
        {
            var tracker = await InstalledTracker();
            // The tracker's own script covers only ReadData; ReadLatest falls back to the default
            // response, and the poll still succeeds.
            raptor.SetupTrackerResponse(Serial, CommandId.ReadDataCommand, new ReadDataBLEResponse { Events = new EventReading[0] });
            await Service.SetFocusedTracker(Serial);
            StartApp();

            var latest = await First(await Service.PollLatestValues(tracker.Id, 2));

            Assert.That(latest.WasSuccessful, Is.True);
        }

        [Test]
        public async Task AfterResetAndStartAScriptBeginsWithItsFirstResponse()
        {
            var tracker = await InstalledTracker();
            // After Reset and Start, the new script must be read from its first answer, 12100.
            raptor.Reset();
            raptor.Start();
            raptor.SetupGlobalResponses(CommandId.ReadLatestCommand, new BLEResponse[]
            {
                new ReadLatestBLEResponse { Voltage = 12100 },
                new ReadLatestBLEResponse { Voltage = 12200 }
            });
            await Service.SetFocusedTracker(Serial);
            StartApp();

            var latest = await First(await Service.PollLatestValues(tracker.Id, 2));

            Assert.That(latest.Voltage.InMillivolts, Is.EqualTo(12100u));
        }

        [Test]
        public void AnAdvertisedValueEqualToTheTrackersOwnIsSent()
        {
            // The minor version 17 equals that of the firmware the raptor runs, and it must still
            // appear in the advertisement, along with the RSSI of −30.
            raptor.Advertise(Serial, new BatteryTrackerAdvertisement { FirmwareVersionMinor = 17, Rssi = -30 });

            // No job runs here; the device is read directly from the fake adapter.
            var device = ((Robotics.Mobile.Fake.Bluetooth.LE.FakeAdapter)container.GetInstance<Plugin.BLE.Abstractions.Contracts.IAdapter>()).FindDevice(Serial);
            Assert.That((device.Raptor.LastAdvertisement.FirmwareVersionMinor, device.Rssi), Is.EqualTo(((byte)17, -30)));
        }

        [Test]
        public async Task ATestModeCommandStoppedBeforeItRunsFails()
        {
            var tracker = await InstalledTracker();

            // StartApp is never called, so the command cannot run; uninstalling the tracker must
            // end it with false rather than leave it pending.
            var entered = Service.TESTMODE_EnterTestMode(Serial);
            await Service.UninstallTracker(tracker.Id, tracker.BatteryId);

            Assert.That(await Within(entered), Is.False);
        }

        /// <summary>
        /// A test-mode-2 fixture with ten entries in each part of its test data.
        /// </summary>
        class TenReadingsFixture : TestMode2Fixture
        {
            /// <summary>
            /// Ten entries, indexes 0 to 9, in each list with constant values.
            /// </summary>
            public TenReadingsFixture(BatteryTrackerService service) : base(service, Serial)
            {
                FluidTempValues = new TupleList<byte, byte>();
                AmbientTempValues = new TupleList<byte, byte>();
                AngleValues = new TupleList<byte, short>();
                VoltageValues = new TupleList<byte, uint>();
                for (byte i = 0; i < 10; i++)
                {
                    FluidTempValues.Add(i, 20);
                    AmbientTempValues.Add(i, 25);
                    AngleValues.Add(i, 10);
                    VoltageValues.Add(i, 12000);
                }
            }
        }

        /// <summary>
        /// An installed tracker with this serial on a new battery, as the app stored it.
        /// </summary>
        async Task<BatteryTracker> InstalledTracker(string configId = null)
        {
            // A new battery on each call; the firmware matches the 0.17.0 the raptor runs, and
            // configId may stay null.
            var tracker = FakeBatteryTracker(FakeBattery(), t =>
            {
                t.Serial = Serial;
                t.FirmwareVersion = "0.17.0";
                t.BatteryTrackerConfigurationId = configId;
            });
            // InsertFakes also writes any other fakes the test created before this call.
            await InsertFakes();
            return tracker;
        }

        /// <summary>
        /// What App.OnStart starts for the trackers: the connection overseer loop.
        /// </summary>
        void StartApp()
        {
            // The loop is started under this name and not awaited; TearDown's pause ends its
            // activity.
            new InfiniteTaskFactory("ConnectionOverseer:OverseeBluetoothActivity", container.GetInstance<ConnectionOverseer>().OverseeBluetoothActivity).Start();
        }

        static Task<T> First<T>(IObservable<T> values, Func<T, bool> predicate = null)
        {
            // A null predicate accepts any value; past Patience the task fails with
            // TimeoutException.
            return values.FirstAsync(predicate ?? (_ => true)).Timeout(Patience).ToTask();
        }

        static async Task<T> Within<T>(Task<T> task)
        {
            // When the delay wins, WhenAny returns it and TimeoutException is thrown while the job
            // keeps running.
            if (await Task.WhenAny(task, Task.Delay(Patience)) != task)
            {
                throw new TimeoutException();
            }
            // Awaiting the task rethrows its own exception, so ThrowsAsync sees the original type.
            return await task;
        }

        static async Task Eventually(Func<Task<bool>> condition)
        {
            var giveUp = DateTime.UtcNow + Patience;
            // A condition true at the first check returns at once; otherwise it is checked every
            // 100 ms until Patience has passed, then the assertion fails.
            while (!await condition())
            {
                Assert.That(DateTime.UtcNow, Is.LessThan(giveUp), "condition not met in time");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// The test API, keeping the records the app uploads.
        /// </summary>
        class UploadsKeepingApi : TestOrganizationApi, IOrganizationApi
        {
            /// <summary>
            /// A concurrent queue, so the test can read it while uploads are still arriving.
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<object> Uploaded = new System.Collections.Concurrent.ConcurrentQueue<object>();

            /// <summary>
            /// The new method hides the base one; because the class lists IOrganizationApi again,
            /// calls through that interface reach it. It records each item, then forwards the call.
            /// </summary>
            public new Task<Newtonsoft.Json.Linq.JObject> PostMany<T>(string uri, IEnumerable<T> items)
            {
                foreach (var item in items)
                {
                    Uploaded.Enqueue(item);
                }
                return base.PostMany(uri, items);
            }
        }

        /// <summary>
        /// The test file helper, with the bundled firmware where the app's build puts the assets
        /// (assets/firmware in the output folder), read in place.
        /// </summary>
        class BundledFirmwareFiles : IFileAccessHelper
        {
            /// <summary>
            /// The bundle path is computed from the test directory on each access.
            /// </summary>
            public static string Bundle => Path.Combine(TestContext.CurrentContext.TestDirectory, "assets", "firmware");

            readonly UnitTestFileAccessHelper files = new UnitTestFileAccessHelper();

            /// <summary>
            /// Returns the file's path inside the bundle without copying it; a null name stays
            /// null.
            /// </summary>
            public string ExtractResource(string filename) => filename == null ? null : Path.Combine(Bundle, filename);
            public IEnumerable<string> GetBundledFilesByExtension(string extension) => Directory.GetFiles(Bundle, "*." + extension).Select(Path.GetFileName);
            /// <summary>
            /// No external firmware files are offered.
            /// </summary>
            public IEnumerable<string> GetExternalFilesByExtension(string extension) => new string[0];
            public string GetLocalPath(string filename = null) => files.GetLocalPath(filename);
            public string GetBundledPath(string filename = null) => files.GetBundledPath(filename);
            public void DeleteFile(string file) => files.DeleteFile(file);
        }
    }
}
