/*
 * Nine connection stages whose values rise from Disconnected at 0 to ReadyForCommunication at 8,
 * so numeric comparisons follow the listed order.
 */
using Xamarin.Forms;

namespace PelsaRix {
    public enum BatteryTrackerState {
        Disconnected,
        Discovered,
        Connecting,
        Connected,
        DiscoveringServices,
        FoundCommService,
        DiscoveringCharacteristics,
        FoundCharacteristics,
        ReadyForCommunication
    }
}
