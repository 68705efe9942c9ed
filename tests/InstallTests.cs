/*
 * Tests for the install entry points Installer.Install, VanSvcInstaller.Install and
 * AddinInstaller.Install, and for GamingTagHelper, each run on the fresh machine that MachineTest
 * prepares. A test first seeds registry values, files or a package, then calls one entry point,
 * then asserts on what that call left behind. The evidence is registry values, copied files,
 * progress lines captured from the console, and the service state that sc.exe reports. Packages
 * and versioned install folders come from MakePackage and MakeInstallFolder.
 */
using System.IO;
using System.Linq;
using Evritra.VantageService.InstallerHelper.Install;
using Evritra.VantageService.Utilities.DeviceInformation;
using Xunit;

namespace Evritra.Vantage.InstallerHelper.Tests
{
    public class InstallTests : MachineTest
    {
        /// <summary>
        /// Paths are relative to HKEY_LOCAL_MACHINE because ReadValue and WriteValue add that root;
        /// the tag test prepends "HKLM\" itself when it goes through Device.Registry.
        /// </summary>
        private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string ImcTags = @"SOFTWARE\Evritra\ImController\Applicability\Tags";
        private const string VantageTags = @"SOFTWARE\Evritra\VantageService\DeviceTags";
        private const string FeatureTags = @"SOFTWARE\Evritra\VantageService\FeatureTags";
        private const string Service = @"SYSTEM\CurrentControlSet\Services\EvritraVantageService";
        private const string UninstallEntry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1";
        /// <summary>
        /// Task lives under the per-test Windows folder, so the constructor's wipe of Root removes
        /// it before each test.
        /// </summary>
        private static readonly string Task = Path.Combine(Windows, "System32", "Tasks", "Evritra", "Vantage", "Evritra.Vantage.ServiceMaintainance");

        [Fact]
        public void InstallRunsTheWholeSequenceOnAPackage()
        {
            // The value is a multi-string of source and target pairs, and an empty target marks a
            // deletion; only the pair for an older service executable is expected to be removed.
            WriteValue(SessionManager, "PendingFileRenameOperations", new[]
            {
                @"\??\C:\Program Files (x86)\Evritra\VantageService\4.3.60.0\EvritraVantageService.exe", "",
                @"\??\C:\Windows\Temp\setup.tmp", ""
            });
            // With no game zone data written, this family alone is expected to give
            // System.Profile.Gaming the value "true", which is checked below.
            WriteValue(Bios, "SystemFamily", "Legion Y9000");
            var install = MakeInstallFolder("4.3.70.0");

            Installer.Install(MakePackage("Normal"), install);

            // A line such as "Progress: 50% [Svc install] Installer helper starts." splits on ']'
            // into "Installer helper starts.", and Trim drops the '\r' that a CRLF newline leaves;
            // a progress line without ']' would throw here.
            var steps = Output.ToString().Split('\n').Where(line => line.StartsWith("Progress:")).Select(line => line.Split(']')[1].Trim());
            Assert.Equal(new[]
            {
                "Install or addin.", "Register new service.", "Update subscription.", "Start service.",
                "Create uninstall entry.", "Create scheduler task.", "Install-helper finished."
            }, steps);
            // The predicate counts only non-empty strings, so exactly one non-empty path must
            // remain, and it must be the unrelated temp file.
            Assert.Equal(@"\??\C:\Windows\Temp\setup.tmp", Assert.Single((string[])ReadValue(SessionManager, "PendingFileRenameOperations"), path => path?.Length > 0));
            Assert.Equal("true", ReadValue(VantageTags, "System.Profile.Gaming"));
            // The Normal addin and both config files must have been unpacked from Addins.7z and
            // copied into ProgramData.
            Assert.True(File.Exists(Path.Combine(Vantage, "Addins", "NormalAddin", "Addin.dll")));
            Assert.True(File.Exists(Path.Combine(Vantage, "SystemData", "Hypothesis", "hypothesis.config")));
            Assert.True(File.Exists(Path.Combine(Vantage, "SystemData", "ConfigService", "ConfigCache.json")));
            Assert.Equal($"\"{install}\\EvritraVantageService.exe\"", ReadValue(Service, "ImagePath"));
            // sc.exe is the copy the MachineTest constructor places in the per-test System32.
            Assert.Contains("RUNNING", Run(Path.Combine(Windows, "System32", "sc.exe"), "query EvritraVantageService"));
            // The expected version is the name of the install folder.
            Assert.Equal("4.3.70.0", ReadValue(UninstallEntry, "DisplayVersion"));
            Assert.True(File.Exists(Task));
        }

        [Fact]
        public void InstallErrorsAreReportedNotThrown()
        {
            // The package has no Addins folder, and the install folder neither exists nor is a
            // version; the failure has to appear as an "Exception: " line instead of escaping
            // Install.
            Installer.Install(MakePackage(), Path.Combine(Root, "VantageService", "latest"));

            Assert.Contains("Exception: ", Output.ToString());
        }

        [Fact]
        public void ServiceRegisteredFromAnotherFolderIsRepointedAndItsTaskKept()
        {
            // The first install registers the service from 4.3.70.0. The task file is then
            // overwritten, and the output is cleared so that the next assertions see only the
            // second install.
            Assert.True(VanSvcInstaller.Install(MakeInstallFolder("4.3.70.0")));
            File.WriteAllText(Task, "kept");
            Output.GetStringBuilder().Clear();
            var install = MakeInstallFolder("4.3.71.0");

            Assert.True(VanSvcInstaller.Install(install));

            Assert.DoesNotContain("Register new service.", Output.ToString());
            Assert.Equal($"\"{install}\\EvritraVantageService.exe\"", ReadValue(Service, "ImagePath"));
            Assert.Equal("4.3.71.0", ReadValue(UninstallEntry, "DisplayVersion"));
            Assert.Equal("kept", File.ReadAllText(Task));
        }

