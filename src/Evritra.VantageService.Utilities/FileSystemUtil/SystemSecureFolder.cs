/*
 * Creates folders and adds an inherited rule that gives the LocalSystem account full control,
 * logging and returning false on failure. On a platform without access rules, the grant counts as
 * done.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class SystemSecureFolder
    {
        public static bool CreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                // An existing folder is fine, and the rule is added either way.
                return GrantSystemFullControl(path);
            }
            catch (Exception e)
            {
                Logger.Warn($"Can not create folder {path}. ErrMsg: {e.Message}");
                return false;
            }
        }

        public static bool GrantSystemFullControl(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                var security = directory.GetAccessControl();
                // The rule is added to the existing rules instead of replacing them;
                // ContainerInherit and ObjectInherit pass it on to subfolders and files.
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow));
                directory.SetAccessControl(security);
                return true;
            }
            catch (PlatformNotSupportedException)
            {
                // Mono off Windows keeps no access rules on folders: there is nothing to grant.
                Logger.Info($"No access rules on this platform, {path} keeps its permissions.");
                // Returns true so that callers carry on as if the grant had succeeded.
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Can not grant SYSTEM full control of {path}. ErrMsg: {e.Message}");
                return false;
            }
        }
    }
}
