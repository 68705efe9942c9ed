// Stand-in for Windows' service manager as reached through sc.exe, for running the installer under Mono.
// Services are kept where Windows keeps them: HKLM\SYSTEM\CurrentControlSet\Services\<name>.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

internal static class Program
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    // Windows keeps a service's running state in the service manager's memory; the stand-in keeps it
    // in a value of the service's key of its own, using Windows' SERVICE_STATUS codes.
    private const string StateValue = "StandInState";
    private const int Stopped = 1;
    private const int Running = 4;

    private static readonly Dictionary<string, int> StartTypes =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "auto", 2 }, { "demand", 3 }, { "disabled", 4 } };

    private static int Main(string[] args)
    {
        if (args.Length < 2)
            return Usage();
        string command = args[0].ToLowerInvariant();
        string name = args[1];
        Dictionary<string, string> options = command == "create" || command == "config" ? ParseOptions(args) : null;
        if (command == "create")
        {
            if (options == null || !options.ContainsKey("binpath"))
                return Usage();
            using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
            {
                if (existing != null)
                    return Fail("CreateService", 1073, "The specified service already exists.");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + name))
            {
                key.SetValue("Type", 0x10, RegistryValueKind.DWord);
                key.SetValue("Start", 3, RegistryValueKind.DWord);
                key.SetValue("ErrorControl", 1, RegistryValueKind.DWord);
                key.SetValue("ObjectName", "LocalSystem");
                key.SetValue("DisplayName", name);
                SetState(key, Stopped);
                Configure(key, options);
            }
            Console.WriteLine("[SC] CreateService SUCCESS");
            return 0;
        }
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + name, true))
        {
            if (key == null)
                return Fail("OpenService", 1060, "The specified service does not exist as an installed service.");
            int state = (int)key.GetValue(StateValue, Stopped);
            switch (command)
            {
                case "config" when options != null:
                    Configure(key, options);
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                case "description" when args.Length == 3:
                    key.SetValue("Description", args[2]);
                    key.Flush();
                    Console.WriteLine("[SC] ChangeServiceConfig2 SUCCESS");
                    return 0;
                case "start" when state == Running:
                    return Fail("StartService", 1056, "An instance of the service is already running.");
                case "start" when (int)key.GetValue("Start", 3) == 4:
                    return Fail("StartService", 1058, "The service cannot be started, either because it is disabled "
                        + "or because it has no enabled devices associated with it.");
                // The whole ImagePath is taken as one file name, so a binpath with arguments after
                // the executable fails this check, whereas the service manager splits the command
                // line.
                case "start" when !File.Exists(ImagePath(key)):
                    return Fail("StartService", 2, "The system cannot find the file specified.");
                // No process is launched: the state value is set and RUNNING printed at once,
                // where sc.exe usually reports START_PENDING with the service's PID while the
                // service starts.
                case "start":
                    SetState(key, Running);
                    return PrintState(name, Running);
                case "stop" when state != Running:
                    return Fail("ControlService", 1062, "The service has not been started.");
                // No stop control reaches any process; only the stored state goes back to stopped.
                case "stop":
                    SetState(key, Stopped);
                    return PrintState(name, Stopped);
                case "query" when args.Length == 2:
                    return PrintState(name, state);
                default:
                    return Usage();
            }
        }
    }

    // Reads the "option= value" pairs following the service name; null when one is malformed or unknown.
    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 2; i < args.Length; i += 2)
        {
            string option = args[i].ToLowerInvariant();
            if (!option.EndsWith("=") || i + 1 >= args.Length)
                return null;
            option = option.TrimEnd('=');
            // Only binpath, displayname and start with auto, demand or disabled are accepted;
            // sc.exe's other options, such as type=, obj= or depend=, and start= boot, system or
            // delayed-auto, end in the usage text here.
            bool known = option == "binpath" || option == "displayname" || option == "start" && StartTypes.ContainsKey(args[i + 1]);
            if (!known)
                return null;
            options[option] = args[i + 1];
        }
        return options;
    }

    private static void Configure(RegistryKey key, Dictionary<string, string> options)
    {
        if (options.TryGetValue("binpath", out string binPath))
            key.SetValue("ImagePath", binPath, RegistryValueKind.ExpandString);
        if (options.TryGetValue("start", out string start))
            key.SetValue("Start", StartTypes[start], RegistryValueKind.DWord);
        if (options.TryGetValue("displayname", out string displayName))
            key.SetValue("DisplayName", displayName);
        key.Flush();
    }

    // The service's executable: ImagePath without quotes, environment variables expanded. Read unexpanded,
    // because Mono's own expansion of ExpandString values drops the character after each %variable%.
    private static string ImagePath(RegistryKey key)
    {
        string imagePath = (string)key.GetValue("ImagePath", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
        return Environment.ExpandEnvironmentVariables(imagePath.Trim('"'));
    }

    private static void SetState(RegistryKey key, int state)
    {
        key.SetValue(StateValue, state, RegistryValueKind.DWord);
        key.Flush();
    }

    private static int PrintState(string name, int state)
    {
        bool running = state == Running;
        Console.WriteLine("\nSERVICE_NAME: {0}\n        TYPE               : 10  WIN32_OWN_PROCESS\n"
            + "        STATE              : {1}\n                                ({2}, NOT_PAUSABLE, {3})\n"
            + "        WIN32_EXIT_CODE    : 0  (0x0)\n        SERVICE_EXIT_CODE  : 0  (0x0)\n"
            + "        CHECKPOINT         : 0x0\n        WAIT_HINT          : 0x0",
            name, running ? "4  RUNNING" : "1  STOPPED", running ? "STOPPABLE" : "NOT_STOPPABLE",
            running ? "ACCEPTS_SHUTDOWN" : "IGNORES_SHUTDOWN");
        return 0;
    }

    private static int Fail(string operation, int code, string message)
    {
        Console.WriteLine("[SC] {0} FAILED {1}:\n\n{2}\n", operation, code, message);
        return code;
    }

    private static int Usage()
    {
        Console.WriteLine("USAGE: sc <create|config|description|start|stop|query> <service name> [option= value ...]");
        return 1639;
    }
}
