/*
 * Extensions that read a process's executable path and its parent id. The parent id comes from
 * /proc when not on Windows and from NtQueryInformationProcess on Windows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class ProcessExtensions
    {
        public static string ProcessPath(this Process process)
        {
            return process.MainModule?.FileName;
        }

        public static int ParentProcessId(this Process process)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // /proc/<pid>/stat: "pid (name) state ppid ..."
                var stat = File.ReadAllText($"/proc/{process.Id}/stat");
                // Parsing starts after the last ')' because a name may hold spaces or parentheses.
                // For example, '42 (a b) S 7 ...' leaves 'S 7 ...', and field 1 is 7.
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }

            // Information class 0 fills the basic information struct; a non-zero status is thrown
            // as a Win32Exception.
            var status = NtQueryInformationProcess(process.Handle, 0, out var info, Marshal.SizeOf<ProcessBasicInformation>(), out _);
            if (status != 0)
                throw new Win32Exception(status);
            return info.InheritedFromUniqueProcessId.ToInt32();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            /// <summary>
            /// Holds the parent's process id. The order of the fields and their IntPtr sizes must
            /// match the native layout for this field to be read correctly.
            /// </summary>
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            out ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);
    }
}
