/*
 * Shared literal names: file extensions, the version record file and its key, the prerequisite
 * script, and the configuration JSON keys.
 */
namespace Updater.Library
{
    class ConstStrings
    {
        public const string ExeExtension = ".exe";
        public const string LnkExtension = ".lnk";
        public const string CurrentVersion = "currentVersion";
        /// <summary>
        /// Lives in the main installation folder, not inside a version folder.
        /// </summary>
        public const string CurrentVersionFileName = "latest.json";
        public const string PrerequisitesScriptFile = "install_prerequisites.ps1";
        public const string ConfigJsonDownloadBaseUrl = "DownloadBaseUrl";
        public const string ConfigJsonInstallationPath = "InstallationPath";
        public const string ConfigJsonProductName = "ProductName";
        public const string ConfigJsonUpdaterName = "UpdaterName";
        public const string ConfigJsonBranchName = "Branch";
    }
}
