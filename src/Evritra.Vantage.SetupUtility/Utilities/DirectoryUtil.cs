/*
 * Folder helpers for the setup: creating a folder, which reports failure as false after logging
 * it, and adding up the size of a folder's files.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class DirectoryUtil
    {
        public static bool CreateFolderIfNotExisted(string path)
        {
            try
            {
                // CreateDirectory also succeeds when the folder already exists.
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Can not create folder {path}. ErrMsg: {e.Message}");
                return false;
            }
        }

        public static long GetDirectorySize(DirectoryInfo directory, bool recursive)
        {
            if (!directory.Exists)
                return 0;
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Sums the file lengths in bytes; a missing folder gives 0 instead of throwing.
            return directory.GetFiles("*", option).Sum(file => file.Length);
        }
    }
}
