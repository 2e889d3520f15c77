/*
 * Deletes the desktop .appref-ms shortcut named after the product, if present, returning false
 * only when the check or deletion throws; a missing shortcut counts as success.
 */
using System;
using System.IO;

namespace Updater.Library
{
    class ClickOnceUninstaller
    {        
        public static bool Uninstall()
        {
            var product = ConfigManager.Config.ProductName;
            try
            {
                string shortcut = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop), product + ".appref-ms");

                if (File.Exists(shortcut))
                {
                    File.Delete(shortcut);
                }
            }
            catch (Exception e)
            {
                Logger.Log($"Error removing old clickonce shortcut {e.Message}");
                return false;
            }
            return true;
        }
    }
}
