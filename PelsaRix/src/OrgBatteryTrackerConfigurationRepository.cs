/*
 * Reads tracker configuration records for the current organization. FindLatest wraps the model
 * repository's FindAllQuery in a subquery and picks the newest row by SetAt. HasAnyRecords and
 * FindLatestOrDefaultConfiguration both build on it. When nothing is stored, the latter builds a
 * configuration from the writable parameters' default values and returns it without inserting it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using PelsaRix.BatteryConfiguration;

namespace PelsaRix
{
    public class OrgBatteryTrackerConfigurationRepository : OrgModelRepository<BatteryTrackerConfiguration>
    {
        public OrgBatteryTrackerConfigurationRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            BatteryTrackerConfigurationRepository batteryMonConfigRepo
        ) : base(orgHandles, logger, batteryMonConfigRepo) { }

        public async Task<BatteryTrackerConfiguration> FindLatestOrDefaultConfiguration()
        {
            var latest = await FindLatest();
            if (latest == null)
            {
                // If we don't have a configuration yet, we want to create one that would reflect
                // the current settings for this tracker
                latest = BatteryTrackerConfigurationRepository.WritableParameters.Values.Aggregate(
                    new BatteryTrackerConfiguration(),
                    (BatteryTrackerConfiguration config, ConfigurationData<ConfigurationParameterId> configParam) =>
                    {
                        // Each parameter's ParameterName must match a property on
                        // BatteryTrackerConfigurationRecord; otherwise GetProperty returns null
                        // and SetValue throws a NullReferenceException.
                        typeof(BatteryTrackerConfigurationRecord)
                            .GetProperty(configParam.ParameterName)
                            .SetValue(config, configParam.DefaultValue);

                        // Runs once per parameter, so the Guid from the last parameter is the one
                        // kept; with no writable parameters, the seed comes back with no Id set.
                        config.Id = Guid.NewGuid().ToString();
                        
                        return config;
                    });
            }
            return latest;
        }

        public async Task<bool> HasAnyRecords()
        {
            // Runs the full FindLatest query and checks only whether a row came back.
            return await FindLatest() != null;
        }

        public async Task<BatteryTrackerConfiguration> FindLatest()
        {
            // DESC with LIMIT 1 keeps the row with the greatest SetAt; FirstOrDefault below turns
            // an empty result into null.
            string q = $"SELECT * FROM ({this.ModelRepository.FindAllQuery}) ORDER BY SetAt DESC LIMIT 1";
            return (await AsyncDb.Query<BatteryTrackerConfiguration>(q)).FirstOrDefault();
        }

    }
}
