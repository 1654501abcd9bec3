/*
 * Brings persisted app storage up to LatestPersistenceVersion. MigrateIfNecessary reads the stored
 * version from the MetaData section, and RunMigrations then calls the registered step for each
 * higher version in ascending order. Only when the run ends on the latest version is that number
 * written back. The migrations dictionary maps a target version to the action that produces it. A
 * missing step or an unexpected end version raises AppStorageMigrationException, and the stored
 * version is left unchanged.
 */
using System;
using System.Collections.Generic;

namespace PelsaRix
{
    public class AppStorageMigrations
    {
        /// <summary>
        /// Raising this needs an entry in the migrations dictionary for every version in between,
        /// or RunMigrations throws at the first gap.
        /// </summary>
        public const int LatestPersistenceVersion = 1;

        private IPersistentStorage persistentStorage { get; }
        private Dictionary<int, Action> migrations { get; }

        public AppStorageMigrations(IPersistentStorage persistentStorage)
        {
            this.persistentStorage = persistentStorage;
            // Keyed by the version each action migrates to, so MigrateToVersionOne is the step
            // that produces version 1.
            this.migrations = new Dictionary<int, Action>
            {
                { LatestPersistenceVersion, MigrateToVersionOne }
            };
        }

        public void MigrateIfNecessary()
        {
            var currentVersion = persistentStorage.Get("MetaData", "PersistenceVersion", 0);
            // Worked cases: stored 0 runs step 1 and returns 1; stored 1 runs nothing and returns
            // 1; stored 2 runs nothing, returns 2 and reaches the exception below.
            int finalVersion = RunMigrations(currentVersion, LatestPersistenceVersion, migrations);
            if (finalVersion == LatestPersistenceVersion)
            {
                persistentStorage.Set("MetaData", "PersistenceVersion", LatestPersistenceVersion);
                Console.WriteLine("Finished app storage migration");
            }
            else
            {
                throw new AppStorageMigrationException("App storage migration failed");
            }
        }

        public int RunMigrations(int from, int to, Dictionary<int, Action> migrations)
        {
            Console.WriteLine($"Migrating app storage from {from} to {to}");
            int finalVersion = from;
            // Starts one above the current version so an applied step is not rerun; when from is
            // at or above to, the body never executes and from is returned.
            for (int migrationToRun = from + 1; migrationToRun <= to; migrationToRun++)
            {
                Action migration;
                // TryGetValue leaves migration null when the key is absent, and the check below
                // turns that into an exception naming the missing step.
                migrations.TryGetValue(migrationToRun, out migration);
                if (migration != null)
                {
                    Console.WriteLine($"Migrating app storage to version {migrationToRun}...");
                    migration();
                    finalVersion = migrationToRun;
                }
                else
                {
                    throw new AppStorageMigrationException($"Migration from {migrationToRun - 1} to {migrationToRun} was null");
                }
            }
            return finalVersion;
        }

        public void MigrateToVersionOne()
        {
            this.persistentStorage.Set("ApplicationState", "CurrentOrganizationId", "");
            // Reads ApiHost as a Uri and writes it back as its string form; if the read yields
            // null, the null-conditional call stores null.
            var apiHost = this.persistentStorage.Get<Uri>("Config", "ApiHost")?.ToString();
            this.persistentStorage.Set("Config", "ApiHost", apiHost);
        }
    }
}
