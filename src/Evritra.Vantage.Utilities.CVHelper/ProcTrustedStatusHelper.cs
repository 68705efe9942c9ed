/*
 * Decides whether a process is trusted by checking the file its main module was loaded from. On
 * Windows, WinVerifyTrust must accept the file's signature. The signing certificate must then
 * build a chain and carry the Evritra organization in its subject. The process's path is handed
 * back in modules, and any failure along the way, such as an exited process or an unsigned file,
 * gives false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.Utilities.CVHelper
{
    public static class ProcTrustedStatusHelper
    {
        private const string EvritraPublisher = "O=Evritra Group Ltd.";

        // Trusted: the process's executable carries a valid signature by Evritra. Any failure answers not trusted.
        public static bool IsTrusted(uint pid, out List<string> modules)
        {
            modules = new List<string>();
            try
            {
                using (var process = Process.GetProcessById((int)pid))
                {
                    // Reading MainModule can throw for a process the caller can't open, and that
                    // lands in the catch as not trusted.
                    var path = process.MainModule.FileName;
                    modules.Add(path);
                    return IsSignedByEvritra(path);
                }
            }
            catch (Exception e)
            {
                Logger.Info($"Process {pid} is not trusted. ErrMsg: {e.Message}");
                return false;
            }
        }

        private static bool IsSignedByEvritra(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !WinTrust.Verify(path))
                return false;
            // CreateFromSignedFile takes the certificate from the file's Authenticode signature
            // and throws when the file has none.
            using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
            using (var chain = new X509Chain())
            {
                // The subject is split on commas and each part is compared exactly, so 'O=Evritra
                // Group Ltd.' must appear as a whole component.
                return chain.Build(certificate) &&
                       certificate.Subject.Split(',').Any(part => part.Trim() == EvritraPublisher);
            }
        }

        // WinVerifyTrust checks that the file is unchanged since it was signed.
        private static class WinTrust
        {
            /// <summary>
            /// The action id of the generic Authenticode verification policy.
            /// </summary>
            private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            public static bool Verify(string path)
            {
                // The path struct is copied to unmanaged memory because Data refers to it by
                // pointer; that memory is freed in finally.
                var fileInfo = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), FilePath = path };
                var fileInfoPtr = Marshal.AllocHGlobal(fileInfo.Size);
                try
                {
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                    // UiChoice 2 asks for no UI, and UnionChoice 1 marks FileInfo as the file to
                    // check.
                    var data = new Data
                    {
                        Size = Marshal.SizeOf<Data>(), UiChoice = 2, UnionChoice = 1, FileInfo = fileInfoPtr
                    };
                    // The -1 window handle means there is no interactive user; a result of 0 means
                    // the signature was verified.
                    return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data) == 0;
                }
                finally
                {
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct FileInfo
            {
                public int Size;
                public string FilePath;
                public IntPtr File;
                public IntPtr KnownSubject;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct Data
            {
                public int Size;
                public IntPtr PolicyCallbackData;
                public IntPtr SipClientData;
                public int UiChoice;
                public int RevocationChecks;
                public int UnionChoice;
                public IntPtr FileInfo;
                public int StateAction;
                public IntPtr StateData;
                public IntPtr UrlReference;
                public int ProvFlags;
                public int UiContext;
                public IntPtr SignatureSettings;
            }

            [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
            private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref Data data);
        }
    }
}
