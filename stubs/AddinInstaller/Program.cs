// Stand-in for the Vantage AddinInstaller program (Evritra.Vantage.AddinInstaller.exe), for running the
// installer under Mono. It installs addins from a folder or applies pending addin updates, each addin being
// one subfolder copied to %programdata%\Evritra\Vantage\Addins\<addin name>.
using System;
using System.IO;

internal static class Program
{
    private static readonly string AddinsFolder =
        Environment.ExpandEnvironmentVariables(@"%programdata%\Evritra\Vantage\Addins");

    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0].Equals("/installFrom", StringComparison.OrdinalIgnoreCase))
            return InstallFrom(args[1]);
        if (args.Length == 2 && args[0].Equals("/update", StringComparison.OrdinalIgnoreCase))
            return Update(args[1]);
        Console.Error.WriteLine("Usage: Evritra.Vantage.AddinInstaller.exe /installFrom <folder> | /update <folder>");
        return 1;
    }

    // Every subfolder of the source folder is one addin; files directly in it
    // (hypothesis.config, ConfigCache.json) are not addins and are skipped.
    private static int InstallFrom(string source)
    {
        if (!Directory.Exists(source))
        {
            Console.Error.WriteLine("Addin source folder not found: " + source);
            return 1;
        }
        foreach (string addin in Directory.GetDirectories(source))
        {
            string name = Path.GetFileName(addin);
            Replace(addin, name);
            Console.WriteLine("Installed addin " + name);
        }
        return 0;
    }

    // Every subfolder of the update folder is the new content of the addin of that name;
    // once applied it is removed from the update folder. No update folder means nothing pending.
    private static int Update(string updates)
    {
        if (!Directory.Exists(updates))
        {
            Console.WriteLine("No pending addin updates.");
            return 0;
        }
        foreach (string addin in Directory.GetDirectories(updates))
        {
            string name = Path.GetFileName(addin);
            Replace(addin, name);
            Directory.Delete(addin, true);
            Console.WriteLine("Updated addin " + name);
        }
        return 0;
    }

    private static void Replace(string source, string name)
    {
        string target = Path.Combine(AddinsFolder, name);
        if (Directory.Exists(target))
            Directory.Delete(target, true);
        Copy(source, target);
    }

    private static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (string folder in Directory.GetDirectories(source))
            Copy(folder, Path.Combine(target, Path.GetFileName(folder)));
    }
}
