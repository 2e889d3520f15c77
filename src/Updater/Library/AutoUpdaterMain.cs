/*
 * Runs one update-and-launch pass: load the embedded configuration, find the target version from
 * the remote manifest or else the locally recorded one, and launch that version if its folder
 * already holds the product executable. Otherwise it downloads and unzips the release, records it
 * as latest, refreshes the desktop shortcut, removes the old ClickOnce shortcut, runs the
 * prerequisite script, deletes other version folders, then launches. Every later step reads the
 * static configuration that LoadConfiguration sets, so that call must come first.
 */
using System;
using System.Threading.Tasks;

namespace Updater.Library
{
    class AutoUpdaterMain
    {
        public static async Task<bool> Update(Type type, string resourceNamespace)
        {            
            if (!await ConfigManager.LoadConfiguration(type.Assembly, resourceNamespace))
            {
                return false;
            }

            var version = await Downloader.GetVersionFromManifest();
            // Offline fallback: reuse the version written to latest.json by an earlier successful
            // install.
            if (version == null) // manifest not found or downloadable
            {
                version = ConfigManager.GetVersionFromLatestInstalled();
            }

            string destinationFolder = ConfigManager.GetDestinationFolder(version);
            if (destinationFolder == null)
            {
                return false;
            }
            
            ShortcutManager.CreateShortcutToDesktop(destinationFolder); // creates Executable file that check updates before launching product, plus desktop shortcut
            if (Launcher.VersionAlreadyExist(destinationFolder))
            {
                Logger.Log($"Found existing installation with version {version}, launching...");
                return Launcher.ExecuteProcess(destinationFolder);
            }

            var tmpDownloadFile = await Downloader.DownloadZip(version);
            if (tmpDownloadFile == null)
            {
                Logger.Log("Download failed, Press any key to close");
                Console.ReadLine();
                return false;
            }
            
            // Unzip replaces the destination folder and deletes the temporary zip.
            if (!Unpacker.Unzip(tmpDownloadFile, destinationFolder))
            {
                Logger.Log("Unzip failed, Press any key to close");
                Console.ReadLine();
                return false;
            }

            ConfigManager.SetLatestVersion(version);
            ShortcutManager.CreateShortcutToDesktop(destinationFolder); // the launcher and icon exist only now
            
            ClickOnceUninstaller.Uninstall();
            PrerequisiteChecker.Check(destinationFolder);
            Downloader.DeleteOlderVersions(version);

            return Launcher.ExecuteProcess(destinationFolder);
        }
    }
}
