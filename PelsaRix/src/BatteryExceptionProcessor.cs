using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class BatteryExceptionProcessor
    {
        private readonly AppStateHolder appStateHolder;
        private readonly IBatteryExceptionRepository batteryExceptionRepo;
        private readonly ILocalExceptionRepository localExceptionRepo;
        private readonly string requestingOrganizationId;

        /// <summary>
        /// The organisation id is fixed when the object is built, so later calls compare it with
        /// the app's current selection.
        /// </summary>
        public BatteryExceptionProcessor(AppStateHolder appStateHolder,
            IBatteryExceptionRepository batteryExceptionRepo, ILocalExceptionRepository localExceptionRepo, string requestingOrganizationId)
        {
            this.requestingOrganizationId = requestingOrganizationId;
            this.localExceptionRepo = localExceptionRepo;
            this.batteryExceptionRepo = batteryExceptionRepo;
            this.appStateHolder = appStateHolder;
        }

        /// <summary>
        /// Turns readings into exception records, one reading type at a time. Closed exceptions
        /// carry ResolvedAt; an exception still open after the last reading is returned with
        /// ResolvedAt null. Returns an empty list if the organisation changed.
        /// </summary>
        public async Task<IEnumerable<LocalException>> GenerateLocalExceptionsForTracker(
            BatteryTracker mon, IEnumerable<BatteryReading> readings,
            BatteryTrackerConfiguration trackerConfig)
        {
            // Be sure to NOT generate data for an outdated organization!
            if (requestingOrganizationId != appStateHolder.LatestOrganizationId)
            {
                Console.WriteLine($"OrgID Changed from {requestingOrganizationId}" +
                    $" to {appStateHolder.LatestOrganizationId} while generating exceptions");
                return new List<LocalException>();
            }

            var newExceptions = new List<LocalException>();

            var groups = readings.GroupBy(r => r.ReadingType);
            foreach (var grp in groups)
            {
                BatteryExceptionBehavior behavior;
                try
                {
                    // Reading types without a behavior throw NotImplementedException and are
                    // skipped, so one unknown type does not stop the others.
                    behavior = BatteryExceptionBehavior.BehaviorForType(grp.Key);
                }
                catch (NotImplementedException ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    continue;
                }

                var localException = await localExceptionRepo.GetAppendableExceptionForType(grp.Key, mon.BatteryId);
                var serverException = await batteryExceptionRepo.GetAppendableExceptionForType(grp.Key, mon.BatteryId);

                IBatteryException appendableException;
                // When both local and server copies are open, continue the one seen most recently.
                // With equal times, the server copy wins.
                if (localException != null && serverException != null)
                {
                    appendableException = localException.LastObservedAt > serverException.LastObservedAt
                        ? localException : (IBatteryException)serverException;
                }
                else if (localException != null)
                {
                    appendableException = localException;
                }
                else if (serverException != null)
                {
                    appendableException = serverException;
                }
                else
                {
                    appendableException = null;
                }

                // Work chronologically through readings, appending until exceptions are fully in scope
                foreach (var reading in grp)
                {
                    // assess the reading
                    var assessment = behavior.ReadingIsSafe(reading, trackerConfig);
                    var isSafe = assessment.Item1;

                    // Each step makes a new LocalException with the same Id, so the saved record
                    // replaces the open one instead of adding a duplicate.
                    if (appendableException != null)
                    {
                        // New IBatteryException which updates the LastObservedAt and state of the appendableException
                        appendableException = new LocalException
                        {
                            Id = appendableException.Id,
                            StartedAt = appendableException.StartedAt,
                            LastObservedAt = reading.TakenAt,
                            BatteryId = reading.BatteryId,
                            FirstValue = appendableException.FirstValue,
                            ExceptionType = appendableException.ExceptionType,
                            State = behavior.UpdatedStateForReading(appendableException, reading, isSafe)
                        };
                    }

                    // If reading is safe and there is no current exception, skip
                    // If there is an exception, update it
                    // If there is no current exception and reading was unsafe, add one
                    else
                    {
                        var type = assessment.Item2;

                        // Skip if there's no current exception, and reading is safe
                        if (isSafe)
                            continue;

                        if (reading.BatteryId == null)
                            Console.WriteLine("Battery ID was null on the reading");
                            
                        appendableException = new LocalException
                        {
                            Id = Guid.NewGuid().ToString(),
                            StartedAt = reading.TakenAt,
                            LastObservedAt = reading.TakenAt,
                            BatteryId = reading.BatteryId,
                            FirstValue = reading.Value,
                            ExceptionType = type,
                            State = behavior.InitialStateFor(type)
                        };
                    }

                    // If the new state of the current exception is resolved, garbage, or occurred, then this round in the
                    // cycle is complete, and we can add an immutable model to the list to be saved to the database.
                    // Otherwise, the current exception state is still open (potentially, anyways), so we don't
                    // add it to the list, which may result in it being updated again in the future, or discarded
                    // if we use up all of the readings.
                    if (appendableException.State == BatteryExceptionState.Resolved
                        || appendableException.State == BatteryExceptionState.Garbage
                        || appendableException.State == BatteryExceptionState.Occurred)
                    {
                        // Null ids are only logged; the record is still emitted.
                        if (mon.BatteryId == null)
                            Console.WriteLine("Battery ID was null on an exception 1");
                        // Add it to the finished list
                        var finishedException = new LocalException
                        {
                            BatteryId = appendableException.BatteryId,
                            ExceptionType = appendableException.ExceptionType,
                            FirstValue = appendableException.FirstValue,
                            Id = appendableException.Id,
                            LastObservedAt = appendableException.LastObservedAt,
                            ResolvedAt = reading.TakenAt,
                            StartedAt = appendableException.StartedAt,
                            State = appendableException.State
                        };

                        newExceptions.Add(finishedException);
                        // Clearing this lets a later unsafe reading in the same group start a new
                        // exception.
                        appendableException = null;
                    }
                }

                if (appendableException != null)
                {
                    if (mon.BatteryId == null)
                        Console.WriteLine("Battery ID was null on the exception 2");
                    // We got through all of the readings, so add it to the list 
                    var finishedException = new LocalException
                    {
                        BatteryId = appendableException.BatteryId,
                        ExceptionType = appendableException.ExceptionType,
                        FirstValue = appendableException.FirstValue,
                        Id = appendableException.Id,
                        LastObservedAt = appendableException.LastObservedAt,
                        ResolvedAt = null,
                        StartedAt = appendableException.StartedAt,
                        State = appendableException.State
                    };

                    newExceptions.Add(finishedException);
                }
            }

            Console.WriteLine($"Generated {newExceptions.Count()} local exceptions.");
            return newExceptions;
        }
    }
}
