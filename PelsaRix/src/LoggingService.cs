/*
 * Turns event names marked as web callbacks into crash-reporter events. At construction it reads
 * the public properties of TrackingEvents once by reflection, keeping their string values in one
 * list and their names in another. LogEvent checks an incoming string against the names, reads
 * that property's value again on a match and logs it. Otherwise it logs the string with a prefix.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using XLabs.Ioc;

namespace PelsaRix
{
    [HasWebCallbacks]
    public class LoggingService
    {
        private ICrashReporter crashReporter { get; }
        private ICollection<string> trackableEvents { get; }
        private ICollection<string> trackableEventNames { get; }

        public LoggingService(ICrashReporter crashReporter)
        {
            this.crashReporter = crashReporter;
            trackableEvents = extractTrackableEvents();
            // The names list, not the values list, is what LogEvent matches callers against, so
            // callers send property names rather than tracked values.
            trackableEventNames = extractTrackableEventNames();
        }

        private ICollection<string> extractTrackableEvents()
        {
            // TrackingEvents properties are read as static strings; GetValue(null) throws if any
            // property is not static.
            var eventProperties = typeof(TrackingEvents).GetProperties();
            var trackableEventList = new List<string>();
            foreach (var eventProperty in eventProperties)
            {
                var evtValue = (string)eventProperty.GetValue(null);
                trackableEventList.Add(evtValue);
            }
            return trackableEventList;
        }

        private ICollection<string> extractTrackableEventNames()
        {
            var eventProperties = typeof(TrackingEvents).GetProperties();
            var trackableEventList = new List<string>();
            foreach (var eventProperty in eventProperties)
            {
                var evtName = eventProperty.Name;
                trackableEventList.Add(evtName);
            }
            return trackableEventList;
        }

        [WebCallback]
        public async Task<bool> LogEvent(string trackableEvent)
        {
            // Only known property names are mapped to their tracked value. Any other name is
            // logged with a prefix rather than dropped.
            if (trackableEventNames.Contains(trackableEvent))
            {
                // Both Contains and GetProperty compare names case-sensitively, so a name that
                // differs only in case falls to the unknown-event branch.
                var evtValue = typeof(TrackingEvents).GetProperty(trackableEvent).GetValue(null) as string;
                crashReporter.LogEvent(evtValue);
            }
            else
            {
                var evt = "Unknown Event from Ember: " + trackableEvent;
                crashReporter.LogEvent(evt);
            }
            // Both branches end here, so the result is true whether or not the name was known.
            return await Task.FromResult(true);
        }
    }
}
