/*
 * Creates and queries maintenance events for the current organization. New builds an unsaved event
 * stamped with the current user. Create inserts it locally and queues it for sync. The
 * CreateXxxEvent wrappers fix the maintenance type, equipment type and "complete" state, and most
 * reduce the result to a success flag. The finders select in-progress events by type and
 * equipment, or the newest event of a type for one piece of equipment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class OrgMaintenanceEventRepository : OrgModelRepository<MaintenanceEvent>
    {
        /// <summary>
        /// Source of the current user session, read by New to fill LastModifiedBy.
        /// </summary>
        AppStateHolder appStateHolder;

        public OrgMaintenanceEventRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            MaintenanceEventRepository maintenanceEventRepo,
            AppStateHolder appStateHolder
        ) : base(orgHandles, logger, maintenanceEventRepo)
        {
            this.appStateHolder = appStateHolder;
        }

        public async Task<IEnumerable<MaintenanceEvent>> FindInProgressByTypeAndEquipment(string maintenanceType, IEnumerable<string> equipmentIds)
        {
            // {0} takes maintenanceType and {1} the equipmentIds collection for the IN list. GROUP
            // BY me.Id returns each event at most once.
            var evts = await AsyncDb.Query<MaintenanceEvent>(
            @"
        SELECT me.*
        FROM MaintenanceEvent me
        WHERE
          me.MaintenanceType = {0} AND
          me.Equipmentid IN {1} AND
          me.State = 'in_progress'
        GROUP BY me.Id
      ", maintenanceType, equipmentIds);

            return evts;
        }

        /// <summary>
        /// Builds the event in memory only. The time defaults to UtcNow, and LastModifiedBy is null
        /// when there is no user session.
        /// </summary>
        public MaintenanceEvent New(
            string equipmentId,
            string maintenanceType,
            string equipmentType,
            string state,
            bool autoCreated,
            DateTime? maintenanceTime = null
            )
        {
            return new MaintenanceEvent()
            {
                Id = Guid.NewGuid().ToString(),
                ResourceType = equipmentType,
                EquipmentId = equipmentId,
                MaintenanceType = maintenanceType,
                MaintenanceTime = maintenanceTime ?? DateTime.UtcNow,
                State = state,
                AutoCreated = autoCreated,
                LastModifiedBy = appStateHolder.LatestUserSession?.Name
            };
        }

        /// <summary>
        /// Inserts locally before queuing for sync, so if the insert throws, nothing is queued.
        /// Success requires each call to report exactly 1, and the event is returned either way.
        /// </summary>
        async Task<Tuple<bool, MaintenanceEventRecord>> Create(string maintenanceType, string equipmentId, string equipmentType, string state)
        {
            var evt = New(equipmentId, maintenanceType, equipmentType, state, false);
            int inserted = await InsertOrReplace(evt);
            // Passes a one-element array so the queued count can be compared with 1.
            int queued = await this.SyncRepository.QueueNewModels(new MaintenanceEvent[] { evt });

            return new Tuple<bool, MaintenanceEventRecord>(inserted == 1 && queued == 1, evt);
        }

        /// <summary>
        /// If Create faults, reading task.Result in the continuation rethrows, and the returned
        /// task faults too.
        /// </summary>
        public Task<bool> CreateSyncEvent(string equipmentId)
        {
            return Create("sync_battery", equipmentId, "battery", "complete")
                .ContinueWith(task => task.Result.Item1);
        }

        public Task<bool> CreateExceptionThresholdsUpdateEvent(string equipmentId)
        {
            return Create("exception_thresholds_update", equipmentId, "battery", "complete")
                .ContinueWith(task => task.Result.Item1);
        }

        public Task<bool> CreateInstallTrackerEvent(string batteryId)
        {
            return Create("install_tracker", batteryId, "battery", "complete")
                .ContinueWith(task => task.Result.Item1);
        }

        public Task<bool> CreateUninstallTrackerEvent(string batteryId)
        {
            return Create("uninstall_tracker", batteryId, "battery", "complete")
                .ContinueWith(task => task.Result.Item1);
        }

        /// <summary>
        /// Unlike the other wrappers, this returns the whole tuple, so the caller also receives the
        /// created event record.
        /// </summary>
        public Task<Tuple<bool, MaintenanceEventRecord>> CreateUpdateFirmwareEvent(string trackerId)
        {
            return Create("update_firmware", trackerId, "battery_tracker", "complete");
        }

        /// <summary>
        /// Resolves to the newest event of the given type for the equipment, or to null if there is
        /// none. {0} is batteryId and {1} is maintenanceType.
        /// </summary>
        public Task<MaintenanceEvent> FindLastEventTime(string maintenanceType, string batteryId)
        {
            var q = @"
        SELECT *
        FROM (" + this.ModelRepository.FindAllQuery + @")
        WHERE EquipmentId = {0}
          AND MaintenanceType = {1}
        ORDER BY MaintenanceTime DESC
        LIMIT 1
      ";

            return AsyncDb.Query<MaintenanceEvent>(q, batteryId, maintenanceType)
                .ContinueWith(m => m.Result.FirstOrDefault());
        }
    }
}
