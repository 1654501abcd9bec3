/*
 * Locates firmware image files with the bin extension in external and bundled storage through
 * IFileAccessHelper, and reads a major.minor.patch version from each name with FirmwareRegex. The
 * version an organization should receive comes from per-organization values in AppStateHolder,
 * with a global fallback. When a file is looked up by version, an external file is taken before a
 * bundled one. CleanupUnusedFirmwareVersions deletes the file for each installed version that no
 * organization entry names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Plugin.Connectivity.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
    public class BatteryTrackerFirmwareRepository
    {
        /// <summary>
        /// Matches three underscore-separated number groups followed by bin at the end of the name.
        /// For image_7_1_37_0.bin the leftmost candidate _7_1_37 is not followed by a bin ending,
        /// so the match is _1_37_0.bin, giving major 1, minor 37 and patch 0.
        /// </summary>
        public Regex FirmwareRegex { get; }
        //like firmware_image_raptor_build1298_1_37_0.bin
        //and raptor_v2_1555_3_4_3.bin

        private IFileAccessHelper fileAccessHelper { get; }
        private AppStateHolder appStateHolder { get; }

        public BatteryTrackerFirmwareRepository(IFileAccessHelper fileAccessHelper,
                                                AppStateHolder appStateHolder)
        {
            FirmwareRegex = new Regex(@"_(?<major>\d+)_(?<minor>\d+)_(?<patch>\d+).bin$");
			this.fileAccessHelper = fileAccessHelper;
            this.appStateHolder = appStateHolder;
        }

        /// <summary>
        /// Union drops names present in both lists, and any file whose parsed version equals the
        /// argument counts.
        /// </summary>
        public bool FirmwareVersionExists(string version) {
            return fileAccessHelper.GetExternalFilesByExtension("bin")
                                   .Union(fileAccessHelper.GetBundledFilesByExtension("bin"))
                                   .Any(name => GetVersionFromFilename(name) == version);
        }

        /// <summary>
        /// A null name gives an empty string. A name the regex does not match still yields two
        /// dots, because the groups of a failed match read as empty text.
        /// </summary>
        public string GetVersionFromFilename(string filename) {
            if (filename == null)
                return "";
            var match = FirmwareRegex.Match(filename);
            return $"{match.Groups["major"]}.{match.Groups["minor"]}.{match.Groups["patch"]}";
        }

        public string ExtractDefaultVersion() {
            return GetVersionFromFilename(GetDefaultFirmwareFilePath());
        }

        /// <summary>
        /// Takes the last bundled name the regex matches, or null when none does;
        /// ExtractDefaultVersion turns that null into an empty string.
        /// </summary>
        private string GetDefaultFirmwareFilePath() {
            // Folder should only contain a single default firmware image
            var file = fileAccessHelper.GetBundledFilesByExtension("bin")
                                       .LastOrDefault(name => FirmwareRegex.Match(name).Success);
            if (file == null)
                return null;

            // ExtractDefaultVersion parses the version from this ExtractResource result, not from
            // the bundled name itself.
            return GetFirmwareImageByFileName(file);
        }

        /// <summary>
        /// When no file on disk has the chosen version, the lookup returns null and that null is
        /// what goes to ExtractResource.
        /// </summary>
        public string GetLatestFirmwareFileForOrg(string orgId)
        {
            var newestFirmwareVersion = GetLatestFirmwareVersionForOrg(orgId);
            return GetFirmwareImageByFileName(GetFirmwareFileNameByVersion(newestFirmwareVersion));
        }

        /// <summary>
        /// A null orgId, or one with no entry in the per-organization map, falls back to
        /// newestAvailableFirmwareversion.
        /// </summary>
        public string GetLatestFirmwareVersionForOrg(string orgId) {
            return orgId != null && appStateHolder.LatestLatestAvailableFirmwareForOrg.TryGetValue(orgId, out var version)
                ? version
                : appStateHolder.newestAvailableFirmwareversion;
        }

        /// <summary>
        /// Each name passes through ExtractResource before its version is parsed, and nothing here
        /// removes duplicate versions.
        /// </summary>
        public IEnumerable<string> FindAllAvailableFirmwareVersions() {
            return fileAccessHelper.GetExternalFilesByExtension("bin")
                                   .Union(fileAccessHelper.GetBundledFilesByExtension("bin"))
                                   .Select(fileAccessHelper.ExtractResource)
                                   .Select(GetVersionFromFilename);
        }

        public string GetFirmwareImageByFileName(string file) {
            return fileAccessHelper.ExtractResource(file);
        }

        /// <summary>
        /// Takes the last external name with the version. The bundle is searched only when external
        /// storage has none.
        /// </summary>
        private string GetFirmwareFileNameByVersion(string version)
        {
            var filename = fileAccessHelper.GetExternalFilesByExtension("bin")
                                           .LastOrDefault(name => GetVersionFromFilename(name) == version);
            if (filename == null)
            {
                // No custom firmware in external storage, so check the bundle
                filename = fileAccessHelper.GetBundledFilesByExtension("bin")
                                           .LastOrDefault(name => GetVersionFromFilename(name) == version);
                if (filename == null) 
                {
                    Console.WriteLine($"ERROR: Firmware file for version {version} wasn't available on disk.");
                    return null;
                }
            }
            return filename;
        }

        /// <summary>
        /// Deletes only the file that the lookup picks, so an external copy goes before a bundled
        /// one with the same version.
        /// </summary>
        private void DeleteFirmwareFileByVersion(string version) {
            fileAccessHelper.DeleteFile(GetFirmwareFileNameByVersion(version));
        }

        public IEnumerable<string> FindUnusedFirmwareVersions() {
            var installedVersions = FindAllAvailableFirmwareVersions();

            // Only per-organization entries count as in use. The global fallback version is not
            // part of this set unless some organization maps to it.
            var knownRepositoryUsesOfFirmware = appStateHolder.LatestLatestAvailableFirmwareForOrg.Values.Distinct();

            // Except yields each unused version once, even when several files share it.
            return installedVersions.Except(knownRepositoryUsesOfFirmware);
        }

        public void CleanupUnusedFirmwareVersions() {
            // ToList materializes the versions before any deletion, so the lazy query is not
            // re-run against files as they are removed.
            FindUnusedFirmwareVersions().ToList().ForEach(version => {
                Console.WriteLine($"Deleting unused firmware file {version}");
                DeleteFirmwareFileByVersion(version);
            });
        }
    }
}
