/*
 * Tests the phone's local record lists (battery statuses, maintenance schedules and tasks, the
 * to-do list, battery exceptions and critical readings) through the container's repositories and
 * services. Before each test, SetUp calls SetUpContainerWithCurrentOrganization with the
 * "development" environment. Each test then builds records with the base class's Fake helpers and
 * writes them with InsertFakes. The queries come last, so the checks see the stored rows. The
 * tests assert ids, counts, states and, for the schedule test, the entries left in the current
 * organization's sync queue.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace PelsaRix
{
    /// <summary>
    /// Fleet, schedule, to-do and alert lists on the phone (J3-J6). The environment is not "test",
    /// so the auto-push waits 2 s and leaves the sync queue for the test to read.
    /// </summary>
    [TestFixture]
    public class FleetRecordsTests : UnitTestBase
    {
        [SetUp]
        public void SetUp() => SetUpContainerWithCurrentOrganization(environment: "development");

        [Test]
        public async Task StatusesForBattery()
        {
            var battery = FakeBattery();
            var status = FakeBatteryStatus(battery);
            // A status on a second battery, which ForBattery must leave out, so the result holds
            // only the first battery's status.
            FakeBatteryStatus(FakeBattery());
            await InsertFakes();

            var statuses = await container.GetInstance<BatteryStatusRepository>().ForBattery(battery.Id);
            Assert.AreEqual(new[] { status.Id }, statuses.Select(s => s.Id));
        }

        [Test]
        public async Task SavedScheduleListsItsTasksUntilMaintenanceCompletesThem()
        {
            var battery = FakeBattery();
            await InsertFakes();
            var scheduleId = Guid.NewGuid().ToString();
            // A weekly recurring clean starting today for one battery and no chargers; a schedule
            // with a new id is reported as "created".
            var saved = await container.GetInstance<ScheduledMaintenanceTaskService>().SaveSchedule(new JObject
            {
                ["id"] = scheduleId, ["name"] = "Weekly clean", ["maintenance_type"] = "clean",
                ["start_date"] = DateTime.UtcNow.Date, ["recurring"] = true, ["recurrence_period"] = 1,
                ["recurrence_units"] = "weeks", ["battery_ids"] = new JArray(battery.Id), ["charger_ids"] = new JArray(),
            });
            Assert.AreEqual("created", saved);
            var master = await container.GetInstance<ScheduledMaintenanceTaskRepository>().FindMaster();
            // EquipmentCount is 1 because battery_ids holds one id and charger_ids none.
            Assert.AreEqual(1, master.Single(s => s.Id == scheduleId).EquipmentCount);
            // The earliest incomplete task the schedule produced for the battery; the to-do entry
            // with that due date must list exactly this battery.
            var task = (await container.GetInstance<MaintenanceTaskRepository>().FindIncompleteTasksForEquipment(battery.Id))
                .OrderBy(t => t.DueDate).First();
            var toDo = container.GetInstance<ToDoListRepository>();
            Assert.AreEqual(new[] { battery.Id }, (await toDo.Find()).First(e => e.DueDate == task.DueDate).EquipmentIds);

            // The page records the event and completes the task through LocalForage.
            var localForage = container.GetInstance<LocalForage>();
            var eventId = Guid.NewGuid().ToString();
            // The event is written with state "complete" and the task with completed true; after
            // both writes the to-do list has no entry at the task's due date.
            await localForage.SetItems("maintenance-event", new JArray(new JObject
            {
                ["id"] = eventId, ["equipment_id"] = battery.Id, ["maintenance_type"] = "clean",
                ["maintenance_time"] = DateTime.UtcNow, ["state"] = "complete",
            }));
            await localForage.SetItems("maintenance-task", new JArray(new JObject
            {
                ["id"] = task.Id, ["equipment_id"] = battery.Id, ["scheduled_maintenance_task_id"] = scheduleId,
                ["maintenance_type"] = "clean", ["due_date"] = task.DueDate, ["completed"] = true,
            }));

            Assert.IsFalse((await toDo.Find()).Any(e => e.DueDate == task.DueDate));
            // Record type, id and action for each queued sync row: the new event must be queued as
            // a Create and the existing task as an Update.
            var queued = (await CurrentOrgSyncRepository.FindAll()).Select(s => (s.RecordType, s.RecordId, s.Action));
            Assert.That(queued, Contains.Item(("MaintenanceEvent", eventId, "Create")));
            Assert.That(queued, Contains.Item(("MaintenanceTask", task.Id, "Update")));
        }

        [Test]
        public async Task MaintenanceDoneDaysBeforeTheDueDateCompletesTheTask()
        {
            var battery = FakeBattery();
            // The task is due two days from now and an event exists for the same battery, yet the
            // task is still returned as one to mark complete.
            var task = FakeMaintenanceTask(battery, act: t => t.DueDate = DateTime.UtcNow.AddDays(2));
            FakeMaintenanceEvent(battery);
            await InsertFakes();

            var due = await CurrentOrgModelRepositories.MaintenanceTaskRepository.FindTasksThatShouldBeMarkedAsComplete(new[] { battery.Id });
            Assert.AreEqual(new[] { task.Id }, due.Select(t => t.Id));
        }

        [Test]
        public async Task ToDoEntriesCountTheirEquipment()
        {
            // Two batteries share one schedule and one due date, and each has an in-progress
            // event.
            var (first, second) = (FakeBattery(), FakeBattery());
            var (schedule, due) = (FakeScheduledMaintenanceTask(), DateTime.UtcNow.Date);
            foreach (var battery in new[] { first, second })
            {
                FakeMaintenanceTask(battery, schedule, t => t.DueDate = due);
                FakeMaintenanceEvent(battery, e => e.State = "in_progress");
            }
            await InsertFakes();

            var entries = await container.GetInstance<ToDoListRepository>().Find();
            // The entries are grouped by kind rather than by battery: one event entry and one task
            // entry, each counting both batteries, with the event first.
            Assert.AreEqual(new[] { ("event", 2), ("task", 2) }, entries.Select(e => (e.ObjectType, e.EquipmentCount)));
        }

        [Test]
        public async Task VisibleExceptionsMergeLocalAndServerRows()
        {
            var battery = FakeBattery();
            var remote = FakeBatteryException(battery);
            var replaced = FakeBatteryException(battery);
            // This local row takes the id of the second server row, so the two must show as one
            // row, with the local Occurred state.
            FakeLocalException(battery, e => { e.Id = replaced.Id; e.State = (int)BatteryExceptionState.Occurred; });
            // A local row already Resolved, which must not appear among the visible exceptions.
            FakeLocalException(battery, e => e.State = (int)BatteryExceptionState.Resolved);
            await InsertFakes();

            var visible = await container.GetInstance<BatteryExceptionRepository>().VisibleForBattery(battery.Id);
            CollectionAssert.AreEquivalent(new[] { remote.Id, replaced.Id }, visible.Select(e => e.Id));
            Assert.AreEqual(BatteryExceptionState.Occurred, visible.Single(e => e.Id == replaced.Id).State);
        }

        [Test]
        public async Task CriticalReadingStaysUnseenUntilMarkedSeen()
        {
            var battery = FakeBattery();
            var reading = FakeBatteryReading(battery);
            // A second reading with no battery given; the count of 2 below shows both fakes start
            // critical and unseen.
            FakeBatteryReading();
            await InsertFakes();
            var readings = container.GetInstance<BatteryReadingRepository>();
            Assert.AreEqual(2, await readings.UnseenCriticalReadingCount());

            var seen = (await readings.ForBattery(battery.Id)).Single();
            seen.Seen = true;
            // Marking one reading seen and saving it lowers the unseen count to 1, and
            // SeenCriticalReadings returns only that reading.
            await readings.InsertOrReplace(seen);

            Assert.AreEqual(1, await readings.UnseenCriticalReadingCount());
            Assert.AreEqual(new[] { reading.Id }, (await readings.SeenCriticalReadings()).Select(r => r.Id));
        }
    }
}
