/*
 * File helper contract returning paths as strings. The local and bundled path methods take an
 * optional filename that defaults to null, and files can be listed by extension from bundled or
 * external locations.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace PelsaRix {
    public interface IFileAccessHelper {
        string ExtractResource(string filename);
        string GetLocalPath(string filename = null);
        string GetBundledPath(string filename = null);
        IEnumerable<string> GetBundledFilesByExtension(string fileExtension);
        IEnumerable<string> GetExternalFilesByExtension(string fileExtension);
        void DeleteFile(string file);
    }
}
