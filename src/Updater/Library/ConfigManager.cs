/*
 * Holds the updater configuration, parsed from an embedded JSON resource, in one static
 * ConfigModel and derives the URLs and paths the other classes use from it. Values are pulled out
 * with one regular expression per key instead of a JSON parser, so only string values are read.
 * Paths nest as a main folder (installation path or common application data, plus product name),
 * then one folder per version, with latest.json in the main folder recording the installed version
 * across runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Updater.Library
{
    public class ConfigModel
    {
        public string DownloadBaseUrl { get; set; }
        public string ProductName { get; set; }
        public string InstallationPath { get; set; }
        public string UpdaterName { get; set; }
        public string Branch { get; set; }
    }

    class ConfigManager
    {
        /// <summary>
        /// Set by LoadConfiguration and null until it succeeds; several members below read it
        /// without a null check.
        /// </summary>
        public static ConfigModel Config { get; set; } = null;

        public static string GetManifestUrl()
        {
            if (Config == null || string.IsNullOrEmpty(Config.DownloadBaseUrl))
            {
                Logger.Log("GetManifestUrl, unable to find configuration");
                return null;
            }

            // The current Unix time in the query makes each manifest URL distinct, so an HTTP
            // cache cannot serve an earlier manifest.
            long unixTime = ((DateTimeOffset)DateTime.UtcNow).ToUnixTimeSeconds();
            return $"{Config.DownloadBaseUrl}{Config.Branch}/manifest.json?date={unixTime}";
        }

        public static string GetVersionUrl(string version)
        {
            if (Config == null || string.IsNullOrEmpty(Config.DownloadBaseUrl))
            {
                Logger.Log("GetVersionUrl, unable to find configuration");
                return null;
            }
            // Segments are concatenated without separators, so DownloadBaseUrl must end with a
            // slash; e.g. base "B/", branch "stable", product "App", version "1.2" give
            // "B/stable/releases/App_v1.2.zip".
            return Config.DownloadBaseUrl + Config.Branch + @"/releases/" + Config.ProductName + "_v" + version  + ".zip";

        }

        public static string GetDestinationMainFolder()
        {
            if (Config == null)
            {
                Logger.Log("GetDestinationFolder: Config not found");
                return null;
            }

            // An empty InstallationPath, which is what a missing key yields, falls back to the
            // common application data folder; either way the product name is appended.
            return Path.Combine(
                !string.IsNullOrEmpty(Config.InstallationPath)
                    ? Config.InstallationPath
                    : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                
                Config.ProductName);
        }

        public static string GetDestinationFolder(string version)
        {
            return Path.Combine(GetDestinationMainFolder(), GetFolderNameFromVersion(version));
        }

        public static string GetFolderNameFromVersion(string version)
        {
            // Same naming as the zip, e.g. product "App" and version "1.2" give "App_v1.2".
            return $"{Config.ProductName}_v{version}";
        }

        public static string GetCurrentVersionFileFullname(string destinationFolder)
        {
            return Path.Combine(destinationFolder, ConstStrings.CurrentVersionFileName);
        }

        public static async Task<bool> LoadConfiguration(Assembly assembly, string resourceNamespace)
        {
            try
            {
                string json;
                // If no resource has this exact name the stream is null, the StreamReader
                // constructor throws, and the catch returns false.
                using (Stream stream = assembly.GetManifestResourceStream(resourceNamespace))                
                using (StreamReader reader = new StreamReader(stream))
                {
                    json = await reader.ReadToEndAsync();
                }

                // A null result from GetConfigFromJson makes the banner line below throw, so
                // incomplete configuration also ends in false.
                Config = GetConfigFromJson(json);

                Logger.Log("////////////////////////////////////////////////////");
                Logger.Log("               " + Config.ProductName + "                ");
                Logger.Log("////////////////////////////////////////////////////");
                Logger.Log("");
                Logger.Log("Loading configuration...");
            }
            catch (Exception e)
            {
                Logger.Log($"LoadConfiguration exception {e.Message}");
                return false;
            }

            return true;
        }
        
        public static string GetVersionFromLatestInstalled()
        {
            // getting installed version            
            string lastVersionFile = ConfigManager.GetCurrentVersionFileFullname(GetDestinationMainFolder());
            // No file means no earlier install; a file without the key yields an empty string, not
            // null.
            if (!File.Exists(lastVersionFile))
            {
                return null;
            }
            var latestVersionJson = File.ReadAllText(lastVersionFile);
            return GetSingleJsonValue(latestVersionJson, ConstStrings.CurrentVersion);
        }
        
        private static ConfigModel GetConfigFromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            var downloadBaseUrl = GetSingleJsonValue(json, ConstStrings.ConfigJsonDownloadBaseUrl);            
            var installationPath = GetSingleJsonValue(json, ConstStrings.ConfigJsonInstallationPath);
            var productName = GetSingleJsonValue(json, ConstStrings.ConfigJsonProductName);
            var updaterName = GetSingleJsonValue(json, ConstStrings.ConfigJsonUpdaterName);
            var branch = GetSingleJsonValue(json, ConstStrings.ConfigJsonBranchName);

            // InstallationPath is the only optional key; GetSingleJsonValue returns an empty
            // string for a missing key, which this check catches.
            if (string.IsNullOrEmpty(downloadBaseUrl) || string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(updaterName) || string.IsNullOrEmpty(branch))
            {
                Logger.Log("Unable to load configuration");
                return null;
            }

            return new ConfigModel()
            {
                DownloadBaseUrl = downloadBaseUrl,
                InstallationPath = installationPath,
                ProductName = productName,
                UpdaterName = updaterName,
                Branch = branch
            };

        }

        private static string GetSingleJsonValue(string json, string variable)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            
            // Matches a quoted key, optional whitespace around the colon, and a non-empty quoted
            // value without embedded quotes; e.g. "Branch" : "stable" captures stable. The first
            // occurrence anywhere in the text wins and nesting is ignored.
            string regPattern = $"\"{variable}\"\\s*:\\s*\"([^\"]+)\"";
            var match = Regex.Match(json, regPattern);
            // On no match the group value is an empty string.
            return match.Groups[1].Value;
        }

        internal static void SetLatestVersion(string version)
        {
            var fileFullname = GetCurrentVersionFileFullname(GetDestinationMainFolder());
            
            try
            {
                // Produces a small JSON object with the version under the currentVersion key, the
                // format GetVersionFromLatestInstalled reads back.
                string json = $"{{\r\n    \"{ConstStrings.CurrentVersion}\":  \"{version}\"\r\n}}\r\n";
                if (File.Exists(fileFullname))
                {
                    File.Delete(fileFullname);
                }
                File.WriteAllText(fileFullname, json);
                                
            }
            catch (Exception e)
            {
                // A write failure is only logged; the permission step still runs and logs its own
                // failure if the file does not exist.
                Logger.Log($"SetLatestVersion exception {e.Message}");
            }

            // Adding permission to update file to everyone
            try
            {
                // Applies a new ACL holding one allow rule for the world SID; a failure is logged
                // and not reported to the caller.
                FileSecurity fileSecurity = new FileSecurity();
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow);
                fileSecurity.AddAccessRule(rule);
                File.SetAccessControl(fileFullname, fileSecurity);
            }
            catch (Exception e)
            {
                Logger.Log($"Setting permissions for file {fileFullname}  exception {e.Message}");
            }
        }
    }
}
