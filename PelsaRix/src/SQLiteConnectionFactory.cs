/*
 * Opens per-organization and per-user SQLite files under one root directory, named
 * organization_{id}.db and user_{token}.db, and creates their schema on each open. The demo
 * openers first copy a bundled demo database into place when asked to reset or when the file is
 * missing, then go through the normal openers. The delete methods remove files and then clear
 * sqlite-net's connection pool so pooled connections to removed files are dropped.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace PelsaRix
{
    public class SQLiteConnectionFactory : ISQLiteConnectionFactory
    {
        private string rootDatabasePath { get; }

        private IFileAccessHelper fileHelper;

        public SQLiteConnectionFactory(IFileAccessHelper fileHelper, string rootDatabasePath)
        {
            this.rootDatabasePath = rootDatabasePath;
            this.fileHelper = fileHelper;
        }

        /// <summary>
        /// With args, format is filled in; without, it is used as is, so braces are not parsed.
        /// DbPath("organization_{0}", "42") gives organization_42.db under the root path.
        /// </summary>
        public string DbPath(string format, params object[] args)
        {
            // NOTE: We are purposefully not using interpolated strings 
            // because of an open bug here: https://bugzilla.xamarin.com/show_bug.cgi?id=50563
            // It appears that we were encountering max string length issues with ToString()
            var name = args.Length == 0 ? format : String.Format(format, args);
            var path = String.Format("{0}.db", name);
            return System.IO.Path.Combine(this.rootDatabasePath, path);
        }

        public async Task<SQLiteAsyncConnection> OpenAndMigrateForDemo(string organizationId, bool resetFromDefault)
        {
            if (String.IsNullOrEmpty(organizationId)) { throw new Exception("Attempted to open a demo organization database with an empty organizationId"); }

            var path = DbPath("organization_{0}", organizationId);
            var file_exists = File.Exists(path);

            // File.Copy does not overwrite, so an existing file is deleted and the pool cleared
            // before the copy.
            if ((resetFromDefault) || !file_exists)
            {
                var demo_db_full_filename = fileHelper.ExtractResource("organization_demo.db");

                // update existing file
                if (file_exists)
                {
                    File.Delete(path);
                    SQLiteAsyncConnection.ResetPool();
                }

                File.Copy(demo_db_full_filename, path);
            }

            // The copied demo file then gets the same schema creation as any organization
            // database.
            return await this.OpenAndMigrateForOrganization(organizationId);
        }

        public async Task<SQLiteAsyncConnection> OpenAndMigrateUserForDemo(string userToken, bool resetFromDefault)
        {
            if (String.IsNullOrEmpty(userToken)) { throw new Exception("Attempted to open a demo user database with an empty user token"); }

            var path = DbPath("user_{0}", userToken);
            var file_exists = File.Exists(path);

            if ((resetFromDefault) || !file_exists)
            {
                var demo_db_full_filename = fileHelper.ExtractResource("user_demo.db");

                // update existing file
                if (file_exists)
                {
                    File.Delete(path);
                    SQLiteAsyncConnection.ResetPool();
                }

                File.Copy(demo_db_full_filename, path);
            }

            // OpenAndMigrateOrgForUser opens the user database, so the demo copy is migrated like
            // any user file.
            return await this.OpenAndMigrateOrgForUser(userToken);
        }

        public async Task<SQLiteAsyncConnection> OpenAndMigrateOrgForUser(string userToken)
        {
            if (String.IsNullOrEmpty(userToken)) { throw new Exception("Attempted to open a user database with an empty user token"); }
            var path = DbPath("user_{0}", userToken);
            // Create makes the file if it is missing; storeDateTimeAsTicks stores DateTime values
            // as ticks.
            var conn = new SQLiteAsyncConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, storeDateTimeAsTicks: true);
            await MigrateUser(conn);
            return conn;
        }

        /// <summary>
        /// Runs the blocking table creation on a task thread; sqlite-net's CreateTable makes a
        /// missing table and adds columns a mapped class has gained.
        /// </summary>
        Task MigrateUser(SQLiteAsyncConnection db)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    db.CreateTableAsync<Organization>().Wait();
                    db.CreateTableAsync<SyncRecord>().Wait();
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        public async Task<SQLiteAsyncConnection> OpenAndMigrateForOrganization(string organizationId)
        {
            if (String.IsNullOrEmpty(organizationId)) { throw new Exception("Attempted to open an organization database with an empty organizationId"); }
            var path = DbPath("organization_{0}", organizationId);
            var conn = new SQLiteAsyncConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, storeDateTimeAsTicks: true);
            await MigrateOrganization(conn);
            return conn;
        }

        Task MigrateOrganization(SQLiteAsyncConnection db)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // Each call waits for the previous one, so tables are created in this order on
                    // one connection before the raw SQL below runs.
                    db.CreateTableAsync<BatteryRecord>().Wait();
                    db.CreateTableAsync<BatteryTrackerRecord>().Wait();
                    db.CreateTableAsync<BatteryTrackerConfigurationRecord>().Wait();
                    db.CreateTableAsync<BatteryStatusRecord>().Wait();
                    db.CreateTableAsync<ChargerRecord>().Wait();
                    db.CreateTableAsync<BatteryReadingRecord>().Wait();
                    db.CreateTableAsync<MaintenanceEventRecord>().Wait();
                    db.CreateTableAsync<MaintenanceEventDataRecord>().Wait();
                    db.CreateTableAsync<ScheduledMaintenanceTaskRecord>().Wait();
                    db.CreateTableAsync<MaintenanceTaskRecord>().Wait();
                    db.CreateTableAsync<FilterRecord>().Wait();
                    db.CreateTableAsync<JsonBlobRecord>().Wait();
                    db.CreateTableAsync<SyncRecord>().Wait();
                    db.CreateTableAsync<UserRecord>().Wait();
                    db.CreateTableAsync<InviteRecord>().Wait();
                    db.CreateTableAsync<TagRecord>().Wait();
                    db.CreateTableAsync<BatteryException>().Wait();
                    db.CreateTableAsync<LocalException>().Wait();


                    // These are indexes that we are recreating and want to ensure can
                    // live in our database, even when recreated.
                    db.ExecuteAsync("CREATE INDEX IF NOT EXISTS MT_CDM ON MaintenanceTask  (Completed, DueDate, MaintenanceType);").Wait();
                    db.ExecuteAsync("CREATE INDEX IF NOT EXISTS MT_CMB ON MaintenanceTask  (EquipmentId, MaintenanceType, Completed, Id, DueDate);").Wait();
                    db.ExecuteAsync("CREATE INDEX IF NOT EXISTS ME_MBM On MaintenanceEvent (EquipmentId, MaintenanceType, State, MaintenanceTime, Id);").Wait();

                    // Every statement uses IF NOT EXISTS so the schema can be re-run on each open.
                    // The join table is keyed on the pair; the index created next lets lookups by
                    // ScheduledMaintenanceTaskId alone avoid the key, whose leading column is
                    // EquipmentId.
                    db.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS EquipmentScheduledMaintenanceTask (
            EquipmentId CHAR(36),
            ScheduledMaintenanceTaskId CHAR(36),
            PRIMARY KEY (EquipmentId, ScheduledMaintenanceTaskId)
          )").Wait();

                    db.ExecuteAsync("CREATE INDEX IF NOT EXISTS BSMT_SMTID ON EquipmentScheduledMaintenanceTask (ScheduledMaintenanceTaskId)").Wait();

                    // The primary key allows one draft per equipment and maintenance type pair.
                    db.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS Draft (
              EquipmentId VARCHAR(36),
              MaintenanceType VARCHAR(36),
              MaintenanceTime BIGINT,
              State VARCHAR,
              DataJsonString VARCHAR,
            PRIMARY KEY (EquipmentId, MaintenanceType)
          )").Wait();

                    // This creates a view that combines the battery, charger and battery tracker tables. Make sure their common columns are all the same.
                    var commonColumns = @"Id, Identifier, BarcodeString, Location, SubLocation1, SubLocation2,
                      Notes, PurchaseDate, DepreciationTerm, ChargerType, Dimensions, CableConnector, Make";
                    // UNION ALL keeps every row and tags it with ResourceType. Because of IF NOT
                    // EXISTS, a view already in a database file stays as it was when commonColumns
                    // is edited.
                    string statement = $@"
          CREATE VIEW IF NOT EXISTS Equipment AS
            SELECT 'battery' AS ResourceType, {commonColumns} FROM Battery
            UNION ALL
            SELECT 'charger' AS ResourceType, {commonColumns} FROM Charger
            UNION ALL
            SELECT 'battery_tracker' AS ResourceType, {commonColumns} FROM BatteryTracker
          ";

                    db.ExecuteAsync(statement).Wait();
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Only .db files directly in the root directory are removed, not ones in subdirectories.
        /// </summary>
        public void DeleteAll()
        {
            foreach (var filename in Directory.EnumerateFiles(rootDatabasePath))
            {
                if (filename.EndsWith(".db"))
                {
                    File.Delete(filename);
                }
            }

            this.safelyResetConnectionPool();
        }

        /// <summary>
        /// A missing file is skipped, but the pool is cleared either way; unlike the openers, an
        /// empty id is not rejected and targets organization_.db.
        /// </summary>
        public void DeleteForOrganization(string organizationId)
        {
            var path = DbPath("organization_{0}", organizationId);
            if (File.Exists(path) == true)
            {
                File.Delete(path);
            }

            this.safelyResetConnectionPool();
        }

        public void DeleteForUser(string token)
        {
            var path = DbPath("user_{0}", token);
            if (File.Exists(path) == true)
            {
                File.Delete(path);
            }

            this.safelyResetConnectionPool();
        }

        /// <summary>
        /// An exception from ResetPool is written to standard error and not rethrown, so the delete
        /// methods still return normally.
        /// </summary>
        private void safelyResetConnectionPool()
        {
            try
            {
                SQLiteAsyncConnection.ResetPool();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: Sqlite threw exception during ResetPool: {0}", e.Message);
            }
        }
    }
}
