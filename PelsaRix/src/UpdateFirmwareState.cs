/*
 * Holds the saved progress of a firmware update: the organisation and firmware file it was built
 * for, its bootloader commands, and whether the execute command has gone out. UpdateFirmwareResult
 * carries the resulting version string.
 */
using System.Collections.Generic;

namespace PelsaRix
{
    public class UpdateFirmwareState
    {
        public string FirmwareFile { get; set; }

        public string OrgId { get;  set; }

        public bool DidSendExecuteCommand { get;  set; }

        /// <summary>
        /// Required because should have a domain level obj instead of exposing list of bootloader commands
        /// </summary>
        public UpdateFirmwareState(string orgId, string firmwareFile, IList<BootloaderCommand> commands)
        {
            FirmwareFile = firmwareFile;
            OrgId = orgId;
            commandsToSend = commands;
            DidSendExecuteCommand = false;
        }

        public bool IsStale(string currentOrgId, string firmwareFile)
        {
            // True if either the organisation or the firmware file differs; both must match for
            // the state to count as current.
            return currentOrgId != OrgId || firmwareFile != FirmwareFile;
        }

        IList<BootloaderCommand> commandsToSend;
        public IEnumerable<BootloaderCommand> CommandsToSend => commandsToSend;
    }

    public class UpdateFirmwareResult
    {
        public string NewFirmwareVersion;
    }
}
