/*
 * Builds the sync worker for one id from parts made earlier. Each concrete factory casts the
 * generic API client and model set to its user or organization types, then passes them, together
 * with the stored logger, the app state and a SyncEngine resolved from the container, into its
 * engine's constructor.
 */
namespace PelsaRix
{
    using SimpleInjector;
    public abstract class SyncEngineFactory : ISyncEngineFactory
    {
        protected ILogPrinter Logger;
        protected AppStateHolder AppStateHolder;
        protected Container Container;

        public abstract SyncWorker Create(string id, IApi api, IAsyncDb db, ModelRepositories modelRepos, OrgSyncRepository syncRepo);

        public SyncEngineFactory(ILogPrinter logger, AppStateHolder appStateHolder, Container container)
        {
            Logger = logger;
            AppStateHolder = appStateHolder;
            Container = container;
        }
    }

    public class UserSyncEngineFactory : SyncEngineFactory
    {
        public UserSyncEngineFactory(ILogPrinter logger, AppStateHolder appStateHolder, Container container) : base(logger, appStateHolder, container) {}

        /// <summary>
        /// Throws InvalidCastException if api is not an IUserApi or modelRepos is not a
        /// UserModelRepositories.
        /// </summary>
        public override SyncWorker Create(string id, IApi api, IAsyncDb db, ModelRepositories modelRepos, OrgSyncRepository syncRepo)
        {
            return new UserSyncEngine(id, (IUserApi)api, db, (UserModelRepositories)modelRepos, syncRepo, Logger, AppStateHolder, Container.GetInstance<SyncEngine>());
        }
    }

    public class OrgSyncEngineFactory : SyncEngineFactory
    {
        public OrgSyncEngineFactory(ILogPrinter logger, AppStateHolder appStateHolder, Container container) : base(logger, appStateHolder, container) { }

        public override SyncWorker Create(string id, IApi api, IAsyncDb db, ModelRepositories modelRepos, OrgSyncRepository syncRepo)
        {
            // GetInstance is called again for every worker; whether each worker gets its own
            // SyncEngine depends on how the container registers that type.
            return new OrgSyncEngine(id, (IOrganizationApi)api, db, (OrgModelRepositories)modelRepos, syncRepo, Logger, AppStateHolder, Container.GetInstance<SyncEngine>());
        }
    }
}
