/*
 * Builds a BatteryReadingProcessor for a tracker by resolving its dependencies from a
 * SimpleInjector container. The model and sync repositories come from the current organization
 * handle at the moment of the call.
 */
using SimpleInjector;

namespace PelsaRix
{
    public class BatteryReadingProcessorFactory
    {
        private readonly Container container;

        public BatteryReadingProcessorFactory(Container container)
        {
            this.container = container;
        }

        public BatteryReadingProcessor GetReadingProcessor(BatteryTracker tracker, string requestingOrgId)
        {
            var orgHandles = container.GetInstance<OrganizationHandlesRepository>();
            // FindCurrent is called twice. If it returns null, both repositories reach the
            // processor as null, and the cast throws if ModelRepositories is another type.
            var curOrgRepo = (OrgModelRepositories)orgHandles.FindCurrent()?.ModelRepositories;
            var curSyncRepo = orgHandles.FindCurrent()?.SyncRepository;
            return new BatteryReadingProcessor(tracker, requestingOrgId, container.GetInstance<AppStateHolder>(),
                curSyncRepo, curOrgRepo, container.GetInstance<PerformTaskService>(),
                container.GetInstance<LocalExceptionRepository>(),
                container.GetInstance<BatteryExceptionRepository>(),
                container.GetInstance<BatteryTrackerConfigurationRepository>());
        }
    }
}
