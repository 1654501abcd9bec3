/*
 * Exposes the app's semantic version and build number as strings.
 */
namespace PelsaRix {
    public interface IAppVersion
    {
        string SemanticVersion { get; }
        string BuildNumber { get; }
    }
}
