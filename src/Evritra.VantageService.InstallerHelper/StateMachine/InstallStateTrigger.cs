/*
 * Names the three events that can drive changes between InstallState values.
 */
namespace Evritra.VantageService.InstallerHelper.StateMachine
{
    public enum InstallStateTrigger
    {
        InstallCommand,
        SvcExited,
        ActionDone
    }
}
