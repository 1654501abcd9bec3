/*
 * Defines SQLite-mapped record types and the repositories and service that read, write and sync
 * them. Each record has a nested WriteWrapper mapped to the same table, whose properties read
 * through a Content record. Each repository supplies its FindAll SQL plus WrapRecordForWriting,
 * which makes a wrapper on the first call and retargets it on later ones. OrganizationRepository
 * reaches organizations through the current user handle. UserRepository finds the current user by
 * session email and fans preference changes out to each organization's repositories. InviteService
 * creates an invite in the current organization and then queues it for sync.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    [SQLite.Table("User")]
    public class UserRecord : IRecordType
    {
        /// <summary>
        /// Primary key of at most 36 characters; Email below must be non-null and is indexed.
        /// </summary>
        [SQLite.PrimaryKey]
        [SQLite.MaxLength(36)]
        public string Id { get; set; }

        [Indexed]
        [NotNull]
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Title { get; set; }
        public string StreetAddress { get; set; }
        public string StreetAddress2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// Raw stored value, possibly null; User hides this property with one that falls back to
        /// "C".
        /// </summary>
        public string PreferredTemperatureUnit { get; set; }
        /// <summary>
        /// Nullable, so null means no stored preference, distinct from false;
        /// GetAutomaticRaptorSyncingPreference returns it unchanged.
        /// </summary>
        public bool? PrefersAutomaticRaptorSyncing { get; set; }
        public string HowDidHearAboutUs { get; set; }

        [Indexed]
        public bool Admin { get; set; }

        /// <summary>
        /// Mapped to the same User table as the record. Each property reads from Content, and its
        /// empty setter discards anything assigned, so the wrapper only reflects the record it
        /// points at. HowDidHearAboutUs has no property here.
        /// </summary>
        [Table("User")]
        public class WriteWrapper
        {
            /// <summary>
            /// Typed as UserRecord, so PreferredTemperatureUnit read through it is the raw base
            /// value, not the "C" fallback that User adds.
            /// </summary>
            public UserRecord Content;

            public string Id { get { return Content.Id; } set { } }
            public string Email { get { return Content.Email; } set { } }
            public string FirstName { get { return Content.FirstName; } set { } }
            public string LastName { get { return Content.LastName; } set { } }
            public string Phone { get { return Content.Phone; } set { } }
            public string Title { get { return Content.Title; } set { } }
            public string StreetAddress { get { return Content.StreetAddress; } set { } }
            public string StreetAddress2 { get { return Content.StreetAddress2; } set { } }
            public string City { get { return Content.City; } set { } }
            public string State { get { return Content.State; } set { } }
            public string Zip { get { return Content.Zip; } set { } }
            public string Country { get { return Content.Country; } set { } }
            public string PreferredTemperatureUnit { get { return Content.PreferredTemperatureUnit; } set { } }
            public bool? PrefersAutomaticRaptorSyncing { get { return Content.PrefersAutomaticRaptorSyncing; } set { } }
            public bool Admin { get { return Content.Admin; } set { } }
        }
    }


    [SQLite.Table("Organization")]
    public class OrganizationRecord: IRecordType
    {
        [SQLite.PrimaryKey]
        [SQLite.MaxLength(36)]
        public string Id { get; set; }

        [Indexed]
        public string Name { get; set; }

        public string StreetAddress { get; set; }

        public string StreetAddress2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Zip { get; set; }

        public string Phone { get; set; }

        public string ContactName { get; set; }

        public string Ownership { get; set; }

        public string Country { get; set; }

        public bool? PremiumSubscription { get; set; }

        public DateTime? PremiumSubscriptionExpiration { get; set; }

        public DateTime? JoinedAt { get; set; }

        /// <summary>
        /// Leave passes this, converted to a string, together with the organization id when it
        /// queues the dependent delete.
        /// </summary>
        [Indexed]
        public int MembershipId { get; set; }

        /// <summary>
        /// Starts as true on each new instance unless a later assignment replaces it.
        /// </summary>
        [Indexed]
        public bool? Notify { get; set; } = true;

        public int? ServerId { get; set; }

        /// <summary>
        /// Same pattern as UserRecord.WriteWrapper: the table name is shared with the record,
        /// getters forward to Content, and setters discard. Every OrganizationRecord column has a
        /// matching property here.
        /// </summary>
        [Table("Organization")]
        public class WriteWrapper
        {
            public OrganizationRecord Content;

            public string Id { get { return Content.Id; } set { } }
            public string Name { get { return Content.Name; } set { } }
            public string StreetAddress { get { return Content.StreetAddress; } set { } }
            public string StreetAddress2 { get { return Content.StreetAddress2; } set { } }
            public string City { get { return Content.City; } set { } }
            public string State { get { return Content.State; } set { } }
            public string Zip { get { return Content.Zip; } set { } }
            public string Phone { get { return Content.Phone; } set { } }
            public string ContactName { get { return Content.ContactName; } set { } }
            public string Country { get { return Content.Country; } set { } }
            public bool? PremiumSubscription { get { return Content.PremiumSubscription; } set { } }
            public DateTime? PremiumSubscriptionExpiration { get { return Content.PremiumSubscriptionExpiration; } set { } }
            public int? ServerId { get { return Content.ServerId; } set { } }
            public DateTime? JoinedAt { get { return Content.JoinedAt; } set { } }
            public int MembershipId { get { return Content.MembershipId; } set { } }
            public bool? Notify { get { return Content.Notify; } set { } }
            public string Ownership { get { return Content.Ownership; } set { } }
        }
    }


    [SQLite.Table("BatteryTrackerConfiguration")]
    public class BatteryTrackerConfigurationRecord : IRecordType
    {
        [SQLite.PrimaryKey]
        [MaxLength(36)]
        public string Id { get; set; }

        public int FluidSampleRate { get; set; }
        public int FluidDutyCycle { get; set; }
        public int FluidLevelHighToLowDebounce { get; set; }
        public int FluidLevelLowToHighDebounce { get; set; }
        public int AmbientSampleRate { get; set; }
        public int AmbientAveragingWindow { get; set; }
        public int AmbientTemperatureChangeThreshold { get; set; }
        public int AmbientOverTemperatureThreshold { get; set; }
        public int BatterySampleRate { get; set; }
        public int BatteryAveragingWindow { get; set; }
        public int BatteryPositiveVoltageChangeThreshold { get; set; }
        public int BatteryPositiveOvervoltageThreshold { get; set; }
        public int BatteryPositiveUndervoltageThreshold { get; set; }

        public int HalfBatteryVoltageSampleRate { get; set; }
        public int HalfBatteryVoltageAveragingWindow { get; set; }
        public int HalfBatteryVoltageImbalanceThreshold { get; set; }
        public int HalfBatteryVoltageImbalanceHysteresis { get; set; }

        public int AngleSampleRate { get; set; }
        public int AngleAveragingWindow { get; set; }
        public int AngleChangeThreshold { get; set; }
        public int MaximumAngleThreshold { get; set; }

        public int SyncEventLimit { get; set; }

        public int ImpactSampleRate { get; set; }
        public int ImpactThreshold { get; set; }
        public int BluetoothMaximumTransmitPower { get; set; }
        public int BluetoothAdvertisingInterval { get; set; }

        public int WaterPressureSampleRate { get; set; }
        public int WaterPressureThreshold { get; set; }

        public int BatteryCurrentEventRate { get; set; }

        public int PressureHysteresis { get; set; }
        public int PressureWindowLen { get; set; }
        public int PressurePkPkThrshd { get; set; }

        public bool Default { get; set; } = false;
        public DateTime SetAt { get; set; }
        /// <summary>
        /// Initialized to DateTime.MinValue, the same value an unassigned DateTime would hold;
        /// Default above likewise starts false.
        /// </summary>
        public DateTime LastSyncTime { get; set; } = default(DateTime);

        /// <summary>
        /// Forwards each configuration column, including SetAt, LastSyncTime and Default, from
        /// Content; values assigned to the wrapper are discarded.
        /// </summary>
        [Table("BatteryTrackerConfiguration")]
        public class WriteWrapper
        {
            public BatteryTrackerConfigurationRecord Content;

            public string Id { get { return Content.Id; } set { } }
            // Fluid
            public int FluidSampleRate { get { return Content.FluidSampleRate; } set { } }
            public int FluidDutyCycle { get { return Content.FluidDutyCycle; } set { } }
            public int FluidLevelHighToLowDebounce { get { return Content.FluidLevelHighToLowDebounce; } set { } }
            public int FluidLevelLowToHighDebounce { get { return Content.FluidLevelLowToHighDebounce; } set { } }

            public int AmbientSampleRate { get { return Content.AmbientSampleRate; } set { } }
            public int AmbientAveragingWindow { get { return Content.AmbientAveragingWindow; } set { } }
            public int AmbientTemperatureChangeThreshold { get { return Content.AmbientTemperatureChangeThreshold; } set { } }
            public int AmbientOverTemperatureThreshold { get { return Content.AmbientOverTemperatureThreshold; } set { } }
            public int BatterySampleRate { get { return Content.BatterySampleRate; } set { } }
            public int BatteryAveragingWindow { get { return Content.BatteryAveragingWindow; } set { } }
            public int BatteryPositiveVoltageChangeThreshold { get { return Content.BatteryPositiveVoltageChangeThreshold; } set { } }
            public int BatteryPositiveOvervoltageThreshold { get { return Content.BatteryPositiveOvervoltageThreshold; } set { } }
            public int BatteryPositiveUndervoltageThreshold { get { return Content.BatteryPositiveUndervoltageThreshold; } set { } }

            public int HalfBatteryVoltageSampleRate { get { return Content.HalfBatteryVoltageSampleRate; } set { } }
            public int HalfBatteryVoltageAveragingWindow { get { return Content.HalfBatteryVoltageAveragingWindow; } set { } }
            public int HalfBatteryVoltageImbalanceThreshold { get { return Content.HalfBatteryVoltageImbalanceThreshold; } set { } }
            public int HalfBatteryVoltageImbalanceHysteresis { get { return Content.HalfBatteryVoltageImbalanceHysteresis; } set { } }

            // Angle
            public int AngleSampleRate { get { return Content.AngleSampleRate; } set { } }
            public int AngleAveragingWindow { get { return Content.AngleAveragingWindow; } set { } }
            public int AngleChangeThreshold { get { return Content.AngleChangeThreshold; } set { } }
            public int MaximumAngleThreshold { get { return Content.MaximumAngleThreshold; } set { } }

            public int SyncEventLimit { get { return Content.SyncEventLimit; } set { } }

            // Impact
            public int ImpactSampleRate { get { return Content.ImpactSampleRate; } set { } }
            public int ImpactThreshold { get { return Content.ImpactThreshold; } set { } }
            public int BluetoothMaximumTransmitPower { get { return Content.BluetoothMaximumTransmitPower; } set { } }
            public int BluetoothAdvertisingInterval { get { return Content.BluetoothAdvertisingInterval; } set { } }
            // Water
            public int WaterPressureSampleRate { get { return Content.WaterPressureSampleRate; } set { } }
            public int WaterPressureThreshold { get { return Content.WaterPressureThreshold; } set { } }

            // Charger
            public int BatteryCurrentEventRate { get { return Content.BatteryCurrentEventRate; } set { } }

            // Immersion
            public int PressureHysteresis { get { return Content.PressureHysteresis; } set { } }
            public int PressureWindowLen { get { return Content.PressureWindowLen; } set { } }
            public int PressurePkPkThrshd { get { return Content.PressurePkPkThrshd; } set { } }


            public DateTime SetAt { get { return Content.SetAt; } set { } }
            public DateTime LastSyncTime { get { return Content.LastSyncTime; } set { } }
            public bool Default { get { return Content.Default; } set { } }
        }
    }

    /// <summary>
    /// Adds nothing to OrganizationRecord; the repositories and callbacks below work in terms of
    /// this type.
    /// </summary>
    public class Organization : OrganizationRecord
    {
    }

    public class User : UserRecord
    {

        // FirstName LastName
        [SQLite.Ignore]
        public string FullName
        {
            get
            {
                // Not stored, per the Ignore attribute. Joins with a single space without null
                // checks: FirstName "Ann" with LastName null gives "Ann ", and both null give " ".
                return FirstName + " " + LastName;
            }
        }

        /// <summary>
        /// Hides, rather than overrides, the base property. Code holding a User sees "C" when
        /// nothing is stored, while code holding a UserRecord, including WriteWrapper.Content, sees
        /// null. Setting null stores null, so the next read through User gives "C" again.
        /// </summary>
        public new string PreferredTemperatureUnit {
            get {
                return base.PreferredTemperatureUnit ?? "C";
            }
            set {
                base.PreferredTemperatureUnit = value;
            }
        }
    }

    public class BatteryTrackerConfiguration : BatteryTrackerConfigurationRecord
    {
        public string BatteryTrackerIdsString { get; set; }
        public IEnumerable<string> BatteryTrackerIds {
            get {
                // Splits the comma list as it is, without trimming or dropping blanks: "a,b" gives
                // a and b, "a, b" gives a and " b", "" gives one empty id, and null gives an empty
                // sequence.
                return BatteryTrackerIdsString?.Split(',') ?? new string[0];
            }
        }
    }

  [HasWebCallbacks]
  [UserRepository]
  public class OrganizationRepository : ModelRepository<Organization>
  {
    /// <summary>
    /// Source of the current user's handle, which supplies both the organization model repository
    /// and the sync repository below.
    /// </summary>
    private UserHandlesRepository userHandles { get; set; }

    public OrganizationRepository(ILogPrinter logger, AppStateHolder appStateHolder, OrganizationHandlesRepository orgHandles, UserHandlesRepository userHandlesRepo, SimpleInjector.Container container) : base(logger, appStateHolder, orgHandles, container)
    {
      userHandles = userHandlesRepo;
    }

    [WebCallback]
    public async Task<Organization> Create(Newtonsoft.Json.Linq.JObject org)
    {
      // Deserializes with the repository's own JsonSerializer so its settings apply, then hands
      // creation to the current user's organization repository. The cast requires that repository
      // to be a UserOrganizationRepository, and a current user handle must exist for there to be a
      // repository to call Create on.
      var o = org.ToObject<Organization>(this.JsonSerializer);
      return await ((UserOrganizationRepository)this.CurrentOrgModelRepository).Create(o);
    }

    [WebCallback]
    public async Task<bool> Leave(string orgId)
    {
      // Reads the organization before deleting it because its MembershipId is still needed for the
      // sync entry. An unknown id returns false with nothing deleted, queued or reset.
      var org = await this.CurrentOrgModelRepository.FindById(orgId);
      if (org != null)
      {
        // Order: remove the local row, queue the delete for sync keyed by organization id and
        // membership id, then reset the organization's local data; the reset's result becomes the
        // return value.
        await this.CurrentOrgModelRepository.DeleteById(orgId);
        await this.CurrentOrgSyncRepository.QueueDeleteDependentModel<Organization>(org.Id, org.MembershipId.ToString());
        return await this.Container.GetInstance<ResetService>().ResetDataForOrganization(orgId);
      }
      else
      {
        return false;
      }
    }

    [WebCallback]
    public async Task<Organization> GetCurrent()
    {
      var oId = await this.GetCurrentOrganizationId();
      // No current organization id means no lookup, and the method returns null.
      if (oId == null)
      {
        return null;
      }
      var org = await this.CurrentOrgModelRepository.FindById(oId);
      return org;
    }

    [WebCallback]
    new public async Task<string> GetCurrentOrganizationId()
    {
      // Hides the base method of the same name. FirstAsync waits for the first value
      // CurrentOrganizationId produces, so the call does not complete until one is available, and
      // it fails if the sequence ends empty.
      return await appStateHolder.CurrentOrganizationId.FirstAsync();
    }

    public override OrgModelRepository<Organization> CurrentOrgModelRepository
    {
      get
      {
        // Null when there is no current user handle. The cast is a downcast, not a compile-time
        // conversion; if ModelRepositories is a different type at runtime, it throws
        // InvalidCastException.
        return ((UserModelRepositories)this.userHandles.FindCurrent()?.ModelRepositories)?.OrganizationRepository;
      }
    }
    protected override OrgSyncRepository CurrentOrgSyncRepository
    {
      get
      {
        // Sync work goes to the current user's sync repository rather than to an organization's.
        return this.userHandles.CurrentSyncRepository;
      }
    }

    /// <summary>
    /// Full-table query with no filter, so every stored organization row is returned.
    /// </summary>
    public override string FindAllQuery { get { return "SELECT * from Organization"; } }

    /// <summary>
    /// Creates a wrapper only on the first call, when lastWrapper is null, and afterwards repoints
    /// the same wrapper at the new record. Writing orgs A then B returns wrapper W over A, then the
    /// same W now over B, so a caller must finish with one record before wrapping the next. A
    /// lastWrapper of another type throws InvalidCastException.
    /// </summary>
    public override object WrapRecordForWriting(Organization o, object lastWrapper)
    {
      if (lastWrapper == null)
      {
        return new OrganizationRecord.WriteWrapper { Content = o };
      }
      else
      {
        var lastOrg = (OrganizationRecord.WriteWrapper)lastWrapper;
        lastOrg.Content = o;
        return lastOrg;
      }
    }
  }

  [HasWebCallbacks]
  public class UserRepository : ModelRepository<User>
  {
    /// <summary>
    /// Used to list organizations when a preference change must reach each of them.
    /// </summary>
    private OrganizationRepository orgRepo { get; }

    public UserRepository(
      ILogPrinter printer,
      AppStateHolder appStateHolder,
      SimpleInjector.Container container,
      OrganizationHandlesRepository orgHandles,
      OrganizationRepository orgRepo
    ) : base(printer, appStateHolder, orgHandles, container)
    {
      this.orgRepo = orgRepo;
    }

    public override string FindAllQuery { get { return "SELECT * FROM User"; } }

    /// <summary>
    /// Same reuse rule as OrganizationRepository.WrapRecordForWriting, applied to
    /// UserRecord.WriteWrapper.
    /// </summary>
    public override object WrapRecordForWriting(User o, object lastWrapper)
    {
      if (lastWrapper == null)
      {
        return new UserRecord.WriteWrapper { Content = o };
      }
      else
      {
        var lastWr = (UserRecord.WriteWrapper)lastWrapper;
        lastWr.Content = o;
        return lastWr;
      }
    }

    [WebCallback]
    public async Task<User> GetCurrentUser()
    {
      // Expects a session to exist. The user is matched on the session's Email in the current
      // organization's user repository, and the cast requires that repository to be an
      // OrgUserRepository.
      var session = this.appStateHolder.LatestUserSession;
      var u = await ((OrgUserRepository)this.CurrentOrgModelRepository).FindByEmail(session.Email);
      return u;
    }

    [WebCallback]
    public async Task<string> GetPreferredTemperatureUnit()
    {
      User u = await GetCurrentUser();
      // Read through the User type, so a stored null comes back as "C".
      return u.PreferredTemperatureUnit;
    }

    [WebCallback]
    public async Task<bool?> GetAutomaticRaptorSyncingPreference()
    {
      User u = await GetCurrentUser();
      // Returned as stored, so null, true and false all reach the caller.
      return u.PrefersAutomaticRaptorSyncing;
    }

    [WebCallback]
    public async Task<bool> SetPreferredTemperatureUnit(string preferredTemperatureUnit)
    {
      // The user is read once, and the same object is passed to every organization.
      User currentUser = await GetCurrentUser();
      IEnumerable<Organization> orgs = await this.orgRepo.FindAll();
      // Deferred: each handle lookup by organization id, and the cast to OrgModelRepositories,
      // happen only when Task.WhenAll enumerates below. A handle whose ModelRepositories is
      // another type throws InvalidCastException at that point.
      var orgModelRepos = orgs.Select((Organization org) =>
      {
        return this.OrganizationHandlesRepository.FindById(org.Id).ModelRepositories;
      }).Cast<OrgModelRepositories>();
      var allTasks = orgModelRepos.Select((OrgModelRepositories orgModelRepo) =>
      {
        return orgModelRepo.UserRepository.SetPreferredTemperatureUnit(currentUser, preferredTemperatureUnit);
      });
      // Starts one update per organization and waits for all of them. With three organizations,
      // three SetPreferredTemperatureUnit calls run concurrently, and if any fails the exception
      // surfaces here instead of the true result.
      await Task.WhenAll(allTasks);
      return true;
    }

    [WebCallback]
    public async Task<bool> SetAutomaticRaptorSyncingPreference(bool prefersAutomaticRaptorSyncing)
    {
      // Same fan-out as SetPreferredTemperatureUnit, passing the boolean preference to each
      // organization's user repository.
      User currentUser = await GetCurrentUser();
      IEnumerable<Organization> orgs = await this.orgRepo.FindAll();
      var orgModelRepos = orgs.Select((Organization org) =>
      {
        return this.OrganizationHandlesRepository.FindById(org.Id).ModelRepositories;
      }).Cast<OrgModelRepositories>();
      var allTasks = orgModelRepos.Select((OrgModelRepositories orgModelRepo) =>
      {
        return orgModelRepo.UserRepository.SetAutomaticRaptorSyncingPreference(currentUser, prefersAutomaticRaptorSyncing);
      });
      // Waits for every organization's update; a failure in any of them propagates and skips the
      // true return.
      await Task.WhenAll(allTasks);
      return true;
    }

  }

  /// <summary>
  /// Adds nothing to InviteRecord; InviteRepository and InviteService work in terms of this type.
  /// </summary>
  public class Invite : InviteRecord
  {
  }

  [SQLite.Table("Invite")]
  public class InviteRecord : IRecordType
  {
    /// <summary>
    /// Excluded from JSON as Id, yet the Token property below returns the same value and has no
    /// JsonIgnore, so serialized invites carry the id under the name Token.
    /// </summary>
    [SQLite.PrimaryKey]
    [SQLite.MaxLength(36)]
    [JsonIgnore]
    public string Id { get; set; }

    [Indexed]
    [NotNull]
    public string Email { get; set; }

    [Indexed]
    public bool Accepted { get; set; }

    /// <summary>
    /// Not a column, per the SQLite Ignore attribute; it is a read-only alias for Id.
    /// </summary>
    [Ignore]
    public string Token { get { return Id; } }

    /// <summary>
    /// Forwards Id, Email and Accepted; Token has no wrapper property.
    /// </summary>
    [Table("Invite")]
    public class WriteWrapper
    {
      public InviteRecord Content;

      public string Id { get { return Content.Id; } set { } }
      public string Email { get { return Content.Email; } set { } }
      public bool Accepted { get { return Content.Accepted; } set { } }
    }
  }

  [HasWebCallbacks]
  public class InviteRepository : ModelRepository<Invite>
  {
    public InviteRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles) : base(printer, appStateHolder, orgHandles, container)
    {
    }

    public override string FindAllQuery { get { return "SELECT * FROM Invite"; } }

    /// <summary>
    /// Same first-call creation and later reuse of a single wrapper as the other repositories.
    /// </summary>
    public override object WrapRecordForWriting(Invite o, object lastWrapper)
    {
      if (lastWrapper == null)
      {
        return new InviteRecord.WriteWrapper { Content = o };
      }
      else
      {
        var lastWr = (InviteRecord.WriteWrapper)lastWrapper;
        lastWr.Content = o;
        return lastWr;
      }
    }
  }

  [HasWebCallbacks]
  public class InviteService : ServiceBase
  {
    public InviteService(OrganizationHandlesRepository orgHandlesRepository, UserHandlesRepository userHandlesRepository, AppStateHolder appStateHolder, ILogPrinter logger) : base(appStateHolder, orgHandlesRepository, userHandlesRepository, logger)
    {
    }

    [WebCallback]
    public async Task<Invite> SendInvite(string email)
    {
      Logger.Print("Sending invite to {0}", email);
      // The invite is created in the current organization's InviteRepository first, so the object
      // queued below is the one Create returned. Queuing happens only after Create completes, and
      // a failure there means nothing is queued.
      var invite = await this.OrgModelRepositories.InviteRepository.Create(email);
      await this.OrgSyncRepository.QueueNewModels<Invite>(new[] { invite });
      return invite;
    }
  }

  public class Tag : TagRecord
  {
  }

  [SQLite.Table("Tag")]
  public class TagRecord : IRecordType
  {
    /// <summary>
    /// Unlike the other records, this key has no MaxLength limit.
    /// </summary>
    [SQLite.PrimaryKey]
    public string Id { get; set; }
    [Indexed]
    public string TagCategory { get; set; }
    public string Name { get; set; }

    [Table("Tag")]
    public class WriteWrapper
    {
      public TagRecord Content;

      public string Id { get { return Content.Id; } set { } }
      public string TagCategory { get { return Content.TagCategory; } set { } }
      public string Name { get { return Content.Name; } set { } }
    }
  }

  [HasWebCallbacks]
  public class TagRepository : ModelRepository<Tag>
  {
    /// <summary>
    /// Adds no state of its own; everything comes from the base repository.
    /// </summary>
    public TagRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles) : base(printer, appStateHolder, orgHandles, container)
    {
    }

    public override string FindAllQuery { get { return "SELECT * FROM Tag"; } }

    /// <summary>
    /// Reuses one TagRecord.WriteWrapper across calls, repointing its Content at each new record
    /// after the first call.
    /// </summary>
    public override object WrapRecordForWriting(Tag o, object lastWrapper)
    {
      if (lastWrapper == null)
      {
        return new TagRecord.WriteWrapper { Content = o };
      }
      else
      {
        var lastWr = (TagRecord.WriteWrapper)lastWrapper;
        lastWr.Content = o;
        return lastWr;
      }
    }
  }
}
