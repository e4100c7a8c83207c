/*
 * Handles the main window's profile lock and profile removal, whether this PC is a main PC or a
 * duplicate ("copy") of another, and the home cards and website status that follow from that role.
 * A new PC goes through ShowRole, then RoleMain_Click or RoleCopy_Click and ConnectCopy_Click;
 * each saves the role into _settings before ContinueAfterLogin. Later, ApplyReplicaInfo takes the
 * website's replica record, keeps it in _replica and brings _settings.PcRole in line with it. It
 * then calls ApplyRoleToHome, which picks ShowCopyCard or ShowDuplicatesCard. _settings, _replica,
 * the one-shot notes _roleNote and _switchNote, and the copy engine _pair are shared by these
 * methods, and PcRole is "", "main" or "copy".
 */
using FileSyncClient.Services;
using FileSyncClient.Services.Replica;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FileSyncClient;

public sealed partial class MainWindow
{
    void LockNow()
    {
        // Locking only makes sense once someone is logged in, a role is chosen, setup is done and
        // an owner profile exists; otherwise there is no profile picker to fall back to.
        if (_locked || !_settings.IsLoggedIn || _settings.PcRole == "" || !_settings.SetupDone || ProfileStore.Owner() == null) return;
        // A single profile that is not set to lock is left open, both here and in the idle timer.
        if (SoloProfile && !SoloLocked) return;
        // Clearing the kept flag for the current profile before the picker appears means the
        // picker does not reopen that profile without a choice being made.
        if (_profile != null) ProfileStore.SetKept(_profile.UserId, false);
        ShowProfiles();
    }

