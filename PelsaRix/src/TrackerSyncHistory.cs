/*
 * Records when each tracker serial last finished a sync and publishes the serials synced within
 * the past day. HandleSyncCompleted stamps the time and pings a subject. Each subscription to
 * RecentlySyncedTrackers merges that subject with its own five-minute timer, prunes stale entries
 * on every signal, then emits the remaining keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PelsaRix
{
    /// <summary>
    /// Stores a history of recently-synced trackers.
    /// </summary>
    public class TrackerSyncHistory
    {
        ConcurrentDictionary<string, DateTime> syncCompletedEvents = new ConcurrentDictionary<string, DateTime>();

        Subject<Unit> listUpdatedSubject = new Subject<Unit>();

        public TrackerSyncHistory()
        {
            
        }

        /// <summary>
        /// Indicate that a given tracker has just finished a sync.
        /// </summary>
        public void HandleSyncCompleted(string trackerSerial)
        {
            // Both the add and the update branch stamp the current time, so a repeat sync renews
            // the entry's age.
            syncCompletedEvents.AddOrUpdate(trackerSerial, (serial) => DateTime.Now, (serial, existingTime) => DateTime.Now);
            listUpdatedSubject.OnNext(Unit.Default);
        }

        public IObservable<IList<string>> RecentlySyncedTrackers()
        {
            // The timer fires at once on subscribe, so a new subscriber sees syncs recorded before
            // it subscribed. The periodic tick lets entries expire with no new sync: a sync at
            // 10:00 drops out at the first tick or sync after 10:00 the next day.
            return Observable.Timer(TimeSpan.FromSeconds(0), TimeSpan.FromMinutes(5)).ToUnit()
                .Merge(listUpdatedSubject)
                .Do(_ =>
                {
                    // Clean out any records that are older than one day
                    var oldestRecordToKeep = DateTime.Now.AddHours(-24);
                    foreach (var record in syncCompletedEvents.Where(e => e.Value.CompareTo(oldestRecordToKeep) < 0))
                    {
                        syncCompletedEvents.TryRemove(record.Key, out DateTime _);
                    }
                })
                .Select(_ => syncCompletedEvents.Keys.ToList());
        }
    }
}
