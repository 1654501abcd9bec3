/*
 * Two due categories; Overdue is zero, the default value.
 */
namespace PelsaRix {
    public enum DueType {
        Overdue,
        DueToday
    }
}
