/*
 * Sets a tracker's real-time clock in two passes over one persisted state. The first ProcessWork
 * call sends an RTC update command that also disconnects, remembering the time it set. A later
 * call with the same state checks the tracker's latest advertisement and then either emits the
 * tracker and completes Results, or fails them when the clock still slips past the threshold.
 */
using System;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// State that is persisted between work instance, so we can save/resume work if necessary without
    /// losing track of how many units were completed.
    /// </summary>
    public class UpdateRealtimeClockState
    {
        public bool DidUpdateRTC = false;
        public int CompletedUnits = 0;
        public DateTime SetTime;
    }

    public class UpdateRealtimeClock : IWorkDefinition<BatteryTrackerBLE, UpdateRealtimeClockState>
    {
        public BatteryTrackerCommandFactory CommandFactory { get; private set; }
        public WorkType Type { get { return WorkType.UPDATE_RTC; } }
        public IObservable<WorkStatus> StatusChanges => statusChangesSubject.AsObservable();
        public IObservable<BatteryTrackerBLE> Results => resultsSubject;

        public Subject<BatteryTrackerBLE> resultsSubject = new Subject<BatteryTrackerBLE>();
        Subject<WorkStatus> statusChangesSubject = new Subject<WorkStatus>();

        public UpdateRealtimeClock(BatteryTrackerCommandFactory commandFactory)
        {
            CommandFactory = commandFactory;
        }

        public Task<UpdateRealtimeClockState> GetUpdatedState(UpdateRealtimeClockState currentState, BatteryTrackerBLE tracker)
        {
            // No state yet, so create a new one
            if (currentState == null)
            {
                return Task.FromResult(new UpdateRealtimeClockState());
            }
            return Task.FromResult(currentState);
        }

        public async Task ProcessWork(UpdateRealtimeClockState state, BatteryTrackerBLE tracker, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            if(!state.DidUpdateRTC)
            {
                // The flag is set before the transaction, so even if the transaction fails or
                // throws, the next pass with this state checks the clock instead of sending the
                // command again.
                state.DidUpdateRTC = true; //mark set
                var command = CommandFactory.UpdateRtcWithDisconnect();
                state.SetTime = command.SetTime;
				var response = await transact(command, cancellationToken);
                // The response is only logged; success is judged by the advertised time on the
                // next pass.
                System.Console.WriteLine($"Update RTC transaction result successful: {response.WasSuccessful}");
            }
            else
            {
                var actualCurrentTime = tracker.LastAdvertisement.CurrentTime;
                // Duration makes the gap unsigned: an advertised 12:10 or 11:50 against a receipt
                // time of 12:00 both give ten minutes, which is then compared with the build-time
                // threshold.
                var isTimeSlipped = (actualCurrentTime.Subtract(tracker.LastAdvertisement.ReceivedAt))
                                    .Duration() > BuildTimeConstants.RTCUpdateThreshold;

                var resultMessage = $"Tracker {tracker.BroadcastSerialNumber} finished RTC Update. Advertised: {actualCurrentTime}(UTC). Set Time: {state.SetTime}(UTC). Expected time: {tracker.LastAdvertisement.ReceivedAt}(UTC)";
                Console.WriteLine(resultMessage);

                if (isTimeSlipped)
                {
                    // Results gets the detailed message as an error, while the thrown exception
                    // carries the short one; either way the subject ends.
                    resultsSubject.OnError(new WorkCannotContinueException($"Device time not correct after RTC Update. {resultMessage}"));
                    throw new WorkCannotContinueException($"Device time not correct after RTC Update.");
                }
                else
                {
                    resultsSubject.OnNext(tracker);
                    // Completing after one tracker means later emissions on this instance's
                    // Results are not delivered.
                    resultsSubject.OnCompleted();
                }
            }
        }
    }
}
