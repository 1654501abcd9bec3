/*
 * Disposable bundle, identified by Id, of a database, model repositories, a sync repository and a
 * sync worker, all settable.
 */
using System;
using Xamarin.Forms;
using System.Collections.Immutable;
using XLabs.Ioc;
using PelsaRix;

namespace PelsaRix {
    public interface IHandles : IDisposable {
        string Id { get; }
        IAsyncDb AsyncDb { get; set; }
        ModelRepositories ModelRepositories { get; set; }
        OrgSyncRepository SyncRepository { get; set; }
        SyncWorker SyncEngine { get; set; }
    }
}
