/*
 * Copies the updater executable and icon from a version folder up to the main installation folder
 * and points a desktop .lnk shortcut at that copy, so the shortcut starts the updater rather than
 * the product.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;

namespace Updater.Library
{
    class ShortcutManager
    {

        public static void CreateShortcutToDesktop(string destinationFolder)
        {
            string executableFile = CreateLauncherFile(destinationFolder);
            
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ConfigManager.Config.ProductName + ConstStrings.LnkExtension);
            var iconFile = Path.Combine(ConfigManager.GetDestinationMainFolder(), "favicon.ico");

            var shell = new WshShell();
            // CreateShortcut opens or creates the .lnk at that path and Save writes it, so
            // repeated calls overwrite the same shortcut.
            var link = (IWshShortcut)shell.CreateShortcut(shortcut);
            link.Description = ConfigManager.Config.ProductName;
            link.WorkingDirectory = ConfigManager.GetDestinationMainFolder();
            link.TargetPath = executableFile;
            link.IconLocation = iconFile;
            link.Save();

        }

        private static string CreateLauncherFile(string destinationFolder)
        {
            string iconSource = Path.Combine(destinationFolder, "favicon.ico");
            string launcherSource = Path.Combine(destinationFolder, ConfigManager.Config.UpdaterName + ConstStrings.ExeExtension);
            string launcherDestination = Path.Combine(ConfigManager.GetDestinationMainFolder(), ConfigManager.Config.UpdaterName + ConstStrings.ExeExtension);
            string iconDestination = Path.Combine(ConfigManager.GetDestinationMainFolder(), "favicon.ico");
            try
            {
                // Overwrites earlier copies; if either source is missing, as before a version is
                // unzipped, the exception is ignored and an empty target is returned.
                File.Copy(launcherSource, launcherDestination, true);
                File.Copy(iconSource, iconDestination, true);


                return launcherDestination;
            }
            catch (Exception)
            {
                //nothing
            }
            return "";
        }
    }
}
