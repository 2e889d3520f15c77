/*
 * Extracts a downloaded zip into a version folder, replacing whatever was there, and then deletes
 * the zip.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Updater.Library
{
    public class Unpacker
    {        
        /// <summary>
        /// @file is the local downloaded zip path
        /// </summary>
        public static bool Unzip(string file, string destinationFolder)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                Logger.Log("Unzip: null or not existing file: " + file);
                return false;
            }

            if (destinationFolder == null)
            {
                Logger.Log("Unzip: empty destination folder");
                return false;
            }

            Logger.Log("Unzipping new version in " + destinationFolder + "...");

            try
            {
                // ExtractToDirectory refuses to overwrite existing files, so any partial or
                // earlier contents are removed first.
                if (Directory.Exists(destinationFolder))
                {
                    Directory.Delete(destinationFolder, true);
                }
                ZipFile.ExtractToDirectory(file, destinationFolder);
            }
            catch (Exception e)
            {
                Logger.Log($"exception unzipping file {file}: {e.Message}");
                // On failure the zip is kept and the caller gets false.
                return false;
            }

            try
            {
                // The zip lives in the temp folder; a failed delete only leaves it behind and does
                // not fail the unzip.
                File.Delete(file);
            }
            catch (Exception)
            {
                //nothing
            }

            Logger.Log("Unzip Completed");

            return true;
        }
    }
}
