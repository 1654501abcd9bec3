/*
 * Checks scheduled maintenance, synced schedule deletion, the sync schedule, tracker configuration
 * commands and parameter reads. Each test first sets up a container with a current organization.
 * Tests that need equipment create fakes and call InsertFakes before resolving a service, so the
 * service finds those rows. They then save schedules through ScheduledMaintenanceTaskService, or
 * call repositories and BatteryTrackerService. They check stored tasks, queued sync rows, the
 * bytes of built commands or the shape of a response. WeeklySchedule supplies the schedule JSON
 * that SaveSchedule takes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace PelsaRix
{
    /// <summary>
    /// The mended slips the jobs rest on: schedules (J5), parameter reads (J8, test mode) and
    /// the tracker configuration (J12).
    /// </summary>
    public class SlipTests : UnitTestBase
    {
        [Test]
        public async Task NewMaintenanceTypeRetypesTheScheduleIncompleteTasks()
        {
            SetUpContainerWithCurrentOrganization();
            var battery = FakeBattery();
            await InsertFakes();
            var service = container.GetInstance<ScheduledMaintenanceTaskService>();
            var schedule = WeeklySchedule(battery.Id);
            // The first save of an id not yet stored answers "created"; saving the same object
            // again answers "updated".
            Assert.AreEqual("created", await service.SaveSchedule(schedule));

            // Only the type changes here, yet the tasks already generated for the schedule are
            // expected to take it.
            schedule["maintenance_type"] = "equalize";
            Assert.AreEqual("updated", await service.SaveSchedule(schedule));

            // Tasks are matched to the schedule by ScheduledMaintenanceTaskId; IsNotEmpty stops
            // the All check from passing on an empty list.
            var tasks = (await CurrentOrgModelRepositories.MaintenanceTaskRepository.FindAll())
                .Where(t => t.ScheduledMaintenanceTaskId == (string)schedule["id"]).ToList();
            Assert.IsNotEmpty(tasks);
            Assert.That(tasks.Select(t => t.MaintenanceType), Is.All.EqualTo("equalize"));
        }

        [Test]
        public async Task RetypingAScheduleWhileRemovingEquipmentDropsThatEquipmentsTasks()
        {
            SetUpContainerWithCurrentOrganization();
            // Both batteries must exist before InsertFakes, which writes every pending fake at
            // once.
            var (kept, removed) = (FakeBattery(), FakeBattery());
            await InsertFakes();
            var service = container.GetInstance<ScheduledMaintenanceTaskService>();
            var schedule = WeeklySchedule(kept.Id);
            schedule["battery_ids"] = new JArray(kept.Id, removed.Id);
            await service.SaveSchedule(schedule);

            // The type change and the removal of one battery go into a single save, so both are
            // handled in the same update.
            schedule["maintenance_type"] = "equalize";
            schedule["battery_ids"] = new JArray(kept.Id);
            await service.SaveSchedule(schedule);

            // The removed battery must have no incomplete tasks left, although the same save
            // retyped the schedule's tasks.
            CollectionAssert.IsEmpty(await container.GetInstance<MaintenanceTaskRepository>().FindIncompleteTasksForEquipment(removed.Id));
        }

        [Test]
        public async Task EquipmentAddedToAScheduleHasItsNewTasksQueuedForTheServer()
        {
            // Not "test": the auto-push then waits 2 s before it sends (and clears) the queue.
            SetUpContainerWithCurrentOrganization(environment: "development");
            var first = FakeBattery();
            var second = FakeBattery();
            await InsertFakes();
            var service = container.GetInstance<ScheduledMaintenanceTaskService>();
            var schedule = WeeklySchedule(first.Id);
            await service.SaveSchedule(schedule);

            // Adding a battery to a stored schedule is an update, which is expected to generate
            // tasks for the new battery.
            schedule["battery_ids"] = new JArray(first.Id, second.Id);
            Assert.AreEqual("updated", await service.SaveSchedule(schedule));

            var newTasks = (await CurrentOrgModelRepositories.MaintenanceTaskRepository.FindAll())
                .Where(t => t.EquipmentId == second.Id).Select(t => t.Id).ToList();
            // Only queued MaintenanceTask creates are read; SubsetOf lets other queued rows exist
            // but needs every new task id among them.
            var queued = (await GetCurrentOrganizationDb().Table<Sync>()
                .Where(s => s.RecordType == "MaintenanceTask" && s.Action == "Create").ToListAsync()).Select(s => s.RecordId);
            Assert.IsNotEmpty(newTasks);
            Assert.That(newTasks, Is.SubsetOf(queued));
        }

        [Test]
        public async Task ANewScheduleTakesItsEquipmentFromEveryConflictingSchedule()
        {
            SetUpContainerWithCurrentOrganization();
            var (first, second, third) = (FakeBattery(), FakeBattery(), FakeBattery());
            await InsertFakes();
            var service = container.GetInstance<ScheduledMaintenanceTaskService>();
            // a covers first and third, b covers second, c covers first and second, and they are
            // saved in that order.
            var a = WeeklySchedule(first.Id);
            a["battery_ids"] = new JArray(first.Id, third.Id);
            var (b, c) = (WeeklySchedule(second.Id), WeeklySchedule(first.Id));
            c["battery_ids"] = new JArray(first.Id, second.Id);
            foreach (var schedule in new[] { a, b, c })
            {
                await service.SaveSchedule(schedule);
            }

            var counts = (await container.GetInstance<ScheduledMaintenanceTaskRepository>().FindMaster()).ToDictionary(s => s.Id, s => s.EquipmentCount);
            // Worked: c is saved last and claims first and second, so a keeps only third (1), b
            // loses its one battery (0), and c keeps both (2).
            Assert.AreEqual((1, 0, 2), (counts[(string)a["id"]], counts[(string)b["id"]], counts[(string)c["id"]]));
        }

        [Test]
        public async Task ASyncedScheduleDeletionWithoutEquipmentListsIsApplied()
        {
            SetUpContainerWithCurrentOrganization();
            // The synced record carries only an id and deleted_at, with no battery_ids or
            // charger_ids.
            var deleted = new JObject { ["id"] = Guid.NewGuid().ToString(), ["deleted_at"] = true };

            // SyncTable must still return true for such a deletion.
            Assert.IsTrue(await CurrentOrgModelRepositories.ScheduledMaintenanceTaskRepository.SyncTable(new JArray(deleted)));
        }

        [Test]
        public async Task RemovingABatteryFromTheSyncScheduleKeepsOneWhoseIdStartsWithIt()
        {
            SetUpContainerWithCurrentOrganization();
            // One id is a prefix of the other, so removing "b1" must match the whole id and leave
            // "b10" in place.
            var longer = FakeBattery(b => b.Id = "b10");
            var shorter = FakeBattery(b => b.Id = "b1");
            await InsertFakes();
            var service = container.GetInstance<ScheduledMaintenanceTaskService>();
            await service.AddBatteryToSyncSchedule(longer.Id);
            await service.AddBatteryToSyncSchedule(shorter.Id);

            await service.RemoveBatteryFromSyncSchedule(shorter.Id);

            // AreEqual checks count and order, so the sync schedule must hold exactly the longer
            // id.
            CollectionAssert.AreEqual(new[] { longer.Id }, (await service.GetSyncSchedule()).EquipmentIds);
        }

        [Test]
        public async Task ARecurringScheduleWithAZeroPeriodIsSaved()
        {
            SetUpContainerWithCurrentOrganization();
            var battery = FakeBattery();
            await InsertFakes();
            var schedule = WeeklySchedule(battery.Id);
            // A start ten days back with a period of zero; the save must still finish and answer
            // "created".
            schedule["start_date"] = DateTime.UtcNow.Date.AddDays(-10);
            schedule["recurrence_period"] = 0;

            // The save runs on the pool and races a 30 s delay, so a save that never ends fails
            // the assertion instead of hanging the run.
            var save = Task.Run(() => container.GetInstance<ScheduledMaintenanceTaskService>().SaveSchedule(schedule));
            Assert.AreSame(save, await Task.WhenAny(save, Task.Delay(TimeSpan.FromSeconds(30))), "no answer");
            Assert.AreEqual("created", await save);
        }

        /// <summary>
        /// A recurring weekly water schedule for one battery and no chargers, with a new GUID id
        /// each call; the same object can be saved again to test updates.
        /// </summary>
        static JObject WeeklySchedule(string batteryId) => new JObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["name"] = "Weekly",
            ["maintenance_type"] = "water",
            ["start_date"] = DateTime.UtcNow.Date,
            ["recurring"] = true,
            ["recurrence_period"] = 1,
            ["recurrence_units"] = "weeks",
            ["battery_ids"] = new JArray(batteryId),
            ["charger_ids"] = new JArray()
        };

        [Test]
        public async Task AmbientAveragingWindowMapsBetweenRecordAndTracker()
        {
            SetUpContainerWithCurrentOrganization();
            var configRepo = container.GetInstance<BatteryTrackerConfigurationRepository>();
            // The writable-parameter entry for the ambient averaging window supplies the default
            // compared below.
            var window = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.AMBIENT_AVG_WINDOW];

            // Tracker defaults to record: with nothing stored, the latest is the trackers' defaults.
            var defaults = await configRepo.FindLatestOrDefaultConfiguration();
            Assert.AreEqual(window.DefaultValue, defaults.AmbientAveragingWindow);

            // Record to tracker: a newer configuration writes its changed window.
            var old = FakeBatteryTrackerConfiguration();
            // A second configuration, made after old, sets the window to 120.
            FakeBatteryTrackerConfiguration(c => c.AmbientAveragingWindow = 120);
            await InsertFakes();
            // Given old's id, the helper builds the commands that move the tracker to the latest
            // configuration; Single requires exactly one, the window write.
            var commands = await BatteryTrackerConfigurationHelper.GetConfigurationCommands(
                container.GetInstance<BatteryTrackerCommandFactory>(), configRepo, old.Id);
            var write = commands.Single();
            // The command starts with the write command id byte, then the parameter id byte.
            CollectionAssert.AreEqual(new byte[] { (byte)CommandId.WriteParameterCommand, (byte)ConfigurationParameterId.AMBIENT_AVG_WINDOW },
                write.BytesToSend.Take(2));
            // The last two bytes hold the value as an unsigned 16-bit integer in the machine's
            // byte order, so 120 must come back.
            Assert.AreEqual((ushort)120, BitConverter.ToUInt16(write.BytesToSend, write.BytesToSend.Length - 2));
        }

        [Test]
        public async Task RefusedParameterReadComesBackAsFailedRead()
        {
            SetUpContainerWithCurrentOrganization();
            // Tracker "RDP1" sits on a fake battery; the raptor answers its parameter read with
            // NotSupported.
            FakeBatteryTracker(FakeBattery(), t => t.Serial = "RDP1");
            await InsertFakes();
            MainThread.Ensure();
            var id = ConfigurationParameterId.AMBIENT_AVG_WINDOW;
            var raptor = container.GetInstance<FakeRaptor>();
            raptor.Start();
            raptor.SetupTrackerResponse("RDP1", CommandId.ReadParameterCommand, new ReadParameterBLEResponse
            {
                ErrorCode = ReadWriteParameterErrorCode.NotSupported,
                ParameterId = (byte)id,
                Value = (ushort)0
            });
            // The advertisement reports minor firmware version 19.
            raptor.Advertise("RDP1", new BatteryTrackerAdvertisement { FirmwareVersionMinor = 19 });

            // The app in front (MainActivity.OnResume) and its connection loop (App.OnStart).
            ((FakeBackgroundManagerEventSource)container.GetInstance<IBackgroundManagerEventSource>()).HandleAppStartedOrResumed();
            var overseer = container.GetInstance<ConnectionOverseer>();
            await overseer.SetFocusedTracker("RDP1");
            // The loop is not awaited; it runs until the pause in finally.
            Task.Run(overseer.OverseeBluetoothActivity);
            try
            {
                var read = container.GetInstance<BatteryTrackerService>().ReadParameter("RDP1", (int)id);
                // The refused read must complete within 30 s as an unsuccessful response that
                // still names the parameter asked for, rather than throw or hang.
                Assert.AreSame(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(30))), "no answer");
                var response = await read;
                Assert.IsFalse(response.WasSuccessful);
                Assert.AreEqual(id, response.Parameter.ParameterId);
            }
            finally
            {
                // Pausing in finally also stops the loop when an assertion fails.
                await overseer.PauseBluetoothActivity();
            }
        }

        [Test]
        public async Task EachWritableParametersDefaultLiesWithinItsBoundaries()
        {
            SetUpContainerWithCurrentOrganization();
            // Defaults are keyed by parameter name; ToDictionary throws if two writable parameters
            // share a name.
            var defaults = BatteryTrackerConfigurationRepository.WritableParameters.Values.ToDictionary(p => p.ParameterName, p => p.DefaultValue);

            var boundaries = await container.GetInstance<BatteryTrackerConfigurationRepository>().GetConfigurationBoundaries(defaults.Keys);

            // Collects every boundary whose default lies below Min or above Max; an empty list
            // passes, and a failure lists the names.
            Assert.That(boundaries.Where(b => defaults[b.Name] < b.Min || defaults[b.Name] > b.Max).Select(b => b.Name), Is.Empty);
        }
    }
}
