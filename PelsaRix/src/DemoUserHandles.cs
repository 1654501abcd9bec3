/*
 * User handles for demo mode, built from a fixed token constant with null for every other
 * argument.
 */
using Newtonsoft.Json.Linq;
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class DemoUserHandles : UserHandles
    {
        public const string DemoUserToken = "xyz-token-123";
        public DemoUserHandles() : base(DemoUserToken, null, null, null, null)
        {
        }
    }
}
