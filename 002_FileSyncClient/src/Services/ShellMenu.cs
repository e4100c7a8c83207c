using Microsoft.Win32;

namespace FileSyncClient.Services;

/// <summary>
/// Adds "Send to Phone" to the Windows file right-click menu, for the current user only.
/// Clicking it hands the file or folder to the app, so the user doesn't have to find
/// the right window first.
/// </summary>
public static class ShellMenu
{
    /// <summary>
    /// These names are registry key names. Unregister deletes only keys under the current names, so
    /// renaming one leaves the old key in the menu.
    /// </summary>
    private const string Verb = "FileSync.SendToPhone";
    private const string ShareVerb = "FileSync.ShareLink";
    private const string OthersVerb = "FileSync.SendToOthers";

    // Sending to someone else's phone, as its own entry next to Send to Phone.
    private static string OthersKeyPath
        => @"Software\Classes\*\shell\" + OthersVerb;

    // Per user, so the entry appears for whoever is logged in and not for anyone else.
    private static string KeyPath
        => @"Software\Classes\*\shell\" + Verb;

    /// <summary>In the packaged build the right-click entries are not written, so this is
    /// a no-op there.</summary>
    public static bool Supported => !FileSyncClient.Services.PackageIdentity.IsPackaged;

    public static void Register(string exePath)
    {
        if (!Supported) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            // The key's default value is the text shown in the menu.
            key!.SetValue("", "Send to Phone");
            // ",0" picks the first icon in the exe. The path is quoted so one with spaces is read
            // whole.
            key.SetValue("Icon", "\"" + exePath + "\",0");
            using var cmd = key.CreateSubKey("command")!;
            // %1 is the path the user right-clicked. Windows quotes it.
            cmd.SetValue("", $"\"{exePath}\" --send-to-phone \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Warn("shell", "Could not add Send to Phone to the right-click menu: " + ex.Message); }
    }

    public static void Unregister()
    {
        // This does not check Supported, so it still removes entries when called directly in the
        // packaged build. A key that was never written is not an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Warn("shell", "Could not remove Send to Phone from the right-click menu: " + ex.Message); }
    }

    // Folders get a Share link entry too, and it's its own key rather than the "*" one, so a
    // right-click on a file doesn't pick it up as well.
    private static string ShareKeyPath
        => @"Software\Classes\Directory\shell\" + ShareVerb;

    public static void RegisterShareFolder(string exePath)
    {
        if (!Supported) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ShareKeyPath);
            key!.SetValue("", "Share link");
            key.SetValue("Icon", "\"" + exePath + "\",0");
            using var cmd = key.CreateSubKey("command")!;
            cmd.SetValue("", $"\"{exePath}\" --share-folder \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Warn("shell", "Could not add Share link to the right-click menu of folders: " + ex.Message); }
    }

    public static void UnregisterShareFolder()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(ShareKeyPath, throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Warn("shell", "Could not remove Share link from the right-click menu of folders: " + ex.Message); }
    }

    public static void RegisterOthers(string exePath)
    {
        if (!Supported) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(OthersKeyPath);
            key!.SetValue("", "Send to Others");
            key.SetValue("Icon", "\"" + exePath + "\",0");
            using var cmd = key.CreateSubKey("command")!;
            cmd.SetValue("", $"\"{exePath}\" --send-to-others \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Warn("shell", "Could not add Send to Others to the right-click menu: " + ex.Message); }
    }

    public static void UnregisterOthers()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(OthersKeyPath, throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Warn("shell", "Could not remove Send to Others from the right-click menu: " + ex.Message); }
    }

    /// <summary>
    /// Adds or removes the Send to Others entry, following the Settings toggle.
    /// </summary>
    public static void ApplyOthers(bool wanted, string exePath)
    {
        if (!Supported) return;
        if (wanted) RegisterOthers(exePath); else UnregisterOthers();
    }

    public static void Apply(bool wanted, string exePath)
    {
        // In the packaged build this returns before Unregister, so Apply(false) leaves any
        // existing entry in place there.
        if (!Supported) return;
        if (wanted) Register(exePath); else Unregister();
    }
}
