/*
 * Fetches the manifest to learn which version to install, downloads that version's zip to a
 * temporary file with console progress, and after an install removes every other folder under the
 * main installation folder. The shared client sends no-cache on each manifest request; the zip
 * download uses its own HttpDownload client.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Updater.Library
{
    public class Downloader
    {
        /// <summary>
        /// Captures the first non-empty string value of a "version" key, e.g. {"version": "1.2"}
        /// gives 1.2.
        /// </summary>
        private const string jsonFindRegex = "\"version\"\\s*:\\s*\"([^\"]+)\"";

        private static HttpClient _client;

        static Downloader()
        {
            _client = new HttpClient();
            _client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true
            };
        }

        /// <summary>
        /// download JSON
        /// </summary>
        public static async Task<string> GetVersionFromManifest()
        {
            Logger.Log("Checking for updates...");

            try
            {
                var url = ConfigManager.GetManifestUrl();
                if (url == null)
                {
                    Logger.Log("GetVersionFromManifest, unable to find configuration");
                    return null;
                }

                var request = new HttpRequestMessage(HttpMethod.Get, url);

                // Any network error or non-success status throws and is turned into null by the
                // catch, which the caller treats as no manifest.
                var response = await _client.SendAsync(request);
                response.EnsureSuccessStatusCode();

                return GetVersionFromJson(await response.Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                Logger.Log($"Unable to retrieve needed version from manifest, exception: {e.Message}");
                return null;
            }
        }

        private static string GetVersionFromJson(string json)
        {
            var match = Regex.Match(json, jsonFindRegex);
            // A manifest without a version key also gives null rather than an empty string.
            return match.Success ? match.Groups[1].Value : null;
        }

        public static async Task<string> DownloadZip(string version)
        {            
            Logger.Log($"Found new version {version}, downloading now...");

            var url = ConfigManager.GetVersionUrl(version);
            if (url == null)
            {
                return null;
            }

            // GetTempFileName creates an empty file, and HttpDownload logs its failures instead of
            // throwing, so this path is returned even when nothing was written.
            string destinationFilePath = Path.GetTempFileName();
            using (var client = new HttpDownload(url, destinationFilePath))
            {
                client.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                {                    
                    // Restoring the saved cursor after the WriteLine makes the next progress line
                    // overwrite this one, so progress stays on a single console line.
                    var cursorLeft = Console.CursorLeft;
                    var cursorTop = Console.CursorTop;
                    Logger.Log($"{progressPercentage}% ({totalBytesDownloaded}/{totalFileSize})");
                    Console.SetCursorPosition(cursorLeft, cursorTop);
                };

                await client.StartDownload();
            }

            Logger.Log("---------  Download completed -----------");

            return destinationFilePath;
        }

        public static bool DeleteOlderVersions(string version)
        {
            string versionFolder = ConfigManager.GetDestinationFolder(version);            
            
            // Every subdirectory of the main folder other than the current version folder is
            // removed, whatever its name; full paths are compared ignoring case.
            var olderVersionFolders = Directory.EnumerateDirectories(ConfigManager.GetDestinationMainFolder()).Where((c) =>
                {
                    return string.Compare(versionFolder, c, StringComparison.InvariantCultureIgnoreCase) != 0;
                });

            // The query is lazy and is enumerated again by the foreach below.
            if (olderVersionFolders.Count() <= 0)
            {
                Logger.Log("No older version found");
                return true;
            }
            
            Logger.Log("Cleaning older versions");

            foreach (string folder in olderVersionFolders)
            {
                // Failures are swallowed in DeleteFolder, so the method reports true regardless.
                DeleteFolder(folder);
            }

            Logger.Log("Cleaning complete");
            return true;
        }

        private static bool DeleteFolder(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
