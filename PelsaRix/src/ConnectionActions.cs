/*
 * Runs one tracker's whole session: it connects over BLE, runs the pending work through the work
 * manager and then disconnects, all while watching for the device dropping the link.
 * TrackerConnectAndDoWorkTask races the work task against the first disconnect event for that
 * serial. It marks the tracker unavailable on each failure except cancellation. The registration's
 * token and the caller's master token are combined into one linked token, which is used for both
 * connecting and working. Whatever the outcome, AskTrackerToDisconnect runs last: it sends a
 * disconnect command and then drops the connection from this side.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class ConnectionActions : IConnectionActions
    {
        private readonly AppStateHolder appStateHolder;
        private readonly IWorkManagerProcess workManager;
        private readonly IDeviceManager deviceManager;
        private readonly ScanningConditions scanningConditions;
        private readonly BatteryTrackerCommandFactory commandFactory;

        public ConnectionActions(AppStateHolder appStateHolder, IWorkManagerProcess workManager, IDeviceManager deviceManager, ScanningConditions scanningConditions, BatteryTrackerCommandFactory commandFactory)
        {
            this.commandFactory = commandFactory;
            this.scanningConditions = scanningConditions;
            this.deviceManager = deviceManager;
            this.workManager = workManager;
            this.appStateHolder = appStateHolder;
        }

        public virtual async Task TrackerConnectAndDoWorkTask(string serial, WorkRegistration<string> workRegistration, CancellationToken masterCancellationToken)
        {
            Console.WriteLine("Entered TrackerConnectAndDoWorkTask for " + serial);

            // Disposal of the registration happens after the finally block below, so it always
            // follows the disconnect attempt.
            using (workRegistration)
            {
                Console.WriteLine("Registered work for tracker for " + serial);

                BatteryTrackerBLE tracker = null;

                // This token is cancelled when either the registration's own source or the master
                // token is cancelled, and both ConnectToDoWork and the work task observe it.
                using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(workRegistration.CancellationTokenSource.Token,
                                                                                                masterCancellationToken);

                var combinedCancellationToken = combinedCancellationTokenSource.Token;

                try
                {
                    // This source is only used to stop the disconnect watcher when the work
                    // finishes first; in the disconnect path the watcher has already completed.
                    var disconnectedTaskCancellationTokenSource = new CancellationTokenSource();

                    //set up a task to wait for disconnect
                    //before connecting, because we don't want to miss the event, which
                    //might come quite quickly ifthere is an error
                    var disconnectedTask = deviceManager.DeviceDisconnectedStream
                                                        .Where((s) => s.Equals(serial))
                                                        .Take(1)
                                                        .ToTask(disconnectedTaskCancellationTokenSource.Token);

                    //connect to the tracker
                    tracker = await deviceManager.ConnectToDoWork(serial, combinedCancellationToken);

                    Console.WriteLine("Finished waiting for connect for " + serial);

                    //get the task that does the work to do
                    var workTask = workManager.DoAllWorkFor(tracker, combinedCancellationToken);

                    //wait for either the work to complete, or the device to disconnect
                    var winningTask = await Task.WhenAny(workTask, disconnectedTask);

                    Console.WriteLine("Do work task finished for " + serial);

                    //if the winner was the disconnect task, the device disconnected early and the worker task must be cancelled
                    if (winningTask == disconnectedTask)
                    {
                        Console.WriteLine($"Device disconnected while doing work {serial}. Canceling worker task now...");

                        // Cancelling the registration source also cancels the linked token given
                        // to the work. Awaiting workTask afterwards lets that work wind down, and
                        // if it ends with OperationCanceledException the catch below only logs it.
                        workRegistration.CancellationTokenSource.Cancel();

                        await deviceManager.SetTrackerUnavailable(serial);

                        Console.WriteLine($"Waiting for cancelled task to complete for {serial}...");

                        await workTask;

                        Console.WriteLine($"Worker task cancellation finished for {serial}.");
                    }
                    else
                    {
                        //otherwise we want to exit proper and tell the device to disconnect
                        disconnectedTaskCancellationTokenSource.Cancel();

                        //await workTask to propagate any exceptions that may have occurred
                        await workTask;
                    }
                }
                catch (ConnectionAttemptException noConnect)
                {
                    // Connection failures, timeouts, forced disconnects and unexpected exceptions
                    // all mark the tracker unavailable before the finally block runs.
                    Console.WriteLine($"Connection attempt {serial} failed. Cause: {noConnect.Cause}");

                    await deviceManager.SetTrackerUnavailable(serial);
                }
                catch (OperationCanceledException oce)
                {
                    // This clause comes before catch (Exception) and also matches
                    // TaskCanceledException. Cancelled work is therefore only logged, and the
                    // tracker's availability is left unchanged.
                    Console.WriteLine($"Worker task for {serial} threw OperationCanceledException - {oce.Message}");
                }
                catch (TimeoutException exception)
                {
                    Console.WriteLine($"Device communication timed out while doing work for {serial}. {exception.Message}");

                    await deviceManager.SetTrackerUnavailable(serial);
                }
                catch (NeedToDisconnectException exception)
                {
                    Console.WriteLine($"Device needed to disconnect to do work for {serial}. {exception.Message}");

                    await deviceManager.SetTrackerUnavailable(serial);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"NOT SURE WHAT TO DO WITH THIS EXCEPTION!! {serial}");
                    Console.Error.WriteLine(ex);

                    await deviceManager.SetTrackerUnavailable(serial);
                }

                finally
                {
                    // This runs on success and after every caught failure. tracker is still null
                    // when ConnectToDoWork threw, and in that case nothing is sent.
                    await AskTrackerToDisconnect(tracker);
                }
            }
        }

        private async Task AskTrackerToDisconnect(BatteryTrackerBLE tracker)
        {
            // The null check covers a failed connect. IsTrackerConnected skips a tracker whose
            // link is already gone, such as after the disconnect path.
            if (tracker != null && deviceManager.IsTrackerConnected(tracker))
            {
                try
                {
                    var disconnectCmd = commandFactory.Disconnect();
                    Console.WriteLine($"Sending disconnect command to device {tracker.BroadcastSerialNumber}");

                    // CancellationToken.None keeps the send independent of the linked and master
                    // tokens, which may already be cancelled at this point.
                    await tracker.SendCommand(disconnectCmd, CancellationToken.None);

                    Console.WriteLine($"Delaying after sending disconnect command to device {tracker.BroadcastSerialNumber}");

                    //give the device the opportunity to break the connection before disconnecting from our end.
                    await Task.Delay(500);

                    Console.WriteLine($"Finished delaying after sending disconnect command to device {tracker.BroadcastSerialNumber}");


                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error occurred while sending disconnect command to tracker: {e}");
                }

                // This step has its own try block, so a failed disconnect command still leads to
                // dropping the connection from this side; errors from either step are only logged.
                try
                {
                    await deviceManager.Disconnect(tracker);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error occured while disconnecting from device: {e}");
                }
            }
        }
    }

}
