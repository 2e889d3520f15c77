/*
 * Starts the installed product by running the executable named after the product inside a version
 * folder, after confirming the folder and file exist.
 */
using System.Diagnostics;
using System.IO;

namespace Updater.Library
{
    public class Launcher
    {
        public static bool ExecuteProcess(string destinationFolder)
        {
            if (ConfigManager.Config == null || string.IsNullOrEmpty(ConfigManager.Config.ProductName))
            {
                return false;
            }

            // Also false when the folder or executable is missing.
            if (!VersionAlreadyExist(destinationFolder))
            {
                return false;
            }

            var executableFile = Path.Combine(destinationFolder, ConfigManager.Config.ProductName + ConstStrings.ExeExtension);

            if (!File.Exists(executableFile))
            {
                Logger.Log($"Execute process failed, file {executableFile} does not exist");
                return false;
            }

            // The process is started and not awaited; true only means it was launched.
            Process.Start(executableFile);

            return true;
        }

        internal static bool VersionAlreadyExist(string destinationFolder)
        {
            // A version counts as installed only if its folder holds the product executable; a
            // folder without it is treated as absent.
            if (!Directory.Exists(destinationFolder))
            {
                return false;
            }

            var fullName = Path.Combine(destinationFolder, ConfigManager.Config.ProductName + ConstStrings.ExeExtension);
            if (!File.Exists(fullName))
            {
                Logger.Log($"file {fullName} does not exist");
                return false;
            }        

            return true;            
        }
    }
}
