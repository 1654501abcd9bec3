/*
 * Sends a list of UART commands to the tracker, wrapping each one in a diagnostic passthrough
 * command from the factory. It publishes each UART command together with the response cast to
 * DiagnosticPassthroughResponse. The state is a queue filled once from the supplier when
 * GetUpdatedState finds no state; later calls return the same state. ProcessWork removes commands
 * from the queue as it sends them, so a run that stops on an exception leaves only the unsent
 * commands for a later run that uses the same state.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class DiagPassthroughState
    {
        public Queue<UartCommand> CommandsToSend;
        public DiagPassthroughState(IEnumerable<UartCommand> commands)
        {
            // Copying into a queue enumerates the supplier's result once. Draining the queue is
            // what records progress.
            CommandsToSend = new Queue<UartCommand>(commands);
        }
    }

    public class DiagPassthrough : IWorkDefinition<Tuple<UartCommand, DiagnosticPassthroughResponse>, DiagPassthroughState>
    {
        private Func<IEnumerable<UartCommand>> GetCommandsToTransact;
        private readonly BatteryTrackerCommandFactory commandFactory;
        private Subject<Tuple<UartCommand, DiagnosticPassthroughResponse>> ResultsSubject = new Subject<Tuple<UartCommand, DiagnosticPassthroughResponse>>();
        /// <summary>
        /// Nothing in this class pushes a value onto this subject.
        /// </summary>
        private Subject<WorkStatus> statusSubject = new Subject<WorkStatus>();

        public DiagPassthrough(BatteryTrackerCommandFactory commandFactory, Func<IEnumerable<UartCommand>> getCommandsToSend)
        {
            this.commandFactory = commandFactory;
            GetCommandsToTransact = getCommandsToSend;
        }

        public BatteryTrackerCommandFactory CommandFactory
        {
            get
            {
                return commandFactory;
            }
        }

        public IObservable<Tuple<UartCommand, DiagnosticPassthroughResponse>> Results
        {
            get
            {
                return ResultsSubject;
            }
        }

        public WorkType Type
        {
            get
            {
                return WorkType.DIAGNOSTIC_PASSTHROUGH;
            }
        }

        public IObservable<WorkStatus> StatusChanges
        {
            get
            {
                return statusSubject;
            }
        }

        public async Task<DiagPassthroughState> GetUpdatedState(DiagPassthroughState currentState, BatteryTrackerBLE tracker)
        {
            if (currentState == null)
            {
                return new DiagPassthroughState(GetCommandsToTransact.Invoke());
            }
            return currentState;
        }

        public async Task ProcessWork(DiagPassthroughState state, BatteryTrackerBLE tracker, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            while (state.CommandsToSend.Count > 0) {
                // The command is removed before it is sent, so a command whose transact call
                // throws is not sent again by a later run.
                var uartCmd = state.CommandsToSend.Dequeue();
                var cmd = commandFactory.DiagnosticPassthrough(uartCmd);
                Response response = null;

                response = await transact(cmd, cancellationToken);

                // The as cast gives null when the response is another Response type, and
                // subscribers then receive a null second item.
                ResultsSubject.OnNext(Tuple.Create(uartCmd, response as DiagnosticPassthroughResponse));
            }
        }
    }
}
