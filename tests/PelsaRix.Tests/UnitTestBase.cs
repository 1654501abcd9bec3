/*
 * Base class for tests. It builds a SimpleInjector container from the app configuration with test
 * doubles layered over it. It also makes an organization and user current, loads Config, clears
 * storage and writes queued fake records. The Fake* methods build records with GUID ids and values
 * numbered by a per-instance counter, and they queue them in _fakes, or in _orgFakes for
 * organizations. InsertFakes and InsertFakeOrganizations write out those queues and then empty
 * them. SetUpContainerWithCurrentOrganization must run before any Current* accessor is used. Fakes
 * created after it are stored only when InsertFakes is called again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NUnit.Framework;
using System.Reactive.Linq;
using Robotics.Mobile.Fake.Bluetooth.LE;
using Xamarin.Forms;
using System.Reactive.Subjects;
using SQLite;
using Plugin.BLE.Abstractions.Contracts;
using SimpleInjector;
using Newtonsoft.Json.Linq;
using XLabs.Ioc;
using XLabs.Serialization;

namespace PelsaRix
{
    public class UnitTestBase
    {
        /// <summary>
        /// Replaced by RegisterDIAssets, so any instance resolved from an earlier container is not
        /// the one later accessors return.
        /// </summary>
        public Container container;

        /// <summary>
        /// The container holds no registrations until RegisterDIAssets runs, but it is never null
        /// after construction. The lists are created here so the Fake* methods work before setup.
        /// </summary>
        public UnitTestBase()
        {
            container = new Container();
            _fakes = new List<object>();
            _orgFakes = new List<Organization>();
        }

        /// <summary>
        /// Virtual, so an override changes what SetUpContainerWithCurrentOrganization builds. A
        /// fresh container is made on each call.
        /// </summary>
        public virtual void RegisterDIAssets()
        {
            container = new Container();
            var tempPath = Path.GetTempPath();
            App.ConfigureContainer(container, tempPath);
            // Set after ConfigureContainer and before the Register calls below. Without it,
            // SimpleInjector throws when a service that ConfigureContainer already registered is
            // registered again.
            container.Options.AllowOverridingRegistrations = true;
            // Singletons share one instance per container. IBackgroundable and the two API
            // services are transient, so they give a new instance on each resolve.
            container.Register<ILogPrinter, LogPrinter>(Lifestyle.Singleton);
            container.Register<IAppVersion, FakeVersion>(Lifestyle.Singleton);
            container.Register<INotificationIntegration, FakeNotificationIntegration>(Lifestyle.Singleton);
            container.Register<IBackgroundable, FakeBackgroundable>(Lifestyle.Transient);
            container.Register<IFileAccessHelper, UnitTestFileAccessHelper>(Lifestyle.Singleton);
            container.Register<Plugin.BLE.Abstractions.Contracts.IAdapter, Robotics.Mobile.Fake.Bluetooth.LE.FakeAdapter>(Lifestyle.Singleton);
            container.Register<IPlatform, TestPlatform>(Lifestyle.Singleton);
            container.Register<IPersistentStorage, TestStorage>(Lifestyle.Singleton);
            container.Register<INavigation, FakeNavigation>(Lifestyle.Singleton);
            container.Register<ISettings, FakeSettings>(Lifestyle.Singleton);
            container.Register<IOrganizationApi, TestOrganizationApi>(Lifestyle.Transient);
            container.Register<IUserApi, TestUserApi>(Lifestyle.Transient);
            container.Register<ICrashReporter, TestCrashReporter>(Lifestyle.Singleton);
            container.Register<IBackgroundManagerEventSource, FakeBackgroundManagerEventSource>(Lifestyle.Singleton);
        }

        /// <summary>
        /// Order matters here. The queues are cleared so leftovers from an earlier test are not
        /// written, and the org and user are faked before the container is rebuilt. Session state
        /// and Config are then set, storage is cleared, and the queued fakes are inserted last so
        /// they land in the fresh storage.
        /// </summary>
        protected virtual Container SetUpContainerWithCurrentOrganization(string api = "http://test.com", string environment = "test")
        {
            _fakes.Clear();
            _orgFakes.Clear();
            var organization = FakeOrganization();
            var organizationId = organization.Id;
            var user = FakeUser();
            RegisterDIAssets();
            var BackgroundManager = container.GetInstance<BackgroundManager>();
            // UpdateState yields a nested task, so Unwrap waits for the inner update itself. The
            // token embeds DateTime.Now.Ticks, which makes it differ between setups.
            container.GetInstance<AppStateHolder>().UpdateState(state =>
            {
                state.CurrentOrganizationId = organizationId;
                state.UserSession = new ApplicationState.UserSession
                {
                    Email = user.Email,
                    Token = $"testtoken-{DateTime.Now.Ticks}"
                };
                return state;
            }).Unwrap().Wait();
            // Load is waited on synchronously, so Config holds api and environment before anything
            // below resolves services that read it.
            container.GetInstance<Config>().Load(new Config.Data { ApiHost = api, Environment = environment }).Wait();
            // Runs before the inserts, so whatever it deletes cannot include the fakes written
            // next.
            container.GetInstance<ISQLiteConnectionFactory>().DeleteAll();
            // At this point _fakes holds only the user from FakeUser, which goes into the current
            // organization's database. The organization goes through the user repositories on the
            // next line instead.
            InsertFakes().Wait();
            InsertFakeOrganizations().Wait();
            // The same version string is stored under both "default" and the current organization
            // id.
            Storage.Set("latestAvailableFirmware", "default", "0.17.0");
            Storage.Set("latestAvailableFirmware", organizationId.ToString(), "0.17.0");
            return container;
        }

        /// <summary>
        /// Every accessor resolves from the current container on each read. Those that go through
        /// FindCurrent throw NullReferenceException when no handle is current, and the casts throw
        /// if the engine or repositories are of another type.
        /// </summary>
        protected IPersistentStorage Storage => container.GetInstance<IPersistentStorage>();
        public AppStateHolder AppStateHolder => container.GetInstance<AppStateHolder>();
        protected SyncEngine SyncEngine => container.GetInstance<SyncEngine>();
        /// <summary>
        /// Takes the first value the state observable emits and blocks until it arrives.
        /// </summary>
        public string CurrentOrganizationId => AppStateHolder.CurrentOrganizationId.FirstAsync().Wait();
        public OrgSyncEngine CurrentOrgSyncEngine => (OrgSyncEngine)(container.GetInstance<OrganizationHandlesRepository>().FindCurrent().SyncEngine);
        public UserSyncEngine CurrentUserSyncEngine => (UserSyncEngine)(container.GetInstance<UserHandlesRepository>().FindCurrent().SyncEngine);
        public OrgSyncRepository CurrentOrgSyncRepository => container.GetInstance<OrganizationHandlesRepository>().FindCurrent().SyncRepository;
        public OrgSyncRepository CurrentUserSyncRepository => container.GetInstance<UserHandlesRepository>().FindCurrent().SyncRepository;
        public IApi CurrentOrgApi => CurrentOrgSyncEngine.Api;
        public IApi CurrentUserApi => CurrentUserSyncEngine.Api;
        public OrgModelRepositories CurrentOrgModelRepositories => (OrgModelRepositories)(container.GetInstance<OrganizationHandlesRepository>().FindCurrent().ModelRepositories);
        public UserModelRepositories CurrentUserModelRepositories => (UserModelRepositories)(container.GetInstance<UserHandlesRepository>().FindCurrent().ModelRepositories);
        public IAsyncDb CurrentOrgAsyncDb => container.GetInstance<OrganizationHandlesRepository>().FindCurrent().AsyncDb;
        public IAsyncDb CurrentUserAsyncDb => container.GetInstance<UserHandlesRepository>().FindCurrent().AsyncDb;

        /// <summary>
        /// Returns null instead of throwing when no organization handle is current. Otherwise it
        /// awaits the handle's DbTask until the connection is ready.
        /// </summary>
        public async Task<SQLiteAsyncConnection> TryGetCurrentOrganizationDb()
        {
            if (container == null)
            {
                throw new Exception("You forgot to set up the container. Try SetUpContainerWithCurrentOrganization");
            }
            var orgHandles = container.GetInstance<OrganizationHandlesRepository>();
            if (orgHandles.FindCurrent() != null)
            {
                return await orgHandles.FindCurrent().AsyncDb.DbTask;
            }
            return null;
        }

        /// <summary>
        /// This is the blocking form of TryGetCurrentOrganizationDb. Exceptions from the task come
        /// out wrapped in AggregateException because of Wait, and a null result becomes an explicit
        /// exception.
        /// </summary>
        public SQLiteAsyncConnection GetCurrentOrganizationDb()
        {
            var task = TryGetCurrentOrganizationDb();
            task.Wait();
            if (task.Result == null)
            {
                throw new Exception("The current container isn't configured with a current organization");
            }
            return task.Result;
        }

        protected int _fakeIndex;
        List<object> _fakes;
        List<Organization> _orgFakes;

        int FakeIndex()
        {
            _fakeIndex += 1;
            return _fakeIndex;
        }

        /// <summary>
        /// The record is queued before act runs. Since insertion happens later, act's changes to
        /// the same object are what get stored, and the record stays queued even if act throws.
        /// </summary>
        T Fake<T>(T rec, Action<T> act)
        {
            _fakes.Add(rec);
            act?.Invoke(rec);
            return rec;
        }

        /// <summary>
        /// Kept apart from _fakes because organizations are inserted through the organization
        /// repository, not the raw database.
        /// </summary>
        Organization FakeOrg(Organization rec, Action<Organization> act)
        {
            _orgFakes.Add(rec);
            act?.Invoke(rec);
            return rec;
        }

        /// <summary>
        /// RecordId copies the given record's Id, or a new GUID when record is null. RecordType is
        /// always "Battery" whatever type record has.
        /// </summary>
        public Sync FakeSync(IRecordType record = null, Action<Sync> act = null)
        {
            var rec = new Sync
            {
                Id = Guid.NewGuid().ToString(),
                RecordId = record?.Id ?? Guid.NewGuid().ToString(),
                RecordType = "Battery",
                Action = "Create",
                Failed = false,
            };
            return Fake(rec, act);
        }

        /// <summary>
        /// Sets no Id and does not use the counter.
        /// </summary>
        public FilterRecord FakeFilter(Action<FilterRecord> act = null)
        {
            return Fake(new FilterRecord
            {
                FilterName = "Location",
                OptionsString = "A Location"
            }, act);
        }

        public Organization FakeOrganization(Action<Organization> act = null)
        {
            var i = FakeIndex();
            return FakeOrg(new Organization
            {
                Id = Guid.NewGuid().ToString(),
                Name = $"Organization {i}",
                Notify = true,
                StreetAddress = $"123{i} Fake street",
                StreetAddress2 = $"Apt {i}",
                City = "Nowhereville",
                State = "MI",
                Zip = "55555",
                Country = "USA",
                ContactName = "Billy Bob",
                PremiumSubscription = true
            }, act);
        }

        public UserRecord FakeUser(Action<UserRecord> act = null)
        {
            var i = FakeIndex();
            return Fake(new UserRecord
            {
                Id = Guid.NewGuid().ToString(),
                Email = $"user-{i}@example.com",
                FirstName = "Turd",
                LastName = "Ferguson",
                City = "Nowhere",
                Country = "USA",
                Phone = "555-222-3345",
                State = "UT",
                StreetAddress = $"{i} Fake Street",
                StreetAddress2 = $"Apt {i}",
                Title = "Worker",
                Zip = "55555",
                PreferredTemperatureUnit = "C",
                PrefersAutomaticRaptorSyncing = true,
                Admin = false,
            }, act);
        }

        public Invite FakeInvite(Action<Invite> act = null)
        {
            var i = FakeIndex();
            return Fake(new Invite
            {
                Id = Guid.NewGuid().ToString(),
                Email = $"fake-user-{i}@example.com",
                Accepted = false
            }, act);
        }

        public Tag FakeTag(Action<Tag> act = null)
        {
            var i = FakeIndex();
            return Fake(new Tag
            {
                Id = Guid.NewGuid().ToString(),
                Name = $"Fake Tag {i}",
                TagCategory = $"Category {i}"
            }, act);
        }

        public BatteryRecord FakeBattery(Action<BatteryRecord> act = null)
        {
            var i = FakeIndex();
            return Fake(new BatteryRecord
            {
                Id = Guid.NewGuid().ToString(),
                Identifier = $"Battery {i}",
                BatteryMake = "Deka",
                BarcodeString = $"{i}",
                Location = $"{i} Location",
                SubLocation1 = $"{i} Sub Location 1",
                SubLocation2 = $"{i} Sub Location 2",
                WateringSystem = "Flow-Rite",
                Notes = $"Battery {i} Note"
            }, act);
        }

        /// <summary>
        /// For a counter value i, FluidLevel = i%11 (0 to 10) and TakenAt is 10-(i%10) minutes back
        /// (1 to 10). TemperatureC = 100-(i%100) (1 to 100), and Voltage = 4800-((i*100)%4800) (100
        /// to 4800 in steps of 100). For example, i=12 gives fluid 1, 8 minutes back, temperature
        /// 88 and voltage 3600, while i=48 gives voltage 4800. A null battery throws on battery.Id.
        /// </summary>
        public BatteryStatusRecord FakeBatteryStatus(IEquipmentRecord battery, Action<BatteryStatusRecord> act = null)
        {
            var i = FakeIndex();
            const int mod1 = 11;
            const int mod2 = 10;
            const int mod3 = 100;
            const int mod4 = 4800;

            return Fake(new BatteryStatusRecord
            {
                Id = Guid.NewGuid().ToString(),
                BatteryId = battery.Id,
                FluidLevel = i % mod1,
                TakenAt = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(mod2 - (i % mod2))),
                TemperatureC = mod3 - (i % mod3),
                Voltage = mod4 - ((i * 100) % mod4)
            }, act);
        }

        public BatteryReadingRecord FakeBatteryReading(IEquipmentRecord bat = null, Action<BatteryReadingRecord> act = null)
        {
            var time = DateTime.UtcNow;
            // The rebuilt DateTime has Kind Unspecified even though it comes from UtcNow. For
            // example, i=3 gives TakenAt three days back and Value 87.
            var t = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second); // truncate millisecond
            var i = FakeIndex();
            return Fake(new BatteryReadingRecord
            {
                Id = Guid.NewGuid().ToString(),
                BatteryId = bat?.Id ?? Guid.NewGuid().ToString(),
                TakenAt = t.Subtract(TimeSpan.FromDays(i)),
                ReadingType = "AVG_FLUID_TEMP",
                Value = 84 + i,
                Critical = true
            }, act);
        }

        /// <summary>
        /// Same timestamp handling as readings: StartedAt and LastObservedAt are both i days back,
        /// and FirstValue is 84+i. The record is queued as unresolved.
        /// </summary>
        public BatteryExceptionRecord FakeBatteryException(IEquipmentRecord bat = null, Action<BatteryExceptionRecord> act = null)
        {
            var time = DateTime.UtcNow;
            var t = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second); // truncate millisecond
            var i = FakeIndex();
            return Fake(new BatteryExceptionRecord
            {
                Id = Guid.NewGuid().ToString(),
                BatteryId = bat?.Id ?? Guid.NewGuid().ToString(),
                StartedAt = t.Subtract(TimeSpan.FromDays(i)),
                LastObservedAt = t.Subtract(TimeSpan.FromDays(i)),
                ExceptionType = "AVG_FLUID_TEMP_HIGH",
                FirstValue = 84 + i,
                ResolvedAt = null,
                State = 1
            }, act);
        }

        /// <summary>
        /// Fills the same fields, with the same values, as FakeBatteryException, but as a
        /// LocalExceptionRecord.
        /// </summary>
        public LocalExceptionRecord FakeLocalException(IEquipmentRecord bat = null, Action<LocalExceptionRecord> act = null)
        {
            var time = DateTime.UtcNow;
            var t = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second); // truncate millisecond
            var i = FakeIndex();
            return Fake(new LocalExceptionRecord
            {
                Id = Guid.NewGuid().ToString(),
                BatteryId = bat?.Id ?? Guid.NewGuid().ToString(),
                StartedAt = t.Subtract(TimeSpan.FromDays(i)),
                LastObservedAt = t.Subtract(TimeSpan.FromDays(i)),
                ExceptionType = "AVG_FLUID_TEMP_HIGH",
                FirstValue = 84 + i,
                ResolvedAt = null,
                State = 1
            }, act);
        }

        /// <summary>
        /// The barcode prefixes the counter to a fixed suffix. For example, i=5 gives
        /// "512345612345".
        /// </summary>
        public ChargerRecord FakeCharger(Action<ChargerRecord> act = null)
        {
            var i = FakeIndex();
            return Fake(new ChargerRecord
            {
                Id = Guid.NewGuid().ToString(),
                Identifier = $"Charger {i}",
                ChargerMake = "Deka",
                BarcodeString = $"{i}12345612345",
                Location = $"{i} Location",
                SubLocation1 = $"{i} Sub Location 1",
                SubLocation2 = $"{i} Sub Location 2",
                Notes = $"Charger {i} Note"
            }, act);
        }

        /// <summary>
        /// Unlike readings, which get a random GUID, BatteryId stays null when no equipment is
        /// given. LastReadTime is seven days back.
        /// </summary>
        public BatteryTracker FakeBatteryTracker(IEquipmentRecord bat = null, Action<BatteryTracker> act = null)
        {
            var i = FakeIndex();
            return Fake(new BatteryTracker
            {
                Id = Guid.NewGuid().ToString(),
                BatteryId = bat?.Id,
                Serial = "TEST",
                FirmwareVersion = "0.18.0",
                HardwareVersion = "1",
                LastReadTime = DateTime.UtcNow.AddDays(-7),
                LastSeenExceptionIndex = 0
            }, act);
        }

        public BatteryTrackerConfigurationRecord FakeBatteryTrackerConfiguration(Action<BatteryTrackerConfigurationRecord> act = null)
        {
            // The counter is offset by one, so SetAt is 100-i days back. For example, if FakeIndex
            // returns 4, then i is 5 and SetAt is 95 days back. Every parameter takes the
            // DefaultValue of its entry in WritableParameters.
            var i = FakeIndex() + 1;
            return Fake(new BatteryTrackerConfigurationRecord
            {
                Id = Guid.NewGuid().ToString(),
                FluidSampleRate = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.FLUID_SAMPLE_RATE].DefaultValue,
                FluidDutyCycle = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.FLUID_DUTY_CYCLE].DefaultValue,
                AmbientOverTemperatureThreshold = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.AMBIENT_OVER_TEMP_THRSHD].DefaultValue,
                AmbientTemperatureChangeThreshold = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.AMBIENT_TEMP_CHANGE_THRSHD].DefaultValue,
                BatteryPositiveOvervoltageThreshold = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.BATT_PLUS_OVER_V_THRSHD].DefaultValue,
                BatteryPositiveVoltageChangeThreshold = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.BATT_PLUS_CHANGE_THRSHD].DefaultValue,
                MaximumAngleThreshold = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.MAX_ANGLE_THRSHD].DefaultValue,
                ImpactThreshold = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.IMPACT_THRSHD].DefaultValue,
                AngleChangeThreshold = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.ANGLE_CHANGE_THRSHD].DefaultValue,
                AmbientSampleRate = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.AMBIENT_SAMPLE_RATE].DefaultValue,
                AmbientAveragingWindow = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.AMBIENT_AVG_WINDOW].DefaultValue,
                BatterySampleRate = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.BATT_SAMPLE_RATE].DefaultValue,
                BatteryAveragingWindow = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.BATT_AVG_WINDOW].DefaultValue,
                AngleSampleRate = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.ANGLE_SAMPLE_RATE].DefaultValue,
                AngleAveragingWindow = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.ANGLE_AVG_WINDOW].DefaultValue,
                ImpactSampleRate = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.IMPACT_SAMPLE_RATE_CONFIG].DefaultValue,
                BluetoothMaximumTransmitPower = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.BTLE_MAX_TX_PWR_LVL_CONFIG].DefaultValue,
                BluetoothAdvertisingInterval = BatteryTrackerConfigurationRepository.WritableParameters[ConfigurationParameterId.BTLE_ADV_INTERVAL_CONFIG].DefaultValue,
                SetAt = DateTime.UtcNow.Subtract(TimeSpan.FromDays(100 - i))
            }, act);
        }

        /// <summary>
        /// MaintenanceTime uses local DateTime.Now, whereas most other fakes use UtcNow. A null bat
        /// throws on bat.Id.
        /// </summary>
        public MaintenanceEventRecord FakeMaintenanceEvent(IEquipmentRecord bat, Action<MaintenanceEventRecord> act = null)
        {
            return Fake(new MaintenanceEventRecord
            {
                Id = Guid.NewGuid().ToString(),
                EquipmentId = bat.Id,
                MaintenanceType = "water",
                MaintenanceTime = DateTime.Now,
                State = "complete",
                LastModifiedBy = $"Test User"
            }, act);
        }

        public MaintenanceEventDataRecord FakeMaintenanceEventData(MaintenanceEventRecord ev, Action<MaintenanceEventDataRecord> act = null)
        {
            return Fake(new MaintenanceEventDataRecord
            {
                Id = Guid.NewGuid().ToString(),
                MaintenanceEventId = ev.Id,
                MaintenanceType = ev.MaintenanceType,
                DataJsonString = JToken.FromObject(new { Note = "I am a note" }).ToString(Newtonsoft.Json.Formatting.None)
            }, act);
        }

        public MaintenanceTaskRecord FakeMaintenanceTask(IEquipmentRecord bat, ScheduledMaintenanceTaskRecord sched = null, Action<MaintenanceTaskRecord> act = null)
        {
            // When no schedule is given, the one created here is queued too, so InsertFakes writes
            // both the task and its schedule.
            sched = sched ?? FakeScheduledMaintenanceTask();
            return Fake(new MaintenanceTaskRecord
            {
                Id = Guid.NewGuid().ToString(),
                EquipmentId = bat.Id,
                ScheduledMaintenanceTaskId = sched.Id,
                MaintenanceType = sched.MaintenanceType,
                DueDate = DateTime.UtcNow,
                Completed = false
            }, act);
        }

        public ScheduledMaintenanceTaskRecord FakeScheduledMaintenanceTask(Action<ScheduledMaintenanceTaskRecord> act = null)
        {
            return Fake(new ScheduledMaintenanceTaskRecord
            {
                Id = Guid.NewGuid().ToString(),
                StartDate = DateTime.Now,
                MaintenanceType = "water",
                Recurring = true,
                RecurrencePeriod = 2,
                RecurrenceUnits = "weeks"
            }, act);
        }

        /// <summary>
        /// Queues one join record per equipment item, with no Id set. An empty sequence queues
        /// nothing.
        /// </summary>
        public void FakeAddEquipmentToSchedule(ScheduledMaintenanceTaskRecord schedule, IEnumerable<IEquipmentRecord> batts)
        {
            foreach (var bat in batts)
            {
                Fake(new EquipmentScheduledMaintenanceTaskRecord
                {
                    ScheduledMaintenanceTaskId = schedule.Id,
                    EquipmentId = bat.Id,
                }, null);
            }
        }

        /// <summary>
        /// If no current organization database is found, the second branch calls
        /// GetCurrentOrganizationDb, which throws. So a null db ends in an exception with a setup
        /// message instead of a null insert.
        /// </summary>
        public async Task<int> InsertFakes(SQLiteAsyncConnection db = null)
        {
            if(db == null)
            {
                db = await TryGetCurrentOrganizationDb();
            }
            if(db == null)
            {
                db = GetCurrentOrganizationDb();
            }
            var inserted = await db.InsertAllAsync(_fakes);
            // The queue is cleared only after a successful insert, so repeated calls do not write
            // the same records twice, and a failed insert leaves them queued.
            _fakes.Clear();
            return inserted;
        }

        /// <summary>
        /// Writes through the current user's organization repository, so a user handle must be
        /// current. The db argument is not used.
        /// </summary>
        public async Task<int> InsertFakeOrganizations(SQLiteAsyncConnection db = null)
        {
            var inserted = await CurrentUserModelRepositories.OrganizationRepository.InsertAll(_orgFakes);
            _orgFakes.Clear();
            return inserted;
        }
    }
}
