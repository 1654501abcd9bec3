/*
 * IApi variant that carries an Id and is prepared for an organization through Setup.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimpleInjector;
using PelsaRix;

namespace PelsaRix {
    public interface IOrganizationApi : IApi, IDisposable {
        string Id { get; }
        void Setup(string orgId);
    }
}
