/*
 * Holds the parsed launch arguments: InstParam is empty when it isn't passed, and the folders are
 * null.
 */
namespace Evritra.Vantage.SetupUtility.Helpers
{
    public class Param
    {
        public string TempFolder { get; set; }
        public string InstallFolder { get; set; }
        public string InstParam { get; set; } = string.Empty;
    }
}
