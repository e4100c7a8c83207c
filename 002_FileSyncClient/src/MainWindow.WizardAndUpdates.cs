using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TelriRio.Agent;
using FileSyncClient.Services;
using FileSyncClient.Services.Replica;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    // ---- First-run setup wizard ---------------------------------------

    private void RefreshWizardBackups()
    {
        // A new list each time, so the bound list is replaced and redrawn rather than handed the
        // same instance.
        WizBackupList.ItemsSource = _settings.BackupFolders.Select(f => new FolderItem(f, DriveInfoText(f), "backup")).ToList();
        WizNoBackup.Visibility = _settings.BackupFolders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        WizNext.Content = _settings.BackupFolders.Count == 0 ? "Skip for now" : "Continue";
    }

    private async void WizAddBackup_Click(object sender, RoutedEventArgs e)
    {
        WizBackupError.IsOpen = false;
        var path = await PickCheckedFolderAsync(FolderKind.Backup);
        if (path is null) return;

        // The first overlap found is reported and nothing is added.
        foreach (var (role, existing) in ConfiguredFolders())
        {
            if (!Overlaps(path, existing)) continue;
            WizBackupError.Message = $"That folder is the same as, or inside, {role} ({existing}). Pick a separate folder.";
            WizBackupError.IsOpen = true;
            return;
        }
        _settings.BackupFolders.Add(path);
        RefreshWizardBackups();
    }

    private void WizRemoveBackup_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the folder path; only the first equal entry is removed.
        _settings.BackupFolders.Remove((string)((FrameworkElement)sender).Tag);
        RefreshWizardBackups();
    }

    private void WizBack_Click(object sender, RoutedEventArgs e)
    {
        // Going back is refused while Next is still working, so the step can't change under it.
        if (_wizBusy || _wizStep == 0) return;
        _wizStep--;
        ShowWizardStep();
    }
    /// <summary>
    /// Creates each folder and tries a write and a delete there, so a folder
    /// that can't be written to is caught here rather than on the first
    /// upload. Returns the problem, or null if all of them are usable.
    /// </summary>
    private static string? CheckWritable(IEnumerable<string> folders)
    {
        foreach (var dir in folders)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // A leftover probe from an earlier try is overwritten and then deleted.
                var probe = Path.Combine(dir, ".filesync-write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                // Stops at the first folder that fails; later ones are not checked, and folders
                // already created stay on disk.
                return $"WELVALIO-FileSync cannot use {dir}: {ex.Message}";
            }
        }
        return null;
    }

    private async void WizNext_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second press while an earlier one is still awaiting.
        if (_wizBusy) return;
        _wizBusy = true;
        try
        {
            if (_wizStep == 0)
            {
                // Three folders, one beside the other, under the one chosen.
                // Doing it in one press keeps either all three chosen or none.
                var photos = Path.Combine(_wizRoot, "Photos");
                var drive = Path.Combine(_wizRoot, "Drive");
                var chat = Path.Combine(_wizRoot, "Chat");

                var problem = CheckWritable([photos, drive, chat]);
                if (problem is not null)
                {
                    WizRootNote.Severity = InfoBarSeverity.Error;
                    WizRootNote.Message = problem + " Choose another folder.";
                    WizRootNote.IsOpen = true;
                    return;
                }
                _settings.PhotosFolder = photos;
                _settings.DriveFolder = drive;
                _settings.ChatFolder = chat;
                // SetupStep is stored together with the folders, so the saved step matches what
                // has been chosen.
                _settings.SetupStep = 1;
                _settings.Save();
                _wizStep = 1;
            }
            else if (_wizStep == 1)
            {
                // With no backup folders this returns null, which is how "Skip for now" moves on.
                var problem = CheckWritable(_settings.BackupFolders);
                if (problem is not null)
                {
                    WizBackupError.Message = problem + " Remove it, or choose another folder.";
                    WizBackupError.IsOpen = true;
                    return;
                }
                _settings.SetupStep = 2;
                _settings.Save();
                _wizStep = 2;
            }
            else
            {
                // Finishes, and restarts on the new folders.
                _settings.SetupDone = true;
                _settings.SetupStep = 0;
                _settings.Save();
                // The server is stopped before the store and reconcile state are dropped, so the
                // restart opens on the new folders.
                await _server.StopAsync();
                _store = null;
                _reconciled = false;
                WizardPanel.Visibility = Visibility.Collapsed;
                ShowHome();
                return;
            }
            ShowWizardStep();
        }
        finally
        {
            _wizBusy = false;
        }
    }

    // ---- Setup folders left by an earlier install --------------------

    /// <summary>
    /// Walks <paramref name="start"/> and everything under it looking for WELVALIO-FileSync
    /// setup folders, down to <paramref name="depth"/> levels. Walks on a
    /// background thread, since a drive can take a while; returns the setups
    /// found and any folder that couldn't be read. If it takes longer than a
    /// moment, a box is shown from which the search can be cancelled.
    /// </summary>
    private async Task<(List<FoundSetup> Found, List<string> Problems)> FindSetupsAsync(
        string start, int depth = 3)
    {
        var accounts = LibraryAccounts().ToList();
        var problems = new List<string>();
        using var cancel = new CancellationTokenSource();

        var work = Task.Run(() =>
        {
            try
            {
                // The problems callback may be called from the scan while this thread reads the
                // list, hence the lock. The account list was taken on the UI thread before the
                // background task started.
                return SetupVault.Scan(start, depth, accounts, u => _encryption.KeyForUser(u),
                    (folder, why) => { lock (problems) problems.Add($"{folder}: {why}"); }, cancel.Token, 20000);
            }
            catch (OperationCanceledException)
            {
                // The chooser is gone; what it would have shown isn't wanted.
                return new List<FoundSetup>();
            }
        });

        // The box appears only if the search is still running after 700 ms, so a quick search
        // never flashes it.
        if (await Task.WhenAny(work, Task.Delay(700)) != work)
        {
            // Taking a while: show a box from which the search can be cancelled.
            var box = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Looking for an earlier setup",
                Content = new StackPanel { Spacing = 12, Children =
                {
                    new ProgressRing { IsActive = true, Width = 32, Height = 32 },
                    new TextBlock { Text = "WELVALIO-FileSync is looking in that folder for a setup you saved before.",
                        TextWrapping = TextWrapping.Wrap },
                }},
                CloseButtonText = "Cancel",
            };
            // The ShowAsync task completes when the box closes, whether by Cancel or by Hide
            // below.
            var shown = box.ShowAsync().AsTask();
            if (await Task.WhenAny(work, shown) != work) cancel.Cancel(); else box.Hide();
            // Closed first: the search is stopped. Finished first: the box is closed.
            await work;
            // Any failure of the box itself is dropped, so the search result still comes back.
            try { await shown; } catch (Exception) { }
        }

        // Already completed here when the box was shown, so this only picks up the result; after a
        // cancel it is the empty list.
        var finished = await work;
        // The copy is taken under the same lock the callback uses.
        lock (problems) return (finished, problems.ToList());
    }

    /// <summary>
    /// Searches every drive the server stores folders on, in the background,
    /// for setups the user confirmed before. Empty on a first run, on another
    /// account, or when the records are gone.
    /// </summary>
    private async Task<(List<FoundSetup> Found, List<string> Problems)> FindEarlierSetupsAsync()
    {
        var accounts = LibraryAccounts().ToList();
        var user = _settings.UserId;
        var problems = new List<string>();
        var found = new List<FoundSetup>();
        // The found list is filled inside the task and read only after it is awaited. If the scan
        // throws a cancel, nothing is added and the result is empty.
        await Task.Run(() =>
        {
            try
            {
                found.AddRange(SetupVault.Scan(accounts, _encryption.KeyForUser, user,
                    (folder, why) => { lock (problems) problems.Add($"{folder}: {why}"); }));
            }
            catch (OperationCanceledException) { }
        });
        // A drive can be seen twice under two routes; keep the newest of each.
        var uniq = found.OrderByDescending(f => f.Record.Saved, StringComparer.Ordinal).GroupBy(f => (f.Record.LibraryId, f.Record.Root)).Select(g => g.First()).ToList();
        return (uniq, problems);
    }

    private async Task RestartAfterSetupAsync()
    {
        await _server.StopAsync();
        _store = null; _reconciled = false;
        WizardPanel.Visibility = Visibility.Collapsed;
        ShowHome();
    }

    /// <summary>
    /// An account just signed in with nothing set up here — looked for once.
    /// A failed search is only logged; Setup is still there.
    /// </summary>
    private async Task LookForEarlierSetupAsync()
    {
        // The flag is set before the first await, so a second call made while the search runs
        // returns at once. A UserId of zero or below is never searched for.
        if (_setupLookedFor || _settings.SetupDone || _settings.UserId <= 0) return;
        _setupLookedFor = true;
        try
        {
            var (found, problems) = await FindEarlierSetupsAsync();
            _ = await OfferSetupRestoreAsync(found, problems);
        }
        catch (Exception ex)
        {
            AppLog.Warn("setup", "Looking for an earlier setup failed: " + ex.Message);
        }
    }

    /// <summary>Searches a folder the user has pointed at. Returns whether the
    /// restore went ahead, in which case the app is restarting.</summary>
    private async Task<bool> LookForSetupInAsync(string picked)
    {
        try
        {
            var (found, problems) = await FindSetupsAsync(picked, 3);
            return await OfferSetupRestoreAsync(found, problems);
        }
        catch (Exception ex)
        {
            AppLog.Warn("setup", $"Looking for an earlier setup in {picked} failed: {ex.Message}");
            return false;
        }
    }

    // ---- App updates offered by a duplicate -------------------------

    /// <summary>The room's backup duplicates that have a public key.</summary>
    private List<ReplicaPeerInfo> BackupServers() =>
        _api.LastPeers.Where(p => p.Role == "copy" && !string.IsNullOrEmpty(p.PublicKey)).ToList();

    /// <summary>
    /// Each copy the main List records, with the version it last reported; null
    /// where it never gave one.
    /// </summary>
    private List<(string Name, System.Version? Version)> CopyVersions()
    {
        var copies = new List<(string, System.Version?)>();
        // A copy with no name, or a null name, is listed as "PC".
        if (_replica is { } r && r.TryGetProperty("copies", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var c in cs.EnumerateArray())
                copies.Add((c.TryGetProperty("name", out var n) ? n.GetString() ?? "PC" : "PC",
                            DuplicateStatus.AppVersion(DuplicateStatus.StatusOf(c))));
        return copies;
    }

    /// <summary>
    /// True when this PC and every copy already run the newest WELVALIO-FileSync.
    /// Null until both sets of versions are known.
    /// </summary>
    private bool? EverythingCurrent()
    {
        // Unknown newest version gives null rather than false.
        if (_latestVersion is not { } latest) return null;
        if (AppUpdate.Current < latest) return false;
        // A copy that never reported a version counts as not current; with no copies at all this
        // is true.
        return CopyVersions().All(c => c.Version is { } v && v >= latest);
    }

    /// <summary>
    /// The newest WELVALIO-FileSync known: the one last found in a check, else the one
    /// last remembered.
    /// </summary>
    private System.Version? LatestVersion()
    {
        // The remembered text is read only while nothing is known in memory; empty or unparsable
        // text leaves it null.
        if (_latestVersion is null && System.Version.TryParse(_settings.LatestFileSyncVersion, out var saved))
            _latestVersion = saved;
        return _latestVersion;
    }

    /// <summary>
    /// Whether there are backup duplicates to update, for the button's words. A
    /// Copy here knows only its main List, not where that List is backed up to,
    /// so it reads just as Update.
    /// </summary>
    private bool HasDuplicateServers()
        => !IsCopy && (BackupServers().Count > 0 || CopyVersions().Count > 0);

    /// <summary>
    /// Shows the update button and sets its words. Shown while there is an
    /// update to make (a newer WELVALIO-FileSync than this PC runs, or duplicates to
    /// bring up to date) and while one is being made.
    ///
    /// A Copy here knows only about its Main, not about where that Main is backed
    /// up to, so the button shows when it finds a version newer than the one it
    /// is running, and reads just Update.
    /// </summary>
    private void ShowUpdateAllButton()
    {
        var signedIn = _settings.IsLoggedIn && !_locked;
        // LatestVersion is called for its side effect of loading the remembered version.
        if (signedIn) { LatestVersion(); StartUpdateTimer(); }

        var hasDuplicates = HasDuplicateServers();
        var behind = _latestVersion is { } newest && AppUpdate.Current < newest;
        var canUpdate = signedIn && (hasDuplicates || behind);
        // Stays visible while an update runs, even if signed out meanwhile.
        UpdateAllButton.Visibility = canUpdate || _updatingAll ? Visibility.Visible : Visibility.Collapsed;
        if (!canUpdate && !_updatingAll) return;

        if (_updatingAll || _checkingUpdates)
        {
            UpdateAllText.Text = _updatingAll ? "Updating…" : "Checking…";
            UpdateAllButton.IsEnabled = false;
            return;
        }
        UpdateAllButton.IsEnabled = true;

        // The button reads as information once everything is current, and as a
        // call to action while there is something to update.
        var current = EverythingCurrent() == true;
        // EverythingCurrent returning null counts as not current.
        UpdateAllText.Text = current ? "Updated" : hasDuplicates ? "Update all" : "Update";
        UpdateAllIcon.Glyph = current ? "\uE73E"  /* accept */ : "\uE777"  /* refresh */;
        // Set here, since the style follows whether everything is current.
        UpdateAllButton.Style = (Style)Application.Current.Resources[current ? "DefaultButtonStyle" : "AccentButtonStyle"];

        var behindNames = new List<string>();
        if (_latestVersion is { } latest)
        {
            if (AppUpdate.Current < latest) behindNames.Add("this PC");
            // Copies with no reported version are named as behind.
            behindNames.AddRange(CopyVersions().Where(c => c.Version is null || c.Version < latest).Select(c => c.Name));
        }
        ToolTipService.SetToolTip(UpdateAllButton,
            current ? $"This PC and your duplicate servers run the newest WELVALIO-FileSync ({_latestVersion}). Click to check again."
            : behindNames.Count > 0 ? $"Behind the newest WELVALIO-FileSync ({_latestVersion}): {string.Join(", ", behindNames)}. Click to update them."
            : "Check for a newer WELVALIO-FileSync and update this PC and your duplicate servers.");
    }

    private void StartUpdateTimer()
    {
        // Only one timer is ever made, however often the button is refreshed.
        if (_updateTimer is not null) return;
        _updateTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _updateTimer.Tick += async (_, _) => await AutoCheckUpdatesAsync();
        _updateTimer.Start();

        // And once shortly after opening.
        Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => DispatcherQueue.TryEnqueue(async () => await AutoCheckUpdatesAsync()));
    }

    private async Task AutoCheckUpdatesAsync()
    {
        if (!_settings.IsLoggedIn || _updatingAll || _checkingUpdates) return;
        // Not more often than UpdateCheckEvery, but let a pending startup check through.
        if (DateTime.UtcNow - _settings.LastUpdateCheckUtc < UpdateCheckEvery && _latestVersion is not null && !_startupCheckPending) return;
        _startupCheckPending = false;
        await CheckUpdatesAsync();
    }

    /// <summary>
    /// Finds the newest WELVALIO-FileSync: the installer here, or a newer one on the
    /// site when online, and never older than what this PC runs. The newest
    /// found is remembered, and is what the button tests against.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        if (_checkingUpdates) return;
        // Set before the refresh so the button reads "Checking…" and is disabled.
        _checkingUpdates = true;
        ShowUpdateAllButton();

        try
        {
            var best = AppUpdate.VersionOf(AppUpdate.FindInstaller());

            // Take the newer of the installer here and the one on the site.

            if (!(_api.IsOffline?.Invoke() ?? false))
            {
                var onSite = await AppUpdate.LatestOnSiteAsync(_settings.ApiBaseUrl, CancellationToken.None);
                // The site version replaces the installer's only when it is strictly newer.
                if (onSite is not null && (best is null || onSite > best)) best = onSite;
            }
            // Nothing found, or only older, means what is running is the newest.
            if (best is null || AppUpdate.Current > best) best = AppUpdate.Current;
            if (best is not null) { _latestVersion = best; _settings.LatestFileSyncVersion = best.ToString(); }
            _settings.LastUpdateCheckUtc = DateTime.UtcNow;
            _settings.Save();

            const string tag = "update";
            AppLog.Info(tag, $"Update check: newest {best?.ToString() ?? "unknown"}, this PC {AppUpdate.Current}, duplicates {string.Join(", ", CopyVersions().Select(c => $"{c.Name} {c.Version?.ToString() ?? "?"}"))}");
        }
        finally
        {
            // Cleared in finally so a failed site call doesn't leave the button stuck on
            // "Checking…"; the exception still reaches the caller.
            _checkingUpdates = false;
            // Only a Main List has backup duplicates to show.
            if (!IsCopy) ShowDuplicatesCard();
            ShowUpdateAllButton();
        }
    }

    private void SayUpdateAll(string message, InfoBarSeverity severity = InfoBarSeverity.Informational)
    {
        UpdateAllBar.Message = message; UpdateAllBar.Severity = severity; UpdateAllBar.IsOpen = true;
    }
}
