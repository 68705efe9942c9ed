/*
 * Gives each test an isolated machine. A static constructor points Mono's registry and the
 * programdata, windir and SystemRoot variables at per-process temp locations, and the instance
 * constructor wipes them before every test. Console output goes into Output from construction
 * until Dispose. Helpers read and write HKLM values, build packages and install folders, and run
 * child processes. Parallel runs are disabled because every test shares these folders, that
 * registry and the process-wide Console.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.Vantage.InstallerHelper.Tests
{
    // Each test runs on a fresh machine: its own registry (MONO_REGISTRY_PATH), ProgramData and Windows folders.
    public abstract class MachineTest : IDisposable
    {
        /// <summary>
        /// Keying the path on the process id keeps separate test processes from sharing folders.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "installerhelper-tests-" + Process.GetCurrentProcess().Id);
        protected static readonly string ProgramData = Path.Combine(Root, "programdata");
        protected static readonly string Windows = Path.Combine(Root, "windows");
        protected static readonly string Vantage = Path.Combine(ProgramData, "Evritra", "Vantage");
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly StringWriter Output = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        static MachineTest()
        {
            // The registry folder lies outside Root, so wiping Root leaves it alone; the
            // constructor deletes its top keys instead.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "installerhelper-registry-" + Process.GetCurrentProcess().Id));
            // Both spellings are set because environment variable names are case-sensitive outside
            // Windows.
            foreach (var name in new[] { "programdata", "PROGRAMDATA" })
                Environment.SetEnvironmentVariable(name, ProgramData);
            foreach (var name in new[] { "windir", "SystemRoot" })
                Environment.SetEnvironmentVariable(name, Windows);
        }

        protected MachineTest()
        {
            // Deleting Root first keeps files from an earlier test out of this one.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Path.Combine(Windows, "System32"));
            File.Copy(Path.Combine(Bin, "sc.exe"), Path.Combine(Windows, "System32", "sc.exe"));
            // throwOnMissingSubKey is false, so a key that doesn't exist yet, as on the first run,
            // is not an error.
            foreach (var key in new[] { "SOFTWARE", "SYSTEM", "HARDWARE" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            // Every Windows machine has the Uninstall key that the service's entry goes into.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Dispose();
            // Console is redirected last, after setup, so nothing printed during setup reaches
            // Output.
            Console.SetOut(Output);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
        }

        protected static object ReadValue(string key, string name)
        {
            // This yields null when the key or the value is missing; the gaming test relies on
            // that for its expected null.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null);
        }

        protected static void WriteValue(string key, string name, object value)
        {
            // SetValue creates a missing key and picks the kind from the object's type: string[]
            // gives a multi-string and int gives a DWORD.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, name, value);
        }

        // An install package: Addins\Addins.7z holding, for each mode folder (Normal, SMode), one addin and the config files.
        protected static string MakePackage(params string[] modes)
        {
            // With no modes, no Addins folder is created and the bare package folder is returned.
            var package = Path.Combine(Root, "package");
            var addins = Path.Combine(package, "Addins");
            foreach (var mode in modes)
            {
                Directory.CreateDirectory(Path.Combine(addins, mode, mode + "Addin"));
                File.WriteAllText(Path.Combine(addins, mode, mode + "Addin", "Addin.dll"), mode);
                File.WriteAllText(Path.Combine(addins, mode, "hypothesis.config"), "{\"Feature.Hypothesis\": \"" + mode + "\"}");
                File.WriteAllText(Path.Combine(addins, mode, "ConfigCache.json"), "{\"Feature.Cached\": \"on\"}");
            }
            if (modes.Length > 0)
            {
                // For modes Normal and SMode this runs "a -bd Addins.7z Normal SMode" inside
                // Addins. The source folders are then deleted, leaving only the archive.
                Run("7z", "a -bd Addins.7z " + string.Join(" ", modes), addins);
                foreach (var mode in modes)
                    Directory.Delete(Path.Combine(addins, mode), true);
            }
            return package;
        }

        protected static string MakeInstallFolder(string version)
        {
            var folder = Path.Combine(Root, "VantageService", version);
            Directory.CreateDirectory(folder);
            // The executable's content is just the version text; only the file's path and
            // existence matter.
            File.WriteAllText(Path.Combine(folder, "EvritraVantageService.exe"), version);
            return folder;
        }

        protected static string Run(string file, string arguments, string workingDirectory = "")
        {
            // Redirecting standard output needs UseShellExecute off, and the default empty working
            // directory keeps the current one.
            var startInfo = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory
            };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so a child that fills the pipe buffer
                // can't block on a wait that never ends.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
