/*
 * Bundles an id with its database, model repositories, sync repository and sync worker, all
 * supplied to the constructor. The two subclasses differ only in the id they pass and the model
 * repository type they accept. Because the resource properties have public setters, Dispose acts
 * on whichever instances are assigned when it runs.
 */
using System;

namespace PelsaRix
{
    /// <summary>
    /// Owns one id's database and sync worker and disposes them together.
    /// </summary>
    public abstract class Handles : IHandles, IDisposable
    {
        /// <summary>
        /// Only this class and its subclasses can change the id after construction.
        /// </summary>
        public string Id
        {
            get;
            protected set;
        }

        public IAsyncDb AsyncDb
        {
            get;
            set;
        }

        public OrgSyncRepository SyncRepository
        {
            get;
            set;
        }

        public ModelRepositories ModelRepositories
        {
            get;
            set;
        }

        public SyncWorker SyncEngine
        {
            get;
            set;
        }

        /// <summary>
        /// Arguments are stored without null checks, so a null db or worker makes Dispose throw.
        /// </summary>
        public Handles(string id, IAsyncDb db, ModelRepositories modelRepositories, OrgSyncRepository syncRepository, SyncWorker syncEngine)
        {
            Id = id;
            AsyncDb = db;
            ModelRepositories = modelRepositories;
            SyncRepository = syncRepository;
            SyncEngine = syncEngine;
        }

        /// <summary>
        /// The sync worker is disposed before the database it may still be using.
        /// </summary>
        public virtual void Dispose()
        {
            // Neither repository is disposed here.
            SyncEngine.Dispose();
            AsyncDb.Dispose();
        }
    }

    public class UserHandles : Handles
    {
        /// <summary>
        /// The user token serves as the Id.
        /// </summary>
        public UserHandles(string userToken, IAsyncDb db, UserModelRepositories modelRepositories, OrgSyncRepository syncRepository, SyncWorker syncEngine) : base(userToken, db, modelRepositories, syncRepository, syncEngine) { }
    }

    public class OrganizationHandles : Handles
    {
        /// <summary>
        /// The organization id serves as the Id.
        /// </summary>
        public OrganizationHandles(string organizationId, IAsyncDb db, OrgModelRepositories modelRepositories, OrgSyncRepository syncRepository, SyncWorker syncEngine) : base(organizationId, db, modelRepositories, syncRepository, syncEngine) { }
    }
}
