/*
 * Single void call, GoToSettings.
 */
namespace PelsaRix {
    public interface ISettings {
        void GoToSettings();
    }
}
