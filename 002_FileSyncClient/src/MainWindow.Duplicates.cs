/*
 * Manages this PC's role among the account's PCs, signs the app in through a phone link or Google,
 * and runs the first steps of the setup wizard. The duplicate handlers read the cached replica
 * JSON, send "create_code", "unlink" and "swap" actions to the server, and then mirror the result
 * into saved settings before refreshing the view. MakeMain_Click and TakeOverAsync share the
 * _switching and _switchCancel flags, so a second click stops a running take-over instead of
 * starting another. Phone sign-in polls on a timer, and _linkGeneration together with _linkPolling
 * makes sure late or overlapping answers are ignored.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using FileSyncClient.Services;
using FileSyncClient.Services.Discovery;
using FileSyncClient.Services.Replica;
using Windows.Graphics;
using WinRT.Interop;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one row per entry of the "all_pcs" array in the cached replica JSON, and returns an
    /// empty list when nothing is cached, the property is missing, or it is not an array.
    /// </summary>
    private List<AccountPcItem> AccountPcRows()
    {
        var rows = new List<AccountPcItem>();
        if (_replica is not { } r || !r.TryGetProperty("all_pcs", out var pcs) || pcs.ValueKind != JsonValueKind.Array)
        {
            return rows;
        }
        foreach (var x in pcs.EnumerateArray())
        {
            long id = x.GetProperty("id").GetInt64();
            string name = x.GetProperty("name").GetString() ?? "PC";
            bool me = x.TryGetProperty("is_me", out var mine) && mine.GetBoolean();
            // The last-seen time is used only when it is a JSON string; otherwise null is passed
            // to RecentlySeen and Ago.
            string? seen = x.TryGetProperty("last_seen_at", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() : null;
            bool online = RecentlySeen(seen);
            string status = online ? "Online" : "Offline  ·  last seen " + Ago(seen);
            // A missing role, or a role that is JSON null, counts as "alone", which like any
            // unrecognised role falls to the default text below.
            string role = x.TryGetProperty("role", out var rl) ? rl.GetString() ?? "alone" : "alone";
            string? of = x.TryGetProperty("of_name", out var o) && o.ValueKind == JsonValueKind.String
                ? o.GetString() : null;
            // The server tells this PC how it is linked: as the main PC, or as the duplicate
            // of another.
            string roleText = role switch
            {
                "copy" => of is null ? "Duplicate server" : "Duplicate of " + of,
                "main" => "Main PC",
                _ => "Not linked to another PC",
            };
            // Only this PC's own row gets " (this PC)" appended, and online rows get the green
            // dot.
            rows.Add(new AccountPcItem
            {
                Id = id,
                Name = me ? name + " (this PC)" : name,
                DotBrush = online ? DotGreen : DotGrey,
                StatusText = status,
                RoleText = roleText,
            });
        }
        return rows;
    }

    /// <summary>
    /// Shows a code to give to a new duplicate, with a countdown till it stops working.
    /// </summary>
    private async void AddCopy_Click(object sender, RoutedEventArgs e)
    {
        // Closes an earlier warning so it does not sit beside a freshly issued code.
        DuplicatesError.IsOpen = false;
        try
        {
            var r = await _api.ReplicaAsync(new { action = "create_code" });
            CopyCodeShown.Text = r.GetProperty("code").GetString() ?? "";
            // The deadline is kept in UTC and compared with DateTime.UtcNow, so a local clock
            // change does not move it; for example, expires_in_seconds of 600 gives ten minutes
            // from now.
            _copyCodeUntil = DateTime.UtcNow.AddSeconds(r.GetProperty("expires_in_seconds").GetInt32());
            CopyCodePanel.Visibility = Visibility.Visible;
            // Fills the countdown at once rather than waiting for the timer's first tick.
            UpdateCopyCodeCountdown();
            _copyCodeTimer.Start();
        }
        catch (DeviceRemovedException)
        {
            // The server no longer accepts this device, so the user is sent back to sign in.
            ShowLogin();
        }
        catch (ApiException ex)
        {
            DuplicatesError.Severity = InfoBarSeverity.Warning;
            DuplicatesError.Message = ex.Message;
            DuplicatesError.IsOpen = true;
        }
    }

    /// <summary>
    /// Once the deadline has passed, this stops the timer and hides the panel, so the code
    /// disappears on its own.
    /// </summary>
    private void UpdateCopyCodeCountdown()
    {
        var left = _copyCodeUntil - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            _copyCodeTimer.Stop();
            CopyCodePanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Minutes are truncated from TotalMinutes and are not capped at 59; for example, 125
        // seconds left shows "2:05", and 75 minutes shows "75:00".
        CopyCodeCountdown.Text = $"Valid for {(int)left.TotalMinutes}:{left.Seconds:00} more. It works once.";
    }

    /// <summary>
    /// Makes a duplicate server stop following this PC. The files it was given stay on it.
    /// </summary>
    private async void RemoveCopy_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the duplicate's id as a boxed long; with any other Tag the
        // click does nothing.
        if ((sender as FrameworkElement)?.Tag is not long copyId)
        {
            return;
        }
        if (!await ConfirmAsync("Remove this duplicate server?",
            "It stops following this PC and stops serving your phones. Files already copied " +
            "to it stay on that PC.", "Remove"))
        {
            return;
        }
        try
        {
            // Passing copy_id unlinks that one duplicate, whereas StopCopy_Click sends "unlink"
            // with no id.
            await _api.ReplicaAsync(new { action = "unlink", copy_id = copyId });
            AppLog.Info("duplicate", $"Removed the duplicate server {copyId}");
            // Reloads so the removed duplicate drops out of the list.
            await RefreshAsync();
        }
        catch (DeviceRemovedException)
        {
            ShowLogin();
        }
        catch (ApiException ex)
        {
            DuplicatesError.Severity = InfoBarSeverity.Warning;
            DuplicatesError.Message = ex.Message;
            DuplicatesError.IsOpen = true;
        }
    }

    /// <summary>
    /// Makes this PC the main PC. If the main PC is on, this PC catches up with it first,
    /// ending with the same files, and only then do the two swap. If the main PC is not on,
    /// this PC takes over with what it has.
    /// </summary>
    private async void MakeMain_Click(object sender, RoutedEventArgs e)
    {
        // While the copy is running this button stops it instead.
        if (_switching)
        {
            // A second click while a take-over runs only raises the flag; TakeOverAsync's wait
            // loop sees it and returns before anything is swapped.
            _switchCancel = true;
            return;
        }
        // Set before the first await, so a click that arrives during the take-over takes the
        // branch above.
        _switching = true;
        // Clears a cancel request left over from an earlier run.
        _switchCancel = false;
        try
        {
            await TakeOverAsync();
        }
        catch (DeviceRemovedException)
        {
            ShowLogin();
        }
        catch (ApiException ex)
        {
            // Errors during a take-over go to the status line, not the InfoBar.
            ShowSwitchStatus(ex.Message);
        }
        finally
        {
            // Runs on return, cancel or exception alike, restoring the caption that TakeOverAsync
            // changes to "Stop waiting".
            _switching = false;
            MakeMainButton.Content = "Make this the main PC";
        }
    }

    /// <summary>
    /// Makes one of the duplicate servers the main PC, from the main PC.
    /// </summary>
    private async void MakeCopyMain_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks without a long Tag, and also ignores clicks while any switch is running,
        // including one started by MakeMain_Click, because both share _switching.
        if ((sender as FrameworkElement)?.Tag is not long copyId || _switching)
        {
            return;
        }
        _switching = true;
        try
        {
            await HandOverAsync(copyId);
        }
        catch (DeviceRemovedException)
        {
            ShowLogin();
        }
        catch (ApiException ex)
        {
            ShowDuplicatesWarning(ex.Message);
        }
        finally
        {
            _switching = false;
        }
    }

    /// <summary>
    /// The status line under the buttons. Only shown while there is something to say.
    /// </summary>
    private void ShowSwitchStatus(string text)
    {
        // Null is turned into an empty string, which hides the line; TakeOverAsync passes null to
        // clear it.
        MakeMainStatus.Text = text ?? "";
        MakeMainStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowDuplicatesWarning(string text)
    {
        DuplicatesError.Severity = InfoBarSeverity.Warning;
        DuplicatesError.Message = text;
        DuplicatesError.IsOpen = true;
    }

    /// <summary>
    /// Makes this duplicate the main PC. The main PC is asked first, because this one has to
    /// end with the same files. When the main PC is not on, this one takes over with what it
    /// has and what the main has that is not copied yet comes over when the main is back.
    /// </summary>
    private async Task TakeOverAsync()
    {
        // The two names come from saved settings and are used only in the dialog texts and the log
        // line.
        string main = _settings.CopyOfName;
        string mine = _settings.DeviceName;
        string? mainSeen = null;
        // The main PC's last-seen time is read from the replica's "main" object; without that
        // object mainSeen stays null, and RecentlySeen decides from that.
        if (_replica is { } r && r.TryGetProperty("main", out var m) && m.ValueKind == JsonValueKind.Object)
        {
            mainSeen = m.TryGetProperty("last_seen_at", out var s) ? s.GetString() : null;
        }
        bool online = RecentlySeen(mainSeen);
        var progress = _pair.Progress;
        // For example, Total 1200 with Synced 1000 adds " It still has 200 of 1,200 files to copy
        // first…", with N0 grouping the digits by the current culture.
        string copiedNote = progress.Total > 0 && progress.Synced < progress.Total
            ? $" It still has {progress.Total - progress.Synced:N0} of {progress.Total:N0} files to copy " +
              "first, which can take a while; you can stop waiting at any time."
            : "";

        string question = online
            ? $"{mine} will become the main PC and {main} will become its duplicate server. Your " +
              $"phones will back up to {mine} from now on. First {mine} copies the last changes " +
              $"from {main}.{copiedNote}\n\n{NotMoved}"
            : $"{main} is off or cannot be reached. {mine} can take over now with what it has " +
              $"copied so far ({progress.Synced:N0} of {progress.Total:N0} files). Whatever {main} " +
              $"holds that is not copied yet comes over when {main} is back on: it becomes the " +
              $"duplicate of this PC, and this PC takes back what only {main} has.\n\n{NotMoved}";

        if (!await ConfirmAsync(online ? "Make this the main PC?" : "Take over from " + main + "?",
                question,
                online ? "Make it the main PC" : "Take over"))
        {
            return;
        }

        // When the main PC is offline this whole catch-up is skipped and the swap follows straight
        // after confirmation.
        if (online)
        {
            // Catch up with the main PC before anything changes, so the two end up the same.
            MakeMainButton.Content = "Stop waiting";
            // Unpauses the pair, because a paused pair would never run the catch-up.
            if (_pair.Paused)
            {
                _pair.SetPaused(false);
            }
            // While a pass is running, progress is reported every 700 ms; when none is running,
            // one pass is forced, so the latest changes are pulled even if the pair was idle; the
            // loop ends once a forced pass has finished.
            while (true)
            {
                if (_pair.Running && !_switchCancel)
                {
                    var p = _pair.Progress;
                    ShowSwitchStatus(p.Total > 0
                        ? $"Copying the last changes from {main}: {p.Synced:N0} of {p.Total:N0} files…"
                        : $"Copying the last changes from {main}…");
                    await Task.Delay(700);
                    continue;
                }
                // Reached only when no pass is running or cancel was asked for; a cancel leaves
                // settings and the server untouched.
                if (_switchCancel)
                {
                    ShowSwitchStatus("Stopped. Nothing was changed.");
                    return;
                }
                // Requests a pass and runs one tick with the peers the API last reported.
                _pair.RunNow();
                await _pair.TickAsync(true, _api.LastPeers);
                // If the tick ended the pass, the loop stops; otherwise it goes back to waiting on
                // the pass that is still running.
                if (!_pair.Running)
                {
                    break;
                }
            }
            var done = _pair.Progress;
            // A state of "problem", or fewer synced than total, counts as unfinished; a total of 0
            // counts as finished unless the state is "problem".
            if (done.State == "problem"
                || (done.Total > 0 && done.Synced < done.Total))
            {
                // Hides the progress line while the dialog is open.
                ShowSwitchStatus(null);
                bool switchAnyway = await ConfirmAsync("The last copy did not finish",
                    (done.Note.Length > 0 ? done.Note + "\n\n" : "") +
                    $"{done.Synced:N0} of {done.Total:N0} files are copied. Switch anyway? What is " +
                    $"missing is taken back from {main} afterwards, but a file deleted on {main} " +
                    "in the meantime may come back.", "Switch anyway");
                if (!switchAnyway)
                {
                    return;
                }
            }
        }
        ShowSwitchStatus("Switching…");
        // The swap is sent only after confirmation and catch-up; if it throws an ApiException, the
        // settings below stay unchanged and the error reaches MakeMain_Click.
        await _api.ReplicaAsync(new { action = "swap" });
        AppLog.Info("duplicate", $"This PC took over as the main PC from {main}");
        // Clears the local copy-of link and ties the stored role to the signed-in user's id.
        _settings.PcRole = "main";
        _settings.CopyOfId = 0;
        _settings.CopyOfName = "";
        _settings.PcRoleUserId = _settings.UserId;
        _settings.Save();
        _switchNote = $"This PC is now the main PC. {main} is its duplicate server, and your phones " +
                      "will use this PC.";
        // Requests a sync pass right away, then reloads the data and adapts the home page to the
        // new role.
        _pair.RunNow();
        await RefreshAsync();
        ApplyRoleToHome();
        ShowSwitchStatus(null);
    }

    // ---- Upgrade -------------------------------------------------------------

    private void UpgradeLink_Click(object sender, RoutedEventArgs e) => OpenSite("index.php#pricing");

    // ---- Stop being a duplicate ----------------------------------------------

    private async void StopCopy_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is sent unless the user confirms.
        if (!await ConfirmAsync("Stop being a duplicate?",
            "This PC will stop following " + _settings.CopyOfName + " and become a main PC. Files already copied here stay.",
            "Stop"))
        {
            return;
        }
        try
        {
            // The local role is changed only after the server has accepted the unlink.
            await _api.ReplicaAsync(new { action = "unlink" });
            _settings.PcRole = "main";
            _settings.CopyOfId = 0;
            _settings.CopyOfName = "";
            _settings.Save();
            await RefreshAsync();
            ApplyRoleToHome();
        }
        catch (DeviceRemovedException)
        {
            ShowLogin();
        }
        catch (ApiException ex)
        {
            // Errors here show in the duplicate's status text rather than in the InfoBar.
            CopyStatusText.Text = ex.Message;
        }
    }

    // ---- Sign in with a phone ------------------------------------------------

    /// <summary>
    /// The server to sign in at.
    /// </summary>
    private string? ChosenServer()
    {
        // While a profile is being added, the current ApiBaseUrl is reused without the scheme
        // check below.
        if (_addingProfile)
        {
            return _settings.ApiBaseUrl.TrimEnd('/');
        }
        // Takes the local server address or the default one, with any trailing '/' removed.
        string text = (_settings.UseLocalServer ? _settings.LocalServerUrl : AppSettings.DefaultServer).TrimEnd('/');
        // Only a web address.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
        {
            return null;
        }
        return text;
    }

    private void StartLinkSignIn()
    {
        // Does nothing when already signed in, unless another profile is being added.
        if (_settings.IsLoggedIn && !_addingProfile)
        {
            return;
        }
        // The Tick handler is attached only once; calling this again without the flag would add a
        // second handler and poll twice per tick.
        if (!_linkTimerWired)
        {
            _linkTimerWired = true;
            _linkTimer.Tick += async (_, _) => await PollLinkAsync();
        }
        // Both tasks are started without being awaited, so the QR code and the Google option load
        // side by side.
        _ = NewLinkCodeAsync();
        _ = LoadGoogleOptionsAsync();
    }

    /// <summary>
    /// Asks the server whether signing in with Google is on, so the option can be turned off
    /// later without a new release.
    /// </summary>
    private async Task LoadGoogleOptionsAsync()
    {
        // Hidden and cleared first, so an answer from a previous server cannot linger while this
        // one loads or after it fails.
        GoogleBox.Visibility = Visibility.Collapsed;
        _googleClientId = "";
        string? server = ChosenServer();
        if (server is null || (_settings.IsLoggedIn && !_addingProfile))
        {
            return;
        }
        try
        {
            // The chosen server is saved as ApiBaseUrl before it is asked.
            _settings.ApiBaseUrl = server;
            var (enabled, clientId) = await _api.AuthOptionsAsync();
            // After the await the server choice may have changed or sign-in may have finished; in
            // either case the stale answer is dropped.
            if (ChosenServer() != server || (_settings.IsLoggedIn && !_addingProfile))
            {
                return;
            }
            _googleClientId = clientId;
            // Shown only when the server has it enabled and supplies a non-empty client id.
            GoogleBox.Visibility = enabled && clientId.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ApiException)
        {
        }
    }

    private void ShowCopyLink(string url)
    {
        // Replaces the InfoBar's action button; a click puts the URL on the clipboard as text and
        // confirms this on the button's caption.
        var copy = new Button { Content = "Wrong browser or profile? Copy link" };
        copy.Click += (_, _) =>
        {
            var package = new DataPackage();
            package.SetText(url);
            Clipboard.SetContent(package);
            copy.Content = "Copied. Paste it into the browser you want";
        };
        LoginError.ActionButton = copy;
    }

    /// <summary>
    /// Checks whether this device has been given a phone's go ahead.
    /// </summary>
    private async Task PollLinkAsync()
    {
        // Skips the poll when no code is outstanding, a poll is already in flight (ticks can
        // arrive while one is awaited), the window is hidden, or the login panel is not shown.
        string? secret = _linkSecret;
        if (secret is null || _linkPolling || !AppWindow.IsVisible || LoginPanel.Visibility != Visibility.Visible)
        {
            return;
        }
        _linkPolling = true;
        // StopLinkSignIn and a new code bump the generation, so an answer that arrives afterwards
        // is ignored.
        int generation = _linkGeneration;
        try
        {
            if (_addingProfile)
            {
                var (profileState, hint, account) = await _api.LinkPollProfileAsync(secret);
                if (generation != _linkGeneration)
                {
                    return;
                }
                if (profileState == "approved" && account is { } found)
                {
                    // The timer stops and the secret is dropped before the profile is created, so
                    // the used code is never polled again.
                    _linkTimer.Stop();
                    _linkSecret = null;
                    try
                    {
                        // If creating the profile fails with an ApiException, the message is shown
                        // and a fresh code is requested.
                        Profile profile = AddProfileFor(found);
                        EndAddProfile(profile);
                        if (hint != null)
                        {
                            _tray.ShowHint(hint, ShowWindow);
                        }
                    }
                    catch (ApiException ex)
                    {
                        LinkQrStatus.Text = ex.Message;
                        _ = NewLinkCodeAsync();
                    }
                    return;
                }
                // An expired code gets replaced; any other state just waits for the next tick.
                if (profileState == "expired")
                {
                    _ = NewLinkCodeAsync();
                }
                return;
            }
            var (state, note) = await _api.LinkPollAsync(secret);
            if (generation != _linkGeneration)
            {
                return;
            }
            if (state == "approved")
            {
                _linkTimer.Stop();
                _linkSecret = null;
                // On approval the keep-signed-in choice is saved and the local server option is
                // turned off, before the app continues signed in.
                _settings.KeepSignedIn = KeepSignedInBox.IsChecked == true;
                _settings.UseLocalServer = false;
                _settings.Save();
                AppLog.Info("login", $"Signed in with a phone (device {_settings.DeviceId})" + (note != null ? ": " + note : ""));
                LinkQrImage.Source = null;
                ContinueAfterLogin();
                return;
            }
            if (state == "expired")
            {
                _ = NewLinkCodeAsync();
            }
        }
        catch (DeviceRemovedException)
        {
        }
        catch (ApiException ex)
        {
            // The error is shown only if this poll is still current; the timer keeps running, so
            // polling tries again on the next tick.
            if (generation == _linkGeneration)
            {
                LinkQrStatus.Text = ex.Message + " Trying again…";
            }
        }
        finally
        {
            // Releases the in-flight flag on every path, including early returns.
            _linkPolling = false;
        }
    }

    private void StopLinkSignIn()
    {
        // The generation is bumped first, so an answer from a poll already in flight is discarded.
        _linkGeneration++;
        _linkTimer.Stop();
        string? secret = _linkSecret;
        _linkSecret = null;
        // Cancellation is sent, without being awaited, only when a code was outstanding.
        if (secret != null)
        {
            _ = _api.LinkCancelAsync(secret);
        }
    }

    /// <summary>
    /// Width dependent parts of the sign-in box: on a narrow window the second card goes
    /// below the first.
    /// </summary>
    private void LoginPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        double width = e.NewSize.Width;
        // The content is the window width minus 24, clamped to 280..940: 1000 gives 940, 600 gives
        // 576 and 250 gives 280.
        LoginContent.Width = Math.Max(280, Math.Min(940, width - 24));
        // Below 780 the second column collapses and the email card moves under the first card, at
        // row 1, column 0.
        bool narrow = width < 780;
        LoginCol2.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(LoginEmailCard, narrow ? 0 : 1);
        Grid.SetRow(LoginEmailCard, narrow ? 1 : 0);
    }

    private void LinkQrRefresh_Click(object sender, RoutedEventArgs e)
    {
        _ = NewLinkCodeAsync();
    }

    /// <summary>
    /// The colours of the design between light and dark. Some of these are only defined in
    /// the theme dictionaries, so Application.Resources alone does not have them.
    /// </summary>
    private SolidColorBrush ThemeBrush(string key)
    {
        // Any theme other than Light, including having no content yet, searches the "Dark"
        // dictionaries and then "Default".
        bool light = (Content as FrameworkElement)?.ActualTheme == ElementTheme.Light;
        try
        {
            if (FindThemedBrush(Application.Current.Resources, light ? ["Light"] : ["Dark", "Default"], key) is { } b)
            {
                return b;
            }
        }
        catch (Exception)
        {
            // Keep going.
        }
        // Also the fallback when the search threw; this cast fails if the key is missing or the
        // resource is not a SolidColorBrush.
        return (SolidColorBrush)Application.Current.Resources[key];
    }

    /// <summary>
    /// Checks this dictionary's theme dictionaries in the given order, then searches each merged
    /// dictionary depth-first; the first SolidColorBrush found wins, and null means none was found.
    /// </summary>
    private static SolidColorBrush? FindThemedBrush(ResourceDictionary dictionary, string[] themes, string key)
    {
        foreach (string theme in themes)
        {
            if (dictionary.ThemeDictionaries.TryGetValue(theme, out var d)
                && d is ResourceDictionary rd
                && rd.TryGetValue(key, out var v)
                && v is SolidColorBrush b)
            {
                return b;
            }
        }
        foreach (var merged in dictionary.MergedDictionaries)
        {
            if (FindThemedBrush(merged, themes, key) is { } b)
            {
                return b;
            }
        }
        return null;
    }

    private void ShowWizard()
    {
        // Ends any phone sign-in in progress before the login panel is hidden.
        StopLinkSignIn();
        LoginPanel.Visibility = Visibility.Collapsed;
        RolePanel.Visibility = Visibility.Collapsed;
        HomePanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        MainArea.Visibility = Visibility.Visible;
        // If the photos folder's last part is "Photos" (in any case), the root is its parent, so
        // C:\Data\Photos gives C:\Data; when there is no parent, the folder itself is kept.
        string photos = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_settings.PhotosFolder));
        _wizRoot = string.Equals(Path.GetFileName(photos), "Photos", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(photos) ?? photos
            : photos;
        // The saved step is clamped to 0..1, so the wizard resumes at the backups step at the
        // latest and never at the summary.
        _wizStep = Math.Clamp(_settings.SetupStep, 0, 1);
        WizFinishError.IsOpen = false;
        WizBackupError.IsOpen = false;
        WizardPanel.Visibility = Visibility.Visible;
        WizDiagram0.Emphasize(false);
        WizDiagram1.Emphasize(true);
        ShowWizardStep();
        LookForEarlierSetupAsync();
    }

    private void ShowWizardStep()
    {
        // Exactly one step panel is shown; dots up to and including the current step use the
        // accent colour, so at step 1 dots 0 and 1 are accent and dot 2 is not.
        WizStep0.Visibility = _wizStep == 0 ? Visibility.Visible : Visibility.Collapsed;
        WizStep1.Visibility = _wizStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        WizStep2.Visibility = _wizStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        var dots = new[] { WizDot0, WizDot1, WizDot2 };
        for (int i = 0; i < dots.Length; i++)
        {
            dots[i].Fill = (Brush)ThemeBrush(i <= _wizStep ? "AccentFillColorDefaultBrush" : "ControlStrongFillColorDefaultBrush");
        }
        WizBack.Visibility = _wizStep == 0 ? Visibility.Collapsed : Visibility.Visible;

        switch (_wizStep)
        {
            case 0:
                RefreshWizardRoot();
                WizNext.Content = "Continue";
                break;
            case 1:
                RefreshWizardBackups();
                break;
            default:
                WizSummaryRoot.Text = _wizRoot;
                // Lists the backup folders one per line.
                WizSummaryBackups.Text = _settings.BackupFolders.Count == 0
                    ? "None. You can add one later."
                    : string.Join("\n", _settings.BackupFolders);
                WizNext.Content = "Open FileSync";
                break;
        }
    }

    private void RefreshWizardRoot()
    {
        void Note(InfoBarSeverity severity, string text)
        {
            WizRootNote.Severity = severity;
            WizRootNote.Message = text;
            WizRootNote.IsOpen = true;
        }
        // The note is closed first; each check below opens at most one note.
        WizRootText.Text = _wizRoot;
        WizRootInfo.Text = DriveInfoText(_wizRoot) + ". FileSync keeps Photos, Drive and Chat folders inside it.";
        WizRootNote.IsOpen = false;

        try
        {
            // Reusing an existing library is fine, so that reuse should not look alarming.
            string existingLibrary = Path.Combine(_wizRoot, "Photos");
            // An existing library marker takes precedence over every warning below.
            if (Directory.Exists(existingLibrary) && LibraryVault.ReadMarker(existingLibrary) is not null)
            {
                Note(InfoBarSeverity.Success, "Existing FileSync files found here. They will be used, so nothing needs to be copied again.");
                return;
            }
            // A path starting with two backslashes is treated as a network share, and this is
            // checked before DriveInfo is built.
            if (_wizRoot.StartsWith(@"\\", StringComparison.Ordinal))
            {
                Note(InfoBarSeverity.Warning, "This is a folder on the network. Backups pause whenever the network drive is not reachable. A drive inside this PC is more reliable.");
                return;
            }
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_wizRoot))!);
            // Removable and network drives are warned about first; only other drives get the
            // free-space check, which warns below 20 GiB (21,474,836,480 bytes).
            if (drive.DriveType is DriveType.Removable or DriveType.Network)
            {
                Note(InfoBarSeverity.Warning, "This drive can be unplugged or disconnected. Backups pause while it is away. A drive inside this PC is more reliable.");
            }
            else if (drive.AvailableFreeSpace < 20L * 1024 * 1024 * 1024)
            {
                Note(InfoBarSeverity.Warning, "Only " + Gb(drive.AvailableFreeSpace) + " is free on this drive. Photos and videos fill a drive quickly. Choose a drive with more room if you can.");
            }
        }
        catch (Exception)
        {
            // No warning, and no reason to stop either.
        }
    }

    private async void WizChooseRoot_Click(object sender, RoutedEventArgs e)
    {
        // The picker's test is the fourth value DescribeRoot returns for each candidate path; a
        // cancelled pick returns null.
        string? chosen = await PickFolderAsync(p => DescribeRoot(p).Item4);
        if (chosen is null)
        {
            return;
        }
        // A drive picked here may be where setup was left off before.
        if (await LookForSetupInAsync(chosen))
        {
            return;
        }
        // The adjusted path "safe" is what gets stored and checked, not the raw choice.
        var (existing, library, inside, safe) = DescribeRoot(chosen);
        // The root may not be the same as, or inside, a backup folder.
        foreach (string folder in _settings.BackupFolders)
        {
            // The first backup folder that overlaps shows an error and leaves _wizRoot as it was.
            if (Overlaps(safe, folder))
            {
                WizRootNote.Severity = InfoBarSeverity.Error;
                WizRootNote.Message = "That folder is the same as, or inside, a backup folder you chose (" + folder + "). Pick another folder.";
                WizRootNote.IsOpen = true;
                return;
            }
        }
        _wizRoot = safe;
        RefreshWizardRoot();
        // The informational note is added only when the folder is neither a library nor inside
        // one, and RefreshWizardRoot did not leave a warning.
        if (!library && !inside && WizRootNote.Severity != InfoBarSeverity.Warning)
        {
            WizRootNote.Severity = InfoBarSeverity.Informational;
            WizRootNote.Message = "That folder already has files in it, so FileSync will use a new folder inside it: " + safe;
            WizRootNote.IsOpen = true;
        }
    }
}
