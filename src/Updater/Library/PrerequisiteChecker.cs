/*
 * Runs the install_prerequisites.ps1 script shipped in a version folder through PowerShell,
 * elevated, and reports whether it exited with code zero.
 */
using System.Diagnostics;
using System.IO;

namespace Updater.Library
{
    public class PrerequisiteChecker
    {
        public static bool Check(string destinationFolder)
        {           
            if (ConfigManager.Config == null || string.IsNullOrEmpty(ConfigManager.Config.ProductName))
            {
                return false;
            }

            var script = Path.Combine(destinationFolder, ConstStrings.PrerequisitesScriptFile);

            if (!File.Exists(script))
            {
                Logger.Log("no prerequisite file found, file " + script);
                return false;
            }

            // The runas verb requests elevation and needs UseShellExecute; ExecutionPolicy Bypass
            // lets the script run regardless of the machine policy.
            var process = Process.Start(new ProcessStartInfo("powershell.exe", $" -ExecutionPolicy Bypass -File \"{script}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
            });

            // Blocks until the script finishes.
            process.WaitForExit();
            return process.ExitCode == 0;
        }
    }
}
