using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Windows.Storage.Pickers;
using Windows.System;
using FileSyncClient.Services;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    private void StartActivity()
    {
        ActivityFeed.Init(DataDir());
        // The list is filled when the flyout opens; while it stays open, RefreshActivity refills
        // it.
        JobsFlyout.Opening += (_, _) => FillJobsList(ActivityFeed.Running());
        // Changed may be raised on any thread, so the refresh is queued to this window's
        // dispatcher, the only thread allowed to touch the controls.
        ActivityFeed.Changed += () => DispatcherQueue.TryEnqueue(RefreshActivity);
        // Polls even when no Changed event comes, so the label and an open list are redrawn at
        // least every 10 seconds.
        _activityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _activityTimer.Tick += (_, _) => RefreshActivity();
        _activityTimer.Start();
        RefreshActivity();
    }

    /// <summary>One "device" per backup server, so the list shows how many are running.</summary>
    private void FeedBackupServers(JsonElement? info)
    {
        // With no info, no "copies" or a non-array value, nothing is reported and every server
        // keeps the state it had in the feed.
        if (info is not { } i || !i.TryGetProperty("copies", out var copies)
            || copies.ValueKind != JsonValueKind.Array) return;

        foreach (var c in copies.EnumerateArray())
        {
            // Entries without a numeric id are skipped. The id becomes the feed key, so id 7 is
            // always "server:7" and later reports update the same row.
            if (!c.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.Number) continue;
            string name = c.TryGetProperty("name", out var n) ? n.GetString() ?? "Backup server" : "Backup server";
            string device = "server:" + id.GetInt64();
            var status = DuplicateStatus.StatusOf(c);
            // Gives "" when there is no status, no such field or a non-string value. None of the
            // checks below match "", so such a server ends up as done.
            string State(string field) => status is { } s && s.TryGetProperty(field, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            string? seen = c.TryGetProperty("last_seen_at", out var ls) && ls.ValueKind == JsonValueKind.String
                ? ls.GetString() : null;
            long? copied = DuplicateStatus.Num(c, "synced_count");
            long? total = DuplicateStatus.Num(c, "main_count");
            // The offline check comes first, so a server not seen recently counts as stopped even
            // if its last state said copying. Copying needs both counts and done below all: 1200
            // of 1200 falls through to "done".
            if (!RecentlySeen(seen))
                ActivityFeed.Finish(device, "stopped", "Went offline");
            else if (State("state") == "copying" && copied is { } done && total is { } all && done < all)
                ActivityFeed.Report(device, name, "Copying from this PC",
                    $"{done:N0} of {all:N0} files", TimeSpan.FromMinutes(5), stopHint: "stopped");
            else if (State("state") == "problem")
                ActivityFeed.Finish(device, "problem", State("note"));
            else
                ActivityFeed.Finish(device, "done", "Everything is copied");
        }
    }

    private void RefreshActivity()
    {
        // The button is the shortcut to this history, so it is only here once the
        // PC is set up and unlocked. While a job is running it says what is
        // happening instead, and is accented to invite a look.
        bool shown = _settings.IsLoggedIn && !_locked;
        JobsButton.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) return;

        var running = ActivityFeed.Running();
        JobsText.Text = running.Count == 0 ? "Activity"
            : running.Count == 1 ? "1 job running" : $"{running.Count} jobs running";
        JobsIcon.Glyph = running.Count == 0 ? "\uE81C" : "\uE895";
        JobsButton.Style = (Style)Application.Current.Resources[
            running.Count == 0 ? "DefaultButtonStyle" : "AccentButtonStyle"];

        // Only an open list is rebuilt here; a closed one is filled by the Opening handler.
        if (JobsFlyout.IsOpen) FillJobsList(running);
    }

    private void FillJobsList(List<ActivityJob> running)
    {
        // The list is rebuilt from scratch each time, so repeated refreshes never pile up rows.
        JobsList.Children.Clear();
        JobsList.Children.Add(Heading("Running now"));
        if (running.Count == 0) JobsList.Children.Add(Quiet("Nothing is running right now."));
        foreach (var j in running)
            JobsList.Children.Add(JobRow(j, new ProgressRing { IsActive = true, Width = 16, Height = 16 },
                "started " + PhoneActivity.Ago(j.StartedUtc)));

        JobsList.Children.Add(Heading($"Last {ActivityFeed.KeepLimit} jobs"));
        var recent = ActivityFeed.Recent();
        if (recent.Count == 0) JobsList.Children.Add(Quiet("Nothing has finished yet."));
        foreach (var j in recent)
        {
            // Any outcome other than "problem" or "stopped", "done" included, gets the last mark
            // and the green colour.
            var (glyph, colour) = j.Outcome switch
            {
                "problem" => ("\uE783", new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 90, 60))),
                "stopped" => ("\uE769", new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 140))),
                _ => ("\uE73E", new SolidColorBrush(Windows.UI.Color.FromArgb(255, 46, 160, 67))),
            };
            var mark = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = colour,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
            // Jobs with no end time are placed by their start time. Entries from today show only
            // the time; older ones also show day and month.
            var when = (j.EndedUtc ?? j.StartedUtc).ToLocalTime();
            string time = (when.Date == DateTime.Today ? when.ToString("t") : when.ToString("d MMM, t"))
                + "  ·  " + PhoneActivity.Ago(j.EndedUtc ?? j.StartedUtc);
            JobsList.Children.Add(JobRow(j, mark, time));
        }
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Margin = new Thickness(0, 4, 0, 0) };

    private static TextBlock Quiet(string text) => new() { Text = text, Opacity = 0.7 };

    private static Grid JobRow(ActivityJob job, FrameworkElement mark, string time)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = job.Device + ": " + job.What, TextWrapping = TextWrapping.Wrap });
        // The detail line is left out when empty. Detail is read with Length, so it must not be
        // null.
        if (job.Detail.Length > 0)
            text.Children.Add(new TextBlock { Text = job.Detail, TextWrapping = TextWrapping.Wrap,
                FontSize = 12, Opacity = 0.8 });
        text.Children.Add(new TextBlock { Text = time, FontSize = 12, Opacity = 0.6 });
        Grid.SetColumn(mark, 0);
        Grid.SetColumn(text, 1);
        row.Children.Add(mark);
        row.Children.Add(text);
        return row;
    }

    // ── profiles ─────────────────────────────────────────────────

    /// <summary>
    /// Signs a second account in so this PC can be used as that person. The sign-in panel is reused;
    /// the current session and everything saved for it are left untouched.
    /// </summary>
    private async Task AddProfileAsync(bool enter = true)
    {
        // A second call while adding returns at once, without waiting for the first one to finish.
        if (_addingProfile) return;
        _addingProfile = true;
        _addEnter = enter;
        // Awaited at the end and completed only by ResetAddProfileMode, so the caller waits until
        // the panel leaves add mode, whether a profile was added or not.
        _addDone = new TaskCompletionSource();
        // Remembered so that cancelling returns to Settings if it was open.
        _addSettingsWasOpen = SettingsPanel.Visibility == Visibility.Visible;

        // Settings covers the whole content area and must not be hidden behind
        // the add-a-profile screen.
        SettingsPanel.Visibility = Visibility.Collapsed;
        foreach (UIElement el in new UIElement[] { ProfilePanel, RolePanel, SetupPanel, HomePanel, DrivePanel, BinPanel, WizardPanel })
            el.Visibility = Visibility.Collapsed;
        MainArea.Visibility = Visibility.Visible;
        LoginBack.Visibility = Visibility.Visible;

        LoginTitle.Text = "Add a profile";
        LoginLead.Text = "Sign in with the WELVALIO-FileSync account of the person who will use this profile. "
            + "Your phones keep working as they do now.";
        LoginButton.Content = "Add profile";
        LoginError.IsOpen = false;
        EmailBox.Text = "";
        PasswordBox.Password = "";
        KeepSignedInBox.IsChecked = true;
        LoginPanel.Visibility = Visibility.Visible;
        StartLinkSignIn();

        await _addDone.Task;
    }

    /// <summary>Puts the sign-in panel back to signing in this PC.</summary>
    private void ResetAddProfileMode()
    {
        // Does nothing outside add mode, so ShowProfiles can call it every time.
        if (!_addingProfile) return;
        _addingProfile = false;
        StopLinkSignIn();
        LoginBack.Visibility = Visibility.Collapsed;
        LoginTitle.Text = "WELVALIO-FileSync";
        LoginLead.Text = "Sign in to link this PC to your account. Use your phone, or your email and password.";
        LoginButton.Content = "Sign in";
        GoogleBox.Visibility = Visibility.Collapsed;
        LoginError.IsOpen = false;
        PasswordBox.Password = "";
        // Releases the await in AddProfileAsync. It is null until the first add.
        _addDone?.TrySetResult();
    }

    /// <summary>
    /// Finishes "Add a profile". <paramref name="added"/> is null when adding was cancelled,
    /// and the screen that was showing before comes back.
    /// </summary>
    private void EndAddProfile(Profile? added)
    {
        // Outside add mode this does nothing, so a second end to the same add has no effect.
        if (!_addingProfile) return;
        bool keep = KeepSignedInBox.IsChecked == true;
        ResetAddProfileMode();
        LoginPanel.Visibility = Visibility.Collapsed;

        if (added != null)
        {
            // The keep choice is stored for the new profile. Entering it happens only when the
            // caller asked; the Settings path passes false.
            ProfileStore.SetKept(added.UserId, keep);
            if (_addEnter) EnterProfile(added);
        }
        else if (_addSettingsWasOpen)
            SettingsPanel.Visibility = Visibility.Visible;
        else if (_locked)
            ShowProfiles();
    }

    private void LoginBack_Click(object sender, RoutedEventArgs e) => EndAddProfile(null);

    /// <summary>Turns an account id into a storable profile, refusing to duplicate one that exists.</summary>
    private Profile AddProfileFor((long UserId, string Name, string Email) who)
    {
        // Both refusals are ApiExceptions, so the sign-in handlers show them as a login error like
        // any other.
        if (who.UserId == _settings.UserId)
            throw new ApiException("That is the account this PC is signed in to. Open its profile instead.");
        if (ProfileStore.Find(who.UserId) != null)
            throw new ApiException("This account already has a profile here.");
        var profile = new Profile { UserId = who.UserId, Name = who.Name, Email = who.Email };
        ProfileStore.Add(profile);
        AppLog.Info("profiles", $"Profile {who.UserId} added");
        return profile;
    }

    private async Task AddProfileWithPasswordAsync()
    {
        LoginButton.IsEnabled = false;
        // A refused or duplicate account lands in the catch, which shows the message and restarts
        // link sign-in.
        try { EndAddProfile(AddProfileFor(await _api.CheckLoginAsync(EmailBox.Text.Trim(), PasswordBox.Password))); }
        catch (ApiException ex) { ShowLoginError(ex.Message); StartLinkSignIn(); }
        finally { LoginButton.IsEnabled = true; }
    }

    private async Task AddProfileWithGoogleAsync()
    {
        LoginError.IsOpen = false;
        // Link sign-in stays stopped while the browser flow runs. It is restarted on cancel or
        // failure.
        StopLinkSignIn();
        GoogleButton.IsEnabled = false;
        LoginButton.IsEnabled = false;
        try
        {
            LoginError.Severity = InfoBarSeverity.Informational;
            LoginError.Message = "Finish signing in with Google in your browser, then come back here.";
            LoginError.IsOpen = true;
            var result = await GoogleSignInFlow.RunAsync(_googleClientId, default, null, ShowCopyLink);
            LoginError.ActionButton = null;
            LoginError.Message = "Checking your account…";
            (long UserId, string Name, string Email, bool HasPassword) who;
            try { who = await _api.GoogleIdentityAsync(result.Code, result.RedirectUri, result.Verifier); }
            catch (ApiException ex) when (ex.Code == "link_required" && !string.IsNullOrEmpty(ex.IdToken))
            {
                string? password = await AskPasswordAsync(ex.Message);
                if (password == null) { LoginError.IsOpen = false; StartLinkSignIn(); return; }
                who = await _api.GoogleIdentityAsync(null, null, null, ex.IdToken, password);
            }
            // Opening a non-owner profile later checks an email and password, so an account
            // without a password could never be opened.
            if (!who.HasPassword)
                throw new ApiException("This Google account has no WELVALIO-FileSync password yet. Sign in once on a "
                    + "phone and set a password, then add the profile again.");
            LoginError.IsOpen = false;
            EndAddProfile(AddProfileFor((who.UserId, who.Name, who.Email)));
        }
        catch (Exception ex) when (ex is ApiException or GoogleSignInFlow.GoogleSignInException)
        {
            AppLog.Warn("profiles", "Google profile sign-in failed: " + ex.Message);
            LoginError.Severity = InfoBarSeverity.Error;
            ShowLoginError(ex.Message);
            StartLinkSignIn();
        }
        finally
        {
            LoginError.ActionButton = null;
            GoogleButton.IsEnabled = true;
            LoginButton.IsEnabled = true;
        }
    }

    // ── firewall notice ──────────────────────────────────────────────

    private async void CheckFirewall()
    {
        // Runs one check at a time. None runs after the bar has been closed, because no shown code
        // clears _firewallDismissed.
        if (_firewallChecking || _firewallDismissed) return;
        _firewallChecking = true;
        try
        {
            // The check runs on the thread pool; the await resumes on the UI thread before the bar
            // is touched.
            var status = await Task.Run(FirewallCheck.Check);
            // Any other result closes the bar. The message text assumes Missing whenever the
            // result is not Blocked.
            FirewallBar.IsOpen = status is FirewallCheck.Result.Blocked or FirewallCheck.Result.Missing;
            FirewallBar.Message = status == FirewallCheck.Result.Blocked
                ? "Windows Firewall is blocking WELVALIO-FileSync, so phones on your Wi-Fi fall back to the slower "
                  + "internet route (or cannot connect). Press Fix to allow it. Windows will ask you to confirm."
                : "Windows Firewall has no rule for WELVALIO-FileSync, so it may block phones on your Wi-Fi. Press Fix to "
                  + "allow it. Windows will ask you to confirm.";
            FirewallFixButton.IsEnabled = true;
        }
        finally { _firewallChecking = false; }
    }

    private async void FirewallFix_Click(object sender, RoutedEventArgs e)
    {
        FirewallFixButton.IsEnabled = false;
        var result = await Task.Run(FirewallCheck.Fix);
        // The flag is cleared so the guard in CheckFirewall cannot skip the recheck after a
        // successful fix.
        if (result == FirewallCheck.FixResult.Fixed) { FirewallBar.IsOpen = false; _firewallChecking = false; CheckFirewall(); }
        else
        {
            FirewallFixButton.IsEnabled = true;
            FirewallBar.Message = result == FirewallCheck.FixResult.Cancelled
                ? "Nothing was changed. Press Fix again and choose Yes when Windows asks."
                : "The firewall could not be changed. You can run allow-firewall.ps1 from the WELVALIO-FileSync folder as administrator instead.";
        }
    }

    private void FirewallBar_Closed(InfoBar sender, InfoBarClosedEventArgs args) => _firewallDismissed = true;

    // ── profiles ─────────────────────────────────────────────────

    /// <summary>True while no profile is open or the open one belongs to the PC owner.</summary>
    private bool IsOwner => _profile == null || _profile.IsOwner;

    /// <summary>True when the only profile is the owner. It then signs in by itself and is never locked.</summary>
    private bool SoloProfile => ProfileStore.Owner() != null && ProfileStore.All().Count <= 1;

    /// <summary>Only meaningful on a PC with a single profile: true when the owner asks for its password.</summary>
    private bool SoloLocked => SoloProfile && _settings.AskPasswordWhenOpened;

    /// <summary>The account the running session belongs to, whatever profile was opened.</summary>
    private long CurrentUserId => _profile?.UserId ?? _settings.UserId;

    /// <summary>The name that stands for the signed-in person on the phones and on the web.</summary>
    private string CurrentName
    {
        get
        {
            // Uses the profile's name first, then the account name from settings, then "Owner".
            if (!string.IsNullOrWhiteSpace(_profile?.Name)) return _profile!.Name;
            return string.IsNullOrWhiteSpace(_settings.UserName) ? "Owner" : _settings.UserName;
        }
    }

    /// <summary>Shows the profile chooser. The session and its saved data stay where they are.</summary>
    private void ShowProfiles()
    {
        // Leaves add mode first, so a pending AddProfileAsync completes.
        ResetAddProfileMode();
        _locked = true;
        var previous = _profile;
        _profile = null;
        // Windows opened for the previous person are closed before someone else is stood in.
        _chatWindow?.Close();
        _linksWindow?.Close();
        // Send and link windows survive a switch only when the previous person was the owner and
        // phone transfers are not locked.
        if (PhoneTransfersLocked || previous?.IsOwner == false) _sendWindow?.Close();
        if (PhoneTransfersLocked || previous?.IsOwner == false) LinkToastWindow.CloseCurrent();
        MainArea.Visibility = Visibility.Visible;
        SettingsPanel.Visibility = Visibility.Collapsed;
        foreach (UIElement el in new UIElement[] { LoginPanel, RolePanel, SetupPanel, HomePanel, DrivePanel, BinPanel })
            el.Visibility = Visibility.Collapsed;

        ProfileError.IsOpen = false;
        ProfileError.Severity = InfoBarSeverity.Error;
        var tiles = ProfileStore.All().Select(p => new ProfileTile(p, p.Initial, p.Name,
            p.IsOwner ? "PC owner" : "")).ToList();
        // The tile with a null profile is the "Add profile" entry; ProfileList_ItemClick relies on
        // that null.
        tiles.Add(new ProfileTile(null, "+", "Add profile", ""));
        ProfileList.ItemsSource = tiles;
        ProfilePanel.Visibility = Visibility.Visible;
    }

    /// <summary>Locks back to the chooser, unless the owner is the only profile and does not ask for one.</summary>
    private void LockToProfiles()
    {
        // A kept profile stays open unless it is the single owner who asks for a password.
        if (_profile?.Keep == true && !SoloLocked) return;
        if (SoloProfile && !SoloLocked) return;
        // Nothing has been set up yet, so there is only the wizard for it; a lock then
        // would leave the window blank with nothing to do or say.
        if (!_settings.IsLoggedIn || _settings.PcRole == "" || !_settings.SetupDone
            || ProfileStore.Owner() == null) return;
        ShowProfiles();
    }

    /// <summary>Uses this PC as the given profile. Everything it saves falls under that account.</summary>
    private void EnterProfile(Profile profile)
    {
        // The profile and lock state are set before ShowHome, so everything ShowHome does sees the
        // new person.
        _profile = profile;
        _locked = false;
        // "Send to phone" belongs to the profile that was using it when the window opened; handing it to
        // whoever is signing in next would act on that by mistake.
        if (!profile.IsOwner) _sendWindow?.Close();
        ProfilePanel.Visibility = Visibility.Collapsed;
        ProfileError.IsOpen = false;
        ShowHome();
        // Queued send items are taken up only now that a profile is open.
        if (_sendPending.Count > 0) OpenSendToPhone(Array.Empty<string>());
    }

    /// <summary>Refreshes the labelling for the opened profile. Names only; nothing it shows is saved.</summary>
    private void ApplyProfileToUi()
    {
        OwnerCards.Visibility = IsOwner ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = IsOwner ? Visibility.Visible : Visibility.Collapsed;
        SidebarTitle.Text = IsOwner ? "All phones" : "Your phones";
        // "Switch profile" appears when there is more than one profile, or when the single owner
        // asks for a password.
        bool canSwitch = !SoloProfile || SoloLocked;
        // The card appears only for the owner on a single-profile PC, the only case where
        // SoloLocked applies.
        AskPasswordCard.Visibility = IsOwner && SoloProfile ? Visibility.Visible : Visibility.Collapsed;
        SwitchProfileSidebar.Visibility = canSwitch ? Visibility.Visible : Visibility.Collapsed;
        SwitchProfileSettings.Visibility = canSwitch ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ProfileList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ProfileTile tile) return;
        if (tile.Profile == null) { await AddProfileAsync(); return; }
        await OpenProfileAsync(tile.Profile);
    }

    /// <summary>Opens a profile once its password has been checked with the server.</summary>
    private async Task OpenProfileAsync(Profile profile)
    {
        var answer = await AskPasswordAsync("Open " + profile.Name, "Enter the WELVALIO-FileSync password of this account.",
            profile.Keep);
        // A cancelled dialog or an empty password returns quietly, without asking the server.
        if (answer is not { } a || string.IsNullOrEmpty(a.password)) return;
        string password = a.password;
        bool keep = a.keep;

        try
        {
            // The owner is checked by its own call. Other profiles sign in with the stored email,
            // and the account that comes back must be this profile's.
            if (profile.IsOwner)
                await _api.VerifyOwnerPasswordAsync(password);
            else if ((await _api.CheckLoginAsync(profile.Email, password)).userId != profile.UserId)
                throw new ApiException("That is not this profile's account.");
        }
        catch (DeviceRemovedException) { ShowLogin(); return; }
        catch (ApiException ex) { ProfileError.Message = ex.Message; ProfileError.IsOpen = true; return; }

        AppLog.Info("profiles", $"Profile {profile.UserId} opened{(keep ? " (kept signed in)" : "")}");
        // The keep choice is saved only after the password was accepted.
        ProfileStore.SetKept(profile.UserId, keep);
        EnterProfile(profile);
    }

    /// <summary>Adds a profile from the settings page, then returns there.</summary>
    private async void AddProfileFromSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!IsOwner) return; // only the PC owner may reach this; the button is hidden otherwise
        // The count before and after is compared because AddProfileAsync also returns after a
        // cancel.
        int before = ProfileStore.All().Count;
        await AddProfileAsync(enter: false);
        ShowProfileRows();
        ApplyProfileToUi(); // "Switch profile" is hidden while the owner is the only profile

        // If a profile was added, show the chooser so the new one is visible.
        if (ProfileStore.All().Count > before) ShowProfiles();
    }

    private void SwitchProfile_Click(object sender, RoutedEventArgs e) => ShowProfiles();

    private async void LockProfile_Click(object sender, RoutedEventArgs e)
    {
        // Same case in which LockToProfiles does nothing: one owner profile that does not ask for
        // a password.
        if (!_locked && _settings.IsLoggedIn && _settings.SetupDone && ProfileStore.Owner() != null && SoloProfile && !SoloLocked)
        {
            // Nothing ever stops this from doing anything, so saying so out loud saves the next
            // person from wondering what the button is for.
            if (await ConfirmAsync("Nothing to lock",
                    "Only one person uses WELVALIO-FileSync on this PC and it does not ask for a password, so there is "
                    + "nobody to lock out. To be able to lock it, turn on \"Ask for the password when opened\" in "
                    + "Settings.", "Open Settings"))
                SettingsButton_Click(sender, e);
            return;
        }
        LockNow();
    }
}
