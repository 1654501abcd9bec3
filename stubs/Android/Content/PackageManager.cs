// Stands in for Android.Content.PM.PackageManager and PackageInfo of the Xamarin.Android bindings:
// the installed package is described by the app's AndroidManifest.xml, read from the app base
// directory (the app project copies PelsaRix/Properties/AndroidManifest.xml there) or else
// found as PelsaRix/Properties/AndroidManifest.xml in a folder above it.
using System;
using System.IO;
using System.Xml.Linq;

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        readonly Lazy<AndroidManifest> manifest = new Lazy<AndroidManifest>(AndroidManifest.Load);

        internal AndroidManifest Manifest => manifest.Value;

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Manifest.PackageName)
            {
                throw new NameNotFoundException(packageName);
            }
            // flags is ignored here. Android fills in activities, receivers, services or meta-data
            // when asked; this stub sets only the name and version fields.
            return new PackageInfo
            {
                PackageName = Manifest.PackageName,
                VersionName = Manifest.VersionName,
                VersionCode = Manifest.VersionCode,
            };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }

        public string VersionName { get; set; }

        public int VersionCode { get; set; }
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1,
        Receivers = 2,
        Services = 4,
        MetaData = 128,
    }

    sealed class AndroidManifest
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public string PackageName { get; private set; }

        public string VersionName { get; private set; }

        public int VersionCode { get; private set; }

        public static AndroidManifest Load()
        {
            var root = XDocument.Load(Find()).Root;
            return new AndroidManifest
            {
                PackageName = (string)root.Attribute("package"),
                VersionName = (string)root.Attribute(AndroidNs + "versionName"),
                VersionCode = (int?)root.Attribute(AndroidNs + "versionCode") ?? 0,
            };
        }

        static string Find()
        {
            var copied = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            if (File.Exists(copied))
            {
                return copied;
            }
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var inSources = Path.Combine(dir.FullName, "PelsaRix", "Properties", "AndroidManifest.xml");
                if (File.Exists(inSources))
                {
                    return inSources;
                }
            }
            throw new FileNotFoundException("AndroidManifest.xml is neither in the app base directory nor in PelsaRix/Properties above it.", copied);
        }
    }
}
