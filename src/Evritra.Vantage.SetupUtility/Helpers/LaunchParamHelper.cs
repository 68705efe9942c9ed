/*
 * Turns the setup's command-line arguments into a Param, matching each flag name in any case and
 * with any leading slashes or dashes removed.
 */
using System;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class LaunchParamHelper
    {
        // The setup passes: /TempFolder <folder> /InstallFolder <folder> [/InstParam <WaitCommand|...>]
        public static Param ToParam(string[] args)
        {
            var param = new Param();
            // The loop stops one short of the end so that a flag always has a value to take, and a
            // trailing flag with no value is ignored; ++i skips over the value it consumed.
            for (var i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i].TrimStart('/', '-').ToLowerInvariant())
                {
                    case "tempfolder":
                        param.TempFolder = args[++i];
                        break;
                    case "installfolder":
                        param.InstallFolder = args[++i];
                        break;
                    case "instparam":
                        param.InstParam = args[++i];
                        break;
                }
            }
            return param;
        }
    }
}
