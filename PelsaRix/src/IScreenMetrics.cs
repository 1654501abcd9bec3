/*
 * Reports the status bar height as an int.
 */
namespace PelsaRix {
    public interface IScreenMetrics
    {
        int StatusBarHeight();
    }
}
