/*
 * Tests the installer helper's process entry, its launch parameters, progress reporting, the
 * VantageServiceInstall contract commands, the named-pipe service and the install state machine.
 * Only the first test starts the executable as a child process. The others call the code in
 * process, with console output captured by MachineTest. The contract test changes the shared
 * InstallStatemachine.Instance, while the state machine test builds a separate machine of its own.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.VantageService.InstallerHelper.Install;
using Evritra.VantageService.InstallerHelper.Services;
using Evritra.VantageService.InstallerHelper.Services.ContractHandler;
using Evritra.VantageService.InstallerHelper.StateMachine;
using Evritra.VantageService.Utilities.Contract;
using Xunit;

namespace Evritra.Vantage.InstallerHelper.Tests
{
    public class ProgramTests : MachineTest
    {
        [Fact]
        public void StartFromAnUntrustedParentReportsItAndStops()
        {
            // The test process is the parent here, and it is expected to be refused. Exactly the
            // start line and one exception line should be printed, no Vantage folder should be
            // created, and the reason should be logged under ProgramData.
            var output = Run(Path.Combine(Bin, "Evritra.Vantage.InstallerHelper.exe"),
                $"/TempFolder \"{MakePackage()}\" /InstallFolder \"{MakeInstallFolder("4.3.70.0")}\"");

            Assert.Equal("Progress: 50% [Svc install] Installer helper starts." + Environment.NewLine +
                         "Exception: Exit InstallerHelper because parent process is not trusted" + Environment.NewLine, output);
            Assert.False(Directory.Exists(Vantage));
            Assert.Contains("parent process is not trusted",
                File.ReadAllText(Path.Combine(ProgramData, "Evritra", "Logs", "Evritra.Vantage.InstallerHelper.log")));
        }

        [Fact]
        public void LaunchParametersAreReadWithOrWithoutInstParam()
        {
            var param = LaunchParamHelper.ToParam(new[] { "/TempFolder", "temp", "/InstallFolder", "inst", "/InstParam", "WaitCommand" });
            Assert.Equal(("temp", "inst", "WaitCommand"), (param.TempFolder, param.InstallFolder, param.InstParam));

            param = LaunchParamHelper.ToParam(new[] { "/TempFolder", "temp", "/InstallFolder", "inst" });
            // When /InstParam is missing, InstParam comes back as an empty string, not null.
            Assert.Equal(("temp", "inst", ""), (param.TempFolder, param.InstallFolder, param.InstParam));
        }

        [Fact]
        public void ProgressAndExceptionsAreReportedToTheSetup()
        {
            // The CreateScheduleTask step prints as 95% with the "[Svc install]" prefix, and an
            // exception prints only its message.
            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.CreateScheduleTask);
            ProgressReport.ReportException(new Exception("broken"));

            Assert.Equal("Progress: 95% [Svc install] Create scheduler task." + Environment.NewLine +
                         "Exception: broken" + Environment.NewLine, Output.ToString());
        }

        [Fact]
        public async Task ContractCommandsAreAnswered()
        {
            // A fresh unset event makes WaitExit block until the test sets it.
            VantageServiceInstallResponder.ExitEvent = new ManualResetEvent(false);

            var status = VantageServiceInstallResponder.HandleCommand("GetStatus", "");
            Assert.Equal((0, "Succeed", "InstallerHelper GetStatus Succeed", ResponseType.Success),
                (status.ErrorCode, status.ErrorDesc, status.Payload, status.Type));

            var waitExit = Task.Run(() => VantageServiceInstallResponder.HandleCommand("WaitExit", ""));
            // WaitExit must still be waiting after 300 ms, which shows that it blocks on
            // ExitEvent.
            Assert.NotSame(waitExit, await Task.WhenAny(waitExit, Task.Delay(300)));
            VantageServiceInstallResponder.ExitEvent.Set();
            Assert.Equal(0, (await waitExit).ErrorCode);

            // Install answers at once, with error code 0, and moves the shared state machine into
            // Installing.
            Assert.Equal(0, VantageServiceInstallResponder.HandleCommand("Install", "").ErrorCode);
            Assert.Equal(InstallState.Installing, InstallStatemachine.Instance.State);

            // Any command outside the handled set yields 404, CommandNotSupported and Failed.
            var unknown = VantageServiceInstallResponder.HandleCommand("Uninstall", "");
            Assert.Equal((404, "CommandNotSupported", ResponseType.Failed), (unknown.ErrorCode, unknown.ErrorDesc, unknown.Type));
        }

        [Fact]
        public async Task UntrustedClientGetsAnEmptyResponseOnThePipe()
        {
            var service = new InstallerHelperService(new ManualResetEvent(false));
            service.Start();
            try
            {
                using (var client = new NamedPipeClientStream(".", "0AFD4806-1684-4413-AF9E-355CCE12611B", PipeDirection.InOut))
                {
                    client.Connect(5000);
                    // BinaryWriter sends the string with a length prefix, and
                    // BinaryReader.ReadString expects the same framing for the reply.
                    new BinaryWriter(client).Write("{\"Contract\":\"VantageServiceInstall\",\"Command\":\"GetStatus\"}");
                    var response = Task.Run(() => new BinaryReader(client).ReadString());
                    Assert.Same(response, await Task.WhenAny(response, Task.Delay(5000)));
                    // The reply must arrive within 5 seconds and be empty, because the test
                    // process is an untrusted client.
                    Assert.Equal("", await response);
                }
            }
            finally
            {
                // Stopping in finally frees the pipe even when an assertion fails.
                service.Stop();
            }
        }

        [Theory]
        [InlineData(InstallStateTrigger.InstallCommand)]
        [InlineData(InstallStateTrigger.SvcExited)]
        public void InstallStartsOnceAndFinishesWhenDone(InstallStateTrigger trigger)
        {
            // nonPublic true lets the test use a non-public constructor, which gives it a machine
            // separate from InstallStatemachine.Instance.
            using (var machine = (InstallStatemachine)Activator.CreateInstance(typeof(InstallStatemachine), true))
            {
                var installs = 0;
                var finished = new ManualResetEventSlim();
                machine.InstallTriggered += (sender, args) => Interlocked.Increment(ref installs);
                machine.Finished += (sender, args) => finished.Set();

                // Either trigger starts the install. Later start triggers are rejected with false,
                // and ActionDone is accepted.
                Assert.True(machine.Fire(trigger));
                Assert.False(machine.Fire(InstallStateTrigger.InstallCommand));
                Assert.False(machine.Fire(InstallStateTrigger.SvcExited));
                Assert.True(machine.Fire(InstallStateTrigger.ActionDone));

                // Finished and the install count are checked with timeouts, since the handlers may
                // run after Fire returns; InstallTriggered must fire exactly once.
                Assert.True(finished.Wait(5000));
                Assert.True(SpinWait.SpinUntil(() => installs == 1, 5000));
                Assert.Equal(InstallState.Finish, machine.State);
            }
        }
    }
}
