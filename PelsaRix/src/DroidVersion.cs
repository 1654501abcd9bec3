/*
 * Reads the app's own package info once, at construction, and keeps its version fields as fixed
 * strings.
 */
using System.Globalization;
using Android.Content;

namespace PelsaRix
{
    /// <summary>
    /// The installed package's versionName and versionCode (AndroidManifest.xml).
    /// </summary>
    public class DroidVersion : IAppVersion
    {
        public DroidVersion(Context context)
        {
            var info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            SemanticVersion = info.VersionName;
            // Invariant culture keeps plain digits whatever the phone's locale.
            BuildNumber = info.VersionCode.ToString(CultureInfo.InvariantCulture);
        }

        public string SemanticVersion { get; }

        public string BuildNumber { get; }
    }
}
