using Microsoft.Win32;

namespace FileSyncClient.Services;

/// <summary>
/// Run FileSync wh the PC is turned on, so the update schedule (06:00 each
/// morning) actually happens even when nobody logs in first.
/// </summary>
public static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "FileSync";
    const string StartupTaskId = "FileSyncApp";

    public static bool IsEnabled
    {
        get
        {
            // A start item that isn't there is the ordinary state, not an error.
            if (PackageIdentity.IsPackaged) return PackageIdentity.StartupEnabled(StartupTaskId);

            // A missing Run key gives null, which reads as disabled.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) != null;
        }
    }

    public static void Set(bool enabled)
    {
        // The packaged build is a start-up task in its own manifest; a second
        // one written into the Run registry key would start two of these.
        if (PackageIdentity.IsPackaged) { PackageIdentity.SetStartup(StartupTaskId, enabled); return; }

        // CreateSubKey opens the key or creates it if it is absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so spaces in it survive, and --background marks a sign-in start.
        // Disabling twice is harmless because a missing value does not throw.
        if (enabled)
            key.SetValue(ValueName, "\"" + Environment.ProcessPath + "\" --background");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
