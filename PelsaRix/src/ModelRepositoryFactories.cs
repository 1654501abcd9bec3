/*
 * Creates the set of model repositories bound to one id and one IAsyncDb. Each concrete factory
 * resolves its repositories from the SimpleInjector container, initializes every one with the same
 * id and db, and returns them as properties of a ModelRepositories subclass whose string switches
 * route to them. The user factory yields one organization repository and the organization factory
 * yields sixteen. Property names follow the model name plus "Repository", which is what Lookup<T>
 * searches for.
 */
namespace PelsaRix
{
    using SimpleInjector;
    /// <summary>
    /// Holds only the container; each subclass decides which repositories to resolve.
    /// </summary>
    public abstract class ModelRepositoryFactory : IModelRepositoryFactory
    {
        protected Container Container
        {
            get;
            private set;
        }

        public ModelRepositoryFactory(Container container)
        {
            Container = container;
        }

        public abstract ModelRepositories Create(string id, IAsyncDb asyncDb);
    }

    public class UserModelRepositoryFactory : ModelRepositoryFactory
    {
        public UserModelRepositoryFactory(Container container) : base(container) { }

        public override ModelRepositories Create(string id, IAsyncDb asyncDb)
        {
            // The repository is initialized before it is stored, so the returned set can be used
            // at once.
            UserOrganizationRepository userOrganizationRepo = Container.GetInstance<UserOrganizationRepository>();
            userOrganizationRepo.Initialize(id, asyncDb);

            // Only OrganizationRepository is set, the sole repository that UserModelRepositories
            // dispatches to, under the "Organization" key.
            return new UserModelRepositories()
            {
                OrganizationRepository = userOrganizationRepo
            };
        }
    }

    public class OrgModelRepositoryFactory : ModelRepositoryFactory
    {
        public OrgModelRepositoryFactory(Container container) : base(container) { }

        public override ModelRepositories Create(string id, IAsyncDb asyncDb)
        {
            // Sixteen repositories are resolved here, one for each property of
            // OrgModelRepositories.
            OrgBatteryRepository batteryRepo = Container.GetInstance<OrgBatteryRepository>();
            OrgBatteryTrackerRepository batteryTrackerRepo = Container.GetInstance<OrgBatteryTrackerRepository>();
            OrgBatteryTrackerConfigurationRepository batteryTrackerConfigRepo = Container.GetInstance<OrgBatteryTrackerConfigurationRepository>();
            OrgChargerRepository chargerRepo = Container.GetInstance<OrgChargerRepository>();
            OrgBatteryReadingRepository batteryReadingRepo = Container.GetInstance<OrgBatteryReadingRepository>();
            OrgBatteryExceptionRepository batteryExceptionRepo = Container.GetInstance<OrgBatteryExceptionRepository>();
            OrgLocalExceptionRepository localExceptionRepo = Container.GetInstance<OrgLocalExceptionRepository>();
            OrgBatteryStatusRepository batteryStatusRepo = Container.GetInstance<OrgBatteryStatusRepository>();
            OrgMaintenanceEventRepository maintenanceEventRepo = Container.GetInstance<OrgMaintenanceEventRepository>();
            OrgMaintenanceTaskRepository maintenanceTaskRepo = Container.GetInstance<OrgMaintenanceTaskRepository>();
            OrgScheduledMaintenanceTaskRepository scheduledMaintenanceTaskRepo = Container.GetInstance<OrgScheduledMaintenanceTaskRepository>();
            OrgMaintenanceEventDataRepository maintenanceEventDataRepo = Container.GetInstance<OrgMaintenanceEventDataRepository>();
            OrgJsonBlobRepository jsonBlobRepo = Container.GetInstance<OrgJsonBlobRepository>();
            OrgUserRepository userRepo = Container.GetInstance<OrgUserRepository>();
            OrgInviteRepository inviteRepo = Container.GetInstance<OrgInviteRepository>();
            OrgTagRepository tagRepo = Container.GetInstance<OrgTagRepository>();

            // Each repository gets the same id and asyncDb, so all of them for one organization go
            // through the db whose open-and-migrate task the handles factory set.
            batteryRepo.Initialize(id, asyncDb);
            batteryTrackerRepo.Initialize(id, asyncDb);
            batteryTrackerConfigRepo.Initialize(id, asyncDb);
            chargerRepo.Initialize(id, asyncDb);
            batteryReadingRepo.Initialize(id, asyncDb);
            batteryExceptionRepo.Initialize(id, asyncDb);
            localExceptionRepo.Initialize(id, asyncDb);
            batteryStatusRepo.Initialize(id, asyncDb);
            batteryExceptionRepo.Initialize(id, asyncDb);
            maintenanceEventRepo.Initialize(id, asyncDb);
            maintenanceTaskRepo.Initialize(id, asyncDb);
            scheduledMaintenanceTaskRepo.Initialize(id, asyncDb);
            maintenanceEventDataRepo.Initialize(id, asyncDb);
            jsonBlobRepo.Initialize(id, asyncDb);
            userRepo.Initialize(id, asyncDb);
            inviteRepo.Initialize(id, asyncDb);
            tagRepo.Initialize(id, asyncDb);

            // Each property name is the model name plus Repository; for example BatteryTracker
            // gives BatteryTrackerRepository, so Lookup<BatteryTracker>() finds it by reflection.
            return new OrgModelRepositories()
            {
                BatteryRepository = batteryRepo,
                BatteryTrackerRepository = batteryTrackerRepo,
                BatteryTrackerConfigurationRepository = batteryTrackerConfigRepo,
                ChargerRepository = chargerRepo,
                BatteryReadingRepository = batteryReadingRepo,
                BatteryExceptionRepository = batteryExceptionRepo,
                LocalExceptionRepository = localExceptionRepo,
                BatteryStatusRepository = batteryStatusRepo,
                MaintenanceEventRepository = maintenanceEventRepo,
                MaintenanceTaskRepository = maintenanceTaskRepo,
                ScheduledMaintenanceTaskRepository = scheduledMaintenanceTaskRepo,
                MaintenanceEventDataRepository = maintenanceEventDataRepo,
                JsonBlobRepository = jsonBlobRepo,
                UserRepository = userRepo,
                InviteRepository = inviteRepo,
                TagRepository = tagRepo
            };
        }
    }
}
