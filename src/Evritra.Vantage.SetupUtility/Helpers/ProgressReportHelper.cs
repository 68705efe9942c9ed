using System;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    // The setup that starts the helper reads its progress from the helper's standard output.
    public static class ProgressReportHelper
    {
        public static void ReportProgress(string step, int percent)
        {
            Console.WriteLine($"Progress: {percent}% {step}");
            Logger.Info($"Progress: {percent}% {step}");
        }

        public static void ReportException(Exception exception)
        {
            Console.WriteLine($"Exception: {exception.Message}");
            Logger.Error($"Reported exception: {exception}");
        }
    }
}
