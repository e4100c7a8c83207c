/*
 * Application entry point. At launch it reads command-line switches that queue files to send to a
 * phone, files to send to others, or folders to share. It then takes a single-instance lock and
 * tells it whether any of those switches appeared. If another copy holds the lock, this process
 * exits. A background launch, by switch or by Windows startup task, ends unless saved settings
 * show a signed-in user who chose to stay signed in. Otherwise the main window is created but not
 * activated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using FileSyncClient.Services;

namespace FileSyncClient;

public partial class App : Application
{
    private Window _window;

    public App()
    {
        AppLog.Start();
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            AppLog.Error("crash", "Unhandled error in the window: " + e.Message, e.Exception);
            AppLog.Flush();
        };
    }

    /// <summary>True when Windows launched the app through its startup task.</summary>
    private static bool StartedByWindowsTask()
    {
        // Unpackaged runs have no startup task, so activation arguments are not read.
        if (!PackageIdentity.IsPackaged)
            return false;
        try
        {
            return AppInstance.GetCurrent().GetActivatedEventArgs().Kind == ExtendedActivationKind.StartupTask;
        }
        catch (Exception)
        {
            // Any failure reading activation arguments is treated as a normal launch.
            return false;
        }
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        string[] cmd = Environment.GetCommandLineArgs();

        int phoneAt = Array.IndexOf(cmd, "--send-to-phone");
        bool toPhone = phoneAt >= 0;
        // Every later argument not starting with "--" is taken, not just those up to the next
        // switch, so "--send-to-phone a.txt --background b.txt" yields a.txt and b.txt.
        List<string> phoneFiles = toPhone
            ? cmd.Skip(phoneAt + 1).Where(a => !a.StartsWith("--")).ToList()
            : new List<string>();
        if (phoneFiles.Count > 0)
            SendQueue.Add(phoneFiles);

        int othersAt = Array.IndexOf(cmd, "--send-to-others");
        bool toOthers = othersAt >= 0;
        if (toOthers)
        {
            List<string> otherFiles = cmd.Skip(othersAt + 1).Where(a => !a.StartsWith("--")).ToList();
            if (otherFiles.Count > 0)
                SendQueue.Others.Add(otherFiles);
        }

        int folderAt = Array.IndexOf(cmd, "--share-folder");
        bool shareFolder = folderAt >= 0;
        if (shareFolder)
        {
            List<string> folders = cmd.Skip(folderAt + 1).Where(a => !a.StartsWith("--")).ToList();
            if (folders.Count > 0)
                SendQueue.Folders.Add(folders);
        }

        // The flags are true even when a switch had no files, so the lock is told about the switch
        // regardless.
        if (!SingleInstance.TryAcquire(toPhone | toOthers | shareFolder))
        {
            AppLog.Info("app", "Another copy is already running; asked it to show itself");
            Environment.Exit(0);
            return;
        }

        bool background = cmd.Contains("--background") || StartedByWindowsTask();
        if (background)
        {
            AppSettings settings = AppSettings.Load();
            if (!settings.IsLoggedIn || !settings.KeepSignedIn)
            {
                AppLog.Info("app", "Started in the background with nobody signed in; ending");
                Environment.Exit(0);
                return;
            }
        }

        _window = new MainWindow();
        // In background mode the window exists but is not shown here.
        if (!background)
            _window.Activate();
    }
}
