/*
 * Runs a batch of tracker commands as one unit of work and publishes each command paired with its
 * response. GetUpdatedState builds the state only when none exists, asking the supplied function
 * for commands that suit the tracker's last known firmware version. Any existing state is returned
 * unchanged. ProcessWork then sends the commands in order through the transact function and pushes
 * each result onto Results.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using SemVer = Dalrador.SemVer;

namespace PelsaRix
{
    public class CommandPassthroughState
    {
        /// <summary>
        /// Holds the enumerable exactly as supplied and does not copy it, so it is enumerated again
        /// on every ProcessWork run.
        /// </summary>
        public IEnumerable<BatteryTrackerCommand> CommandsToSend;
        public CommandPassthroughState(IEnumerable<BatteryTrackerCommand> commands)
        {
            CommandsToSend = commands;
        }
    }

    public class CommandPassthrough : IWorkDefinition<Tuple<BatteryTrackerCommand, Response>, CommandPassthroughState>
    {
        private Func<SemVer.SemanticVersion, IEnumerable<BatteryTrackerCommand>> GetCommandsToTransact;
        private readonly BatteryTrackerCommandFactory commandFactory;
        private Subject<Tuple<BatteryTrackerCommand, Response>> ResultsSubject = new Subject<Tuple<BatteryTrackerCommand, Response>>();

        public CommandPassthrough(BatteryTrackerCommandFactory commandFactory, Func<SemVer.SemanticVersion, IEnumerable<BatteryTrackerCommand>> getCommandsToSend)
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

        public IObservable<Tuple<BatteryTrackerCommand, Response>> Results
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
                return WorkType.COMMAND_PASSTHROUGH;
            }
        }

        public IObservable<WorkStatus> StatusChanges
        {
            get
            {
                // Each read creates a new, unshared subject, so subscribers never receive a status
                // from this work.
                return new Subject<WorkStatus>();
            }
        }

        public async Task<CommandPassthroughState> GetUpdatedState(CommandPassthroughState currentState, BatteryTrackerBLE tracker)
        {
            if (currentState == null)
            {
                // The version is read from the tracker only here, when the state is first created;
                // later runs keep the same command list.
                return new CommandPassthroughState(GetCommandsToTransact.Invoke(tracker.LastFirmwareVersion));
            }
            return currentState;
        }

        public async Task ProcessWork(CommandPassthroughState state, BatteryTrackerBLE tracker, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            // Each send is awaited before the next one starts, so responses arrive in command
            // order. If transact throws, the loop ends and the remaining commands are neither sent
            // nor published.
            foreach (var cmd in state.CommandsToSend) {
                Response response = await transact(cmd, cancellationToken);
                ResultsSubject.OnNext(Tuple.Create(cmd, response));
            }
        }
    }
}
