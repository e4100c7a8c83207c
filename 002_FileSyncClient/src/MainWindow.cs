/*
 * This part of the main window connects the About text, the Settings switches, folder setup and
 * the Drive page helpers to the saved settings. Each switch handler returns early while
 * _loadingSettings is set, so code can move a control without that counting as a user change. Most
 * handlers save the settings at once. Folder changes read their folder from a control Tag of the
 * form "kind|path" and run through RunFolderOperationAsync. That method locks the setup cards,
 * runs the work on a background thread with a fresh PhotoStore, and applies the settings only when
 * the work succeeds. It then always restarts the server so the server uses the new folder list.
 * Before a folder is used, the code checks it against folders already chosen on the same drive and
 * asks the person first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using FileSyncClient.Services;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    // Alerts also go to the log; a message is not repeated
    // more often than once a day.
    private void Warn(string key, string text)
    {
        // A key shown less than 24 hours ago returns here without logging or a hint. For example,
        // a key shown at 09:00 is silent at 20:00 and appears again at 09:01 the next day.
        if (_alerted.TryGetValue(key, out var when) &&
            DateTime.UtcNow - when < TimeSpan.FromHours(24)) return;
        // The time is stored only when the alert is actually shown, so the 24-hour window starts
        // from the last shown alert, not from the last attempt.
        _alerted[key] = DateTime.UtcNow;
        AppLog.Warn("alerts", text);
        _tray.ShowHint(text);
    }

    // --- About -----------------------------------------------------------
    private void FillAbout()
    {
        var a = Assembly.GetExecutingAssembly();
        var version = a.GetName().Version ?? new Version(1, 0, 0, 0);
        // The build date comes from the last write time of the assembly file on disk, in local
        // time.
        var built = System.IO.File.GetLastWriteTime(a.Location);
        AboutVersionText.Text =
            $"Version {version.Major}.{version.Minor}.{version.Build}  ·  build {version.Revision}  ·  The WELVALIO Initiative";
        AboutDetailsText.Text = string.Join(Environment.NewLine,
            $"WELVALIO-FileSync for Windows: {version}",
            $"Built: {built:d MMMM yyyy}",
            $".NET: {Environment.Version}",
            $"Windows: {Environment.OSVersion.Version}");
        // The links are set only when ApiBaseUrl, with its trailing slashes removed, parses as an
        // absolute URI; otherwise they keep the NavigateUri they already had.
        if (Uri.TryCreate(_settings.ApiBaseUrl.TrimEnd('/'), UriKind.Absolute, out var home))
        {
            AboutWebsiteLink.NavigateUri = home;
            // The base path is trimmed because a path starting with "/" replaces the base path. A
            // base path "/app" gives "/app/privacy.php", and a root base path "/" trims to "" and
            // gives "/privacy.php".
            AboutPrivacyLink.NavigateUri = new Uri(home, home.AbsolutePath.TrimEnd('/') + "/privacy.php");
            AboutTermsLink.NavigateUri = new Uri(home, home.AbsolutePath.TrimEnd('/') + "/terms.php");
        }
    }

    // --- Settings tab ----------------------------------------------------
    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected; that and programmatic updates leave the
        // saved theme alone.
        if (_loadingSettings || ThemeBox.SelectedIndex < 0) return;
        // Index 1 is light, 2 is dark, and 0 or any other index is system.
        var mode = ThemeBox.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" };
        _settings.Theme = mode;
        _settings.Save();
        AppTheme.SetMode(mode);
    }

    private void AskPasswordToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Only the owner's toggle is saved; for anyone else the handler returns and the setting is
        // unchanged.
        if (_loadingSettings || !IsOwner) return;
        _settings.AskPasswordWhenOpened = AskPasswordToggle.IsOn;
        _settings.Save();
        // The profile UI is drawn again so it matches the new password setting.
        ApplyProfileToUi();
    }

    private void KeepSignedInToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.KeepSignedIn = KeepSignedInToggle.IsOn;
        _settings.Save();
    }

    // --- Sharing link: concurrent transfers -------------------------------
    private void ShareLimitBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_loadingSettings) return;
        // NumberBox reports NaN when the text is empty or cannot be parsed.
        if (double.IsNaN(args.NewValue))
        {
            // The field is empty or not a number: put the current limit back.
            sender.Value = _settings.ShareMaxConcurrent;
            return;
        }
        // The value is pinned to the ShareGate limits and then truncated by the int cast, so 3.7
        // becomes 3 when 3 is within the range.
        _settings.ShareMaxConcurrent = (int)Math.Clamp(args.NewValue, ShareGate.MinLimit, ShareGate.MaxLimit);
        _settings.Save();
        // The null-conditional skips this step when no share host is running; otherwise the gate
        // is told the limit changed.
        _shareHost?.Gate.LimitChanged();
    }

    private void RemoteAccessToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.RemoteAccess = RemoteAccessToggle.IsOn;
        _settings.Save();
    }

    private void AutoStartToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        // AutoStart.Set can throw. Unlike the other switches, this one stores nothing in
        // _settings; the switch mirrors AutoStart.IsEnabled.
        try
        {
            AutoStart.Set(AutoStartToggle.IsOn);
            SettingsError.IsOpen = false;
        }
        catch (Exception ex)
        {
            SettingsError.Message = "Could not change this setting: " + ex.Message;
            SettingsError.IsOpen = true;
            // Raising the flag makes the revert below pass through this handler without calling
            // AutoStart.Set a second time.
            _loadingSettings = true;                            // put the switch back
            AutoStartToggle.IsOn = AutoStart.IsEnabled;
            _loadingSettings = false;
        }
    }

    private void WakeHelperToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.WakeHelper = WakeHelperToggle.IsOn;
        _settings.Save();
        // The watchdog is turned on or off at once to match the saved value.
        WatchdogControl.Apply(_settings.WakeHelper);
    }

    // Settings panel buttons -------------------------------------------------
    private void QuitButton_Click(object sender, RoutedEventArgs e)
    {
        // The watchdog is stopped before Quit so it does not start the client again after it
        // exits.
        WatchdogControl.StopRunning();      // do not bring this client back
        Quit();
    }

    private async void BrowseChat_Click(object sender, RoutedEventArgs e)
    {
        var path = await PickFolderAsync();
        if (path == null) return;
        // The current chat folder is passed as the folder being replaced; only a true result
        // changes the setting and redraws the lists.
        if (CheckNewFolder(path, _settings.ChatFolder))
        {
            _settings.ChatFolder = path;
            RefreshSetupLists();
        }
    }

    private async void BrowseDrive_Click(object sender, RoutedEventArgs e)
    {
        var path = await PickFolderAsync();
        if (path == null) return;
        if (CheckNewFolder(path, _settings.DriveFolder))
        {
            _settings.DriveFolder = path;
            RefreshSetupLists();
        }
    }

    // --- Setup: choosing folders -----------------------------------------
    private async void AddExtraFolder_Click(object sender, RoutedEventArgs e)
    {
        // When LookForSetupInAsync reports true, the picked folder is handled there and is not
        // added as an extra folder.
        var path = await PickCheckedFolderAsync(FolderKind.Extra);
        if (path is not null && await LookForSetupInAsync(path)) return;
        if (path != null && CheckNewFolder(path))
        {
            _settings.ExtraPhotoFolders.Add(path);
            RefreshSetupLists();
        }
    }

    private async void AddBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = await PickCheckedFolderAsync(FolderKind.Backup);
        if (path != null && CheckNewFolder(path))
        {
            _settings.BackupFolders.Add(path);
            RefreshSetupLists();
        }
    }

    // Draws a folder's free space, or a warning when its drive is not connected.
    private void ShowSpace(TextBlock line, string folder)
    {
        // An empty or whitespace folder skips the "not connected" warning and falls through to
        // DriveInfoText.
        if (!string.IsNullOrWhiteSpace(folder) && !DriveConnected(folder))
        {
            line.Text = "This drive is not connected.";
            line.Opacity = 1;
            line.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            return;
        }
        line.Text = DriveInfoText(folder);
        line.Opacity = 0.7;
        // The line is reused for the same folder later, so the red warning colour has to be
        // cleared when the drive is back.
        line.ClearValue(TextBlock.ForegroundProperty);
    }

    private void RefreshSetupLists()
    {
        PhotosPathText.Text = _settings.PhotosFolder;
        ShowSpace(PhotosInfoText, _settings.PhotosFolder);
        DrivePathText.Text = _settings.DriveFolder;
        ShowSpace(DriveInfoLine, _settings.DriveFolder);
        ChatPathText.Text = _settings.ChatFolder;
        ShowSpace(ChatInfoLine, _settings.ChatFolder);

        // The lists are rebuilt from the settings each time, so every add, remove or move shows up
        // after this call.
        ExtraFoldersList.ItemsSource = _settings.ExtraPhotoFolders
            .Select(f => new FolderItem(f, DriveInfoText(f), "extra")).ToList();
        NoExtraText.Visibility = _settings.ExtraPhotoFolders.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        BackupFoldersList.ItemsSource = _settings.BackupFolders
            .Select(f => new FolderItem(f, DriveInfoText(f), "backup")).ToList();
        NoBackupText.Visibility = _settings.BackupFolders.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;

        RefreshDriveWarning();
    }

    /// <summary>
    /// The data folder is ApplicationData\FileSync\data, the same for every store this window
    /// creates.
    /// </summary>
    private static string DataDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "data");

    /// <summary>
    /// Each call builds a new store from the current folder settings and gives it the encryption
    /// keys. RunFolderOperationAsync calls this on the UI thread before starting the background
    /// work.
    /// </summary>
    private PhotoStore NewStore() => new PhotoStore(
        _settings.AllPhotoFolders, _settings.BackupFolders, DataDir(),
        _settings.GetOrCreateSpace, _settings.SpaceFolders) { Keys = _encryption };

    private void ShowSetupMessage(string text)
    {
        SetupError.Message = text;
        SetupError.IsOpen = true;
    }

    private (string Kind, string Path) ParseKey(object sender)
    {
        // The Tag must contain '|'. Without one, split is -1 and the range below throws.
        var tag = (string)((FrameworkElement)sender).Tag;
        var split = tag.IndexOf('|');
        var kind = tag[..split];
        // "backup|D:\Copies" gives ("backup", "D:\Copies"). For "main" the text after '|' is
        // ignored and the current PhotosFolder is used, so a stale tag still points at the right
        // folder.
        return (kind, kind == "main" ? _settings.PhotosFolder : tag[(split + 1)..]);
    }

    // The folder's manage menu. "The drive is gone" only appears when the
    // folder is on a drive that is not connected.
    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        var button = (FrameworkElement)sender;
        var key = (string)button.Tag;
        var menu = new MenuFlyout();
        // The "drive is gone" item is offered only when the folder's drive root cannot be found.
        if (!DriveConnected(ParseKey(button).Path))
            Item("The drive is gone: use another folder…", FolderLost_Click);
        Item("Move…", FolderMove_Click);
        Item("Merge into another folder…", FolderMerge_Click);
        Item("Split by person…", FolderSplit_Click);
        // The main folder has no Remove item; it can only be moved, merged, split or replaced.
        if (!key.StartsWith("main|"))
            Item("Remove", FolderRemove_Click);
        menu.ShowAt(button);

        // Every item carries the same "kind|path" Tag, so the chosen handler can call ParseKey on
        // the item itself.
        void Item(string text, RoutedEventHandler click)
        {
            var item = new MenuFlyoutItem { Text = text, Tag = key };
            item.Click += click;
            menu.Items.Add(item);
        }
    }

    private async Task RunFolderOperationAsync(string title,
        Func<PhotoStore, Action<string>, string> work,
        Action applySettings)
    {
        // A second operation started while one is running is dropped without a message.
        if (_busy) return;
        _busy = true;
        SetupCards.IsHitTestVisible = false;
        SetupCards.Opacity = 0.5;
        SetupBusy.Visibility = Visibility.Visible;
        SetupBusyText.Text = title;
        SetupInfo.IsOpen = false;
        SetupError.IsOpen = false;
        string result;
        var ok = false;
        try
        {
            var store = NewStore();
            // The work runs on the thread pool with a progress callback that discards everything.
            // It must not touch the UI or _settings, which is why its inputs are read on the UI
            // thread first.
            result = await Task.Run(() => work(store, /*progress:*/ _ => { }));
            ok = true;
        }
        catch (Exception ex) { result = "Something went wrong: " + ex.Message; }

        // This runs after the await on the UI thread; settings are applied and saved only when the
        // work succeeded.
        if (ok)
        {
            applySettings();
            _settings.Save();
        }
        SetupBusy.Visibility = Visibility.Collapsed;
        SetupCards.IsHitTestVisible = true;
        SetupCards.Opacity = 1;
        _busy = false;
        SetupInfo.Message = result;
        SetupInfo.IsOpen = true;
        RefreshSetupLists();

        // Folders changed: the server and the reconciliation need the new ones.
        await _server.StopAsync();
        _store = null;
        _reconciled = false;
        await StartServerAsync();
    }

    /// <summary>
    /// (12, 0) gives "Moved 12 files to X."; (12, 3) adds "3 could not be moved yet and will be
    /// retried."
    /// </summary>
    private static string Summary((int Moved, int Deferred) r, string where) =>
        $"Moved {r.Moved} files to {where}." +
        (r.Deferred > 0 ? $" {r.Deferred} could not be moved yet and will be retried." : "");

    private async void FolderMove_Click(object sender, RoutedEventArgs e)
    {
        var (kind, path) = ParseKey(sender);
        // Any kind other than "backup" or "main" is treated as an extra photo folder.
        var folderKind = kind == "backup" ? FolderKind.Backup : kind == "main" ? FolderKind.Main : FolderKind.Extra;
        var dest = await PickCheckedFolderAsync(folderKind, exclude: path);
        if (dest == null) return;
        // A destination equal to, inside, or containing the source is refused before anything is
        // moved.
        if (Overlaps(dest, path))
        {
            ShowSetupMessage("The new folder cannot be the same as, inside, or around the folder you are moving.");
            return;
        }
        // The folder being moved is passed as the one being replaced.
        if (!CheckNewFolder(dest, path)) return;

        await RunFolderOperationAsync("Moving " + path + "…", (store, report) =>
        {
            // Backup folders move with MoveBackupContents; main and extra folders move with
            // MovePhotoContents.
            return Summary(kind switch
            {
                "backup" => store.MoveBackupContents(path, dest, null, report),
                _ => store.MovePhotoContents(path, dest, null, report)
            }, dest);
        }, () =>
        {
            if (kind == "main") _settings.PhotosFolder = dest;
            else
            {
                var list = kind == "backup" ? _settings.BackupFolders : _settings.ExtraPhotoFolders;
                // If the old path is no longer in the list, nothing is replaced and the list keeps
                // its current entries.
                var i = list.IndexOf(path);
                if (i >= 0) list[i] = dest;
            }

            // Only photo folders hold person spaces, so space paths under the old folder are
            // rebased onto the new one; backup moves leave them alone.
            if (kind != "backup") _settings.RebaseSpaces(path, dest);
        });
    }

    // The drive of a folder is gone: a person picks a new folder to use instead.
    private async void FolderLost_Click(object sender, RoutedEventArgs e)
    {
        var (kind, path) = ParseKey(sender);
        var isBackup = kind == "backup";
        var dest = await PickCheckedFolderAsync(isBackup ? FolderKind.Backup : kind == "main" ? FolderKind.Main : FolderKind.Extra, exclude: path);
        if (dest == null) return;
        if (!CheckNewFolder(dest, path)) return;

        var outcome = isBackup
            ? "The backup copies that were in the old folder are forgotten, and the next backup run makes them again in the new one."
            : "Photos that have a copy in a backup folder are copied back from it. The others are forgotten here; your phones (or the main PC, for a duplicate server) send them again.";
        if (!await ConfirmAsync("Use another folder?",
                $"{path} is on a drive that is not connected. WELVALIO-FileSync will use " +
                $"{dest} instead.\n\n{outcome}\n\n" +
                "If you connect the old drive again later, WELVALIO-FileSync" +
                " finds the photos on it by itself.", "Use the new folder")) return;

        // Unlike Move, the settings are changed and saved before the background work, and
        // applySettings is empty. The new folder therefore stays in place even if HandleLostFolder
        // fails.
        if (kind == "main") _settings.PhotosFolder = dest;
        else
        {
            var list = isBackup ? _settings.BackupFolders : _settings.ExtraPhotoFolders;
            var i = list.IndexOf(path);
            if (i >= 0) list[i] = dest;
        }
        if (!isBackup) _settings.RebaseSpaces(path, dest);
        _settings.Save();
        AppLog.Info("setup", $"The folder {path} (drive gone) was replaced by {dest}");

        await RunFolderOperationAsync("Dealing with what was in " + path + "…", (store, _) =>
        {
            // HandleLostFolder returns how many photos were restored from a backup and how many
            // were dropped.
            var (restored, lost) = store.HandleLostFolder(path, isBackup);
            // Restored 1 and lost 3 gives "Now using D. 1 photo copied back from a backup. 3 could
            // not be restored and were forgotten here; …". N0 adds thousands separators.
            return $"Now using {dest}." +
                (restored > 0 ? $" {restored:N0} photo{(restored == 1 ? "" : "s")} copied back from a backup." : "") +
                (lost > 0 ? $" {lost:N0} could not be restored and {(lost == 1 ? "was" : "were")} forgotten here; they come back from the phones or the main PC." : "");
        }, () => { });
    }

    private async void FolderRemove_Click(object sender, RoutedEventArgs e)
    {
        var (kind, path) = ParseKey(sender);

        if (kind == "backup")
        {
            if (!await ConfirmAsync("Remove backup folder?",
                "WELVALIO-FileSync stops copying photos into " + path + ". The copies already there stay where they are.", "Remove")) return;
            // The work does nothing with the store; the operation only removes the setting and
            // restarts the server.
            await RunFolderOperationAsync("Removing " + path + "…", (_, _) => "Backup folder removed.",
                () => _settings.BackupFolders.Remove(path));
        }
        else
        {
            if (!await ConfirmAsync("Remove this folder?",
                $"The photos in {path} are moved into your main folder ({_settings.PhotosFolder}), then this folder is taken out of the list.", "Move photos and remove")) return;
            // Read once here, not from the background work.
            var main = _settings.PhotosFolder;
            // On success the extra folder leaves the list and its person spaces are rebased onto
            // the main folder.
            await RunFolderOperationAsync("Moving photos from " + path + "…",
                (store, report) =>
                    Summary(store.MovePhotoContents(path, main, null, report), main),
                () => { _settings.ExtraPhotoFolders.Remove(path); _settings.RebaseSpaces(path, main); });
        }
    }

    // --- Drive changes and same-disk checks -------------------------------
    // A folder whose drive has been unplugged is listed as such.

    private static bool DriveConnected(string folder)
    {
        // A folder counts as connected when its drive root exists; for example, E:\Photos checks
        // E:\. Malformed paths and denied access count as not connected.
        try { return Directory.Exists(Path.GetPathRoot(Path.GetFullPath(folder))); }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Configured folders, the chat folder and every person space are checked. Blank paths are
    /// skipped, and a path listed twice (ignoring case) keeps its first label.
    /// </summary>
    private List<(string What, string Path)> FoldersOnMissingDrives() =>
        ConfiguredFolders().Append(("the chat folder", _settings.ChatFolder))
            .Concat<(string What, string Path)>(_settings.SpaceFolders().Select(f => ("a person's own folder", f)))
            .Where(f => !string.IsNullOrWhiteSpace(f.Path) && !DriveConnected(f.Path))
            .DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();

    private string? MissingDriveWarning()
    {
        var gone = FoldersOnMissingDrives();
        // Null means every folder's drive is present.
        return gone.Count == 0 ? null
            : "These folders are on a drive that is not connected:\n" +
              string.Join("\n", gone.Select(m => $"  {m.Path}  ({m.What})")) +
              "\n\nWELVALIO-FileSync" +
              " keeps working with the folders that are there. Connect the drive again, or point the folder " +
              "to a new place: Settings, the folder's Manage menu, \"The drive is gone: use another " +
              "folder\" (photos that have a backup copy are restored from it). The Drive and chat folders can be changed with their Change button.";
    }

    private void RefreshDriveWarning()
    {
        // The missing-drive text takes precedence; the same-drive backup warning shows only when
        // no drive is missing. A null tooltip goes with the hidden badge.
        var text = MissingDriveWarning() ?? _settings.BackupSameDriveWarning();
        DriveWarningBadge.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        ToolTipService.SetToolTip(DriveWarningBadge, text);
    }

    private static string DriveOf(string path)
    {
        // Any failure to resolve the path gives "", which callers treat as "drive unknown".
        try { return Path.GetPathRoot(Path.GetFullPath(path)) ?? ""; }
        catch (Exception) { return ""; }
    }

    // Folders already chosen that sit on the same drive as the new one.
    private List<(string What, string Path)> SameDriveClashes(string path, FolderKind kind, string? exclude = null)
    {
        var others = new List<(string What, string Path)>();
        // Each kind is compared only with the folders it conflicts with. Main checks extras and
        // backups, Extra checks main and extras, Backup checks main, extras and person spaces, and
        // Space checks backups.
        switch (kind)
        {
            case FolderKind.Main:
                Add("a \"More folders\" folder", _settings.ExtraPhotoFolders);
                Add("a backup folder", _settings.BackupFolders);
                break;
            case FolderKind.Extra:
                Add("your main photos folder", [_settings.PhotosFolder]);
                Add("another photo folder", _settings.ExtraPhotoFolders);
                break;
            case FolderKind.Backup:
                Add("your main photos folder", [_settings.PhotosFolder]);
                Add("a photo folder", _settings.ExtraPhotoFolders);
                Add("a folder space", _settings.SpaceFolders());
                break;
            case FolderKind.Space:
                Add("a backup folder", _settings.BackupFolders);
                break;
        }

        var drive = DriveOf(path);
        // When the new folder's drive cannot be read, no clash is reported, so the folder is
        // accepted without asking.
        if (drive == "") return new List<(string, string)>();   // the drive could not be read
        // The excluded folder, the one being moved or replaced, is matched by exact string. Drive
        // roots are compared ignoring case, so "c:\" matches "C:\".
        return others.Where(f => f.Path != exclude &&
            string.Equals(DriveOf(f.Path), drive, StringComparison.OrdinalIgnoreCase)).ToList();

        void Add(string label, IEnumerable<string> folders) => others.AddRange(folders.Select(f => (label, f)));
    }

    // Choose-a-folder buttons: a folder on a drive already in use asks before it is
    // used. "Choose another folder" opens this picker again.
    async Task<string?> PickCheckedFolderAsync(FolderKind kind, string? exclude = null)
    {
        // The loop ends on a cancelled picker, a folder with no clash, "use anyway", or any other
        // answer, which returns null.
        while (true)
        {
            var path = await PickFolderAsync();
            if (path == null) return null;
            var clashes = SameDriveClashes(path, kind, exclude);
            if (clashes.Count == 0) return path;
            var choice = await ConfirmSameDriveAsync(clashes, path);
            if (choice == DriveChoice.UseAnyway) return path;
            if (choice == DriveChoice.ChooseAgain) continue;
            return null;
        }
    }

    // --- Drive page -------------------------------------------------------
    private static string Size(long bytes) =>
        bytes < 1024L ? $"{bytes} B" :
        bytes < 1024L * 1024 ? $"{bytes / 1024.0:0.#} KB" :
        bytes < 1024L * 1024 * 1024 ? $"{bytes / 1048576.0:0.#} MB" :
        $"{bytes / 1073741824.0:0.#} GB";

    /// <summary>
    /// The time is converted from UTC to local and shown in the current culture's short date and
    /// time form.
    /// </summary>
    private static string When(DateTime utc) => utc.ToLocalTime().ToString("g");

    private void OpenDrive_Click(object sender, RoutedEventArgs e) => OpenFolder(_settings.DriveFolder);

    // Opens the shared folder and lists it.
    private void OpenDriveInApp_Click(object sender, RoutedEventArgs e)
    {
        // An empty path is the top of the shared folder; the home and bin panels are hidden so
        // only the drive list shows.
        _drivePath = "";
        HomePanel.Visibility = Visibility.Collapsed;
        BinPanel.Visibility = Visibility.Collapsed;
        DrivePanel.Visibility = Visibility.Visible;
        DriveMessage.IsOpen = false;
        RefreshDrive();
    }

    private void ShowDriveMessage(string text, InfoBarSeverity severity = InfoBarSeverity.Informational)
    {
        DriveMessage.Severity = severity;
        DriveMessage.Message = text;
        DriveMessage.IsOpen = true;
    }

    // The drive scope of the person being looked at.
    FileSyncClient.Services.DriveScope DScope => _drive.Scope;
    /// <summary>
    /// The virtual path is mapped for the person currently being looked at; DPhysW asks the scope
    /// for the path to write to.
    /// </summary>
    string DPhys(string virt) => DScope.Physical(CurrentUserId, CurrentName, virt);
    string DPhysW(string virt) => DScope.PhysicalWrite(CurrentUserId, CurrentName, virt);
}
