/*
 * Five exception states; Pending is zero, so an unset value reads Pending.
 */
namespace PelsaRix {
    public enum BatteryExceptionState {
        Pending,
        Ongoing,
        Resolved,
        Garbage,
        Occurred
    }
}
