/*
 * Tests how tracker work gets queued and how a reading completes a maintenance task, using fakes
 * resolved from a shared container. Each test seeds fake records, inserts them, and resolves
 * services from the container. It then either drives the fake adapter with an advertisement or
 * posts a reading straight into a processor. Finally it checks what the RequestedWork queue yields
 * for a serial, or what the repositories hold. QueuedWork drains a serial's queue in the order a
 * connection would: mark ongoing, take and remove each item, then mark ceased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using NUnit.Framework;
using Plugin.BLE.Abstractions.Contracts;

namespace PelsaRix
{
    /// <summary>
    /// Work nobody asks for by name: the ambient tracker work (B2), the queue it goes to (B3) and
    /// the watering tasks an event log completes (J10).
    /// </summary>
    public class WorkTests : UnitTestBase
    {
        [Test]
        public async Task AdvertisedClockFarOffQueuesOneClockUpdate()
        {
            SetUpContainerWithCurrentOrganization();
            var battery = FakeBattery();
            var latest = FakeBatteryTrackerConfiguration();
            FakeBatteryTracker(battery, t => { t.Serial = "RTC1"; t.BatteryTrackerConfigurationId = latest.Id; });
            await InsertFakes();
            var queue = container.GetInstance<RequestedWork>();
            // The instance is discarded. It is resolved after the queue and before scanning
            // starts, so it already exists when the advertisement arrives.
            container.GetInstance<AmbientWorkManager>();

            await container.GetInstance<IAdapter>().StartScanningForDevicesAsync();
            var raptor = container.GetInstance<FakeRaptor>();
            // The advertised clock is three hours behind UtcNow, which is the drift the queued
            // work is expected to correct.
            raptor.Advertise("RTC1", new BatteryTrackerAdvertisement { CurrentTime = DateTime.UtcNow.AddHours(-3), FirmwareVersionMinor = 19 });

            // This waits for the first published set of serials that contains RTC1. After 20
            // seconds Timeout throws instead, which fails the test.
            await queue.PendingWorkChanged.FirstAsync(serials => serials.Contains("RTC1")).Timeout(TimeSpan.FromSeconds(20));
            // Every advertisement shows the drift; the update is queued once.
            raptor.Advertise("RTC1", new BatteryTrackerAdvertisement { CurrentTime = DateTime.UtcNow.AddHours(-3), FirmwareVersionMinor = 19 });
            await container.GetInstance<IAdapter>().StopScanningForDevicesAsync();

            // Two advertisements were sent, yet exactly one UPDATE_RTC is expected.
            CollectionAssert.AreEqual(new[] { WorkType.UPDATE_RTC }, await QueuedWork(queue, "RTC1"));
        }

        [Test]
        public async Task SyncAskedForWhileTheAmbientSyncIsQueuedReturns()
        {
            SetUpContainerWithCurrentOrganization();
            var latest = FakeBatteryTrackerConfiguration();
            var tracker = FakeBatteryTracker(FakeBattery(), t => { t.Serial = "SYN1"; t.BatteryTrackerConfigurationId = latest.Id; });
            await InsertFakes();
            var queue = container.GetInstance<RequestedWork>();
            container.GetInstance<AmbientWorkManager>();

            // Events the app has not read: the ambient work queues an event log read.
            await container.GetInstance<IAdapter>().StartScanningForDevicesAsync();
            // The tracker reports event index 5 while the app holds no events for it.
            container.GetInstance<FakeRaptor>().Advertise("SYN1", new BatteryTrackerAdvertisement { CurrentEventIndex = 5, FirmwareVersionMinor = 19 });
            await queue.PendingWorkChanged.FirstAsync(serials => serials.Contains("SYN1")).Timeout(TimeSpan.FromSeconds(20));
            await container.GetInstance<IAdapter>().StopScanningForDevicesAsync();

            var read = container.GetInstance<BatteryTrackerService>().StopPollingAndReadEventLog(tracker.Id);
            // WhenAny yields the read task only if it finishes within 20 seconds; otherwise it
            // yields the delay and AreSame fails. Only completion is checked here, not the result.
            Assert.AreSame(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(20))), "the call never returns");
            // The direct read leaves the ambient READ_EVENT_LOG in place, so draining still finds
            // exactly that one item.
            CollectionAssert.AreEqual(new[] { WorkType.READ_EVENT_LOG }, await QueuedWork(queue, "SYN1"));
        }

        [Test]
        public async Task WorkAskedForBeforeTheTrackerIsMarkedOngoingFailsTheCaller()
        {
            SetUpContainerWithCurrentOrganization();

            // MarkWorkOngoing was never called for RTC1 before asking for its next work.
            var next = container.GetInstance<RequestedWork>().GetNextWorkFor("RTC1");

            Assert.AreSame(next, await Task.WhenAny(next, Task.Delay(TimeSpan.FromSeconds(20))), "the call never returns");
            // The task has already finished, so ThrowsAsync only inspects its fault.
            Assert.ThrowsAsync<ApplicationException>(() => next);
        }

        [Test]
        public async Task WaterPressureReadingCompletesTheDueWateringTask()
        {
            SetUpContainerWithCurrentOrganization();
            var battery = FakeBattery();
            var tracker = FakeBatteryTracker(battery);
            FakeBatteryTrackerConfiguration();
            // The schedule started a day ago and the task is due a day from now, so the task is
            // due when the reading arrives.
            var schedule = FakeScheduledMaintenanceTask(s => s.StartDate = DateTime.UtcNow.AddDays(-1));
            FakeAddEquipmentToSchedule(schedule, new[] { battery });
            var task = FakeMaintenanceTask(battery, schedule, t => t.DueDate = DateTime.UtcNow.AddDays(1));
            await InsertFakes();

            // What ReadEventLog hands on for each event of the tracker's log.
            var processor = container.GetInstance<BatteryReadingProcessorFactory>().GetReadingProcessor(tracker, CurrentOrganizationId);
            processor.InputBuffer.Post(new EventReading
            {
                EventID = (byte)EventId.WATER_PRESSURE,
                Timestamp = DateTime.UtcNow,
                Data = WaterPressure.FromMilliPsi(1500)
            });
            // Completing the buffer lets the processor finish. Awaiting ProcessorCompletion makes
            // sure the repository checks below run only after the reading has been handled.
            processor.InputBuffer.Complete();
            await processor.ProcessorCompletion;

            var tasks = await CurrentOrgModelRepositories.MaintenanceTaskRepository.FindAllById(new[] { task.Id });
            Assert.IsTrue(tasks.Single().Completed);
            var events = await CurrentOrgModelRepositories.MaintenanceEventRepository.FindAll();
            // Single throws unless exactly one water event exists for this battery.
            Assert.AreEqual("complete", events.Single(e => e.EquipmentId == battery.Id && e.MaintenanceType == "water").State);
        }

        /// <summary>
        /// The types of the work queued for the serial, in order, taken off the queue as a
        /// connection would take them.
        /// </summary>
        static async Task<List<WorkType>> QueuedWork(RequestedWork queue, string serial)
        {
            var types = new List<WorkType>();
            // This must come first, because GetNextWorkFor fails the caller for a serial that is
            // not marked ongoing.
            await queue.MarkWorkOngoing(serial);
            // A null result ends the loop.
            for (var work = await queue.GetNextWorkFor(serial); work != null; work = await queue.GetNextWorkFor(serial))
            {
                types.Add(work.Type);
                // The predicate matches the exact item just taken, by reference.
                await queue.TerminateAndRemove(serial, w => w == work);
            }
            await queue.MarkWorkCeased(serial);
            return types;
        }
    }
}
