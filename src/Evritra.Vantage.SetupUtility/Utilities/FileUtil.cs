/*
 * Copies a file only when the source exists and the target is missing or has an older last write
 * time, and logs and returns false on any error.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class FileUtil
    {
        // Copies source over target unless target is already as new.
        public static bool CopyIfNewer(string source, string target)
        {
            try
            {
                var sourceInfo = new FileInfo(source);
                var targetInfo = new FileInfo(target);
                // Equal times count as up to date, so a repeated copy does nothing.
                if (!sourceInfo.Exists || targetInfo.Exists && targetInfo.LastWriteTimeUtc >= sourceInfo.LastWriteTimeUtc)
                    return false;
                // The target's folder is created first so that the copy can't fail for want of a
                // parent folder.
                Directory.CreateDirectory(targetInfo.DirectoryName ?? ".");
                sourceInfo.CopyTo(target, true);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Can not copy {source} to {target}. ErrMsg: {e.Message}");
                return false;
            }
        }
    }
}