    /// <summary>System idle time, any keyboard or mouse input anywhere on the PC.</summary>
    static TimeSpan IdleFor()
    {
        // GetLastInputInfo needs cbSize filled in with the struct size before the call; returning
        // zero on failure means the idle lock simply never fires.
        var info = new LastInputInfo { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both values count milliseconds since boot, so the int subtraction wraps the same way
        // they do. Casting the difference to uint keeps it correct across the wrap: dwTime
        // 4294967000 reads as -296 as an int, and with TickCount at 704 the result is 1000 ms.
        return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.dwTime));
    }

    void StartIdleLock()
    {
        // Each tick compares system-wide idle time with IdleLockAfter, so input in any other
        // program also counts as use and keeps the window unlocked.
        _idleLock.Tick += (_, _) =>
        {
            if (SoloProfile && !SoloLocked) return;
            if (!_locked && IdleFor() >= IdleLockAfter)
            {
                AppLog.Info("profiles", "Locked after 5 minutes without use");
                LockNow();
            }
        };
        _idleLock.Start();
    }

    async void RemoveMyProfile_Click(object sender, RoutedEventArgs e)
    {
        // Only another user's profile can be removed. The owner's own profile
        // is part of this PC and is not removed from here.
        if (_profile == null || _profile.IsOwner) return;
        // Nothing happens if the dialog is declined.
        if (!await ConfirmAsync("Remove " + _profile.Name + "'s profile?",
            "Only the profile is removed from this PC. Your phones stay paired and keep backing up, and your photos stay here.", "Remove")) return;
        ProfileStore.Remove(_profile.UserId);
        // The removed profile was the one in use, so its settings panel is closed and the picker
        // is shown to choose another.
        SettingsPanel.Visibility = Visibility.Collapsed;
        ShowProfiles();
    }

    async void RemoveProfileRow_Click(object sender, RoutedEventArgs e)
    {
        // Remove on this PC only. The profile's phones stay paired and keep
        // backing up exactly as before, so nothing is lost and the person is
        // told so. Only the owner can do this.
        if (!IsOwner || sender is not FrameworkElement element || element.Tag is not long userId) return;
        var profile = ProfileStore.Find(userId);
        // The profile may already be gone, for example if it was removed from its own settings
        // panel in the meantime.
        if (profile == null) return;
        if (!await ConfirmAsync("Remove " + profile.Name + "'s profile?",
            "Only the profile is removed from this PC. Their phones stay paired and keep backing up, and their photos stay here. They can add the profile again.", "Remove")) return;

        ProfileStore.Remove(userId);
        // The list is rebuilt from the store, so the removed row disappears and the empty text
        // shows if it was the last one.
        ShowProfileRows();
    }

    void ShowProfileRows()
    {
        // The owner is left out, so the list never offers a way to remove the owner's profile.
        var rows = ProfileStore.All().Where(p => !p.IsOwner)
            .Select(p => new ProfileRow(p.UserId, p.Name, p.Email)).ToList();
        ProfilesList.ItemsSource = rows;
        NoProfilesText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // ApplyProfileToUi runs after the list changes.
        ApplyProfileToUi();
    }

    /// <summary>Open the photos of the current profile, offering a choice when there are several folders.</summary>
    void OpenProfilePhotos(object sender)
    {
        // The owner sees the whole photos folder; any other profile sees only the folders of its
        // own phones.
        if (IsOwner)
        {
            OpenFolder(_settings.PhotosFolder);
            return;
        }
        // Folder names from TrustedPhones are relative to the photos folder, and those not yet
        // created on disk are dropped.
        var folders = TrustedPhones.FoldersOfUser(CurrentUserId)
            .Select(f => System.IO.Path.Combine(_settings.PhotosFolder, f))
            .Where(System.IO.Directory.Exists).ToList();
        if (folders.Count == 0)
        {
            ServerText.Text = "Nothing of yours has been backed up to this PC yet.";
            return;
        }
        if (folders.Count == 1)
        {
            OpenFolder(folders[0]);
            return;
        }
        var menu = new MenuFlyout();
        foreach (var folder in folders)
        {
            var item = new MenuFlyoutItem { Text = System.IO.Path.GetFileName(folder) };
            item.Click += (_, _) => OpenFolder(folder);
            menu.Items.Add(item);
        }
        // With several folders, a menu with one item per folder opens under the button that was
        // clicked, so sender must be a FrameworkElement.
        menu.ShowAt((FrameworkElement)sender);
    }

    // ---- PCs play different roles: main PC, or a duplicate of one ----

    /// <summary>This PC should show as a duplicate of another PC.</summary>
    bool IsCopy => _settings.PcRole == "copy";

    /// <summary>Ask a new PC what it should do. Shown once, the first time it logs in.</summary>
    void ShowRole()
    {
        // Every other main panel is hidden, and the role panel opens on its first step with any
        // old error closed.
        LoginPanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Collapsed;
        HomePanel.Visibility = Visibility.Collapsed;
        DrivePanel.Visibility = Visibility.Collapsed;
        BinPanel.Visibility = Visibility.Collapsed;
        RoleChoice.Visibility = Visibility.Visible;
        CopyLink.Visibility = Visibility.Collapsed;
        RoleError.IsOpen = false;
        RolePanel.Visibility = Visibility.Visible;
        // The plan note loads in the background without being awaited, so the choice shows at
        // once.
        _ = ShowPlanNoteAsync();
    }

    async Task ShowPlanNoteAsync()
    {
        try
        {
            var status = await _api.ReplicaAsync(new { action = "status" });
            // A missing "allowed" counts as 0, which gives the upgrade wording. 1 gives "1
            // duplicate server" and 2 gives "2 duplicate servers".
            var allowed = status.TryGetProperty("allowed", out var a) ? a.GetInt32() : 0;
            RolePlanNote.Text = allowed <= 0
                ? "Duplicate servers are not part of your current plan. You can still set one up, but the website will ask you to upgrade first."
                : $"Your plan allows {allowed} duplicate server{(allowed == 1 ? "" : "s")} for a PC.";
        }
        catch (Exception) { RolePlanNote.Text = ""; }
    }

    async void RoleMain_Click(object sender, RoutedEventArgs e)
    {
        RoleError.IsOpen = false;
        // Leaving the duplicate role first unlinks on the website. If that fails, the method
        // returns before anything in _settings changes.
        if (IsCopy)
        {
            if (!await ConfirmAsync("Stop being a duplicate?",
                "This PC will stop following " + _settings.CopyOfName + " and become a main PC. Files already copied here stay.", "Make it a main PC")) return;
            try { await _api.ReplicaAsync(new { action = "unlink" }); }
            catch (DeviceRemovedException) { ShowLogin(); return; }
            catch (ApiException ex) { ShowRoleError(ex.Message); return; }
        }

        // The link fields are cleared and the role is recorded against the user who chose it.
        _settings.PcRole = "main";
        _settings.CopyOfId = 0;
        _settings.CopyOfName = "";
        _settings.PcRoleUserId = _settings.UserId;
        _settings.Save();
        RolePanel.Visibility = Visibility.Collapsed;
        ContinueAfterLogin();
    }

    void RoleCopy_Click(object sender, RoutedEventArgs e)
    {
        RoleError.IsOpen = false;
        // A PC with paired phones cannot become a duplicate, so the choice is refused here before
        // the code step is shown.
        if (_pairedPhones.Count > 0)
        {
            ShowRoleError("Phones are paired with this PC. Unpair them first (Home > Paired phones), or choose another PC to be the duplicate.");
            return;
        }
        // This only moves to the code entry step; nothing is saved until ConnectCopy_Click
        // succeeds.
        RoleChoice.Visibility = Visibility.Collapsed;
        CopyLink.Visibility = Visibility.Visible;
        CopyError.IsOpen = false;
        CopyCodeBox.Text = "";
    }

    void RoleBack_Click(object sender, RoutedEventArgs e)
    {
        CopyLink.Visibility = Visibility.Collapsed;
        RoleChoice.Visibility = Visibility.Visible;
    }

    void ShowRoleError(string message)
    {
        RoleError.Message = message;
        RoleError.IsOpen = true;
    }

    async void ConnectCopy_Click(object sender, RoutedEventArgs e)
    {
        CopyError.IsOpen = false;
        var code = CopyCodeBox.Text.Trim();
        // Codes shorter than 8 characters after trimming are rejected without calling the website.
        if (code.Length < 8)
        {
            CopyError.Message = "Enter the code shown on your main PC.";
            CopyError.IsOpen = true;
            return;
        }
        // The button stays disabled while the claim runs so it cannot be sent twice, and the
        // finally block turns it back on whatever the outcome.
        ConnectCopyButton.IsEnabled = false;
        try
        {
            // The claim response carries the main PC's id and name, which become this PC's link in
            // the settings.
            var replica = await _api.ReplicaAsync(new { action = "claim", code });
            var main = replica.GetProperty("main");
            _settings.PcRole = "copy";
            _settings.CopyOfId = main.GetProperty("id").GetInt64();
            // If the name is null, the text "your main PC" is used in its place in the messages
            // that show it.
            _settings.CopyOfName = main.GetProperty("name").GetString() ?? "your main PC";
            _settings.PcRoleUserId = _settings.UserId;
            _settings.Save();
            AppLog.Info("duplicate", $"This PC is now a duplicate of {_settings.CopyOfName} (device {_settings.CopyOfId})");

            RolePanel.Visibility = Visibility.Collapsed;
            ContinueAfterLogin();
        }
        catch (DeviceRemovedException) { ShowLogin(); }
        catch (ApiException ex) { CopyError.Message = ex.Message; CopyError.IsOpen = true; }
        finally { ConnectCopyButton.IsEnabled = true; }
    }

    /// <summary>Home > Replica server > Change: start the choice again.</summary>
    void ChangeRole_Click(object sender, RoutedEventArgs e)
    {
        // The settings panel is swapped for the main area so the role panel can show there.
        SettingsPanel.Visibility = Visibility.Collapsed;
        MainArea.Visibility = Visibility.Visible;
        ShowRole();
    }

    /// <summary>
    /// Read this PC's own record back from the website, so the role survives the
    /// settings file being reset and so changes made on <em>another</em> PC are
    /// noticed too.
    /// </summary>
    void ApplyReplicaInfo(JsonElement? info)
    {
        // _replica and the backup servers are updated even before a role exists, so later cards
        // read the latest record.
        _replica = info;
        FeedBackupServers(info);
        if (_settings.PcRole == "") return;      // not logged in yet

        if (info.HasValue
            && info.Value.TryGetProperty("role", out var role))
        {
            var value = role.GetString();
            // A "copy" record only counts when "main" is an object.
            if (value == "copy" && info.Value.TryGetProperty("main", out var main)
                && main.ValueKind == JsonValueKind.Object)
            {
                var mainId = main.GetProperty("id").GetInt64();
                var mainName = main.GetProperty("name").GetString() ?? "your main PC";
                // Settings are written only when the role, main id or main name differ, so
                // repeated refreshes with the same record do not save each time.
                if (_settings.PcRole != "copy" || _settings.CopyOfId != mainId || _settings.CopyOfName != mainName)
                {
                    _settings.PcRole = "copy";
                    _settings.CopyOfId = mainId;
                    _settings.CopyOfName = mainName;
                    // The user who chose the role is kept; it is only filled in when none was
                    // recorded.
                    if (_settings.PcRoleUserId == 0) _settings.PcRoleUserId = _settings.UserId;
                    _settings.Save();
                }
            }
            else if (value == "none" && _settings.PcRole == "copy")
            {
                // The main PC removed the link on the website. This PC keeps its
                // own copy of the files and becomes a main PC again.
                _roleNote = "The link to " + _settings.CopyOfName + " was removed. This PC is a main PC again.";
                _settings.PcRole = "main";
                _settings.CopyOfId = 0;
                _settings.CopyOfName = "";
                _settings.Save();
                AppLog.Info("duplicate", "The link to the main PC was removed on the website or the other PC");
            }
            else if (value == "main" && _settings.PcRole != "main")
            {
                _settings.PcRole = "main";
                if (_settings.PcRoleUserId == 0) _settings.PcRoleUserId = _settings.UserId;
                _settings.Save();
            }
        }
        // The home screen is redrawn after every record, including when the role is missing or
        // unchanged.
        ApplyRoleToHome();
    }

    // ---- Status shown on the website --------------------------------------

    static string Ago(string? utc) => DuplicateStatus.Ago(utc);

    static bool RecentlySeen(string? utc) => DuplicateStatus.RecentlySeen(utc);

    /// <summary>Show the home screen that matches this PC's role.</summary>
    void ApplyRoleToHome()
    {
        var copy = IsCopy;
        // A duplicate hides the phone pairing and duplicate management cards and shows only its
        // own copy card.
        AddPhoneCard.Visibility = copy ? Visibility.Collapsed : Visibility.Visible;
        PairedPhonesPanel.Visibility = copy ? Visibility.Collapsed : Visibility.Visible;
        DuplicatesCard.Visibility = copy ? Visibility.Collapsed : Visibility.Visible;
        CopyCard.Visibility = copy ? Visibility.Visible : Visibility.Collapsed;

        RoleSettingsText.Text = copy
            ? "This PC is a duplicate server of " + _settings.CopyOfName + "."
            : "This PC is a main PC: your phones back up to it.";

        // The role note is shown once, in the duplicates info bar, and then cleared.
        if (!string.IsNullOrEmpty(_roleNote))
        {
            DuplicatesError.Severity = InfoBarSeverity.Informational;
            DuplicatesError.Message = _roleNote;
            DuplicatesError.IsOpen = true;
            _roleNote = null;
        }
        // The switch note waits while a switch is still running. It then goes to the copy card
        // status on a duplicate, or the info bar on a main PC, and is cleared.
        if (_switchNote != null && !_switching)
        {
            if (copy) ShowSwitchStatus(_switchNote);
            else
            {
                DuplicatesError.Severity = InfoBarSeverity.Informational;
                DuplicatesError.Message = _switchNote;
                DuplicatesError.IsOpen = true;
            }
            _switchNote = null;
        }

        if (copy) ShowCopyCard();
        else ShowDuplicatesCard();
        ShowUpdateAllButton();
    }

    // ---- This PC's status, stored on the website --------------------------

    /// <summary>This PC's status for the website: disk use, copy state, version and load.</summary>
    object? BuildStatus()
    {
        try
        {
            // With no store or no summary there is nothing to report, and null is returned.
            var summary = _store?.Summary();
            if (summary == null) return null;
            // Used space adds the app's files, the drive and the chat folder together.
            var used = summary.AppBytes + _drive.UsedBytes() + FolderSize.Of(_chat.ChatFolder);
            var copy = IsCopy;
            // Copy state and note are only meaningful on a duplicate, so a main PC sends empty
            // strings.
            return new
            {
                total_bytes = summary.TotalBytes,
                free_bytes = summary.FreeBytes,
                used_bytes = used,
                file_count = summary.Count,
                state = copy ? _pair.Progress.State : "",
                note = copy ? _pair.Progress.Note : "",
                app_version = AppUpdate.Current.ToString(),
                load = LoadNow(),
            };
        }
        catch (Exception ex)
        {
            // Any failure while working out the status is logged and returns null.
            AppLog.Warn("duplicate", "Could not work out this PC's status: " + ex.Message, null);
            return null;
        }
    }

    // ---- Live load, so the website can graph how busy this PC is. ----------

    /// <summary>
    /// Upload and download, in bytes per second, with the busiest second and the
    /// phones now active. Null while there is no report.
    /// </summary>
    static object? LoadNow()
    {
        // With no meter or no report the load is null.
        var report = LoadMeter.Current?.Report();
        return report == null ? null
            : new { out_bps = report.OutBps, in_bps = report.InBps, peak_bps = report.PeakBps,
                phones = report.ActivePhones, ready = report.Ready };
    }

    // ---- The duplicates card: status, copying, and the update --------------

    static CopyItem CopyRow(long id, string name, JsonElement link, Version? latest)
    {
        var seen = link.TryGetProperty("last_seen_at", out var l) ? l.GetString() : null;
        // A copy counts as online when its last_seen_at is recent by DuplicateStatus.RecentlySeen.
        var online = RecentlySeen(seen);
        var status = DuplicateStatus.StatusOf(link);
        var diskFull = DuplicateStatus.DiskFull(status);
        var percent = DuplicateStatus.CopyPercent(link);
        var lastPass = link.TryGetProperty("last_sync_at", out var lp) && lp.ValueKind == JsonValueKind.String
            ? lp.GetString() : null;
        // A null percent compares as false, so a copy without a reported percent is never shown as
        // copying.
        var copying = online && percent < 100;
        var version = DuplicateStatus.AppVersion(status);
        // A copy is outdated when a newest version is known and the copy reports none or an older
        // one. With a newest version of 2.3, both a missing version and 2.2 are flagged.
        var outdated = latest != null && (version == null || version < latest);
        return new CopyItem
        {
            Id = id,
            Name = name,
            DotBrush = online ? DotGreen : DotGrey,
            StatusText = online ? "Online" : "Offline  ·  last seen " + Ago(seen),
            DiskPercent = diskFull ?? 0,
            DiskText = DuplicateStatus.DiskShort(status),
            DiskVisibility = status == null ? Visibility.Collapsed : Visibility.Visible,
            Percent = percent ?? 0,
            PercentText = percent.HasValue ? $"{Math.Floor(percent.Value):0}%" : "",
            Caption = DuplicateStatus.CopyCaption(link, status),
            Copying = copying,
            LastText = lastPass != null ? "Last backup " + Ago(lastPass) : DuplicateStatus.CopyCaption(link, status),
            VersionText = (version != null ? $"FileSync {version}" : "FileSync version not reported yet")
                + (outdated ? $"  ·  newest is {latest}" : ""),
            VersionBackground = outdated ? Yellow : new SolidColorBrush(Colors.Transparent),
            VersionPadding = outdated ? new Thickness(8, 2, 8, 2) : new Thickness(0),
            VersionOpacity = outdated ? 1 : .7,
        };
    }

    void ShowCopyCard()
    {
        CopyStatusText.Text = $"It keeps a copy of {_settings.CopyOfName}, and answers your phones when {_settings.CopyOfName} is off.";
        MakeMainText.Text = $"Moving to a new PC, or {_settings.CopyOfName} failed? Make this PC the main PC: your phones then back up to it, and {_settings.CopyOfName} becomes its duplicate server. The last changes are copied first; if {_settings.CopyOfName} is off, this PC takes over with what it has.";
        CopyMainName.Text = _settings.CopyOfName;

        string? seen = null;
        JsonElement? main = null;
        // The main PC's last-seen time and status come from the stored replica record, when it
        // holds a "main" object.
        if (_replica.HasValue && _replica.Value.TryGetProperty("main", out var m) && m.ValueKind == JsonValueKind.Object)
        {
            seen = m.TryGetProperty("last_seen_at", out var l) ? l.GetString() : null;
            main = DuplicateStatus.StatusOf(m);
        }
        var online = RecentlySeen(seen);
        CopyMainDot.Fill = online ? DotGreen : DotGrey;
        // There are three states: online, never seen, or offline with how long ago it was last
        // seen.
        CopyMainState.Text = online ? "Online" : seen == null ? "Not seen yet" : "Offline  ·  last seen " + Ago(seen);
        CopyMainDiskBox.Visibility = main == null ? Visibility.Collapsed : Visibility.Visible;
        CopyMainBar.Value = DuplicateStatus.DiskFull(main) ?? 0;
        // The disk bar turns to its error look at 90% full or more.
        CopyMainBar.ShowError = CopyMainBar.Value >= 90;
        CopyMainDisk.Text = DuplicateStatus.DiskShort(main);

        var progress = _pair.Progress;
        // The whole library counts towards the total, so the bar only fills once
        // every file has been copied.
        var percent = progress.Total > 0 ? Math.Min(100.0, progress.Synced * 100.0 / progress.Total) : 0;
        CopyProgressBar.Value = percent;
        CopyProgressBar.ShowPaused = _pair.Paused;
        // While copying has started but no total is known yet, the bar shows indeterminate
        // progress.
        CopyProgressBar.IsIndeterminate = progress.Total == 0 && progress.State == "copying";
        CopyPercentText.Text = progress.Total > 0 ? $"{Math.Floor(percent):0}%" : "";
        // The heading reads "Up to date" only once every counted file is copied and copying is not
        // paused.
        CopyHeadText.Text = _pair.Paused ? "Paused"
            : progress.Total > 0 && progress.Synced >= progress.Total ? "Up to date" : "Copying";
        // While a pass is running the live count is what matters; once one has
        // finished, say when instead of leaving a frozen count.
        var finished = _pairState.LastFinishedUtc;
        var lastPass = finished is DateTime at
            ? "  ·  last finished " + PhoneActivity.Ago(at) : "";
        // A pass counts as in progress while it runs, while its state is "copying", or while it is
        // paused with files still left.
        var inProgress = _pair.Running || progress.State == "copying"
            || (_pair.Paused && progress.Total > 0 && progress.Synced < progress.Total);
        CopyHeadRow.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        CopyProgressBar.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        // During a pass the text shows the count, plus the note unless the state is idle. With no
        // total yet, it shows the note or a waiting line. After a pass, it shows when the last one
        // finished.
        CopyProgressText.Text = inProgress
            ? (progress.Total > 0
                ? $"{progress.Synced:N0} of {progress.Total:N0} files{lastPass}"
                    + (progress.Note.Length > 0 && progress.State != "idle" ? "\n" + progress.Note : "")
                : progress.Note.Length > 0 ? progress.Note : "Waiting for " + _settings.CopyOfName + "…")
            : finished is DateTime last
                ? "Last backup " + PhoneActivity.Ago(last)
                : (progress.Note.Length > 0 ? progress.Note : "Waiting for " + _settings.CopyOfName + "…");
        CopyPauseButton.Content = _pair.Paused ? "Resume copying" : "Pause copying";
        // Copy now is disabled while a pass runs or copying is paused.
        CopyNowButton.IsEnabled = !_pair.Running && !_pair.Paused;
    }

    void CopyNow_Click(object sender, RoutedEventArgs e)
    {
        // After asking for a pass, the pair is ticked at once with this PC's role and the last
        // peer list, without awaiting it. The card is then redrawn.
        _pair.RunNow();
        _pair.TickAsync(IsCopy, _api.LastPeers);
        ApplyRoleToHome();
    }

    void CopyPause_Click(object sender, RoutedEventArgs e)
    {
        // The pause flag is toggled and the card redrawn, so the button text and state follow.
        _pair.SetPaused(!_pair.Paused);
        ApplyRoleToHome();
    }

    // ---- The duplicate card: this PC's own server, its copies and updates ----

    void ShowDuplicatesCard()
    {
        // A missing "allowed" counts as 0, which shows the not-in-plan text and the upgrade link.
        var allowed = _replica.HasValue && _replica.Value.TryGetProperty("allowed", out var a) ? a.GetInt32() : 0;
        DuplicatesText.Text = allowed > 0
            ? $"Keep a full copy of your library on another PC of this account, so your files survive if this PC fails. Your plan allows {allowed} duplicate server{(allowed == 1 ? "" : "s")}."
            : "Keep a full copy of your library on another PC, so your files survive if this PC fails. This is not part of your current plan.";
        UpgradeLink.Visibility = allowed > 0 ? Visibility.Collapsed : Visibility.Visible;

        var rows = new List<CopyItem>();
        if (_replica.HasValue && _replica.Value.TryGetProperty("copies", out var copies)
            && copies.ValueKind == JsonValueKind.Array)
        {
            foreach (var link in copies.EnumerateArray())
            {
                // Each copy needs an id and a name, with "PC" used when the name is null, and is
                // checked against the newest version.
                rows.Add(CopyRow(link.GetProperty("id").GetInt64(),
                    link.GetProperty("name").GetString() ?? "PC", link, LatestVersion()));
            }
        }
        CopiesList.ItemsSource = rows;
        AccountPcsList.ItemsSource = AccountPcRows();

        // The stray pairings panel shows only when there is at least one row.
        var stray = StrayPairingRows();
        StrayPairingsList.ItemsSource = stray;
        StrayPairingsPanel.Visibility = stray.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Pairings a phone holds with more than one of this account's PCs that are
    /// not linked to each other. The person decides which one stays.
    /// </summary>
    List<StrayPairingItem> StrayPairingRows()
    {
        var rows = new List<StrayPairingItem>();
        // Without a "stray_pairings" array the list is empty.
        if (!(_replica.HasValue && _replica.Value.TryGetProperty("stray_pairings", out var list)
            && list.ValueKind == JsonValueKind.Array)) return rows;

        foreach (var item in list.EnumerateArray())
        {
            var phoneId = item.GetProperty("phone_id").GetInt64();
            var phoneName = item.TryGetProperty("phone_name", out var n) ? n.GetString() ?? "A phone" : "A phone";
            if (item.TryGetProperty("pcs", out var pcs) && pcs.ValueKind == JsonValueKind.Array)
            {
                // All PC names are collected first so each row can name the whole set. A phone
                // paired with X and Y gives two rows, one offering to remove the pairing with X
                // and one with Y.
                var names = pcs.EnumerateArray().Select(p => p.GetProperty("pc_name").GetString() ?? "PC").ToList();
                foreach (var pc in pcs.EnumerateArray())
                {
                    var pcId = pc.GetProperty("pc_id").GetInt64();
                    var pcName = pc.GetProperty("pc_name").GetString() ?? "PC";
                    rows.Add(new StrayPairingItem
                    {
                        PhoneId = phoneId,
                        PcId = pcId,
                        Text = $"{phoneName} is paired with both {string.Join(" and ", names)}, which are not linked to each other. Remove its pairing with {pcName}?",
                    });
                }
            }
        }
        return rows;
    }

    async void RemoveStrayPairing_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row's StrayPairingItem with the phone and PC ids.
        if (sender is not FrameworkElement element || element.Tag is not StrayPairingItem item) return;
        if (!await ConfirmAsync("Remove this pairing?",
            "The phone stops reaching this PC through your account. It still works with whichever PC it is actually paired with.",
            "Remove")) return;
        try
        {
            // The website removes the pairing of that phone with that PC only, and the window then
            // refreshes.
            await _api.ReplicaAsync(new { action = "remove_stray_pairing", phone_id = item.PhoneId, pc_id = item.PcId });
            AppLog.Info("duplicate", $"Removed a stray pairing: phone {item.PhoneId} with PC {item.PcId}");
            await RefreshAsync();
        }
        catch (DeviceRemovedException) { ShowLogin(); }
        catch (ApiException ex)
        {
            DuplicatesError.Severity = InfoBarSeverity.Warning;
            DuplicatesError.Message = ex.Message;
            DuplicatesError.IsOpen = true;
        }
    }

}
