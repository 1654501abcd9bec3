/*
 * Generic base for the record repositories. The CRUD web callbacks forward to the per-organization
 * repository registered for T, which is looked up from the current organization handles on each
 * call. Subclasses supply FindAllQuery and may wrap records before writing. Two subjects carry the
 * ids of upserted and deleted records. The Did methods push into them only for the current
 * organization or user session, and clients subscribe to both through ModelChanges.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PelsaRix
{
  public abstract class ModelRepository<T> where T : IRecordType, new()
  {
    public abstract string FindAllQuery { get; }

    Subject<IEnumerable<string>> modelUpdates;
    Subject<IEnumerable<string>> modelDeletions;

    /// <summary>
    /// A missing handles object and a missing registration for T both end in the same exception
    /// after a console warning, so callers never get null.
    /// </summary>
    public virtual OrgModelRepository<T> CurrentOrgModelRepository
    {
      get {
        var handles = OrganizationHandlesRepository.FindCurrent();
        var modelRepos = handles?.ModelRepositories;
        OrgModelRepository<T> result = modelRepos?.Lookup<T>();

        if (result == null)
        {
          Console.WriteLine("WARNING: Could not find OrgModelRepository for type {0}", typeof(T).Name);
          throw new Exception($"Could not find repository for type {typeof(T).Name}");
        }

        return result;
      }
    }

    protected virtual OrgSyncRepository CurrentOrgSyncRepository
    {
      get {
        return OrganizationHandlesRepository.CurrentSyncRepository;
      }
    }

    // Used to attach the actual org-id or user-id to the database row before writing to the db
    public virtual object WrapRecordForWriting(T o, object lastWrapper)
    {
      // The base writes the record itself. Overrides receive the previous wrapper, or null on the
      // first call, and may reuse it.
      return o;
    }

    protected ILogPrinter Logger { get; }
    protected AppStateHolder appStateHolder { get; }
    protected OrganizationHandlesRepository OrganizationHandlesRepository { get; }
    protected IAsyncDb AsyncDb {
      get {
        return OrganizationHandlesRepository.FindCurrent().AsyncDb;
      }
    }
    protected SimpleInjector.Container Container { get; }

    public JsonSerializer JsonSerializer { get; }

    public IObservable<IEnumerable<string>> ModelUpdatesSignal => modelUpdates;
    public IObservable<IEnumerable<string>> ModelDeletionsSignal => modelDeletions;
    /// <summary>
    /// Each access builds a new merged observable, which emits whenever either subject emits.
    /// </summary>
    public IObservable<IEnumerable<string>> ModelChangesSignal => Observable.Merge(modelUpdates, modelDeletions);

    string CurrentOrganizationId => appStateHolder.LatestOrganizationId;
    string CurrentUserToken => appStateHolder.LatestUserSession?.Token;

    protected ModelRepository(ILogPrinter logger, AppStateHolder appStateHolder, OrganizationHandlesRepository orgHandles, SimpleInjector.Container container)
    {
      this.appStateHolder = appStateHolder;
      this.OrganizationHandlesRepository = orgHandles;
      this.Container = container;
      this.Logger = logger;

      this.JsonSerializer = new JsonSerializer()
      {
        ContractResolver = new UnderscoreContractResolver()
      };

      this.modelUpdates = new Subject<IEnumerable<string>>();
      this.modelDeletions = new Subject<IEnumerable<string>>();
    }

    [WebCallback]
    public Task<IEnumerable<T>> FindAll() => CurrentOrgModelRepository.FindAll();

    [WebCallback]
    public Task<IEnumerable<T>> FindAllById(IEnumerable<string> ids) => CurrentOrgModelRepository.FindAllById(ids);

    [WebCallback]
    public Task<T> FindById(string id) => CurrentOrgModelRepository.FindById(id);

    [WebCallback]
    public Task<int> DeleteAllById(IEnumerable<string> ids) => CurrentOrgModelRepository.DeleteAllById(ids);

    [WebCallback]
    public Task<int> DeleteById(string id) => CurrentOrgModelRepository.DeleteById(id);

    [WebCallback]
    public Task<int> InsertOrReplace(T model) => CurrentOrgModelRepository.InsertOrReplace(model);

    [WebCallback]
    public Task<int> InsertAll(IEnumerable<T> models) => CurrentOrgModelRepository.InsertAll(models);

    [WebCallback]
    public Task<int> InsertOrReplaceAll(IEnumerable<T> models) => CurrentOrgModelRepository.InsertOrReplaceAll(models);

    public void DidUpsertModels(IEnumerable<string> modelIds, string id)
    {
      // Empty id lists are dropped. Ids are published only when id equals the current organization
      // id or the current session token, so a change for another organization is ignored.
      if (modelIds.Any())
      {
        if (id == CurrentOrganizationId || id == CurrentUserToken)
        {
          modelUpdates.OnNext(modelIds);
        }
      }
    }

    public void DidDeleteModels(IEnumerable<string> modelIds, string id)
    {
      if (modelIds.Any())
      {
        if (id == CurrentOrganizationId || id == CurrentUserToken)
        {
          modelDeletions.OnNext(modelIds);
        }
      }
    }

    [WebEvent]
    public Task<IObservable<IEnumerable<string>>> ModelChanges() => Task.FromResult(ModelChangesSignal);
  }
}
