/*
 * Sync engine for the demo organization that does no syncing: it is built with the demo
 * organization's id and null for every other constructor argument, and each override completes at
 * once with true.
 */
using PelsaRix;
using SimpleInjector;
using System;
using System.Threading.Tasks;

using System.Threading.Tasks.Dataflow;


using SQLite;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;

using SslPolicyErrors = System.Net.Security.SslPolicyErrors;
using ServerCertificateValidationCallback = System.Net.Security.RemoteCertificateValidationCallback;

namespace PelsaRix
{
    public class DemoOrgSyncEngine : OrgSyncEngine
    {
        /// <summary>
        /// Only the organization id is real; the seven other base constructor arguments are null.
        /// </summary>
        public DemoOrgSyncEngine(): base(DemoOrganizationHandles.DemoOrganizationId, null, null, null, null, null, null, null)
        {
        }

        public override async Task<bool> Sync(ConcurrentDictionary<string, string> firmwareVersion)
        {
            // Awaiting an already completed task returns true without touching the server or the
            // database.
            return await Task.FromResult<bool>(true);
        }

        public override async Task<bool> SyncUsers()
        {
            return await Task.FromResult<bool>(true);
        }
    }

}
