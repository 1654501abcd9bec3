/*
 * Eight work kinds, numbered 0 to 7 in listed order.
 */
namespace PelsaRix {
    public enum WorkType {
        POLL_LATEST_VALUES,
        INSTALL_TRACKER,
        READ_EVENT_LOG,
        UPDATE_RTC,
        CONFIGURE,
        UPDATE_FIRMWARE,
        COMMAND_PASSTHROUGH,
        DIAGNOSTIC_PASSTHROUGH
    }
}