        [Fact]
        public void AddinsAreInstalledFromThePackageWithTheirFeatureTags()
        {
            // SkuPolicyRequired is absent, so the machine is not in S mode and only the Normal
            // folder is used. Its hypothesis.config supplies "Normal" and its ConfigCache.json
            // supplies "on".
            AddinInstaller.Install(MakePackage("Normal", "SMode"));

            Assert.True(File.Exists(Path.Combine(Vantage, "Addins", "NormalAddin", "Addin.dll")));
            Assert.False(Directory.Exists(Path.Combine(Vantage, "Addins", "SModeAddin")));
            Assert.Equal("on", ReadValue(FeatureTags, "Feature.Cached"));
            Assert.Equal("Normal", ReadValue(FeatureTags, "Feature.Hypothesis"));
        }

        [Fact]
        public void InSModeTheSModeAddinsAreInstalled()
        {
            // Passing an int writes a DWORD of 1, the value WinRtUtil.IsSmode treats as S mode.
            WriteValue(@"SYSTEM\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired", 1);

            AddinInstaller.Install(MakePackage("Normal", "SMode"));

            Assert.True(File.Exists(Path.Combine(Vantage, "Addins", "SModeAddin", "Addin.dll")));
            Assert.False(Directory.Exists(Path.Combine(Vantage, "Addins", "NormalAddin")));
            Assert.Equal("SMode", ReadValue(FeatureTags, "Feature.Hypothesis"));
        }

        [Fact]
        public void WithoutAddinsArchiveThePendingUpdatesAreApplied()
        {
            // A pending update holding "new" sits beside an installed copy holding "old".
            Directory.CreateDirectory(Path.Combine(Vantage, "Update", "Addins", "NormalAddin"));
            File.WriteAllText(Path.Combine(Vantage, "Update", "Addins", "NormalAddin", "Addin.dll"), "new");
            Directory.CreateDirectory(Path.Combine(Vantage, "Addins", "NormalAddin"));
            File.WriteAllText(Path.Combine(Vantage, "Addins", "NormalAddin", "Addin.dll"), "old");

            // With no modes there is no Addins.7z, so the install is expected to apply the pending
            // update instead.
            AddinInstaller.Install(MakePackage());

            Assert.Equal("new", File.ReadAllText(Path.Combine(Vantage, "Addins", "NormalAddin", "Addin.dll")));
        }

        /// <summary>
        /// Each row pairs a GetProductInfo result and a capability value with the gaming tags they
        /// should produce.
        /// </summary>
        [Theory]
        [InlineData(1, 5, "System.Profile.Gaming")]
        [InlineData(2, 5, "System.Profile.Gaming System.Profile.LiteGaming")]
        [InlineData(100, 73, "System.Profile.GamingGenX+")]
        public void GameZoneDataGivesTheGamingTags(int productInfo, int capability, string expectedTags)
        {
            Directory.CreateDirectory(Path.Combine(Windows, "System32", "wbem"));
            // The C# "\\\\" becomes "\\" in the JSON text, which parses to the namespace ROOT\WMI.
            File.WriteAllText(Path.Combine(Windows, "System32", "wbem", "StandInRepository.json"),
                "{\"ROOT\\\\WMI\": {\"EVRITRA_GAMEZONE_DATA\": [{\"__Methods\": {\"GetProductInfo\": {\"Data\": " + productInfo +
                "}, \"GetVersion\": {\"Data\": 0}}}], \"EVRITRA_CAPABILITY_DATA_00\": [{\"IDs\": 2228224, \"Capability\": " + capability + "}]}}");
            // An existing ImController tag should be carried into the Vantage tags with its value
            // kept.
            WriteValue(ImcTags, "System.Imc.Tag", "imc");

            new GamingTagHelper(Device.Registry).GenerateGamingTags();

            var tags = Device.Registry.QueryAll(@"HKLM\" + VantageTags, false);
            // The key sets are sorted and compared as a whole. For the second row they must be
            // exactly System.Profile.Gaming, System.Profile.LiteGaming and System.Imc.Tag.
            Assert.Equal((expectedTags + " System.Imc.Tag").Split(' ').OrderBy(tag => tag), tags.Keys.OrderBy(tag => tag));
            Assert.Equal("imc", tags["System.Imc.Tag"]);
        }

        [Theory]
        [InlineData("Legion Y9000", "true")]
        [InlineData("IdeaCentre GeekPro-14AMR", null)]
        public void WithoutGameZoneDataTheFamilyListDecides(string family, string gamingTag)
        {
            // No repository file is written here, so only SystemFamily decides. The second family
            // should leave the tag missing, which ReadValue reports as null.
            WriteValue(Bios, "SystemFamily", family);

            new GamingTagHelper(Device.Registry).GenerateGamingTags();

            Assert.Equal(gamingTag, ReadValue(VantageTags, "System.Profile.Gaming"));
            Assert.Equal(gamingTag, ReadValue(ImcTags, "System.Profile.Gaming"));
        }
    }
}
