/*
 * Holds the fixed table of battery-tracker configuration parameters, giving each one's name, byte
 * length, value type, default and allowed range, and serves configuration records for the current
 * organization. Parameters are split into a read-only list and the writable rest. Boundary queries
 * and change detection look only at the writable set, while ParameterInfoForId sees every
 * parameter. Change detection runs in a fixed order: FindLatest fetches the newest configuration,
 * FindById fetches the caller's current one, and FindConfigurationDiffs compares the two property
 * by property through reflection, using each parameter's ParameterName as the property name.
 * Record lookups go through the organization-scoped repository that the base class exposes as
 * CurrentOrgModelRepository.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class BatteryTrackerConfigurationRepository : ModelRepository<BatteryTrackerConfiguration>
  {
    /// <summary>
    /// Only forwards its dependencies to the base repository; the base takes the organization
    /// handles before the container, which is the reverse of this constructor's parameter order.
    /// </summary>
    public BatteryTrackerConfigurationRepository( 
      ILogPrinter logger, 
      AppStateHolder appStateHolder,
      SimpleInjector.Container container, 
      OrganizationHandlesRepository orgHandles
    ) : base(logger, appStateHolder, orgHandles, container)
    {
    }

    /// <summary>
    /// Keyed by parameter id, and each entry repeats its key in ParameterId, so the two must agree.
    /// ParameterName must equal a property name on BatteryTrackerConfigurationRecord, because
    /// FindConfigurationDiffs reads values with GetProperty(ParameterName); a name with no matching
    /// property makes that lookup return null and the diff throws. DataLength is a byte width, for
    /// example 2 for the ushort sample rates and 4 for the uint advertising interval. The three
    /// axis zero entries are sbyte, so they take negative values between -19 and 19, and the Z axis
    /// default is -15.
    /// </summary>
    private static Dictionary<ConfigurationParameterId, BatteryConfiguration.ConfigurationData<ConfigurationParameterId>> AllParameters
      = new Dictionary<ConfigurationParameterId, BatteryConfiguration.ConfigurationData<ConfigurationParameterId>>
    {
      {ConfigurationParameterId.FLUID_SAMPLE_RATE, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "FluidSampleRate",
          ParameterId = ConfigurationParameterId.FLUID_SAMPLE_RATE,
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 1000,
          MinValue = 100,
          MaxValue = 30000,
        }
      },
      {ConfigurationParameterId.FLUID_DUTY_CYCLE, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "FluidDutyCycle",
          ParameterId = ConfigurationParameterId.FLUID_DUTY_CYCLE,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 100,
          MinValue = 50,
          MaxValue = 10000
        }
      },
      {ConfigurationParameterId.FLUID_HTL_DEBOUNCE, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "FluidLevelHighToLowDebounce",
          ParameterId = ConfigurationParameterId.FLUID_HTL_DEBOUNCE,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 8,
          MinValue = 1,
          MaxValue = 60
        }
      },
      {ConfigurationParameterId.FLUID_LTH_DEBOUNCE,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "FluidLevelLowToHighDebounce",
          ParameterId = ConfigurationParameterId.FLUID_LTH_DEBOUNCE,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 2,
          MinValue = 1,
          MaxValue = 60
        }
      },
      {ConfigurationParameterId.AMBIENT_SAMPLE_RATE,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "AmbientSampleRate",
          ParameterId = ConfigurationParameterId.AMBIENT_SAMPLE_RATE,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 10000,
          MinValue = 1000,
          MaxValue = 60000
        }
      },
      {ConfigurationParameterId.AMBIENT_AVG_WINDOW,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "AmbientAveragingWindow",
          ParameterId = ConfigurationParameterId.AMBIENT_AVG_WINDOW,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 60,
          MinValue = 10,
          MaxValue = 30000
        }
      }, 
      {ConfigurationParameterId.AMBIENT_TEMP_CHANGE_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "AmbientTemperatureChangeThreshold",
          ParameterId = ConfigurationParameterId.AMBIENT_TEMP_CHANGE_THRSHD,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 5,
          MinValue = 1,
          MaxValue = 20
        }
      }, 
      {ConfigurationParameterId.AMBIENT_OVER_TEMP_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "AmbientOverTemperatureThreshold",
          ParameterId = ConfigurationParameterId.AMBIENT_OVER_TEMP_THRSHD,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 40,
          MinValue = 35,
          MaxValue = 85
        }
      }, 
      {ConfigurationParameterId.BATT_SAMPLE_RATE,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BatterySampleRate",
          ParameterId = ConfigurationParameterId.BATT_SAMPLE_RATE,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 1000,
          MinValue = 50,
          MaxValue = 60000
        }
      }, 
      {ConfigurationParameterId.BATT_AVG_WINDOW,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BatteryAveragingWindow",
          ParameterId = ConfigurationParameterId.BATT_AVG_WINDOW,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 60,
          MinValue = 10,
          MaxValue = 60000
        }
      }, 
      {ConfigurationParameterId.BATT_PLUS_CHANGE_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BatteryPositiveVoltageChangeThreshold",
          ParameterId = ConfigurationParameterId.BATT_PLUS_CHANGE_THRSHD,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 1000,
          MinValue = 250,
          MaxValue = 10000
        }
      }, 
      {ConfigurationParameterId.BATT_PLUS_OVER_V_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BatteryPositiveOvervoltageThreshold",
          ParameterId = ConfigurationParameterId.BATT_PLUS_OVER_V_THRSHD,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 58,
          MinValue = 10,
          MaxValue = 75
        }
      }, 
      {ConfigurationParameterId.BATT_PLUS_UNDER_V_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BatteryPositiveUndervoltageThreshold",
          ParameterId = ConfigurationParameterId.BATT_PLUS_UNDER_V_THRSHD,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 43,
          MinValue = 10,
          MaxValue = 75
        }
      }, 
      {ConfigurationParameterId.BATT_HALF_SAMPLE_RATE,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "HalfBatteryVoltageSampleRate",
          ParameterId = ConfigurationParameterId.BATT_HALF_SAMPLE_RATE,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 1000,
          MinValue = 50,
          MaxValue = 60000
        }
      }, 
      {ConfigurationParameterId.BATT_HALF_AVG_WINDOW,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "HalfBatteryVoltageAveragingWindow",
          ParameterId = ConfigurationParameterId.BATT_HALF_AVG_WINDOW,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 60,
          MinValue = 10,
          MaxValue = 60000
        }
      }, 
      {ConfigurationParameterId.BATT_HALF_IMBALANCE_THRESHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "HalfBatteryVoltageImbalanceThreshold",
          ParameterId = ConfigurationParameterId.BATT_HALF_IMBALANCE_THRESHD,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 500,
          MinValue = 100,
          MaxValue = 60000
        }
      }, 
      {ConfigurationParameterId.BATT_HALF_IMBALANCE_HYST,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "HalfBatteryVoltageImbalanceHysteresis",
          ParameterId = ConfigurationParameterId.BATT_HALF_IMBALANCE_HYST,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 150,
          MinValue = 100,
          MaxValue = 60000
        }
      }, 
      {ConfigurationParameterId.ANGLE_SAMPLE_RATE,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "AngleSampleRate",
          ParameterId = ConfigurationParameterId.ANGLE_SAMPLE_RATE,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 10000,
          MinValue = 1000,
          MaxValue = 60000
        }
      }, 
      {ConfigurationParameterId.ANGLE_AVG_WINDOW,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "AngleAveragingWindow",
          ParameterId = ConfigurationParameterId.ANGLE_AVG_WINDOW,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 60,
          MinValue = 10,
          MaxValue = 30000
        }
      }, 
      {ConfigurationParameterId.ANGLE_CHANGE_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "AngleChangeThreshold",
          ParameterId = ConfigurationParameterId.ANGLE_CHANGE_THRSHD,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 5,
          MinValue = 1,
          MaxValue = 90
        }
      }, 
      {ConfigurationParameterId.MAX_ANGLE_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "MaximumAngleThreshold",
          ParameterId = ConfigurationParameterId.MAX_ANGLE_THRSHD,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 30,
          MinValue = 1,
          MaxValue = 180
        }
      }, 
      {ConfigurationParameterId.X_AXIS_ZERO_CONFIG,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "XAxisZeroValue",
          ParameterId = ConfigurationParameterId.X_AXIS_ZERO_CONFIG,            
          DataLength = 1,
          DataType = typeof(sbyte),
          DefaultValue = 0,
          MinValue = -19,
          MaxValue = 19
        }
      }, 
      {ConfigurationParameterId.Y_AXIS_ZERO_CONFIG,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "YAxisZeroValue",
          ParameterId = ConfigurationParameterId.Y_AXIS_ZERO_CONFIG,            
          DataLength = 1,
          DataType = typeof(sbyte),
          DefaultValue = 0,
          MinValue = -19,
          MaxValue = 19
        }
      }, 
      {ConfigurationParameterId.Z_AXIS_ZERO_CONFIG,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "ZAxisZeroValue",
          ParameterId = ConfigurationParameterId.Z_AXIS_ZERO_CONFIG,            
          DataLength = 1,
          DataType = typeof(sbyte),
          DefaultValue = -15,
          MinValue = -19,
          MaxValue = 19
        }
      }, 
      {ConfigurationParameterId.IMPACT_SAMPLE_RATE_CONFIG,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "ImpactSampleRate",
          ParameterId = ConfigurationParameterId.IMPACT_SAMPLE_RATE_CONFIG,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 4,
          MinValue = 0,
          MaxValue = 4
        }
      }, 
      {ConfigurationParameterId.IMPACT_THRSHD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "ImpactThreshold",
          ParameterId = ConfigurationParameterId.IMPACT_THRSHD,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 3000,
          MinValue = 1200,
          MaxValue = 8000
        }
      },       
      {ConfigurationParameterId.BTLE_MAX_TX_PWR_LVL_CONFIG,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BluetoothMaximumTransmitPower",
          ParameterId = ConfigurationParameterId.BTLE_MAX_TX_PWR_LVL_CONFIG,            
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 7,
          MinValue = 0,
          MaxValue = 7
        }
      },
      {ConfigurationParameterId.BTLE_ADV_INTERVAL_CONFIG,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BluetoothAdvertisingInterval",
          ParameterId = ConfigurationParameterId.BTLE_ADV_INTERVAL_CONFIG,            
          DataLength = 4,
          DataType = typeof(uint),
          DefaultValue = 100,
          MinValue = 20,
          MaxValue = 10240
        }
      },           
      {ConfigurationParameterId.WATER_PRESSURE_SAMPLE_RATE,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "WaterPressureSampleRate",
          ParameterId = ConfigurationParameterId.WATER_PRESSURE_SAMPLE_RATE,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 100,
          MinValue = 100,
          MaxValue = 60000
        }
      },            
      {ConfigurationParameterId.WATER_PRESSURE_CALIBRATION_OFFSET,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "WaterPressureCalibrationOffset",
          ParameterId = ConfigurationParameterId.WATER_PRESSURE_CALIBRATION_OFFSET,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 500,
          MinValue = 0,
          MaxValue = 5000
        }
      },           
      {ConfigurationParameterId.WATER_PRESSURE_THRESHOLD,
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "WaterPressureThreshold",
          ParameterId = ConfigurationParameterId.WATER_PRESSURE_THRESHOLD,            
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 2000,
          MinValue = 500,
          MaxValue = 60000
        }
      },
      {ConfigurationParameterId.BATTERY_CURRENT_EVENT_RATE, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BatteryCurrentEventRate",
          ParameterId = ConfigurationParameterId.BATTERY_CURRENT_EVENT_RATE,
          DataLength = 1,
          DataType = typeof(byte),
          DefaultValue = 1,
          MinValue = 1,
          MaxValue = 24,
        }
      },
      {ConfigurationParameterId.BATTERY_CURRENT_CAL_OFFSET, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "BatteryCurrentCalibrationOffset",
          ParameterId = ConfigurationParameterId.BATTERY_CURRENT_CAL_OFFSET,
          DataLength = 2,
          DataType = typeof(ushort),
          DefaultValue = 2500,
          MinValue = 0,
          MaxValue = 5000,
        }
      },
      {ConfigurationParameterId.PRESSURE_HYSTERESIS, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "PressureHysteresis",
          ParameterId = ConfigurationParameterId.PRESSURE_HYSTERESIS,
          DataLength = 2,
          DataType = typeof(uint),
          DefaultValue = 10,
          MinValue = 0,
          MaxValue = 5000,
        }
      },
      {ConfigurationParameterId.PRESSURE_WINDOW_LEN, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "PressureWindowLen",
          ParameterId = ConfigurationParameterId.PRESSURE_WINDOW_LEN,
          DataLength = 2,
          DataType = typeof(uint),
          DefaultValue = 100,
          MinValue = 1,
          MaxValue = 100,
        }
      },
      {ConfigurationParameterId.PRESSURE_PK_PK_THRSHD, 
        new BatteryConfiguration.ConfigurationData<ConfigurationParameterId> {
          ParameterName = "PressurePkPkThrshd",
          ParameterId = ConfigurationParameterId.PRESSURE_PK_PK_THRSHD,
          DataLength = 2,
          DataType = typeof(uint),
          DefaultValue = 200,
          MinValue = 0,
          MaxValue = 5000,
        }
      }  
    };

    /// <summary>
    /// Entries here stay in AllParameters, so ParameterInfoForId still resolves them, but
    /// WritableParameters drops them. As a result they never appear in GetConfigurationBoundaries
    /// or in the changes returned by CheckForConfigurationUpdates. The list holds the two
    /// calibration offsets and the three axis zero values.
    /// </summary>
    public static List<ConfigurationParameterId> ReadOnlyConfigParams { get; } = new List<ConfigurationParameterId> {
      ConfigurationParameterId.BATTERY_CURRENT_CAL_OFFSET,
      ConfigurationParameterId.WATER_PRESSURE_CALIBRATION_OFFSET,
      ConfigurationParameterId.X_AXIS_ZERO_CONFIG,
      ConfigurationParameterId.Y_AXIS_ZERO_CONFIG,
      ConfigurationParameterId.Z_AXIS_ZERO_CONFIG
    };

    /// <summary>
    /// Expression-bodied, so every access filters AllParameters again and builds a new dictionary,
    /// and changing the returned dictionary does not touch AllParameters. With the current tables
    /// it holds every parameter except the five named in ReadOnlyConfigParams.
    /// </summary>
    public static Dictionary<ConfigurationParameterId,BatteryConfiguration.ConfigurationData<ConfigurationParameterId>> WritableParameters => 
      AllParameters.Where(pair => !ReadOnlyConfigParams.Contains(pair.Key)).ToDictionary(pair=>pair.Key, pair=>pair.Value);

    /// <summary>
    /// Takes a raw numeric id and casts it to ConfigurationParameterId without a range check, then
    /// looks it up in the full table, read-only parameters included.
    /// </summary>
    public static BatteryConfiguration.ConfigurationData<ConfigurationParameterId> ParameterInfoForId(int id) 
    {
      // The bool from TryGetValue is ignored: an id that is not a key leaves parameter at its
      // type's default, and that default is returned instead of an exception being thrown.
      AllParameters.TryGetValue((ConfigurationParameterId)id, out var parameter);
      return parameter;  
    }

    [WebCallback]
    public virtual async Task<BatteryTrackerConfiguration> FindLatestOrDefaultConfiguration() {
      // Delegates to the organization-scoped repository. The cast throws InvalidCastException if
      // CurrentOrgModelRepository is some other repository type, and FindLatest and HasAnyRecords
      // below rely on the same cast.
      return await ((OrgBatteryTrackerConfigurationRepository)CurrentOrgModelRepository).FindLatestOrDefaultConfiguration();
    }

    public async Task<BatteryTrackerConfiguration> FindLatest() {
      // CheckForConfigurationUpdates treats a null result from here as "no configuration exists,
      // nothing to send".
      return await ((OrgBatteryTrackerConfigurationRepository)CurrentOrgModelRepository).FindLatest();
    }

    [WebCallback]
    public async Task<bool> HasAnyRecords() {
      return await ((OrgBatteryTrackerConfigurationRepository)CurrentOrgModelRepository).HasAnyRecords();
    }

    // WebCallback currently doesn't support index operators for arrays/dictionaries.  So we call this.
    [WebCallback]
    public Task<IEnumerable<BatteryConfiguration.ConfigurationBoundaries>> GetConfigurationBoundaries(IEnumerable<string> parameters) {
      // WritableParameters is built once, when this line runs, but Where and Select are deferred,
      // so the filtering happens only when the caller enumerates the result, and
      // parameters.Contains is evaluated once per writable entry. Names outside the writable set
      // are dropped without error, whether unknown or read-only such as XAxisZeroValue. For
      // example, asking for FluidSampleRate and XAxisZeroValue yields a single boundary with Min
      // 100, Max 30000. The output follows the dictionary's enumeration order, not the order of
      // the requested names.
      return Task.FromResult(WritableParameters.Values.Where(p => parameters.Contains(p.ParameterName)).Select(cp =>  
        new BatteryConfiguration.ConfigurationBoundaries { 
          Min = cp.MinValue, Max = cp.MaxValue, Name = cp.ParameterName
        })
      );
    }

    /// <summary>
    /// The LEFT OUTER JOIN keeps configurations that no BatteryTracker references.
    /// GROUP_CONCAT(DISTINCT bm.Id) gathers the trackers using each configuration into one
    /// comma-separated BatteryTrackerIdsString, which is NULL for an unused configuration. Grouping
    /// by bmc.Id gives one row per configuration, with the oldest SetAt first.
    /// </summary>
    public override string FindAllQuery => @"
          SELECT
            bmc.*,
            GROUP_CONCAT(DISTINCT bm.Id) As BatteryTrackerIdsString

          FROM BatteryTrackerConfiguration bmc
          LEFT OUTER JOIN BatteryTracker bm
            ON bmc.Id = bm.BatteryTrackerConfigurationId
          GROUP BY bmc.Id
					ORDER BY bmc.SetAt ASC";

    /// <summary>
    /// Reuses lastWrapper when one is passed and only swaps its Content, so a series of writes
    /// shares one wrapper object; a caller that kept an earlier return value will find it now holds
    /// the newest record. lastWrapper must be a BatteryTrackerConfigurationRecord.WriteWrapper, or
    /// the cast throws InvalidCastException.
    /// </summary>
    public override object WrapRecordForWriting(BatteryTrackerConfiguration o, object lastWrapper) {
      if (lastWrapper == null) {
        // First write of a series: no earlier wrapper exists, so a fresh one is created.
        return new BatteryTrackerConfigurationRecord.WriteWrapper() { Content = o }; 
      } else {
        var btcr = (BatteryTrackerConfigurationRecord.WriteWrapper)lastWrapper;
        btcr.Content = o;
        return btcr;
      }
    }

    /// <summary>
    /// Returns the writable parameter values needed to move from the configuration id the caller
    /// reports to the newest configuration, keyed by parameter id. The dictionary is empty when no
    /// configuration exists yet or when the caller already has the newest id.
    /// </summary>
    public async Task<Dictionary<ConfigurationParameterId, object>> CheckForConfigurationUpdates(string currentConfigId) {
      var currentParams = (BatteryTrackerConfiguration)null;
      var changes = new Dictionary<ConfigurationParameterId, object>();
      // A null id skips the lookup and leaves currentParams null, so the diff below treats every
      // non-null writable value of the newest configuration as a change.
      if (currentConfigId != null) {
        currentParams = await FindById(currentConfigId);
      }
      var newestConfig = await FindLatest();
      // Both checks are needed before diffing: newestConfig.Id must not be read on null, and a
      // matching id means there is nothing to report. Otherwise the comparison is by id only, so a
      // newer record whose values all equal the current ones still reaches the diff, which then
      // comes out empty.
      if (newestConfig == null || currentConfigId == newestConfig.Id) {
        return changes;
      }

      changes = FindConfigurationDiffs(currentParams, newestConfig);
      return changes;
    }

    /// <summary>
    /// Compares each writable parameter's property between two records and returns, for every
    /// parameter that differs, the value from toConfig. Example: if fromConfig has FluidSampleRate
    /// 1000, toConfig has 2000 and everything else matches, the result is { FLUID_SAMPLE_RATE: 2000
    /// }.
    /// </summary>
    public Dictionary<ConfigurationParameterId, object> FindConfigurationDiffs(
      BatteryTrackerConfigurationRecord fromConfig, BatteryTrackerConfigurationRecord toConfig
    ) {
      var changes = new Dictionary<ConfigurationParameterId, object>(); 
      // Neither record exists, so there is nothing to compare. When only toConfig is null, the
      // fold below adds nothing either, so that case also returns an empty dictionary.
      if (fromConfig == null && toConfig == null) {
        return changes;
      }

      // Aggregate folds over the writable parameters, starting from a fresh dictionary that
      // replaces the one created above. Each writable entry carries a distinct ParameterId, so
      // dict.Add never hits a duplicate key.
      changes = WritableParameters.Values.Aggregate(new Dictionary<ConfigurationParameterId,object>(),
        (dict, configParam) => {
          // Reflection runs for each parameter on every call. If no property is named
          // ParameterName, prop is null and the GetValue calls below throw NullReferenceException.
          var prop = typeof(BatteryTrackerConfigurationRecord).GetProperty(configParam.ParameterName);
          if (toConfig != null) {
            // A missing fromConfig reads as null for every property, so any non-null value in
            // toConfig counts as changed.
            var prev = fromConfig == null ? null : prop.GetValue(fromConfig);
            var next = prop.GetValue(toConfig);
            // object.Equals compares the boxed values by value; both come from the same property,
            // so their types match. A value that is null in both records counts as equal and is
            // skipped.
            if (!object.Equals(prev, next)) {
              dict.Add(configParam.ParameterId, next);
            }
          }
          return dict;
        }
      );
      return changes;
    }
  }
}
