/*
 * User sync engine for demo mode: it is keyed to the demo organization's id, and its Sync override
 * reports success at once without syncing anything.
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
    public class DemoUserSyncEngine : UserSyncEngine
    {
        /// <summary>
        /// The id passed here is the demo organization's, not a user value.
        /// </summary>
        public DemoUserSyncEngine(): base(DemoOrganizationHandles.DemoOrganizationId, null, null, null, null, null, null, null)
        {
        }

        public override Task<Boolean> Sync()
        {
            // Returns an already completed task holding true, so callers awaiting it continue at
            // once.
            return Task.FromResult<bool>(true);
        }
    }
}
