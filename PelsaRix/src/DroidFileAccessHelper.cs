/*
 * Maps file names into the app's personal folder and copies a bundled Android asset there on first
 * use, so callers always get an ordinary file path. Bundled files are listed from the "firmware"
 * asset folder and external files from the personal folder. Delete logs failures rather than
 * throwing. Bundled paths are not supported here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelsaRix
{
    public class DroidFileAccessHelper : IFileAccessHelper
    {
        public string ExtractResource(string resourceName)
        {
            var filename = GetLocalPath(resourceName);

            //  Extract to filepath from Android assets if doesn't exist
            if (!File.Exists(filename))
            {
                // The asset subfolder is chosen from the resource name, so a name containing "demo"
                // is read from the assets root and every other name from "firmware/".
                var assetFolder = resourceName.Contains("demo") ? "" : "firmware/";

                // The using blocks close both the asset stream and the file stream, even when the
                // copy throws.
                using (var br = new BinaryReader(Android.App.Application.Context.Assets.Open(assetFolder + resourceName)))
                using (var bw = new BinaryWriter(new FileStream(filename, FileMode.Create)))
                {
                    byte[] buffer = new byte[2048];
                    int length = 0;

                    // The copy reads in 2048-byte chunks until Read returns 0 at the end of the
                    // asset; the last chunk can be shorter than the buffer.
                    while ((length = br.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        bw.Write(buffer, 0, length);
                    }
                }
            }

            return filename;
        }

        public string GetLocalPath(string filename = null)
        {
            var myDocuments = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            // With no name, the folder itself is returned, which is what the external-file listing
            // relies on.
            if (filename == null)
            {
                return myDocuments;
            }

            return Path.Combine(myDocuments, filename);
        }

        public string GetBundledPath(string filename = null)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<string> GetBundledFilesByExtension(string extension)
        {
            // Unlike ExtractResource, this looks only in firmware/, so assets at the root are not
            // listed. The extension match is ordinal and case-sensitive.
            return Android.App.Application.Context.Assets.List("firmware")
                               .Where((string filename) => filename.EndsWith(extension, StringComparison.Ordinal))
                               .Select(Path.GetFileName);
        }

        public IEnumerable<string> GetExternalFilesByExtension(string fileExtension)
        {
            // The extension is passed without a dot, and only the folder's top level is searched.
            return Directory.GetFiles(GetLocalPath(null), "*." + fileExtension)
                .Select(Path.GetFileName);
        }

        public void DeleteFile(string file)
        {
            var path = GetLocalPath(file);
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR: Failed to delete file {0} at location {1}. Message: {2}", file, path, ex.Message);
                }
            }
        }
    }
}
