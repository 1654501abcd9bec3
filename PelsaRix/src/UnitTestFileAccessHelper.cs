/*
 * Backs IFileAccessHelper with plain System.IO calls. ExtractResource copies a bundled file into
 * the local directory once and returns the local path. The listing methods return bare file names,
 * and the path helpers create their directory before returning.
 */
using PelsaRix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelsaRix
{
    /// <summary>
    /// Local files live under a fixed temp directory. The bundle path is ".", so bundled lookups
    /// resolve relative to the current directory.
    /// </summary>
    public class UnitTestFileAccessHelper : IFileAccessHelper
    {
        private string _externalFilePath = "/tmp/pelsarix";
        private string _bundleFilePath = ".";

        public string ExtractResource(string resourceName)
        {
            var toPath = GetLocalPath(resourceName);

            // A local copy that already exists is kept and never overwritten, so a changed bundled
            // file is not picked up until DeleteFile removes the old copy.
            if (!File.Exists(toPath))
            {
                try
                {
                    File.Copy(Path.Combine(_bundleFilePath, resourceName), toPath);
                }
                catch (Exception e)
                {
                    Console.WriteLine("File copy error: {0}", e.Message);
                    // On any copy failure the message goes to the console and null is returned, so
                    // callers must check for null.
                    return null;
                }
            }

            return toPath;
        }

        public IEnumerable<string> GetBundledFilesByExtension(string fileExtension)
        {
            // The extension is passed without its dot. For example, "json" becomes the pattern
            // "*.json", and "./a.json" is returned as "a.json".
            return Directory.GetFiles(_bundleFilePath, "*." + fileExtension).Select(f => Path.GetFileName(f));
        }

        public IEnumerable<string> GetExternalFilesByExtension(string fileExtension)
        {
            return Directory.GetFiles(_externalFilePath, "*." + fileExtension).Select(f => Path.GetFileName(f));
        }

        public string GetLocalPath(string filename = null)
        {
            // The directory is created on every call, so ExtractResource and DeleteFile always get
            // a path whose directory exists, even on a first run.
            Directory.CreateDirectory(_externalFilePath);

            if (filename == null)
            {
                return _externalFilePath;
            }
            else
            {
                return Path.Combine(_externalFilePath, filename);
            }
        }

        public string GetBundledPath(string filename = null)
        {
            // With the bundle path "." this call has no effect, because the current directory
            // already exists.
            Directory.CreateDirectory(_bundleFilePath);

            if (filename == null)
            {
                return _bundleFilePath;
            }
            else
            {
                return Path.Combine(_bundleFilePath, filename);
            }
        }

        public void DeleteFile(string file)
        {
            // File.Delete does not throw when the file is missing, so deleting twice is harmless.
            File.Delete(GetLocalPath(file));
        }
    }
}
