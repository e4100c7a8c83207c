using System.Text.Json;
using FileSyncClient.Services;
using FileSyncClient.Services.Apps;
using FileSyncClient.Services.Faces;
using FileSyncClient.Services.FromPhone;
using FileSyncClient.Services.Ocr;
using FileSyncClient.Services.Plan;
using FileSyncClient.Services.Replica;
using FileSyncClient.Services.ToPhone;
using FileSyncClient.Services.Watching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace FileSyncClient;

/// <summary>The addresses the PC and its phones meet at.</summary>
static class FileSyncEndpoints
{
    /// <summary>Windows' Mobile hotspot hands out addresses in 192.168.137.0/24.</summary>
    public const string HotspotSubnet = "192.168.137.";
}

/// <summary>
/// The members the other parts call and nobody wrote: the engine that starts after sign-in and
/// setup, the panels Home and the phone list, the sign-in buttons and the phone buttons.
/// </summary>
public sealed partial class MainWindow : Window
{
    private bool _departing;            // Window_Closed's teardown has begun
    private bool _hotspotForPhone;      // the hotspot was switched on for a phone to join
    private string? _duplicateEchoAddress;   // a client on the hotspot that has not claimed its place
    private string? _duplicateBase;     // where this PC finds the phone that joined over the hotspot

