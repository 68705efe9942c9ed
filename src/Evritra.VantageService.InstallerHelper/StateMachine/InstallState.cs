/*
 * Names the three states an install can be in: pending, installing and finished.
 */
namespace Evritra.VantageService.InstallerHelper.StateMachine
{
    public enum InstallState
    {
        PendingInstall,
        Installing,
        Finish
    }
}
