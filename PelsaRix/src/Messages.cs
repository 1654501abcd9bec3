/*
 * Data carriers with no logic: a named call with its payload and callback string, its outcome, and
 * classes pairing a tracker with received bytes, a logged command, or a received command and its
 * expected reply.
 */
using System.Reactive.Subjects;
using System.Reactive.Linq;

using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

using Xamarin.Forms;

namespace PelsaRix
{
    /// <summary>
    /// As a struct it is copied on each assignment, so setting a property on a copy leaves the
    /// original unchanged.
    /// </summary>
    public struct Invocation
    {
        public string FuncName { get; set; }
        public string Payload { get; set; }
        public string Callback { get; set; }
    }

    public struct InvocationResult
    {
        public bool Success { get; set; }
        public object[] Results { get; set; }
    }

    public class ReceivedPacket
    {
        public BatteryTrackerBLE Raptor { get; set; }
        public byte[] Bytes { get; set; }
    }

    public class CommandLogEntry
    {
        public BatteryTrackerBLE Tracker { get; set; }
        public BatteryTrackerCommand Command { get; set; }
    }

    public class DeferredResponse
    {
        public BatteryTrackerBLE Tracker { get; set; }
        public BatteryTrackerCommand ReceivedCommand { get; set; }
        public BLEResponse ExpectedResponse { get; set; }
    }
}
