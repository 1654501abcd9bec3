/*
 * Reads unread entries from a battery tracker's event log over BLE and feeds them to a readings
 * processor, reporting progress through two observables. GetUpdatedState refreshes the tracker and
 * configuration before ProcessWork runs. ProcessWork reads the device's current event index,
 * derives the unread range from LastSeenExceptionIndex, may force an RTC update, then requests
 * readings in batches through the supplied transact callback. Once the read loop ends, normally or
 * by exception, the buffer is completed and the tracker is saved, queued for sync and given a sync
 * event, unless the organization changed or the processor faulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Threading;

namespace PelsaRix
{
	/// <summary>
	/// Progress carried between runs of the work item. ProcessWork reads TrackerConfig without a
	/// null check, so the state must come from GetUpdatedState.
	/// </summary>
	public class ReadEventLogState
	{
		public int CompletedUnits;
		public BatteryTrackerConfiguration TrackerConfig;
	}

	/// <summary>
	/// One progress report on Results. ReachedSyncEventLimit is true only on the report sent when
	/// the loop stops at the configured limit.
	/// </summary>
	public class ReadEventLogStatus
	{
		public bool ReachedSyncEventLimit;

		public int CompletedUnits;

		public ReadEventLogStatus (bool reachedSyncEventLimit, int completedUnits)
		{
			ReachedSyncEventLimit = reachedSyncEventLimit;
			CompletedUnits = completedUnits;
		}
	}

	public class ReadEventLog : IWorkDefinition<ReadEventLogStatus, ReadEventLogState>
	{
		private readonly BatteryTrackerConfigurationRepository batteryTrackerConfigurationRepo;
		private readonly OrgModelRepositories orgModelRepos;
		/// <summary>
		/// Not readonly because GetUpdatedState replaces it with the stored row. Loop progress is
		/// written onto this instance and persisted in the finally block.
		/// </summary>
		private BatteryTracker tracker;
		private readonly OrgSyncRepository orgSyncRepo;
		private readonly BatteryReadingProcessorFactory batteryReadingProcessorFactory;

		/// <summary>
		/// Results returns this subject as it is, while StatusChanges wraps its subject with
		/// AsObservable so subscribers cannot push values.
		/// </summary>
		public Subject<ReadEventLogStatus> resultsSubject = new Subject<ReadEventLogStatus>();
		private Subject<WorkStatus> statusChangesSubject = new Subject<WorkStatus>();

		public BatteryTrackerCommandFactory CommandFactory { get; private set; }

		public static readonly string ReadingEventsText = "Reading Events";

		public ReadEventLog (
            BatteryTracker tracker,
            BatteryTrackerCommandFactory commandFactory,
            BatteryTrackerConfigurationRepository batteryTrackerConfigurationRepo,
			OrgModelRepositories orgModelRepos,
			AppStateHolder appStateHolder,
			OrgSyncRepository orgSyncRepo,
			BatteryReadingProcessorFactory batteryReadingProcessorFactory
        )
		{
			this.tracker = tracker;
			this.orgModelRepos = orgModelRepos;
			this.batteryTrackerConfigurationRepo = batteryTrackerConfigurationRepo;
			this.CommandFactory = commandFactory;
			this.appStateHolder = appStateHolder;
			this.orgSyncRepo = orgSyncRepo;
			// Captured at construction so the finally block can detect an organization switch
			// during a long read and drop the results.
			this.requestingOrganizationId = appStateHolder.LatestOrganizationId;
			this.batteryReadingProcessorFactory = batteryReadingProcessorFactory;
		}

		public WorkType Type {
			get {
				return WorkType.READ_EVENT_LOG;
			}
		}

		public IObservable<ReadEventLogStatus> Results {
			get {
				return resultsSubject;
			}
		}

		public IObservable<WorkStatus> StatusChanges {
			get {
				return statusChangesSubject.AsObservable ();
			}
		}

		private string requestingOrganizationId { get; }

		private AppStateHolder appStateHolder { get; }

		/// <summary>
		/// Reloads the tracker row and the latest tracker configuration on every call, so work
		/// that ran on the tracker since this was queued (a firmware update) is not overwritten,
		/// and SyncEventLimit reflects the newest stored config even when state is reused.
		/// </summary>
		public async Task<ReadEventLogState> GetUpdatedState (ReadEventLogState currentState, BatteryTrackerBLE trackerBle)
		{
			if (currentState == null)
			{
				currentState = new ReadEventLogState ();
			}
			tracker = await orgModelRepos.BatteryTrackerRepository.FindById (tracker.Id) ?? tracker;
			currentState.TrackerConfig = await batteryTrackerConfigurationRepo.FindLatest ();

			return currentState;
		}

		public async Task ProcessWork (ReadEventLogState state, BatteryTrackerBLE trackerBle, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
		{
			// Syncing requires an assigned configuration; this is checked before any device
			// command is sent.
			if (tracker.BatteryTrackerConfigurationId == null)
			{
				throw new AttemptedSyncWithoutConfigException ();
			}

			// The preparing stage reports 0, 1 and 2 of 2 units as the steps before the read loop
			// complete.
			statusChangesSubject.OnNext (new WorkStatus (Type, "Preparing Device", 0, 2));

			// The latest-values response supplies the device's current event index, the upper end
			// of the unread range.
			var latestResponse = (await transact (CommandFactory.ReadLatest (trackerBle.LastFirmwareVersion), cancellationToken)) as ReadLatestResponse;
			if (!latestResponse.WasSuccessful)
			{
				throw new WorkCannotContinueException ("Failed to read LatestSensorValues. Cannot continue to sync");
			}

			var currentLogIndex = latestResponse.CurrentEventIndex;

			var eventLogInfo = ReadEventLogHelper.GetReadEventLogInfo (currentLogIndex, tracker.LastSeenExceptionIndex);
			var startIdx = eventLogInfo.StartIndex;
			var numEventsToRead = eventLogInfo.NumEventsToRead;

			// With nothing unread, only a sync event is recorded; the tracker row is not saved on
			// this path.
			if (numEventsToRead == 0)
			{
				Console.WriteLine ("There are no unread events on device " + trackerBle.BroadcastSerialNumber + ". Exiting ReadEventLog.");
				await orgModelRepos.MaintenanceEventRepository.CreateSyncEvent (tracker.BatteryId);
				return;
			}

			// The RTC check and its throw come before the try block, so on that path the finally
			// block does not run and nothing is persisted.
			Console.WriteLine ($"Starting to read event log for battery tracker with LastSeenExceptionIndex {tracker.LastSeenExceptionIndex} and CurrentEventIndex {currentLogIndex}. Reading {numEventsToRead} readings...");

			// Check RTC
			var timeSlippage = (trackerBle.LastAdvertisement.CurrentTime - trackerBle.LastAdvertisement.ReceivedAt).Duration();
            // Slippage is the absolute gap between device clock and receive time, so a clock that
            // is ahead or behind both trigger the update. The RTC update command disconnects, so
            // the work ends here and stays queued: the log is read on the next connection.
            if (timeSlippage > BuildTimeConstants.RTCUpdateThreshold)
            {
                Console.WriteLine($"Cannot continue with ReadEventLog for {tracker.Serial}. RTC needs update. Time slippage is {timeSlippage.TotalMinutes} minutes");
                var updateRtc = CommandFactory.UpdateRtcWithDisconnect();
                await transact (updateRtc, cancellationToken);
                throw new NeedToDisconnectException ($"RTC of {tracker.Serial} updated. The tracker disconnects before its event log is read.");
            }

			statusChangesSubject.OnNext (new WorkStatus (Type, "Preparing Device", 1, 2));
			var timeEstimator = new TimeEstimator (numEventsToRead);

			statusChangesSubject.OnNext (new WorkStatus (Type, "Preparing Device", 2, 2));
			var readingsProcessor = batteryReadingProcessorFactory.GetReadingProcessor (tracker, requestingOrganizationId);
			// The read position starts at the first unread index and moves forward by each
			// response's size.
			ushort nextReadIdx = startIdx;
			int responsesWithZeroReadings = 0;
			try
			{
				while (numEventsToRead > 0)
				{
					cancellationToken.ThrowIfCancellationRequested ();
					// The limit is checked before each read, so CompletedUnits stops only after it
					// exceeds SyncEventLimit and can pass it by a whole response. The true report
					// here is sent once before breaking.
					if (state.CompletedUnits > state.TrackerConfig.SyncEventLimit)
					{
						Console.WriteLine ("Reached configured event sync limit");
						resultsSubject.OnNext (new ReadEventLogStatus (true, state.CompletedUnits));
						break;
					}
					Console.WriteLine ($"{tracker.Serial} Reading from EventLog Index {nextReadIdx}");
					// A false report goes out before every request, so subscribers see the count
					// reached so far.
					resultsSubject.OnNext (new ReadEventLogStatus (false, state.CompletedUnits));

					var readDataCmd = CommandFactory.ReadData (nextReadIdx);
					var response = (await transact (readDataCmd, cancellationToken)) as ReadDataResponse;
					if (response.WasSuccessful && response.Readings.Any ())
					{
						// A batch starting at 10 with 5 readings should end at index 14. A
						// mismatch is only logged, and the device's LastIndex is still trusted
						// below.
						if (nextReadIdx + response.Readings.Count() - 1 != response.LastIndex)
						{
							Console.Error.WriteLine ("Device response LastIndex is incorrect!!!!!!");
						}
						tracker.LastSeenExceptionIndex = response.LastIndex;
						Console.WriteLine ($"Read {response.Readings.Count ()} event log readings");
						foreach (var reading in response.Readings)
						{
							// Readings are pushed in order into the processor's dataflow buffer;
							// SendAsync waits if the buffer is not accepting yet.
							await readingsProcessor.InputBuffer.SendAsync (reading);
						}
						// Continuing from the device's LastIndex keeps the next request aligned
						// with what was actually returned. The ushort cast wraps an index of 65535
						// to 0.
						nextReadIdx = (ushort)(response.LastIndex + 1);
						numEventsToRead -= (ushort)response.Readings.Count ();
						state.CompletedUnits += response.Readings.Count ();
					}
					else if (response.WasSuccessful)
					{
						// A successful response with no readings is treated as consuming one
						// index, so the loop cannot request the same index forever.
						responsesWithZeroReadings++;
						tracker.LastSeenExceptionIndex = tracker.LastSeenExceptionIndex + 1;
						nextReadIdx++;
						numEventsToRead--;
						state.CompletedUnits++;
						Console.WriteLine ($"Response had no readings. Not sure why the device does this!!!");
					}
					else
					{
						// A failed read also skips one index and advances LastSeenExceptionIndex,
						// so that entry is not requested again on a later sync.
						Console.WriteLine ($"ReadEventLog - Response was not successful.");
						nextReadIdx++;
						numEventsToRead--;
						tracker.LastSeenExceptionIndex = tracker.LastSeenExceptionIndex + 1;
						state.CompletedUnits++;
					}

					// Total units are recomputed each pass as completed plus remaining; 40 done
					// with 60 left reports 40/100.
					var status = new WorkStatus (Type, ReadingEventsText, state.CompletedUnits, state.CompletedUnits + numEventsToRead, timeEstimator.GetUpdatedEstimate (state.CompletedUnits));
					statusChangesSubject.OnNext (status);
				}
				Console.WriteLine ($"Finished reading event log");
			} catch (Exception ex)
			{
				Console.WriteLine ($"Read loop threw an exception! {ex.GetType()}");
				throw;
			} finally
			{
				// These statements run after completion, cancellation or a thrown error, so
				// progress made before a failure is still persisted when the checks below pass.
				Console.WriteLine ($"Read a total of {responsesWithZeroReadings} responses that contained zero readings.");
				Console.WriteLine ($"LastSeenExceptionIndex is now {tracker.LastSeenExceptionIndex}");
				// If the organization changed, the buffer is neither completed nor awaited and the
				// tracker is not saved, so readings gathered in this run are not committed.
				if (requestingOrganizationId == appStateHolder.LatestOrganizationId)
				{
					if (!readingsProcessor.ProcessorCompletion.IsFaulted)
					{
						Console.WriteLine ("Waiting for readings processor to finish storing and creating exceptions...");
						// Completing the buffer lets the processor drain the queued readings.
						// Awaiting its completion ensures they are stored before the tracker's new
						// index is saved.
						readingsProcessor.InputBuffer.Complete ();
						await readingsProcessor.ProcessorCompletion;
						Console.WriteLine ($"Readings processor completed it's work");

						// The tracker is written locally, queued for upload and given a sync
						// event, in that order, only after its readings are processed.
						tracker.LastReadTime = DateTime.UtcNow;
						await orgModelRepos.BatteryTrackerRepository.InsertOrReplace (tracker);
						await orgSyncRepo.QueueSaveModels (new List<BatteryTracker> () { tracker });
						await orgModelRepos.MaintenanceEventRepository.CreateSyncEvent (tracker.BatteryId);
						Console.WriteLine ("ReadEventLog work Complete!");
					} else
					{
						Console.WriteLine ("Event Log Readings Processor task faulted. Cannot process readings");
					}
				} else
				{
					Console.WriteLine ("The Organization ID changed during a Read Event Log work item. Ignoring existing data");
				}
			}
		}
	}
}
