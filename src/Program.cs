/*
 * Picks one of three modes from the first argument: the self-update helper, a smoke probe that
 * runs one update check and exits with 0 or 12, or a default run that records its product version.
 */
using System.Diagnostics;
using System.IO;
using QuaneTia.Patching;

namespace QuaneTia;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (LauncherSelfUpdater.IsApplyHelper(args))
        {
            return LauncherSelfUpdater.ApplyFromVerifiedExecutable(args);
        }

        if (args.Length > 0 && args[0] == "--smoke-probe")
        {
            string key = File.ReadAllText(@"G:\RO3LauncherRepair\Decompiled\LorvaRex.PatchPublicKey");
            bool started = await LauncherSelfUpdater.CheckAndStartAsync(
                new Uri("https://updates.example/stable/v2/qa-selfupdate/"), key);

            Console.WriteLine("QA_CHECK_STARTED=" + started);
            return started ? 0 : 12;
        }

        // The default run writes its own ProductVersion to a result file and prints it.
        string version = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductVersion!;
        File.WriteAllText(@"G:\RO3LauncherRepair\QA-SelfUpdate-0614\Result.txt", version);
        Console.WriteLine("QA_UPDATED_VERSION=" + version);

        return 0;
    }
}
