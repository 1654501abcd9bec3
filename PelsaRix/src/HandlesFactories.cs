/*
 * Builds the per-id bundle of database, API client, model repositories, sync repository and sync
 * worker, always in the same order. The user and organization subclasses differ in which migration
 * is opened and which concrete factories are injected; the base class only stores the shared
 * collaborators. Each Create resolves one IAsyncDb, sets its open-and-migrate task, and then
 * passes that same object to every repository and to the sync worker. All parts built for one id
 * therefore share one db object, and the result is wrapped in a handles object that carries the
 * id.
 */
namespace PelsaRix
{
    using SimpleInjector;

    public abstract class HandlesFactory : IHandlesFactory
    {
        protected ISQLiteConnectionFactory SqliteConnectionFactory;
        protected IModelRepositoryFactory ModelRepositoryFactory;
        protected ISyncEngineFactory SyncEngineFactory;
        protected IApiFactory ApiFactory;
        protected Container Container;

        public HandlesFactory(ISQLiteConnectionFactory sqliteConnectionFactory, IModelRepositoryFactory modelRepositoryFactory, ISyncEngineFactory syncEngineFactory, IApiFactory apiFactory, Container container)
        {
            SqliteConnectionFactory = sqliteConnectionFactory;
            ModelRepositoryFactory = modelRepositoryFactory;
            SyncEngineFactory = syncEngineFactory;
            ApiFactory = apiFactory;
            Container = container;
        }

        public abstract IHandles Create(string id);
    }

    public class UserHandlesFactory : HandlesFactory
    {
        /// <summary>
        /// The constructor takes concrete factory types, which is what lets the casts in Create
        /// succeed, since UserModelRepositoryFactory returns UserModelRepositories.
        /// </summary>
        public UserHandlesFactory(ISQLiteConnectionFactory sqliteConnectionFactory,
            UserModelRepositoryFactory modelFactory,
            UserApiFactory apiFactory,
            UserSyncEngineFactory syncEngineFactory,
            Container container) :
            base(sqliteConnectionFactory, modelFactory, syncEngineFactory, apiFactory, container)
        { }

        public override IHandles Create(string id)
        {
            IAsyncDb asyncDb = Container.GetInstance<IAsyncDb>();
            // DbTask is assigned before asyncDb is handed to any repository or the engine, so each
            // one receives a db that already carries its open-and-migrate task.
            asyncDb.DbTask = SqliteConnectionFactory.OpenAndMigrateOrgForUser(id);

            IApi api = ApiFactory.Create(id);
            UserModelRepositories userModels = (UserModelRepositories)ModelRepositoryFactory.Create(id, asyncDb);

            OrgSyncRepository syncRepo = Container.GetInstance<OrgSyncRepository>();
            syncRepo.Initialize(id, asyncDb);

            // The worker is created last because it needs the API client, the models and the sync
            // repository built above.
            SyncWorker syncEngine = SyncEngineFactory.Create(id, api, asyncDb, userModels, syncRepo);

            return new UserHandles(id, asyncDb, userModels, syncRepo, syncEngine);
        }
    }

    public class OrganizationHandlesFactory : HandlesFactory
    {
        /// <summary>
        /// The parameter order differs from the user factory, but each argument is passed on to the
        /// matching base parameter.
        /// </summary>
        public OrganizationHandlesFactory(ISQLiteConnectionFactory sqliteConnectionFactory,
            OrganizationApiFactory apiFactory,
            OrgModelRepositoryFactory modelFactory,
            OrgSyncEngineFactory syncEngineFactory,
            Container container) :
            base(sqliteConnectionFactory, modelFactory, syncEngineFactory, apiFactory, container) { }

        public override IHandles Create(string id)
        {
            IAsyncDb asyncDb = Container.GetInstance<IAsyncDb>();
            asyncDb.DbTask = SqliteConnectionFactory.OpenAndMigrateForOrganization(id);

            IApi api = ApiFactory.Create(id);
            OrgModelRepositories orgModels = (OrgModelRepositories)ModelRepositoryFactory.Create(id, asyncDb);

            OrgSyncRepository syncRepo = Container.GetInstance<OrgSyncRepository>();
            syncRepo.Initialize(id, asyncDb);

            SyncWorker syncEngine = SyncEngineFactory.Create(id, api, asyncDb, orgModels, syncRepo);

            return new OrganizationHandles(id, asyncDb, orgModels, syncRepo, syncEngine);
        }
    }
}
