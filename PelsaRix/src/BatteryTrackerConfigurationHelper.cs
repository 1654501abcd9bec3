/*
 * Builds a queue of write-parameter commands for a battery tracker from stored configuration data.
 * Without a configuration id, it diffs the latest or default configuration against null, so every
 * entry in that diff is written. With an id, it writes whatever updates the repository reports for
 * that id. Each key is narrowed to a byte parameter number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
	public static class BatteryTrackerConfigurationHelper
	{
		public static async Task<Queue<BatteryTrackerCommand>> GetConfigurationCommands (BatteryTrackerCommandFactory commandFactory, 
		                                                                          BatteryTrackerConfigurationRepository batteryTrackerConfigurationRepo, 
		                                                                          string batteryTrackerConfigurationId = null)
		{
			var cmds = new List<BatteryTrackerCommand> ();
			if (batteryTrackerConfigurationId == null)
			{
				
				var latestOrDefaultConfig = await batteryTrackerConfigurationRepo.FindLatestOrDefaultConfiguration ();
				var cmdsFromDefaults = batteryTrackerConfigurationRepo
					.FindConfigurationDiffs (null, latestOrDefaultConfig)
					.Select (c =>
				{
					return commandFactory.WriteParameter ((byte) c.Key, c.Value); 
				});
				cmds.AddRange (cmdsFromDefaults);
			} else
			{
				var cmdsForConfig = (await batteryTrackerConfigurationRepo.CheckForConfigurationUpdates (batteryTrackerConfigurationId))
					.Select (c => 
				{
					return commandFactory.WriteParameter ((byte) c.Key, c.Value);
				});
				cmds.AddRange (cmdsForConfig);
			}
			// The queue keeps the order in which the repository yielded the entries.
			return new Queue<BatteryTrackerCommand>(cmds);
		}
	}
}
