using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
    public partial class TestMode2Fixture
    {
        /// <summary>
        /// Writes the parameters (id to value) to the tracker one after another through
        /// BatteryTrackerService.WriteParameter, and returns one response per parameter in the
        /// dictionary's order.
        /// </summary>
        public async Task<IEnumerable<WriteParameterResponse>> WriteParameters(string serial, Dictionary<int, object> parameters)
        {
            var responses = new List<WriteParameterResponse>();
            foreach (var parameter in parameters)
            {
                responses.Add(await BatteryTrackerService.WriteParameter(serial, parameter.Key, parameter.Value));
            }
            return responses;
        }
    }
}
