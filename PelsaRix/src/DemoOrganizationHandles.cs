/*
 * Organization handles for the demo organization, created with the demo id and null for every
 * other argument.
 */
using Newtonsoft.Json.Linq;
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class DemoOrganizationHandles : OrganizationHandles
    {
        /// <summary>
        /// Both demo sync engines pass this constant to their base constructors as the organization
        /// id.
        /// </summary>
        public const string DemoOrganizationId = "00000000-0000-0000-0000-000000000000";
        public DemoOrganizationHandles() : base(DemoOrganizationId, null, null, null, null)
        {
        }
    }
}
