/*
 * Removes from the Session Manager's pending file rename list each delete-at-reboot entry whose
 * source path lies in a VantageService folder, and keeps the other pairs in their order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class RebootHelper
    {
        private const string SessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string PendingFileRenameOperations = "PendingFileRenameOperations";
        private const string VantageServiceFolder = @"\Evritra\VantageService\";

        // The pending operations are (source, target) pairs; a delete at reboot has an empty target.
        public static void CancelRebootDeleteForVantageService()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SessionManagerKey, true))
            {
                // A missing key, a missing value or a value that isn't a multi-string leaves the
                // list as it is.
                if (!(key?.GetValue(PendingFileRenameOperations) is string[] operations))
                    return;

                var kept = new List<string>();
                // The list is read as pairs, so a trailing unpaired entry is never kept, and an
                // odd-length list is written back without it.
                for (var i = 0; i + 1 < operations.Length; i += 2)
                {
                    if (string.IsNullOrEmpty(operations[i + 1]) &&
                        operations[i].IndexOf(VantageServiceFolder, StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    kept.Add(operations[i]);
                    kept.Add(operations[i + 1]);
                }

                // An empty result deletes the value, and an unchanged count writes nothing. For
                // example, six entries with one matching pair leave four, which are written back.
                if (kept.Count == 0)
                    key.DeleteValue(PendingFileRenameOperations, false);
                else if (kept.Count < operations.Length)
                    key.SetValue(PendingFileRenameOperations, kept.ToArray(), RegistryValueKind.MultiString);
            }
        }
    }
}
