/*
 * Keeps a fixed catalog of filter definitions and named groups of them, and stores the user's
 * selected options per filter as rows in the current organization's Filter table. Web callbacks
 * toggle options, list what can be chosen, and count or clear selections. BuildFilterQuery turns
 * the stored selections of a group into a SQL WHERE clause and its arguments. Choices come from
 * fixed lists, from distinct values found in the equipment tables, or from both together. The
 * database is resolved through the current organization handle on every access, so all reads and
 * writes follow whichever organization is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    // filterGroup: string one of [battery, charger, todo]
    // options: string[] list of options selected for corresponding filter

    [HasWebCallbacks]
    public class FilterService
    {
        /// <summary>
        /// Maps a group name to the filter keys it contains. GetFilters reports summaries in the
        /// order of each array.
        /// </summary>
        public Dictionary<string, string[]> FilterSets { get; private set; }
        /// <summary>
        /// Maps a filter key to its definition. Every lookup uses the indexer, so a key that is not
        /// in the catalog throws KeyNotFoundException.
        /// </summary>
        protected Dictionary<string, FilterInfo> FilterRepository { get; private set; }
        /// <summary>
        /// Null when no organization handle is current. ClearAllFilters checks for this, and the
        /// other members need a current organization.
        /// </summary>
        protected IAsyncDb AsyncDb => orgHandlesRepo.FindCurrent()?.AsyncDb;
        OrganizationHandlesRepository orgHandlesRepo { get; }
        public FilterService(OrganizationHandlesRepository orgHandlesRepo)
        {
            this.orgHandlesRepo = orgHandlesRepo;
            // Table plus ProxyKey or Key name the column that is filtered. OptionType picks how
            // available options are found, Type decides how toggling behaves, and a Comparator
            // replaces the default IN clause.
            FilterRepository = new Dictionary<string, FilterInfo>() {
                {"MaintenanceType", new FilterInfo() {
                        Key = "MaintenanceType",
                        Name = "Task Type",
                        Table = "Equipment",
                        Type = "multi-select",
                        Required = true,
                        OptionType = "fixed",
                        Options = new Dictionary<string, string>() {
                            {"water", "Water Battery"},
                            {"clean", "Wash Battery"},
                            {"equalize", "Equalize Battery"},
                            {"repair_cables", "Repair Battery"},
                            {"battery_inspection", "Inspect Battery"},
                            {"clean_charger", "Clean Charger"},
                            {"install_watering_system", "Install Watering System"},
                            {"sync_battery", "Sync Battery"},
                        }
                    }
                },
                {"Location", new FilterInfo() {
                        Key = "Location",
                        Name = "Location",
                        Table = "Equipment",
                        Type = "multi-select",
                        Required = false,
                        OptionType = "subset"
                    }
                },
                {"SubLocation1", new FilterInfo() {
                        Key = "SubLocation1",
                        Name = "Sub-Location 1",
                        Table = "Equipment",
                        Type = "multi-select",
                        Required = false,
                        OptionType = "subset"
                    }
                },
                {"SubLocation2", new FilterInfo() {
                        Key = "SubLocation2",
                        Name = "Sub-Location 2",
                        Table = "Equipment",
                        Type = "multi-select",
                        Required = false,
                        OptionType = "subset"
                    }
                },
                {"BarcodeString", new FilterInfo() {
                        Key = "BarcodeString",
                        Name = "Has QR code",
                        Table = "Equipment",
                        Type = "single-select",
                        Required = false,
                        OptionType = "fixed",
                        Options = new Dictionary<string, string>() {
                            {"true", "Has QR code"},
                            {"false", "No QR code"}
                        },
                        Comparator = filter => {
                            // The filter is single-select, so only the first stored option is
                            // read. The filter's own name serves as the column, so "true" yields
                            // "BarcodeString IS NOT NULL AND BarcodeString != ''". The OR form
                            // stays grouped because BuildFilterQuery wraps each chunk in brackets.
                            // This path adds no query arguments.
                            var has = filter.Options.First() == "true";
                            var proxyKey = filter.FilterName;
                            return has
                                ? $"{proxyKey} IS NOT NULL AND {proxyKey} != ''"
                                : $"{proxyKey} IS NULL OR {proxyKey} == ''";
                        }
                    }
                },
                {"BatteryMake", new FilterInfo() {
                        Key = "BatteryMake",
                        Name = "Make",
                        Table = "Battery",
                        ProxyKey = "Make",
                        Type = "multi-select",
                        Required = true,
                        OptionType = "subset"
                    }
                },
                {"ChargerMake", new FilterInfo() {
                        Key = "ChargerMake",
                        Name = "Make",
                        Table = "Charger",
                        ProxyKey = "Make",
                        Type = "multi-select",
                        Required = true,
                        OptionType = "subset"
                    }
                },
                {"WateringSystem", new FilterInfo() {
                        Key = "WateringSystem",
                        Name = "Watering System",
                        Table = "Battery",
                        Type = "multi-select",
                        Required = true,
                        OptionType = "subset"
                    }
                },
                {"VehicleClass", new FilterInfo() {
                        Key = "VehicleClass",
                        Name = "Vehicle Class",
                        Table = "Battery",
                        Type = "multi-select",
                        Required = false,
                        OptionType = "fixed-subset",
                        Options = new Dictionary<string, string>() {
                            {"class1", "Class I (sit down)"},
                            {"class2", "Class II (stand up)"},
                            {"class3", "Class III (walkie)"},
                            {"agv", "AGV"}
                        },
                    }
                },
                {"Ownership", new FilterInfo() {
                        Key = "Ownership",
                        Name = "Purchased/Leased",
                        Table = "Battery",
                        Type = "multi-select",
                        Required = false,
                        OptionType = "fixed-subset",
                        Options = new Dictionary<string, string>() {
                            {"own", "Purchased" },
                            {"lease", "Leased" }
                        },
                    }
                },
                {"ChargerType", new FilterInfo() {
                        Key = "ChargerType",
                        Name = "Charger Type",
                        Table = "Equipment",
                        Type = "multi-select",
                        Required = false,
                        OptionType = "fixed-subset",
                        Options = new Dictionary<string, string>() {
                            {"traditional", "Traditional"},
                            {"high_frequency", "High Frequency"},
                            {"opportunity", "Opportunity"},
                            {"fast", "Fast"}
                        },
                    }
                }
            };

            // Groups share definitions: Location, SubLocation1 and SubLocation2 appear in all
            // three groups. A selection stored for one key is therefore active in every group that
            // lists that key.
            FilterSets = new Dictionary<string, string[]>();
            FilterSets.Add("battery", new string[] { "Location", "SubLocation1", "SubLocation2", "BarcodeString", "BatteryMake", "WateringSystem", "VehicleClass", "Ownership", "ChargerType" });
            FilterSets.Add("charger", new string[] { "Location", "SubLocation1", "SubLocation2", "BarcodeString", "ChargerMake", "ChargerType" });
            FilterSets.Add("todo", new string[] { "MaintenanceType", "Location", "SubLocation1", "SubLocation2" });
        }

        /// <summary>
        /// A filter with no stored row has no active options, so an empty list is returned.
        /// </summary>
        public async Task<IEnumerable<string>> GetActiveOptionsForFilter(string filterType)
        {
            var filter = await GetFilterByKey(filterType);
            return filter != null ? filter.Options : new List<string>();
        }

        /// <summary>
        /// For example, Location holding A and B plus BarcodeString holding "true" gives "WHERE
        /// (Location IN …) AND (BarcodeString IS NOT NULL AND BarcodeString != '')" with arguments
        /// A and B. With no active filters, Query is the empty string and Args is empty.
        /// </summary>
        public async Task<FilterQuery> BuildFilterQuery(string filterGroup)
        {
            var queryArgs = new List<object>();
            var queryChunks = new List<string>();
            var filterQuery = "";

            var activeFilters = await GetActiveFiltersForGroup(filterGroup);
            if (activeFilters.Any())
            {
                foreach (var filter in activeFilters)
                {
                    // Every stored filter name must exist in the catalog, otherwise this lookup
                    // throws.
                    var filterInfo = FilterRepository[filter.FilterName];
                    var selectedOptions = filter.Options;
                    string queryChunk;

                    if (filterInfo.Comparator != null)
                    {
                        queryChunk = filterInfo.Comparator(filter);
                    } else {
                        // Takes the first placeholder string produced for the options array. The
                        // flattened arguments are appended in chunk order, so the argument list
                        // follows the order in which the placeholders appear in the query.
                        var queryArg = AsyncDb.RetrieveArgumentString(selectedOptions.ToArray()).First();
                        var args = AsyncDb.FlattenArguments(selectedOptions.ToArray());
                        // ProxyKey is used when the column name differs from the filter key, for
                        // example BatteryMake filters the Make column of its table.
                        queryChunk = $"{filterInfo.ProxyKey ?? filterInfo.Key} IN {queryArg}";
                        queryArgs.AddRange(args);
                    }

                    queryChunks.Add(queryChunk);
                }

                // Chunks are joined with AND, each in brackets: each filter narrows the result, while options within
                // one filter are alternatives through IN.
                filterQuery = "WHERE " + string.Join(" AND ", queryChunks.Select(q => $"({q})"));
            }

            return new FilterQuery() {
                Query = filterQuery,
                Args = queryArgs
            };
        }

        /// <summary>
        /// The table and column are taken from the catalog definition, so only names listed in
        /// FilterRepository are placed into the query. Null and empty values are excluded. For
        /// example, ChargerMake becomes SELECT DISTINCT Make AS Field FROM Charger.
        /// </summary>
        public async Task<IEnumerable<string>> FindDistinctFieldsOfType(string field)
        {
            var filter = FilterRepository[field];
            var table = filter.Table;
            var selector = filter.ProxyKey ?? filter.Key;

            var query = $@"SELECT
                            DISTINCT {selector} AS Field
                          FROM {table}
                          WHERE
                            {selector} IS NOT NULL AND
                            {selector} != '';";

            var distinctFields = await AsyncDb.Query<DistinctFieldsResults>(query);

            return distinctFields.Select(f => f.Field);
        }

        /// <summary>
        /// An OptionType other than the three handled cases leaves the result as an empty
        /// dictionary.
        /// </summary>
        public async Task<Dictionary<string, string>> GetAvailableOptionsForFilter(string filterType)
        {
            var filterInfo = FilterRepository[filterType];
            var ret = new Dictionary<string, string>();

            switch (filterInfo.OptionType)
            {
                case "fixed":
                    // Returns the definition's own dictionary instance rather than a copy, so
                    // changing the result changes the catalog.
                    ret = filterInfo.Options;
                    break;
                case "fixed-subset":
                    {
                        // Only values present in the database are offered, labelled from the fixed
                        // list where possible. For example, stored values "class1" and "other"
                        // give {"class1": "Class I (sit down)", "other": "other"}.
                        var filterOptions = FilterRepository[filterType].Options;
                        // get possible options from db
                        // find display names in fixed options dictionary
                        ret = (await FindDistinctFieldsOfType(filterType))
                             .ToDictionary(o => o,
                                           o => filterOptions.TryGetValue(o, out var display) ? display : o);
                        break;
                    }
                case "subset":
                    // same as fixed-subset, except just copy key to value
                    ret = (await FindDistinctFieldsOfType(filterType))
                        .ToDictionary(o => o);
                    break;
            }

            return ret;
        }

        [WebCallback]
        public async Task<FilterOptions> GetOptionsForFilter(string filterType)
        {
            var filter = FilterRepository[filterType];
            var availableOptions = await GetAvailableOptionsForFilter(filterType);
            var activeOptions = await GetActiveOptionsForFilter(filterType);

            return new FilterOptions()
            {
                Key = filter.Key,
                Name = filter.Name,
                Options = availableOptions.Select(opt => new FilterOption() { Key = opt.Key, Name = opt.Value, IsActive = activeOptions.Contains(opt.Key) })
            };
        }

        [WebCallback]
        public async Task<IEnumerable<string>> ToggleFilter(string filterName, string option)
        {
            var filter = FilterRepository[filterName];
            var activeOptions = await GetActiveOptionsForFilter(filterName);
            var optionIsActive = activeOptions.Contains(option);

            switch (filter.Type)
            {
                case "single-select":
                    if (optionIsActive)
                    { // remove only option and do nothing
                        // For example, with "true" active on BarcodeString, toggling "true"
                        // removes it, and since no option is left the row is deleted.
                        await RemoveFilter(filterName, option);
                    }
                    else
                    { // remove existing option and apply new option
                        if (activeOptions.Any())
                        { // remove existing option
                            // For example, toggling "false" while "true" is active removes "true",
                            // deleting the row, and SetFilter then writes a new row holding only
                            // "false".
                            await RemoveFilter(filterName, activeOptions.First());
                        }
                        await SetFilter(filterName, option);
                    }
                    break;
                case "multi-select":
                    if (optionIsActive)
                    { // remove filter and do nothing
                        await RemoveFilter(filterName, option);
                    }
                    else
                    { // apply new option
                        await SetFilter(filterName, option);
                    }
                    break;
            }

            return await GetActiveOptionsForFilter(filterName);
        }

        public async Task<Filter> GetFilterByKey(string filterName)
        {
            // Gives null when the filter has no stored row.
            return (await GetFiltersByKey(new string[] { filterName })).FirstOrDefault();
        }

        public async Task<IEnumerable<Filter>> GetFiltersByKey(string[] filterNames)
        {
            // FilterName is the primary key, so each name matches at most one row.
            return await AsyncDb.Query<Filter>("SELECT * FROM Filter WHERE FilterName IN {0}", filterNames);
        }

        [WebCallback]
        public async Task<int> GetFilterCountForGroup(string filterGroup)
        {
            var filters = await GetActiveFiltersForGroup(filterGroup);
            // Counts selected options, not filters. For example, Location with two options plus
            // Ownership with one gives 3.
            return filters.Aggregate(0, (sum, filter) => sum += filter.Options.Count());
        }

        [WebCallback]
        public async Task<int> ClearFilter(string filterName)
        {
            return await AsyncDb.Execute("DELETE FROM Filter WHERE FilterName = {0}", filterName);
        }

        [WebCallback]
        public async Task<int> ClearAllFilters()
        {
            // Returns 0 without touching the database when no organization is current.
            if (AsyncDb == null) return 0;
            return await AsyncDb.Execute("DELETE FROM Filter");
        }

        public async Task<IEnumerable<Filter>> GetActiveFiltersForGroup(string filterGroup)
        {
            // An unknown group name throws KeyNotFoundException here.
            var filterList = FilterSets[filterGroup];

            return await GetFiltersByKey(filterList);
        }

        public async Task<int> SetFilter(string filterType, string option)
        {
            // A filter without a row starts as a new record with no options.
            var filter = (await GetFilterByKey(filterType)) ?? new Filter() { FilterName = filterType };
            var options = filter.Options.ToList();

            // The option is not checked for duplicates. ToggleFilter only calls this when the
            // option is not already active.
            options.Add(option);

            filter.Options = options;

            // InsertOrReplace writes the whole row keyed by FilterName, replacing any earlier
            // option list.
            return await AsyncDb.InsertOrReplace(filter);
        }

        public async Task<int> RemoveFilter(string filterType, string option)
        {
            int ret = 0;

            var filter = await GetFilterByKey(filterType);
            if (filter != null)
            {
                var options = filter.Options.ToList();
                // List.Remove drops only the first matching occurrence.
                options.Remove(option);
                if (options.Any())
                {
                    filter.Options = options;
                    ret = await AsyncDb.InsertOrReplace(filter);
                }
                else
                {
                    // Deleting the row is needed because an empty OptionsString would read back as
                    // one empty option rather than none.
                    ret = await ClearFilter(filterType);
                }
            }

            return ret;
        }

        [WebCallback]
        public async Task<IEnumerable<FilterSummary>> GetFilters(string filterGroup)
        {
            var filterSummaries = new List<FilterSummary>();
            var filterList = FilterSets[filterGroup];

            // Each filter in the group triggers its own reads, including a distinct-value query
            // for the subset option types.
            foreach (var filterType in filterList)
            {
                var filter = FilterRepository[filterType];
                var activeOptions = await GetActiveOptionsForFilter(filterType);
                var availableOptions = await GetAvailableOptionsForFilter(filterType);

                var hasOptions = availableOptions.Count() > 0;

                // Active options are shown by display name where one is available, otherwise as
                // the stored value.
                var displayOptions = activeOptions.Select(opt => availableOptions.TryGetValue(opt, out var display) ? display : opt);
                var filterSummary = new FilterSummary()
                {
                    Key = filter.Key,
                    Name = filter.Name,
                    HasOptions = hasOptions,
                    ActiveOptions = displayOptions
                };
                filterSummaries.Add(filterSummary);
            }

            return filterSummaries;
        }
    }

    /// <summary>
    /// One row per filter key; selected options are stored comma-joined in a single column, each
    /// escaped as in a URI so a comma inside an option does not split it.
    /// </summary>
    [SQLite.Table("Filter")]
    public class FilterRecord
    {
        /// <summary>
        /// One row per filter name, which is what lets InsertOrReplace overwrite a filter's option
        /// list.
        /// </summary>
        [SQLite.PrimaryKey]
        public string FilterName { get; set; }
        public string OptionsString { get; set; }
    }

    public class Filter : FilterRecord
    {
        /// <summary>
        /// Options are computed from OptionsString on every read. Assigning a list rewrites the
        /// stored string in full.
        /// </summary>
        [SQLite.Ignore]
        public IEnumerable<string> Options
        {
            // A missing string reads as no options.
            get { return OptionsString?.Split(',').Select(Uri.UnescapeDataString) ?? new string[] { }; }
            // For example, ["A,B", "C"] is stored as "A%2CB,C". Assigning an empty list stores "",
            // which reads back as a single empty option.
            set { OptionsString = String.Join(",", value.Select(Uri.EscapeDataString)); }
        }
    }
}
