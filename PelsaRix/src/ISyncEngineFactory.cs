/*
 * Builds a SyncWorker from an id, an IApi, a database and both repository kinds.
 */
namespace PelsaRix {
    public interface ISyncEngineFactory {
        SyncWorker Create(string id, IApi api, IAsyncDb db, ModelRepositories modelRepos, OrgSyncRepository syncRepo);
    }
}
