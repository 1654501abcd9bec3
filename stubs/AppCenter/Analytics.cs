// Stand-in for Microsoft.AppCenter.Analytics (Analytics.TrackEvent): instead of sending the event
// to the analytics service, writes it to the console as one line.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>
        /// Writes "Analytics: name" followed by the properties as one compact JSON object, if any.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var line = "Analytics: " + name;
            if (properties != null)
            {
                line += " " + JsonConvert.SerializeObject(properties, Formatting.None);
            }
            Console.WriteLine(line);
        }
    }
}
