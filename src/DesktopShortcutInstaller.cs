/*
 * Holds the fixed path where the self-updater installs and relaunches the launcher.
 */
namespace QuaneTia;

internal static class DesktopShortcutInstaller
{
    internal static string InstalledExe => @"G:\RO3LauncherRepair\QA-SelfUpdate-0614\Installed\QuaneTia.exe";
}