    /// <summary>The address the phone that joined over the hotspot is reached at, as the website reports it.</summary>
    private string? DuplicateBase =>
        _replica is { } r && r.TryGetProperty("base", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : null;

    /// <summary>Share links, loaded once and kept sealed with this Windows user's DPAPI.</summary>
    private ShareStore Shares => _shareStore ??= new ShareStore(
        Path.Combine(DataDir(), "shares.json"), ShareSecrets.Seal, ShareSecrets.Unseal);

    // ---- The engine -----------------------------------------------------------------------------

    /// <summary>
    /// Starts the program's work once signed in and set up: the local server with its stores and
    /// scanners, the heartbeat, remote access, nearby, the folder watchers and the transfer
    /// progress watchers. Runs once; Window_Closed stops it.
    /// </summary>
    private void StartEngine()
    {
        if (_engineStarted) return;
        _engineStarted = true;
        WatchdogControl.Apply(_settings.WakeHelper);
        _ = StartServerAsync();
        _heartbeat.Start();
        _ = RefreshAsync();
        StartNearby();
        // The remote desktop host starts after the first heartbeat that reaches the website (RefreshAsync).
        // The progress pop-ups keep watching once made, through sign-outs.
        _incoming ??= new IncomingProgressWatcher(DispatcherQueue, TransferKind.FromPhone,
            () => PhoneTransfersLocked, u => IsOwner || u == CurrentUserId, ShowFromPhone);
        _outgoing ??= new IncomingProgressWatcher(DispatcherQueue, TransferKind.ToPhone,
            () => PhoneTransfersLocked, u => IsOwner || u == CurrentUserId, () => OpenSendToPhone(Array.Empty<string>()));
    }

    /// <summary>
    /// Builds the photo store (after a folder change sets it to null) and the stores and scanners
    /// around it, and starts the local server with them; a running server is left as it is. While
    /// the photo index is locked, the locked server answers until a key comes.
    /// </summary>
    private async Task StartServerAsync()
    {
        if (_serverStarting) return;
        _serverStarting = true;
        try
        {
            string dataDir = DataDir();
            if (_store == null) await NewStoresAsync(dataDir);
            if (_store == null) return;
            // Remote access serves share links from the store, so it starts once there is one.
            StartRemoteAccess();
            await _server.StartAsync(_settings, _store, _drive, _chat, _encryption, EncryptionSyncNow,
                Shares, body => _api.ShareAsync(body), _faces, _faceScanner, _fromPhone, _toPhone,
                replica: new ReplicaProvider(_settings, _store, _drive, Shares, _faces, _pairState, _encryption),
                plan: _plan, apps: _apps, ocr: _ocr, ocrScanner: _ocrScanner);
            StartWatchers();
            // What an earlier version kept at the Drive's top level goes into the owner's folder, once.
            if (ProfileStore.Owner() is { } owner) _drive.Scope.MigrateOnce(owner.UserId, owner.Name);
            _readyText = "Ready";
            ServerText.Text = _readyText;
            AppLog.Info("server", $"The local server is listening on port {LocalServer.Port}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("server", "The local server could not start: " + ex.Message, ex);
        }
        finally { _serverStarting = false; }
    }

    /// <summary>A photo store on the current folders, with new scanners, library and watchers over it.</summary>
    private async Task NewStoresAsync(string dataDir)
    {
        if (PhotoStore.IndexIsLocked(dataDir, _encryption.DbKeys()))
        {
            await WaitForIndexKeyAsync(dataDir);
            if (_quitting) return;
        }
        var store = NewStore();
        _faces ??= new FaceStore(Path.Combine(dataDir, "faces.db"), () => _encryption.DbKeys());
        _ocr ??= new OcrStore(Path.Combine(dataDir, "ocr.db"), () => _encryption.DbKeys());
        _fromPhone ??= new FromPhoneStore(Path.Combine(dataDir, "fromphone.db"), () => _encryption.DbKeys());
        _toPhone ??= new ToPhoneStore(Path.Combine(dataDir, "tophone.db"), Path.Combine(dataDir, "tophone"), () => _encryption.DbKeys());
        _apps ??= new AppGrantStore(Path.Combine(dataDir, "apps.json"));
        _toPhone.Added = id => _ = WakePhoneAsync(id);
        _fromPhone.Added -= OnFromPhone;
        _fromPhone.Added += OnFromPhone;
        // The scanners work on one photo store; a new store gets new scanners.
        _faceScanner?.Dispose();
        _ocrScanner?.Dispose();
        _faceScanner = new FaceScanner(store, _faces, _encryption.IsLocked, u => _plan.AllowsUser(u, PlanState.Faces));
        _ocrScanner = new OcrScanner(store, _ocr, _encryption.IsLocked);
        _faceScanner.Start();
        _ocrScanner.Start();
        _store = store;
        // The share links of a running remote access serve the old store: StartServerAsync starts it again.
        StopRemoteAccess();
        _encryption.StartConversions(store, _drive, _chat);
        _library = new LibraryService(_settings, store, _encryption, dataDir, LibraryAccounts);
        // A library found on another drive is taken in: say so, and show its folders.
        _library.Changed += () => DispatcherQueue.TryEnqueue(() =>
        {
            if (_library?.LastNotice is { } notice) _tray.ShowHint(notice, ShowWindow);
            RefreshSetupLists();
            RefreshStorageCard();
        });
        _libraryTimer?.Dispose();
        _libraryTimer = new System.Threading.Timer(_ => _library?.Tick(), null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1));
        // The watchers follow the folders of the new store.
        StopWatchers();
    }

    /// <summary>Asks the website (and through it the phones) for the encryption keys now.</summary>
    private async Task EncryptionSyncNow()
    {
        try
        {
            await _encryption.SyncAsync(_api);
            if (_store != null) _encryption.StartConversions(_store, _drive, _chat);
        }
        catch (Exception ex) { AppLog.Warn("encryption", "Asking for the keys failed: " + ex.Message); }
    }

    /// <summary>Watches the photo folder and the drive folder; a change brings the lists up to date.</summary>
    private void StartWatchers()
    {
        if (_photoWatcher == null && Directory.Exists(_settings.PhotosFolder))
            _photoWatcher = new FolderWatcher(_settings.PhotosFolder, RefreshStorageCardSoon);
        if (_driveWatcher == null && Directory.Exists(_settings.DriveFolder))
            _driveWatcher = new FolderWatcher(_settings.DriveFolder, () => DispatcherQueue.TryEnqueue(() =>
            {
                if (DrivePanel.Visibility == Visibility.Visible) RefreshDrive();
                RefreshStorageCard();
            }));
    }

    private void StopWatchers()
    {
        _photoWatcher?.Dispose();
        _photoWatcher = null;
        _driveWatcher?.Dispose();
        _driveWatcher = null;
    }

    /// <summary>The accounts whose libraries this PC may take in: the owner and every profile.</summary>
    private IEnumerable<long> LibraryAccounts() =>
        ProfileStore.All().Select(p => p.UserId).Append(_settings.UserId).Where(id => id > 0).Distinct();

    // ---- Panels ---------------------------------------------------------------------------------

    /// <summary>Shows Home, and starts the engine the first time (or the server again after setup).</summary>
    private void ShowHome()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        RolePanel.Visibility = Visibility.Collapsed;
        WizardPanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Collapsed;
        DrivePanel.Visibility = Visibility.Collapsed;
        BinPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        ProfilePanel.Visibility = Visibility.Collapsed;
        MainArea.Visibility = Visibility.Visible;
        HomePanel.Visibility = Visibility.Visible;
        ApplyProfileToUi();
        if (_engineStarted) _ = StartServerAsync();
        else StartEngine();
        ApplyRoleToHome();
        RefreshDriveWarning();
        RefreshStorageCard();
        if (_wifiStale) { RefreshWifi(); CheckFirewall(); }
        ShowPhones();
        RefreshBackupActivity();
    }

