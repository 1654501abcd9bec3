// Stands in for Android.Content.Res.AssetManager of the Xamarin.Android bindings: the APK's assets
// are the files under Path.Combine(AppContext.BaseDirectory, "assets") (the app project copies
// PelsaRix/assets there).
using System;
using System.IO;
using System.Linq;

namespace Android.Content.Res
{
    public sealed class AssetManager : Java.Lang.Object
    {
        static string Root => Path.Combine(AppContext.BaseDirectory, "assets");

        /// <summary>
        /// A missing asset throws FileNotFoundException, as on a device.
        /// </summary>
        public Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(Root, fileName));
        }

        /// <summary>
        /// The names (not paths) of the files and folders in an asset folder; empty when the folder
        /// does not exist.
        /// </summary>
        public string[] List(string path)
        {
            var folder = Path.Combine(Root, path);
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return Directory.EnumerateFileSystemEntries(folder)
                .Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
