/*
 * Checks whether the parent of a given process is trusted. It answers false, with a log line, when
 * the parent id can't be read.
 */
using System;
using System.Diagnostics;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.Utilities.CVHelper.Validation
{
    public static class ProcessValidationExtensions
    {
        public static bool IsParentProcessTrusted(this Process process)
        {
            try
            {
                return ProcTrustedStatusHelper.IsTrusted((uint)process.ParentProcessId(), out _);
            }
            catch (Exception e)
            {
                Logger.Info($"Parent process is not trusted. ErrMsg: {e.Message}");
                return false;
            }
        }
    }
}
