/*
 * Handles the settings page and the auxiliary windows of the main window, along with close-to-tray
 * behaviour and backup alerts. Each settings handler copies its control's value into _settings,
 * saves it, and sometimes applies a side effect such as the shell menu or the nearby listener.
 * SettingsButton_Click fills those controls with _loadingSettings raised, so the handlers skip
 * saving while that happens. Secondary windows are kept in fields or a dictionary that their
 * Closed callbacks clear, so each one is reused while open and rebuilt after it closes. Most
 * window openings are queued on DispatcherQueue, so they run on the window's UI thread whichever
 * thread calls them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using FileSyncClient.Services;
using FileSyncClient.Services.FromPhone;
using FileSyncClient.Services.ToPhone;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Windows.UI;
using WinColor = Windows.UI.Color;

namespace FileSyncClient;

/// <summary>
/// The main window: sending to phones and other computers, shared links, the
/// network status and the settings. The window shows/hides from the tray and the
/// app keeps running in the background after it closes.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Opens (or brings forward) the Send to others window with the dropped files,
    /// showing its Send to others tab.
    /// </summary>
    private void OpenSendToOthers(IEnumerable<string> paths)
    {
        // The checks run in order: no nearby sender yet, then the feature switched off, then
        // transfers not ready or locked. Each one shows a tray hint, passes ShowWindow along with
        // it, and stops without opening anything.
        if (_nearby is null)
        {
            _tray.ShowHint("DRL-FileSync is not ready to send to others yet. Sign in, then try again.",
                ShowWindow);
            return;
        }
        if (!_settings.NearbyEnabled)
        {
            _tray.ShowHint("Send to Others is switched off. Switch it on in DRL-FileSync settings.",
                ShowWindow);
            return;
        }
        // The message checks PhoneTransfersLocked first, so a locked app gets the choose-a-profile
        // hint even when _toPhone is also null.
        if (_toPhone is null || PhoneTransfersLocked)
        {
            _tray.ShowHint(
                PhoneTransfersLocked
                    ? "DRL-FileSync is locked. Choose your profile, then try again."
                    : "DRL-FileSync is not ready yet. Try again in a moment.",
                ShowWindow);
            return;
        }
        // One transfers window is shared with ShowFromPhone. closed clears the field, so the
        // next call builds a fresh window instead of reusing a closed one. The owner passes null
        // for the user id, and other profiles pass their own id.
        _sendWindow ??= new PhoneTransfersWindow(
            _toPhone,
            _fromPhone,
            _drive,
            PhonesForSending,
            _encryption,
            CurrentName,
            IsOwner ? null : CurrentUserId,
            closed: () => _sendWindow = null,
            openLinks: ShowSharedLinks,
            nearby: () => _nearby);
        // Files are added before the tab is shown and the window is raised, so a window that is
        // already open gets the new paths just as a fresh one does.
        _sendWindow.AddFiles(paths);
        _sendWindow.ShowNearbyTab();
        WindowFocus.BringToFront(_sendWindow);
    }

    /// <summary>
    /// Switches Send to Others on or off the moment the toggle changes: turns the
    /// listening on or off.
    /// </summary>
    private async void NearbyToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // SettingsButton_Click raises _loadingSettings while it copies saved values into the
        // controls. Without this guard, that filling would fire the handler and save the setting
        // again or restart the listener.
        if (_loadingSettings) return;
        _settings.NearbyEnabled = NearbyToggle.IsOn;
        // The setting is saved before the listener is touched, so the choice persists even when
        // _nearby is null or starting or stopping throws.
        _settings.Save();
        if (_nearby is null) return;
        try
        {
            if (_settings.NearbyEnabled)
            {
                await _nearby.StartAsync();
            }
            else
            {
                _nearby.ScanNow();
                await _nearby.StopAsync();
            }
        }
        catch (Exception ex)
        {
            // An async void handler has no caller to observe a failure, so any exception from
            // starting or stopping is logged here.
            AppLog.Warn("nearby", $"Switching Send to Others failed: {ex.Message}", ex);
        }
    }

    private void OthersMenuToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        // Any change made through this toggle records that the menu question has been answered,
        // whether the menu was switched on or off.
        _settings.SendToOthersMenuAsked = true;
        _settings.ShowSendToOthersMenu = OthersMenuToggle.IsOn;
        _settings.Save();
        // When ProcessPath is null, an empty string is passed instead.
        ShellMenu.ApplyOthers(_settings.ShowSendToOthersMenu, Environment.ProcessPath ?? "");
    }

    /// <summary>
    /// Saves the Send to others name when it changes, so menus and other devices
    /// pick up the new friendly name at once.
    /// </summary>
    private void NearbyNameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        // The typed text goes through NearbyProtocol.CleanName before it is stored. The scan
        // afterwards is skipped when no nearby sender exists.
        _settings.NearbyName = Services.Nearby.NearbyProtocol.CleanName(NearbyNameBox.Text);
        _settings.Save();
        _nearby?.ScanNow();
    }

    private void SendMenuToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.ShowSendToPhoneMenu = SendMenuToggle.IsOn;
        _settings.Save();
        ShellMenu.Apply(_settings.ShowSendToPhoneMenu, Environment.ProcessPath ?? "");
        // One setting drives both the Explorer menu entry and BrowserInbox.
        BrowserInbox.Apply(_settings.ShowSendToPhoneMenu);
    }

    private void TrayClipboardToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.TrayClickSendsClipboard = TrayClipboardToggle.IsOn;
        _settings.Save();
    }

    private void LockPhoneTransfersToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.LockPhoneTransfers = LockPhoneTransfersToggle.IsOn;
        _settings.Save();
    }

    private void OpenPhotosToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.OpenPhotosAutomatically = OpenPhotosToggle.IsOn;
        _settings.Save();
    }

    private void OpenVideosToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.OpenVideosAutomatically = OpenVideosToggle.IsOn;
        _settings.Save();
    }

    private void OpenLinksToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.OpenLinksAutomatically = OpenLinksToggle.IsOn;
        _settings.Save();
    }

    /// <summary>
    /// The lock applies only when all three hold: the app is locked, SoloProfile is false, and
    /// LockPhoneTransfers is on. For example, a locked app with a solo profile still allows
    /// transfers.
    /// </summary>
    private bool PhoneTransfersLocked => _locked && !SoloProfile && _settings.LockPhoneTransfers;

    private void OpenReceivedFile(FromPhoneItem item)
    {
        // The checks are repeated inside the queued action because the app may lock, or the
        // services may change, between queuing and running.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_fromPhone is null || _toPhone is null || PhoneTransfersLocked) return;
            try
            {
                string path = _drive.Resolve(item.Path);
                // If the resolved file is gone, the transfers window opens instead of an Explorer
                // window.
                if (!File.Exists(path)) { ShowFromPhone(); return; }
                // Explorer's /select switch opens the containing folder with the file highlighted.
                // The path is quoted so that spaces in it survive.
                Process.Start(new ProcessStartInfo("explorer.exe",
                    "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Warn("fromphone", $"Could not show the file in its folder: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Opens a received file with Windows' default app: double-clicking the row
    /// opens the photo or video the way Explorer does.
    /// </summary>
    private void OpenReceivedFileDirectly(FromPhoneItem item)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_fromPhone is null || _toPhone is null || PhoneTransfersLocked) return;
            try
            {
                string path = _drive.Resolve(item.Path);
                if (!File.Exists(path)) { ShowFromPhone(); return; }
                // UseShellExecute lets Windows choose the app associated with the file's type.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Warn("fromphone", $"Could not open the file: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Opens the phone transfers window, or brings it forward if it is already open.
    /// </summary>
    private void ShowFromPhone()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_fromPhone is null || _toPhone is null) return;
            // When transfers are locked, the main window is raised so a profile can be chosen.
            // When a service is missing, nothing happens at all.
            if (PhoneTransfersLocked) { ShowWindow(); return; }
            // This is the same construction as in OpenSendToOthers. Both methods share
            // _sendWindow, so only one transfers window exists at a time.
            _sendWindow ??= new PhoneTransfersWindow(
                _toPhone,
                _fromPhone,
                _drive,
                PhonesForSending,
                _encryption,
                CurrentName,
                IsOwner ? null : CurrentUserId,
                closed: () => _sendWindow = null,
                openLinks: ShowSharedLinks,
                nearby: () => _nearby);
            WindowFocus.BringToFront(_sendWindow);
        });
    }

    /// <summary>
    /// Opens (or brings forward) the Share link dialog for each dropped folder,
    /// capped at five at a time.
    /// </summary>
    private void OpenShareFolders(IEnumerable<string> folders)
    {
        // This is stricter than PhoneTransfersLocked. Any lock with more than one profile blocks
        // Share link, whatever LockPhoneTransfers says.
        if (_locked && !SoloProfile)
        {
            _tray.ShowHint("DRL-FileSync is locked. Choose your profile, then try Share link again.",
                ShowWindow);
            return;
        }
        if (!_settings.IsLoggedIn)
        {
            _tray.ShowHint("Sign in to DRL-FileSync first, then try Share link again.",
                ShowWindow);
            return;
        }
        // Paths that are not existing folders are dropped before the cap, so up to five real
        // folders open even if files came first. Folders beyond the fifth are ignored.
        foreach (string folder in folders.Where(Directory.Exists).Take(5))
        {
            // The key is the full path with trailing backslashes removed, so "C:\Photos\" and
            // "C:\Photos" reach the same dialog.
            string key = Path.GetFullPath(folder).TrimEnd('\\');
            if (_shareFolderWindows.TryGetValue(key, out var existing))
            {
                WindowFocus.BringToFront(existing);
                continue;
            }
            var win = new ShareFolderWindow(
                key,
                Shares,
                CurrentUserId,
                () => _settings.ApiBaseUrl,
                body => _api.ShareAsync(body),
                showLinks: ShowSharedLinks);
            // The entry is removed when the dialog closes, so dropping the same folder later opens
            // a new dialog instead of raising a closed one.
            _shareFolderWindows[key] = win;
            win.Closed += (_, _) => _shareFolderWindows.Remove(key);
            WindowFocus.BringToFront(win);
        }
    }

    /// <summary>
    /// Opens (or brings forward) the Shared links window: one place listing the
    /// folders this PC is sharing, each expandable down to its files, with open
    /// and copy-link buttons.
    /// </summary>
    private void ShowSharedLinks()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // The Shared links window is refused whenever _locked is set, even with a solo
            // profile, unlike OpenShareFolders. It is also refused without a store. In both cases
            // the main window is raised instead.
            if (_locked) { ShowWindow(); return; }
            if (_store is null) { ShowWindow(); return; }
            if (_linksWindow is null)
            {
                _linksWindow = new SharedLinksWindow(
                    Shares,
                    _store,
                    CurrentUserId,
                    CurrentName,
                    () => _settings.ApiBaseUrl,
                    id => _api.ShareAsync(new { action = "revoke", share_id = id }));
                _linksWindow.Closed += (_, _) => _linksWindow = null;
            }
            WindowFocus.BringToFront(_linksWindow);
        });
    }

    /// <summary>
    /// The manager is created on first access and cached. Quit disposes only the field, so a
    /// manager that was never created is never built just to be disposed.
    /// </summary>
    private Services.RemoteDesktop.RemoteDesktopManager RemoteDesktop =>
        _remoteDesktop ??= new Services.RemoteDesktop.RemoteDesktopManager(_settings, _api, DataDir());

    /// <summary>
    /// Starts the remote desktop helper; a failure to start is logged.
    /// </summary>
    private void StartRemoteDesktop()
    {
        // The failure is logged, so the caller carries on.
        try { RemoteDesktop.Start(); }
        catch (Exception ex) { AppLog.Warn("remote-desktop", "Could not start", ex); }
    }

    private void MeasureNetwork(string reason, int minGapSeconds = 0)
    {
        // Nothing is measured when the user is not signed in or no API address is set.
        if (!_settings.IsLoggedIn || string.IsNullOrEmpty(_settings.ApiBaseUrl)) return;
        // The address is copied before Task.Run, so the background run uses the value as of this
        // call even if the settings change meanwhile.
        string apiBase = _settings.ApiBaseUrl;
        // The task is discarded, so the caller does not wait for the measurement to finish.
        _ = System.Threading.Tasks.Task.Run(() =>
            NetBenchmark.RunAsync(apiBase, reason, minGapSeconds));
    }

    /// <summary>
    /// Opens (or brings forward) the network diagnostics window.
    /// </summary>
    private void ShowNetworkDiagnostics()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_netWindow is null)
            {
                _netWindow = new NetworkDiagnosticsWindow(() => _settings.ApiBaseUrl);
                _netWindow.Closed += (_, _) => _netWindow = null;
            }
            WindowFocus.BringToFront(_netWindow);
        });
    }

    private void NetworkDiagnostics_Click(object sender, RoutedEventArgs e)
        => ShowNetworkDiagnostics();

    /// <summary>
    /// This is passed to tray hints and used by the locked paths to bring the main window forward.
    /// </summary>
    private void ShowWindow() => WindowFocus.BringToFront(this);

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Quit sets _quitting before calling Close, so this handler lets that close go through.
        if (_quitting) return;
        // When no one is signed in, closing the window ends the app instead of hiding it in the
        // tray.
        if (!_settings.IsLoggedIn)
        {
            Quit();
            return;
        }
        // Cancelling the close and hiding the window keeps the app alive in the tray, and
        // LockToProfiles is called before the next open.
        args.Cancel = true;
        AppWindow.Hide();
        LockToProfiles();
        // The background hint appears only on the first hide, because _hintShown is never reset
        // here.
        if (!_hintShown)
        {
            _hintShown = true;
            _tray.ShowHint("DRL-FileSync is still running in the background. " +
                "Use the tray icon to open or quit it.");
        }
    }

    private void Quit()
    {
        // The order matters here. Remote desktop disposal errors are swallowed so quitting
        // continues. _quitting is set before Close so OnAppWindowClosing does not cancel. The tray
        // icon is disposed before the window closes.
        _chatWindow?.Close();
        try { _remoteDesktop?.Dispose(); } catch (Exception) { }
        _quitting = true;
        _tray.Dispose();
        Close();
    }

    private static NetworkStatus ReadNetwork() => WifiInfo.Read();

    private void RefreshWifi()
    {
        // The reading is current again, so an open Details window should show
        // it rather than say it might be out of date.
        _wifiStale = false;

        var net = ReadNetwork();
        string icon;
        string text;
        WinColor tint;
        switch (net.Kind)
        {
            case NetworkKind.WiFi:
                icon = "\uE701";                                  // wifi
                // When the band is unknown, the label falls back to "Wi-Fi". The tint is amber
                // when the link is slow and green otherwise.
                text = net.Band ?? "Wi-Fi";
                tint = net.IsSlow
                    ? WinColor.FromArgb(255, 245, 166, 35)        // amber caution
                    : WinColor.FromArgb(255, 46, 160, 67);        // green
                // For example, SSID "Home", band "5 GHz" and 866 Mbps give "Connected to Home  ·
                // 5 GHz  ·  866 Mbps". When the link is slow, the slow reason follows after a
                // blank line.
                _wifiDetails = "Connected to " + net.Ssid
                    + (net.Band != null ? "  ·  " + net.Band : "")
                    + (net.LinkMbps is { } mbps ? $"  ·  {mbps} Mbps" : "");
                if (net.IsSlow) _wifiDetails += "\n\n" + net.SlowReason;
                break;
            case NetworkKind.Wired:
                icon = "\uE839";                                  // ethernet-ish
                text = "Wired";
                tint = WinColor.FromArgb(255, 46, 160, 67);
                _wifiDetails = "Connected by network cable. Cable is the fastest way for phones to reach this PC.";
                break;
            // Any kind other than Wi-Fi or wired is shown as no network, in gray.
            default:
                icon = "\uE701";
                text = "No network";
                tint = WinColor.FromArgb(255, 150, 150, 150);     // gray
                _wifiDetails = "This PC is not connected to a network, so phones cannot reach it.";
                break;
        }

        // One brush is shared by the icon, the label and the info icon, so all three take the same
        // colour.
        var brush = new SolidColorBrush(tint);
        WifiIcon.Glyph = icon;
        WifiIcon.Foreground = brush;
        WifiText.Text = text;
        WifiText.Foreground = brush;
        // The info icon is shown only for a slow link, where _wifiDetails carries a reason.
        WifiInfoIcon.Visibility = net.IsSlow ? Visibility.Visible : Visibility.Collapsed;
        WifiInfoIcon.Foreground = brush;
        ToolTipService.SetToolTip(WifiButton, _wifiDetails);
        _wifiSlow = net.IsSlow;
    }

    /// <summary>Opens the settings window. Autostart is read fresh each time.</summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Every toggle handler returns early while this flag is set. It is cleared only after all
        // controls are filled.
        _loadingSettings = true;
        FillAbout();
        AutoStartToggle.IsOn = FileSyncClient.Services.AutoStart.IsEnabled;
        // Without shell menu support, Send to Phone shows as on and disabled, because the menu
        // comes with the app. Send to others shows as off and disabled.
        SendMenuToggle.IsOn = FileSyncClient.Services.ShellMenu.Supported ? _settings.ShowSendToPhoneMenu : true;
        SendMenuToggle.IsEnabled = FileSyncClient.Services.ShellMenu.Supported;
        NearbyToggle.IsOn = _settings.NearbyEnabled;
        OthersMenuToggle.IsOn = FileSyncClient.Services.ShellMenu.Supported
            && _settings.ShowSendToOthersMenu;
        OthersMenuToggle.IsEnabled = FileSyncClient.Services.ShellMenu.Supported;
        if (!FileSyncClient.Services.ShellMenu.Supported)
            OthersMenuNote.Text = "Not available in the Microsoft Store version yet.";
        // When no nearby name is saved, the box shows DeviceName instead.
        NearbyNameBox.Text = string.IsNullOrWhiteSpace(_settings.NearbyName)
            ? _settings.DeviceName : _settings.NearbyName;
        LockPhoneTransfersToggle.IsOn = _settings.LockPhoneTransfers;
        TrayClipboardToggle.IsOn = _settings.TrayClickSendsClipboard;
        OpenPhotosToggle.IsOn = _settings.OpenPhotosAutomatically;
        OpenVideosToggle.IsOn = _settings.OpenVideosAutomatically;
        OpenLinksToggle.IsOn = _settings.OpenLinksAutomatically;
        // In solo mode there is no profile lock, so its card is hidden.
        LockPhoneTransfersCard.Visibility = SoloProfile
            ? Visibility.Collapsed : Visibility.Visible;
        if (!FileSyncClient.Services.ShellMenu.Supported)
            SendMenuNote.Text = "In the Microsoft Store version, Send to Phone is part of "
                + "the Windows 11 right-click menu itself (the first level, no Show more "
                + "options). It comes with the app, so there is nothing to switch.";
        WakeHelperToggle.IsOn = _settings.WakeHelper;
        WakeHelperToggle.IsEnabled = FileSyncClient.Services.WatchdogControl.Available;
        KeepSignedInToggle.IsOn = _settings.KeepSignedIn;
        AskPasswordToggle.IsOn = _settings.AskPasswordWhenOpened;
        // "light" maps to index 1 and "dark" to index 2. Any other normalised value selects index
        // 0.
        ThemeBox.SelectedIndex = AppTheme.Normalize(_settings.Theme) switch { "light" => 1, "dark" => 2, _ => 0 };
        RemoteAccessToggle.IsOn = _settings.RemoteAccess;
        // The stored value is clamped into ShareGate's range. For example, a stored value below
        // MinLimit is shown as MinLimit.
        ShareLimitBox.Value = Math.Clamp(_settings.ShareMaxConcurrent, ShareGate.MinLimit, ShareGate.MaxLimit);
        // The current profile's Alerts wins. BackupAlerts is used only when there is no profile.
        AlertsToggle.IsOn = _profile?.Alerts ?? _settings.BackupAlerts;
        ShowOwners();
        ShowProfileRows();
        UseRelaysToggle.IsOn = _settings.UseRelays;

        SettingsBackButton.Visibility = Visibility.Visible;
        // Non-owners lose these five groups, and the selection below goes to index 4, which
        // SettingsGroups_Changed maps to the Notifications panel.
        var groups = new[] { GroupGeneralItem, GroupConnectionItem, GroupFoldersItem,
                             GroupThisPcItem, GroupSupportItem };
        foreach (var g in groups)
            g.Visibility = IsOwner ? Visibility.Visible : Visibility.Collapsed;
        // The card reads as the name, then "  ·  PC owner" for the owner, then the email on a
        // second line when one is known.
        ProfileCardText.Text = CurrentName
            + (IsOwner ? "  ·  PC owner" : "")
            + (string.IsNullOrEmpty(_profile?.Email) ? "" : "\n" + _profile!.Email);
        RemoveMyProfileCard.Visibility = IsOwner ? Visibility.Collapsed : Visibility.Visible;
        // Staying signed in is per PC, so only the PC owner sees it.
        KeepSignedInCard.Visibility = IsOwner ? Visibility.Visible : Visibility.Collapsed;
        // The flag is cleared before SelectedIndex is set, so SettingsGroups_Changed and later
        // toggles run normally.
        _loadingSettings = false;
        SettingsError.IsOpen = false;
        SettingsGroups.SelectedIndex = IsOwner ? 0 : 4;
        MainArea.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Visible;
    }

    /// <summary>Back arrow: return to the normal view, everything untouched.</summary>
    private void SettingsBack_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is saved or reverted here, because each control already saved its own change.
        SettingsPanel.Visibility = Visibility.Collapsed;
        MainArea.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows one settings section at a time. Fires when the window is first laid
    /// out too, before the panels are created, hence the null checks.
    /// </summary>
    private void SettingsGroups_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Both the first and the last panel used below must exist before any visibility is set.
        if (SettingsTitle is null || SettingsSupport is null) return;
        (UIElement Panel, string Label)[] all =
        [
            (SettingsGeneral, "General"),
            (SettingsConnection, "Connection"),
            (SetupPanel, "Folders"),
            (SettingsThisPc, "This PC"),
            (SettingsAlerts, "Notifications"),
            (SettingsSupport, "Logs and support"),
            (SettingsProfile, "Account"),
            (SettingsAbout, "About"),
        ];
        // SelectedIndex is -1 when nothing is selected. Math.Max turns that into 0, so General
        // shows. The order of this array must match the order of the items in SettingsGroups.
        var index = Math.Max(0, SettingsGroups.SelectedIndex);
        for (var i = 0; i < all.Length; i++)
            all[i].Panel.Visibility = i == index
                ? Visibility.Visible : Visibility.Collapsed;
        SettingsTitle.Text = all[index].Label;
        // Index 2 is the Folders panel, and its lists are refreshed every time it is shown.
        if (index == 2) RefreshSetupLists();
    }

    /// <summary>Lists the photo owners recorded in folders, with a remove button each.</summary>
    private void ShowOwners()
    {
        var store = _store;
        // Without a store, the list is emptied rather than left showing old owners.
        if (store is null) { OwnersList.ItemsSource = null; return; }
        // Owners without a name are skipped. The label uses the singular only for a count of one:
        // 1 gives "1 photo" and 3 gives "3 photos".
        OwnersList.ItemsSource = store.Owners()
            .Where(o => o.Name != null)
            .Select(o => new OwnerCard(o.Name!, $"{o.Name}  ·  {o.Count} photo{(o.Count == 1 ? "" : "s")}"))
            .ToList();
    }

    /// <summary>Removes all photos of one owner after asking.</summary>
    private async void RemoveOwner_Click(object sender, RoutedEventArgs e)
    {
        // The owner name comes from the clicked element's Tag. The handler returns if the sender
        // is not a FrameworkElement with a string Tag.
        if (sender is not FrameworkElement { Tag: string owner } || _store is null) return;
        if (!await ConfirmAsync("Delete all of " + owner + "'s photos from this PC?",
                "Every photo and video stored for them is permanently deleted here, including " +
                "copies in backup folders. Their phone is not affected. This cannot be undone.",
                "Delete photos")) return;
        // _store is copied so the background deletion uses the same store object. The deletion
        // runs off the UI thread, and the list and storage card refresh after it returns.
        var store = _store;
        int removed = await Task.Run(() => store.DeleteAllOf(owner));
        AppLog.Info("photos", $"Deleted all {removed} photo(s) of {owner} at the owner's request");
        ShowOwners();
        RefreshStorageCard();
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenFolder(AppLog.Folder);

    private void OpenNewestLog_Click(object sender, RoutedEventArgs e)
    {
        // With no log file yet, or when opening the file fails, the log folder is opened instead.
        string? latest = AppLog.LatestFile();
        if (latest is null)
        {
            OpenFolder(AppLog.Folder);
            return;
        }
        try { Process.Start(new ProcessStartInfo(latest) { UseShellExecute = true }); }
        catch (Exception) { OpenFolder(AppLog.Folder); }
    }

    private void AlertsToggle_Toggled(object? sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        // A non-owner changes only their profile's Alerts. The owner changes both that and
        // BackupAlerts. The phone list is refreshed afterwards.
        if (_profile is not null)
        {
            _profile.Alerts = AlertsToggle.IsOn;
            ProfileStore.Save();
        }
        if (IsOwner) _settings.BackupAlerts = AlertsToggle.IsOn;
        _settings.Save();
        ShowPhones();
    }

    // Warns about phones that have not backed up for a while, and about low
    // free space for photos on this PC.
    private void CheckAlerts()
    {
        // The default comes from the owner profile's Alerts, or from BackupAlerts when there is no
        // owner profile.
        bool on = ProfileStore.Owner()?.Alerts ?? _settings.BackupAlerts;
        foreach (var d in _pairedPhones)
        {
            // A phone without a UserId is looked up as 0. A matching profile's Alerts and
            // AlertDays override the defaults.
            var profile = ProfileStore.Find(d.UserId ?? 0);
            if (!(profile?.Alerts ?? on)) continue;
            // EnsureBaseline runs before LastBackup. A phone with no recorded backup is skipped.
            PhoneActivity.EnsureBaseline(d.Id);
            var last = PhoneActivity.LastBackup(d.Id);
            if (last == null) continue;
            // For example, with a last backup 8.6 days ago and a threshold of 7, the warning says
            // "8 days", because the cast truncates.
            double days = (DateTime.UtcNow - last.Value).TotalDays;
            if (days >= (profile?.AlertDays ?? _settings.BackupAlertDays))
                Warn("phone-" + d.Id, $"{d.Name} has not backed up for {(int)days} days. Open " +
                     "DRL-FileSync on the phone near this PC, or check that it can reach it.");
        }
        // The space check follows the owner-level switch, not any phone's profile.
        if (_store is not null && on)
        {
            long free = _store.FreeBytes();
            // The limit is 5 GiB, which is 5,368,709,120 bytes, and the long cast keeps the
            // product from overflowing int. For example, 3,221,225,472 free bytes display as "3.0
            // GB".
            if (free < (long)5 * 1024 * 1024 * 1024)
                Warn("space", $"This PC is running low on space for photos ({free / 1073741824.0:0.0} GB " +
                              "left). New photos may not fit. Free some space or add a drive.");
        }
    }
}
