/*
 * IApi variant that carries an Id and is prepared for a user token through Setup.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimpleInjector;
using PelsaRix;

namespace PelsaRix {
    public interface IUserApi : IApi, IDisposable {
        string Id { get; }
        void Setup(string userToken);
    }
}
