using System.Diagnostics;

namespace FileSyncClient.Services;

/// <summary>
/// The watchdog (FileSyncWatchdog.exe beside the app) starts the client again if it stops.
/// It runs only while the wake helper is on and someone is signed in.
/// </summary>
public static class WatchdogControl
{
    static string ExePath => Path.Combine(AppContext.BaseDirectory, "FileSyncWatchdog.exe");

    /// <summary>False when the watchdog was not installed with the app.</summary>
    public static bool Available => File.Exists(ExePath);

    /// <summary>Starts the watchdog for this client when on and not yet running; stops it when off.</summary>
    public static void Apply(bool on)
    {
        if (!on) { StopRunning(); return; }
        if (!Available || Running().Length > 0) return;
        try
        {
            Process.Start(new ProcessStartInfo(ExePath, "--watch " + Environment.ProcessId) { UseShellExecute = false, CreateNoWindow = true });
            AppLog.Info("watchdog", "Started the watchdog");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn("watchdog", "Could not start the watchdog: " + ex.Message);
        }
    }

    /// <summary>Stops the running watchdog, so it does not start the client again.</summary>
    public static void StopRunning()
    {
        foreach (var p in Running())
        {
            using (p)
            {
                try { p.Kill(); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    AppLog.Warn("watchdog", "Could not stop the watchdog: " + ex.Message);
                }
            }
        }
    }

    static Process[] Running() => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExePath));
}
