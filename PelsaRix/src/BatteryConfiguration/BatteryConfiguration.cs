/*
 * Plain property holders for configuration metadata. ConfigurationData describes one parameter: an
 * id of caller-chosen type TParamId, its byte length, its type, and an integer default with
 * bounds. ConfigurationBoundaries names an integer min/max range.
 */
using System;
using System.Reactive.Threading.Tasks;

namespace PelsaRix.BatteryConfiguration
{
    public class ConfigurationData<TParamId>
    {
        public string ParameterName { get; set; }
        public TParamId ParameterId { get; set; }
        public int DataLength { get; set; }
        public Type DataType { get; set; }
        public int DefaultValue { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
    }

    public class ConfigurationBoundaries
    {
        public string Name { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