    /// <summary>The paired phones, on Home and in Settings, each as a PhoneCard: all of them for the
    /// owner, a person's own phones for another profile.</summary>
    private void ShowPhones()
    {
        var cards = _pairedPhones.Where(p => IsOwner || p.UserId == CurrentUserId).Select(p =>
        {
            var last = PhoneActivity.LastBackup(p.Id);
            string backup = last is { } t ? "Last backup " + PhoneActivity.Ago(t) : "No backup yet";
            // A phone that has not backed up for two days is marked.
            bool stale = last is { } l && DateTime.UtcNow - l > TimeSpan.FromDays(2);
            bool connected = PhoneActivity.IsConnected(p.Id);
            return new PhoneCard(p.Id, p.Name, p.UserName ?? "", connected, backup, stale,
                connected ? PhoneActivity.Route(p.Id) : null,
                CanRename: IsOwner || p.UserId == CurrentUserId,
                IsOnline: PhoneActivity.SeenWithin(p.Id, PhoneActivity.WebsiteWindow));
        }).ToList();
        PhonesList.ItemsSource = cards;
        SettingsPhonesList.ItemsSource = cards;
        SettingsPhonesEmpty.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>What is running now: phone backups and the encryption of stored files.</summary>
    private void RefreshBackupActivity()
    {
        var backups = BackupActivity.Active();
        var securing = _encryption.RunningNow();
        if (backups.Count == 0 && securing.Count == 0)
        {
            ActivityPanel.Visibility = Visibility.Collapsed;
            return;
        }
        int total = backups.Sum(b => b.Total), left = backups.Sum(b => b.Left);
        ActivityText.Text = string.Join("\n",
            backups.Select(b => $"Backing up {b.Phone}: {b.Total - b.Left:N0} of {b.Total:N0} files")
                .Concat(securing.Select(s => $"Securing the files of {s.Name}")));
        ActivityBar.IsIndeterminate = total == 0;
        ActivityBar.Value = total == 0 ? 0 : 100.0 * (total - left) / total;
        ActivityPanel.Visibility = Visibility.Visible;
    }

    private void ShowLoginError(string message)
    {
        LoginError.Severity = InfoBarSeverity.Error;
        LoginError.Message = message;
        LoginError.IsOpen = true;
    }

    /// <summary>Each panel fades in when it is shown.</summary>
    private static void AnimateWhenShown(IEnumerable<UIElement> panels)
    {
        foreach (var panel in panels)
            panel.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (sender, _) =>
            {
                if (sender is not UIElement el || el.Visibility != Visibility.Visible) return;
                var fade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(180) };
                Storyboard.SetTarget(fade, el);
                Storyboard.SetTargetProperty(fade, "Opacity");
                var story = new Storyboard();
                story.Children.Add(fade);
                story.Begin();
            });
    }

    private static TextBlock Calm(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

    private void OpenSite(string page) => OpenAccountPage(page);

    /// <summary>PairingGuard's question: is this phone still paired, as the website says? Null when it can't be asked.</summary>
    private async Task<bool?> AskWebsiteIfPaired(long phoneId)
    {
        try { return await _api.IsPhonePairedAsync(phoneId); }
        catch (Exception ex) when (ex is ApiException or DeviceRemovedException) { return null; }
    }

    /// <summary>
    /// The folder a chosen root leads to: whether it exists, whether it is a FileSync library
    /// already (root\Photos carries a marker), whether FileSync works right inside it (it is new
    /// or empty), and the root actually used: a FileSync folder inside one that already holds files.
    /// </summary>
    private static (bool Existing, bool Library, bool Inside, string Safe) DescribeRoot(string folder)
    {
        bool existing = Directory.Exists(folder);
        bool library = existing && Directory.Exists(Path.Combine(folder, "Photos"))
            && LibraryVault.ReadMarker(Path.Combine(folder, "Photos")) is not null;
        bool inside = !existing || !Directory.EnumerateFileSystemEntries(folder).Any();
        string safe = library || inside ? folder : Path.Combine(folder, "FileSync");
        return (existing, library, inside, safe);
    }

    /// <summary>Files (or folders) to add to the drive; empty when cancelled.</summary>
    private async Task<List<string>> PickPaths(bool files, PickerViewMode view)
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        if (files)
        {
            var picker = new FileOpenPicker { ViewMode = view };
            picker.FileTypeFilter.Add("*");
            InitializeWithWindow.Initialize(picker, hwnd);
            var picked = await picker.PickMultipleFilesAsync();
            return picked?.Select(f => f.Path).ToList() ?? new List<string>();
        }
        var folderPicker = new FolderPicker { ViewMode = view };
        folderPicker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(folderPicker, hwnd);
        var folder = await folderPicker.PickSingleFolderAsync();
        return folder == null ? new List<string>() : new List<string> { folder.Path };
    }

    /// <summary>
    /// After a merge or split: the folder the photos went to is in the list (a split's new folder is
    /// added to the list its source came from), and a listed folder left without photos (the merged
    /// one) is taken out. A folder whose drive is not connected is not looked into, so it stays.
    /// </summary>
    private void UpdateFolderListsAfterMove(string dest, bool backup = false)
    {
        bool listed = _settings.AllPhotoFolders.Concat(_settings.BackupFolders)
            .Any(f => string.Equals(f, dest, StringComparison.OrdinalIgnoreCase));
        if (!listed) (backup ? _settings.BackupFolders : _settings.ExtraPhotoFolders).Add(dest);
        _settings.ExtraPhotoFolders.RemoveAll(f => !string.Equals(f, dest, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(f) && PhotoStore.PeopleIn(f).Count == 0);
        _settings.BackupFolders.RemoveAll(f => !string.Equals(f, dest, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(f) && PhotoStore.PeopleIn(f).Count == 0);
    }

    // ---- Sign in --------------------------------------------------------------------------------

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_addingProfile) { await AddProfileWithPasswordAsync(); return; }
        LoginError.IsOpen = false;
        string? server = ChosenServer();
        if (server == null) { ShowLoginError("The server address is not a web address."); return; }
        LoginButton.IsEnabled = false;
        try
        {
            _settings.ApiBaseUrl = server;
            await _api.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            StopLinkSignIn();
            _settings.KeepSignedIn = KeepSignedInBox.IsChecked == true;
            _settings.Save();
            PasswordBox.Password = "";
            AppLog.Info("login", $"Signed in with email and password (device {_settings.DeviceId})");
            ContinueAfterLogin();
        }
        catch (ApiException ex) { ShowLoginError(ex.Message); }
        finally { LoginButton.IsEnabled = true; }
    }

    private async void GoogleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_addingProfile) { await AddProfileWithGoogleAsync(); return; }
        LoginError.IsOpen = false;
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
            LoginError.Message = "Signing in…";
            bool hasPassword;
            try { hasPassword = await _api.GoogleLoginAsync(result.Code, result.RedirectUri, result.Verifier); }
            catch (ApiException ex) when (ex.Code == "link_required" && !string.IsNullOrEmpty(ex.IdToken))
            {
                string? password = await AskPasswordAsync(ex.Message);
                if (password == null) { LoginError.IsOpen = false; StartLinkSignIn(); return; }
                hasPassword = await _api.GoogleLoginAsync(null, null, null, ex.IdToken, password);
            }
            LoginError.IsOpen = false;
            // An account made with Google has no password yet; the phone and some actions ask for one.
            if (!hasPassword) await PromptForNewPasswordAsync();
            _settings.KeepSignedIn = KeepSignedInBox.IsChecked == true;
            _settings.Save();
            AppLog.Info("login", $"Signed in with Google (device {_settings.DeviceId})");
            ContinueAfterLogin();
        }
        catch (Exception ex) when (ex is ApiException or GoogleSignInFlow.GoogleSignInException)
        {
            AppLog.Warn("login", "Google sign-in failed: " + ex.Message);
            ShowLoginError(ex.Message);
            StartLinkSignIn();
        }
        finally
        {
            GoogleButton.IsEnabled = true;
            LoginButton.IsEnabled = true;
        }
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e) => OpenWebsitePage("forgot_password.php");

    private void SignUp_Click(object sender, RoutedEventArgs e) => OpenWebsitePage("register.php");

    // ---- The phones -----------------------------------------------------------------------------

    private async void RenamePhone_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: long id }) return;
        var phone = _pairedPhones.FirstOrDefault(p => p.Id == id);
        string? name = await AskTextAsync("Rename phone", "Name", phone?.Name ?? "", "Rename");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await _api.RenameDeviceAsync(id, name.Trim());
            if (phone != null) phone.Name = name.Trim();
            ShowPhones();
        }
        catch (ApiException ex) { await InfoDialogAsync("Could not rename the phone", ex.Message); }
    }

    private async void UnpairPhone_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: long id }) return;
        var name = _pairedPhones.FirstOrDefault(p => p.Id == id)?.Name ?? "this phone";
        if (!await ConfirmAsync("Unpair " + name + "?",
            name + " will no longer back up to this PC or reach it. Pair it again from the phone to undo this.", "Unpair"))
            return;
        try
        {
            await _api.UnpairPhoneAsync(id);
            AppLog.Info("pairing", $"Unpaired phone {id}");
            _pairedPhones.RemoveAll(p => p.Id == id);
            ShowPhones();
            _ = RefreshAsync();
        }
        catch (ApiException ex) { await InfoDialogAsync("Could not unpair the phone", ex.Message); }
    }

    /// <summary>Switches on this PC's hotspot so a phone with no shared network can join it.</summary>
    private void HotspotButton_Click(object sender, RoutedEventArgs e)
    {
        _hotspotForPhone = true;
        PhoneHotspotPickAsync();
    }

    /// <summary>Whether the hotspot's client list is shown before the hotspot starts: a client is
    /// already on it and the duplicate is not settled yet.</summary>
    private static bool NeedsHotspotPick(string? echoAddress, bool stable) => echoAddress != null && !stable;

    private string ClientTitle(string address, bool pick) =>
        address == _duplicateEchoAddress
            ? address + (pick ? " (on the hotspot already: pick it if it is this phone)" : " (on the hotspot already)")
            : address;

    /// <summary>Lists the clients on the hotspot subnet in the dialog's names text.</summary>
    private async Task ShowHotspotClientListAsync(string? echoAddress, TextBlock names, Func<string, string> titleFor)
    {
        try
        {
            var clients = await _api.HotspotClientsAsync();
            var addrs = clients.SelectMany(c => c.Addresses)
                .Where(a => a.StartsWith(FileSyncEndpoints.HotspotSubnet, StringComparison.Ordinal))
                .Append(echoAddress).OfType<string>().Distinct().ToList();
            if (addrs.Count == 0) return;
            names.Text = "On the hotspot:\n" + string.Join("\n", addrs.Select(titleFor));
            names.Visibility = Visibility.Visible;
        }
        catch (ApiException ex) { AppLog.Warn("hotspot", "Could not list the hotspot's clients: " + ex.Message); }
    }

    /// <summary>The elements of the hotspot dialog that StartHotspotAsync fills in.</summary>
    private sealed partial class HotspotInvitation(MainWindow owner, ContentDialog dialog, ProgressRing progress,
        TextBlock status, Image image, Border qrBox, TextBlock names, Microsoft.UI.Dispatching.DispatcherQueueTimer clients)
    {
        /// <summary>The client count when the hotspot came on.</summary>
        private int baseline;
    }
}
