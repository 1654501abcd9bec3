/*
 * Runs a TPL Dataflow pipeline for one battery tracker. EventReadings posted to InputBuffer become
 * BatteryReadings, are grouped into arrays of up to 1000, and are broadcast to three branches. The
 * first stores the readings and queues them for sync. The second derives LocalExceptions through
 * BatteryExceptionProcessor and stores them in batches of 25. The third turns WATER_PRESSURE
 * readings into maintenance completions in batches of 25. Every database write first checks that
 * the organization this processor was built for is still the latest one.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace PelsaRix
{
    public class BatteryReadingProcessor
    {
        /// <summary>
        /// Supplies the BatteryId stamped on every converted reading and is handed to the exception
        /// processor with each batch.
        /// </summary>
        private readonly BatteryTracker tracker;

        private readonly AppStateHolder appStateHolder;
        private readonly OrgModelRepositories orgModelRepos;
        private readonly OrgSyncRepository orgSyncRepo;
        /// <summary>
        /// The organization this processor was created for; it is compared with
        /// AppStateHolder.LatestOrganizationId before each batch is written.
        /// </summary>
        private readonly string requestingOrganizationId;
        private readonly PerformTaskService performTaskService;
        private readonly BatteryExceptionRepository batteryExceptionRepo;
        private readonly LocalExceptionRepository localExceptionRepo;

        private readonly BatteryExceptionProcessor batteryExceptionProcessor;
        private readonly BatteryTrackerConfigurationRepository batteryTrackerConfigRepo;

        /// <summary>
        /// The buffer which receives EventReadings from the DeviceViewModel.
        /// </summary>
        public BufferBlock<EventReading> InputBuffer { get;  }
        
        /// <summary>
        /// Task that will be complete when all processors successfully complete, and will be faulted if any fails.
        /// </summary>
        public Task ProcessorCompletion { get; }

        public BatteryReadingProcessor(BatteryTracker tracker, string requestingOrganizationId,
            AppStateHolder appStateHolder, OrgSyncRepository orgSyncRepo, OrgModelRepositories orgModelRepos,
            PerformTaskService performTaskService, LocalExceptionRepository localExceptionRepo,
            BatteryExceptionRepository batteryExceptionRepo, BatteryTrackerConfigurationRepository batteryTrackerConfigRepo)
        {
            this.batteryTrackerConfigRepo = batteryTrackerConfigRepo;
            this.localExceptionRepo = localExceptionRepo;
            this.batteryExceptionRepo = batteryExceptionRepo;
            this.performTaskService = performTaskService;
            this.requestingOrganizationId = requestingOrganizationId;
            this.orgSyncRepo = orgSyncRepo;
            this.orgModelRepos = orgModelRepos;
            this.appStateHolder = appStateHolder;
            this.tracker = tracker;

            // This processor gets the same organization id, so it returns an empty list once the
            // latest organization differs.
            batteryExceptionProcessor = new BatteryExceptionProcessor(appStateHolder, batteryExceptionRepo, localExceptionRepo, requestingOrganizationId);

            // Both properties come from the same call, so they belong to one pipeline. Calling
            // SetupReadingsProcessor again builds a separate pipeline that these properties do not
            // reference.
            var tuple = SetupReadingsProcessor();
            InputBuffer = tuple.Item1;
            ProcessorCompletion = tuple.Item2;
        }

        /// <summary>
        /// Returns the head block together with a task over the three terminal blocks. Every link
        /// propagates completion, so calling Complete on the returned buffer eventually completes
        /// that task. A fault in any block also faults the blocks downstream of it.
        /// </summary>
        public Tuple<BufferBlock<EventReading>, Task> SetupReadingsProcessor()
        {
            // In-blocks
            var databufferOptions = new DataflowBlockOptions {BoundedCapacity = DataflowBlockOptions.Unbounded};
            // With unbounded capacity, Post never declines an item for lack of space; a backlog
            // grows in memory instead.
            var inputBuffer = new BufferBlock<EventReading>(databufferOptions);
            
            // Processing-blocks
            var eventReadingToBatteryReading = new TransformBlock<EventReading, BatteryReading>(
                reading => new BatteryReading
                {
                    BatteryId = tracker.BatteryId,
                    TakenAt = reading.Timestamp,
                    ReadingType = ((EventId) reading.EventID).ToString(),
                    Value = reading.Data.GetIntValue(),
                    Critical = reading.IsCritical
                });
            // An array is emitted once 1000 readings have accumulated. A smaller remainder is
            // emitted only when the block completes, so fewer than 1000 readings stay in the
            // batcher until then.
            var batteryReadingBatcher = new BatchBlock<BatteryReading>(1000);
            // Same rule with 25: a remainder of exceptions is only flushed when the pipeline
            // completes.
            var localExceptionBatcher = new BatchBlock<LocalException>(25);
            var maintenanceBlobBatcher = new BatchBlock<MaintenanceBlob>(25);

            // Broadcast and out-blocks
            // Note: the order of blocks below is purposeful and is a smell. It is the order that Completion tasks
            // are started up in, which is important to wait for in a specific order.
            var broadcastBlock = new BroadcastBlock<BatteryReading[]>(null);

            // Database writer block
            var databaseBlock = new ActionBlock<BatteryReading[]>(async readings =>
            {
                // The check runs for each batch. A batch arriving after the organization switches
                // is dropped with a log line, not written to the new organization's repository.
                if (requestingOrganizationId == appStateHolder.LatestOrganizationId)
                {
                    Console.WriteLine($"Storing {readings.Count()} battery readings in database");
                    await orgModelRepos.BatteryReadingRepository.InsertOrReplaceAll(readings);
                    // Readings are queued for sync only after the local insert has completed.
                    await orgSyncRepo.QueueNewModels(readings);
                }
                else
                {
                    Console.WriteLine($"OrgID Changed from {requestingOrganizationId}" +
                        $" to {appStateHolder.LatestOrganizationId} while storing readings");
                }
            });

            // Maintenance task completion block
            var maintenanceBlobTransformer = new TransformManyBlock<BatteryReading[], MaintenanceBlob>(
                readings =>
                {
                    Console.WriteLine(
                        $"Transforming {readings.Count()} battery readings into maintenance events...");
                    // Keeps only WATER_PRESSURE readings taken after 2000-01-01T01:00:00Z; a
                    // reading stamped 1970-01-01, for example, is dropped.
                    return readings.Where(r =>
                    {
                        var isPastDate = r.TakenAt > DateTime.Parse("2000-01-01T01:00:00Z");
                        // String.Equals here is ordinal and case-sensitive, and ReadingType is the
                        // EventId member name produced by ToString.
                        return r.ReadingType.Equals("WATER_PRESSURE") && isPastDate;
                    }).Select(r =>
                        new MaintenanceBlob
                        {
                            EquipmentId = r.BatteryId,
                            MaintenanceTime = r.TakenAt,
                            State = "complete",
                            JsonData = null,
                            AutoCreated = true
                        });
                });
            // Each array of up to 25 blobs becomes one FinishMaintenance call for the
            // water/battery task kind.
            var maintenanceBlobSink = new ActionBlock<MaintenanceBlob[]>(async blobs =>
            {
                Console.WriteLine(
                    $"Completing watering maintenance tasks with {blobs.Count()} pressure readings...");
                await performTaskService.FinishMaintenance("water", "battery", blobs);
            });

            // Exception generator
            var batteryExceptionTransformer = new TransformManyBlock<BatteryReading[], LocalException>(
                async readings =>
                {
                    Console.WriteLine(
                        $"Transforming {readings.Count()} battery readings into n BatteryExceptions");
                    // The latest configuration is fetched per batch, so a configuration change
                    // takes effect from the next batch of up to 1000 readings.
                    var config = await batteryTrackerConfigRepo.FindLatest();
                    // The result includes exceptions still open at the end of the batch, with
                    // ResolvedAt null, alongside those resolved, garbage or occurred.
                    return await batteryExceptionProcessor.GenerateLocalExceptionsForTracker(
                        tracker, readings, config);
                });
            var exceptionDatabaseBlock = new ActionBlock<LocalException[]>(async exceptions =>
            {
                if (requestingOrganizationId == appStateHolder.LatestOrganizationId)
                {
                    Console.WriteLine($"Storing {exceptions.Count()} LocalExceptions in database");
                    // Exceptions are only stored locally; unlike readings, they are not queued on
                    // the sync repository here.
                    await localExceptionRepo.InsertOrReplaceAll(exceptions);
                }
                else
                {
                    Console.WriteLine($"OrgID Changed from {requestingOrganizationId}" +
                        $" to {appStateHolder.LatestOrganizationId} while storing exceptions");
                }
            });

            // Link out the blocks. Note the ordering here... after BroadcastBlock, blocks are added
            // in the reverse order that we will need to wait on each other's completion.
            var linkOptions = new DataflowLinkOptions {PropagateCompletion = true};
            inputBuffer.LinkTo(eventReadingToBatteryReading, linkOptions);
            eventReadingToBatteryReading.LinkTo(batteryReadingBatcher, linkOptions);
            batteryReadingBatcher.LinkTo(broadcastBlock, linkOptions);
            // The broadcast block has a null cloning function, so all three targets receive the
            // same BatteryReading[] instance. Because those targets have unbounded input, each one
            // accepts every array.
            broadcastBlock.LinkTo(databaseBlock, linkOptions);
            broadcastBlock.LinkTo(batteryExceptionTransformer, linkOptions);
            broadcastBlock.LinkTo(maintenanceBlobTransformer, linkOptions);
            maintenanceBlobTransformer.LinkTo(maintenanceBlobBatcher, linkOptions);
            maintenanceBlobBatcher.LinkTo(maintenanceBlobSink, linkOptions);
            batteryExceptionTransformer.LinkTo(localExceptionBatcher, linkOptions);
            localExceptionBatcher.LinkTo(exceptionDatabaseBlock, linkOptions);

            // For every call to this method, the returned task will wait for all of these processing-blocks to be finished
            // processing their inputs.
            var processorCompletion = Task.WhenAll(new[]
            {
                databaseBlock.Completion,
                maintenanceBlobSink.Completion,
                exceptionDatabaseBlock.Completion
            });

            // ProcessorCompletion ends only after all three sinks finish, which needs the upstream
            // batchers to flush first. If one sink faults, Task.WhenAll still waits for the other
            // two before faulting.
            return new Tuple<BufferBlock<EventReading>, Task>(inputBuffer, processorCompletion);
        }
    }
}
