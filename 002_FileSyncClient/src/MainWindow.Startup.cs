/*
 * Sets up the main window when it is created and chooses its first screen. The constructor builds
 * the settings-backed services (API client, plan, replica pairing, encryption, drive store and
 * chat). It wires timers, network events and service change events to UI refreshes, queued onto
 * the window's thread through the DispatcherQueue. It then routes by the saved state: a signed-out
 * user goes to link sign-in, and a fully set-up PC starts its engine and enters a profile. Any
 * other state goes through consent, role adoption and then the role, wizard or home screen. The
 * remaining members keep the plan and offline badges current, seal the databases with the current
 * keys, wait on a locked server until an index key arrives, and tidy encrypted file names in the
 * background.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using FileSyncClient.Services;
using FileSyncClient.Services.Replica;
using FileSyncClient.Services.Plan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    readonly HotspotService _hotspot = new();
    readonly DispatcherTimer _idleLock = new() { Interval = TimeSpan.FromSeconds(15) };
    readonly DispatcherTimer _copyCodeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer _linkTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    string _googleClientId = "";
    string _wizRoot = "";
    bool _startupCheckPending = true;
    readonly AppSettings _settings = AppSettings.Load();
    readonly List<string> _sendPending = new();
    readonly List<BrowserItem> _browserPending = new();
    string _drivePath = "";
    readonly DispatcherTimer _heartbeat = new() { Interval = TimeSpan.FromSeconds(60) };
    readonly DispatcherTimer _alertTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    readonly Dictionary<string, DateTime> _alerted = new();
    readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly LocalServer _server = new();
    string _readyText = "";
    List<PairedDevice> _pairedPhones = new();
    readonly ObservableCollection<PhoneCard> _phoneCards = new();
    /// <summary>
    /// Keys compare ignoring case, so two keys that differ only in letter case map to the same
    /// window.
    /// </summary>
    readonly Dictionary<string, ShareFolderWindow> _shareFolderWindows = new(StringComparer.OrdinalIgnoreCase);
    readonly DispatcherTimer _wifi = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Used as a one-shot debounce: each network event stops and restarts it, and its Tick stops it
    /// again. A burst of events therefore gives a single refresh 3 seconds after the last event.
    /// </summary>
    readonly DispatcherTimer _wifiChanged = new() { Interval = TimeSpan.FromSeconds(3) };
    bool _wifiStale = true;
    string _wifiDetails = "";
    HashSet<long> _phonesWhenQrShown = new();
    DateTime _lastQuickCheck = DateTime.MinValue;

    public MainWindow()
    {
        AppTheme.Init(_settings.Theme);
        InitializeComponent();
        VersionCornerText.Text = (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0)).ToString();
        // The predicate is true only while the home panel or the profile panel is visible.
        ExtensionPill.Where = () => HomePanel.Visibility == Visibility.Visible || ProfilePanel.Visibility == Visibility.Visible;
        AppTheme.Register(this);
        StartIdleLock();
        _api = new ApiClient(_settings);
        _plan = new PlanState(Path.Combine(DataDir(), "plan.json"), null);
        _api.Plan = _plan;
        // TryEnqueue moves the badge update onto the window's thread, whichever thread raised
        // Changed.
        _plan.Changed += () => DispatcherQueue.TryEnqueue(UpdateTierBadge);
        _api.StatusProvider = BuildStatus;
        _pairState = new ReplicaState(Path.Combine(DataDir(), "replica.json"));
        // The store, drive, faces and shares are passed as lambdas, so the service reads whatever
        // the fields hold when it calls them. For example, _drive is only assigned a few lines
        // below.
        _pair = new ReplicaService(_settings, _api, _pairState, () => _store, () => _drive, BuildStatus, () => _faces, () => Shares);
        _pair.Changed += () => DispatcherQueue.TryEnqueue(ApplyRoleToHome);
        _encryption = new EncryptionManager(DataDir(), () => _settings.UserId);
        _api.IsOffline = () => _encryption.AnyOffline();
        EncryptedFile.CleanTemp();
        _drive = new DriveStore(() => _settings.DriveFolder);
        // When KeyForNewDriveFile returns a key pair, each incoming drive file is encrypted in
        // place with its two parts. With no key, the file is left as it arrived.
        _drive.TransformIncoming = path =>
        {
            if (_encryption.KeyForNewDriveFile() is { } key)
            {
                EncryptedFile.EncryptInPlace(path, key.Item1, key.Item2);
            }
        };
        // The chat database receives its keys through a lambda, so it uses the keys current at the
        // time of use.
        _chat = new ChatService(new ChatStore(Path.Combine(DataDir(), "chat.db"), () => _encryption.DbKeys()), () => _settings.ChatFolder);
        AnimateWhenShown(new UIElement[] { LoginPanel, RolePanel, WizardPanel, SetupPanel, HomePanel, DrivePanel, BinPanel, SettingsPanel, ActivityPanel, QrBox });
        PhoneActivity.Init(DataDir());
        LoadMeter.Start(DataDir());
        ProfileStore.Init(DataDir());
        LockedStore.Init(DataDir());
        CollectionStore.Init(DataDir());
        PairedPhonesCache.Init(DataDir());
        PairingGuard.Ask = AskWebsiteIfPaired;
        TrustedPhones.Init(DataDir(), _settings.PhotosFolder);
        if (_settings.IsLoggedIn)
        {
            // Until the website answers again, the phones it listed last time count as paired.
            var cached = PairedPhonesCache.Load();
            if (cached != null)
            {
                TrustedPhones.Update(cached);
                // TrustedPhones takes the whole cached list, but _pairedPhones keeps only the
                // entries whose Type is "android".
                _pairedPhones = cached.Where(p => p.Type == "android").ToList();
                AppLog.Info("pairing", $"Using the {TrustedPhones.Count} paired phone(s) saved from the last time the website answered, until it answers again");
            }
        }
        PhoneSettingsRoutes.Init(DataDir());
        _copyCodeTimer.Tick += (_, _) => UpdateCopyCodeCountdown();
        _alertTimer.Tick += (_, _) => CheckAlerts();
        _alertTimer.Start();
        _heartbeat.Tick += async (_, _) => await RefreshAsync();
        _countdown.Tick += (_, _) => UpdateCountdown();
        // Phone cards are redrawn only when at least one paired phone is known.
        PhoneActivity.Changed += () => DispatcherQueue.TryEnqueue(() =>
        {
            if (_pairedPhones.Count > 0)
            {
                ShowPhones();
            }
        });
        // Every 10 seconds this refreshes backup activity and, if phones are paired, the phone
        // list.
        _wifi.Tick += (_, _) =>
        {
            RefreshBackupActivity();
            if (_pairedPhones.Count > 0)
            {
                ShowPhones();
            }
        };
        // The timer stops itself first, so it fires once per burst. Wi-Fi and firewall checks run
        // only while the home panel is showing, but the network measurement runs every time.
        _wifiChanged.Tick += (_, _) =>
        {
            _wifiChanged.Stop();
            _wifiStale = true;
            if (HomePanel.Visibility == Visibility.Visible)
            {
                RefreshWifi();
                CheckFirewall();
            }
            MeasureNetwork("network changed", 20);
        };
        // Both network events only restart the debounce timer; Stop followed by Start resets its
        // full 3-second interval.
        NetworkChange.NetworkAddressChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            _wifiChanged.Stop();
            _wifiChanged.Start();
        });
        NetworkChange.NetworkAvailabilityChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            _wifiChanged.Stop();
            _wifiChanged.Start();
        });
        BackupActivity.Changed += () => DispatcherQueue.TryEnqueue(RefreshBackupActivity);
        StartActivity();
        // SecureStoredFilesSoon is called directly instead of being queued, and its own guard
        // keeps it to one run at a time.
        _encryption.Changed += () =>
        {
            DispatcherQueue.TryEnqueue(RefreshBackupActivity);
            DispatcherQueue.TryEnqueue(UpdateOfflineBadge);
            SecureStoredFilesSoon();
        };
        UpdateOfflineBadge();
        UpdateTierBadge();
        _wifi.Start();
        // A tray click sends the clipboard when TrayClickSendsClipboard is set and returns without
        // showing the window. Otherwise it shows the window.
        _tray = new TrayIcon(ShowWindow, Quit, () => OpenSendToPhone(Array.Empty<string>(), null), () => DispatcherQueue.TryEnqueue(() =>
        {
            if (_settings.TrayClickSendsClipboard)
            {
                SendClipboardAsync();
                return;
            }
            ShowWindow();
        }));
        AppWindow.SetIcon(_tray.IconPath);
        AppWindow.Closing += OnAppWindowClosing;
        Closed += Window_Closed;
        SingleInstance.ListenForShow(() => DispatcherQueue.TryEnqueue(ShowWindow));
        SingleInstance.ListenForSend(() => DispatcherQueue.TryEnqueue(ScheduleSendQueue));
        // Deactivation events are ignored. On activation, the others-menu question is asked only
        // when _nearby exists, the question has not been asked before and ShellMenu is supported.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                return;
            }
            _nearby?.NoteActive();
            if (_nearby != null && !_settings.SendToOthersMenuAsked && ShellMenu.Supported)
            {
                _ = AskOthersMenuOnceAsync();
            }
        };
        DispatcherQueue.TryEnqueue(ScheduleSendQueue);
        // A login that was not meant to be kept is cleared here, so the signed-out branch below
        // takes over.
        if (_settings.IsLoggedIn && !_settings.KeepSignedIn)
        {
            AppLog.Info("login", "The last sign-in was not kept; signing out");
            _settings.ClearLogin(false);
        }
        if (!_settings.IsLoggedIn)
        {
            WatchdogControl.Apply(false);
            StartLinkSignIn();
            return;
        }
        // Needs a role, finished setup and a user id above zero. Missing any one sends the flow
        // through ContinueAfterLogin instead. Here EnsureConsentAsync is started without being
        // awaited.
        if (_settings.PcRole != "" && _settings.SetupDone && _settings.UserId > 0)
        {
            ProfileStore.EnsureOwner(_settings);
            StartEngine();
            EnsureConsentAsync();
            // A kept profile is ignored while SoloLocked. The order is: kept profile, then the
            // owner if solo and not locked, then the profile list.
            var kept = SoloLocked ? null : ProfileStore.All().FirstOrDefault(p => p.Keep);
            if (kept != null)
            {
                EnterProfile(kept);
                return;
            }
            if (SoloProfile && !SoloLocked)
            {
                EnterProfile(ProfileStore.Owner());
                return;
            }
            ShowProfiles();
            return;
        }
        ContinueAfterLogin();
    }

    void ContinueAfterLogin()
    {
        // The returned task is not awaited, so the constructor finishes before consent and role
        // checks complete.
        ConsentThenContinueAsync();
    }

    async Task ConsentThenContinueAsync()
    {
        // If consent is not given, the method stops and leaves the current screen as it is.
        if (!await EnsureConsentAsync())
        {
            return;
        }
        _locked = false;
        // The role belongs to the account that first set it. With PcRoleUserId at 0 the current
        // user claims it. If user 5 set the role and user 7 signs in, the role is forgotten and
        // saved.
        if (_settings.PcRole != "" && _settings.UserId > 0)
        {
            if (_settings.PcRoleUserId == 0)
            {
                _settings.PcRoleUserId = _settings.UserId;
                _settings.Save();
            }
            else if (_settings.PcRoleUserId != _settings.UserId)
            {
                AppLog.Info("login", $"Another account signed in (was {_settings.PcRoleUserId}, now {_settings.UserId}); asking main PC or duplicate again");
                _settings.ForgetRole();
                _settings.Save();
            }
        }
        _profile = _settings.UserId > 0 ? ProfileStore.EnsureOwner(_settings) : null;
        ProfilePanel.Visibility = Visibility.Collapsed;
        if (_settings.PcRole == "")
        {
            // AskOrAdoptRoleAsync may fill PcRole. If it is still empty afterwards, the role
            // screen is shown.
            await AskOrAdoptRoleAsync();
        }
        if (_settings.PcRole == "")
        {
            ShowRole();
        }
        else if (_settings.SetupDone)
        {
            ShowHome();
        }
        else
        {
            ShowWizard();
        }
    }

    void RememberChatPeople()
    {
        var people = TrustedPhones.People();
        if (_settings.UserId > 0)
        {
            // The signed-in owner is added under the name "Owner" when no user name is stored.
            people.Add(new ChatPerson(_settings.UserId, string.IsNullOrWhiteSpace(_settings.UserName) ? "Owner" : _settings.UserName));
        }
        // People are written only once the chat store reports itself ready; otherwise this call
        // does nothing.
        if (_chat.Store.TryReady())
        {
            _chat.Store.RememberPeople(people);
        }
    }

    void UpdateOfflineBadge()
    {
        var offline = _encryption.AnyOffline();
        OfflineBadge.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
        // Setting IsOn raises OfflineToggle_Toggled, which returns early while _loadingSettings is
        // true. Restoring the earlier value instead of false keeps the flag right when this runs
        // during a settings load.
        var wasLoading = _loadingSettings;
        _loadingSettings = true;
        OfflineToggle.IsOn = offline;
        _loadingSettings = wasLoading;
    }

    void UpdateTierBadge()
    {
        // With no owner plan the badge is hidden. Otherwise the plan gives a tier, an optional end
        // date and whether that date has passed.
        if (_plan.OwnerPlan() is not { } plan)
        {
            TierBadge.Visibility = Visibility.Collapsed;
            return;
        }
        var (tier, until, ended) = plan;
        TierBadge.Visibility = Visibility.Visible;
        TierBadgeText.Text = tier;
        string tip;
        if (!until.HasValue)
        {
            tip = "Your plan: " + tier + ".";
        }
        else
        {
            var local = until.Value.ToLocalTime();
            // For example, an ended plan with tier "Free" reads "Your plan ended on 3 March 2025,
            // so the Free tier applies."
            tip = ended
                ? $"Your plan ended on {local:d MMMM yyyy}, so the {tier} tier applies."
                : $"Your plan: {tier}. It runs until {local:d MMMM yyyy}.";
        }
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(TierBadge, tip + " Click to see the plans.");
    }

    void TierBadge_Tapped(object sender, TappedRoutedEventArgs e)
    {
        OpenSite("index.php#pricing");
    }

    async void OfflineBadge_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Tapping the badge always turns offline mode off.
        await ChangeOfflineModeAsync(false);
    }

    async void OfflineToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }
        await ChangeOfflineModeAsync(OfflineToggle.IsOn);
    }

    void SealDatabases()
    {
        try
        {
            var keys = _encryption.DbKeys();
            // All SealAtExit calls run while this array is built, before the loop starts. Stores
            // that were never created yield null through ?. and are skipped. An exception aborts
            // the remaining calls and is logged once below.
            foreach (var (name, error) in new (string, string?)[]
            {
                ("photo index", _store?.SealAtExit(keys)),
                ("chat", _chat.Store.SealAtExit(keys)),
                ("faces", _faces?.SealAtExit(keys)),
                ("text in photos", _ocr?.SealAtExit(keys)),
                ("from phone", _fromPhone?.SealAtExit(keys)),
                ("to phone", _toPhone?.SealAtExit(keys)),
            })
            {
                if (error != null)
                {
                    AppLog.Warn("encryption", "The " + name + " database could not be converted and was left as it was: " + error);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("encryption", "Could not store the databases encrypted: " + ex.Message);
        }
    }

    async Task WaitForIndexKeyAsync(string dataDir)
    {
        // The server runs in its locked form for the length of the wait and is stopped when the
        // loop ends.
        await _server.StartLockedAsync(_settings, _encryption, EncryptionSyncNow);
        _readyText = "Locked: waiting for your phone or your account to provide the key";
        DispatcherQueue.TryEnqueue(() => ServerText.Text = _readyText);
        AppLog.Info("server", "The photo index is encrypted and there is no key yet: waiting for the website or a phone");
        var lastAsk = DateTime.MinValue;
        // The loop polls every second and ends when the index unlocks or the app is quitting.
        while (PhotoStore.IndexIsLocked(dataDir, _encryption.DbKeys()))
        {
            if (_quitting)
            {
                break;
            }
            // Because lastAsk starts at MinValue, the first pass asks right away; after that, the
            // key is requested at most every 10 seconds. A failed request is logged, and the loop
            // keeps waiting.
            if (DateTime.UtcNow - lastAsk > TimeSpan.FromSeconds(10))
            {
                lastAsk = DateTime.UtcNow;
                try
                {
                    await _encryption.SyncAsync(_api);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("encryption", "Asking for the key failed: " + ex.Message);
                }
            }
            await Task.Delay(1000);
        }
        await _server.StopAsync();
    }

    // Tidies the names of encrypted files a little after the keys change, once at a time.
    void SecureStoredFilesSoon()
    {
        // The guard returns when there is no store or an encryption job is running, before the
        // flag is touched. Interlocked.Exchange then sets _securing to 1 and returns its earlier
        // value, so a second caller sees 1 and leaves.
        if (_store == null || _encryption.RunningNow().Count > 0 || Interlocked.Exchange(ref _securing, 1) == 1)
        {
            return;
        }
        // A local copy keeps the background task on this store even if _store changes meanwhile.
        var store = _store;
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(8));
                store.RenameEncryptedToNeutral();
                store.RestoreRealNames();
                new Thumbnails(store).SecureAll();
            }
            catch (Exception ex)
            {
                AppLog.Warn("photos", "Could not tidy the names of encrypted files: " + ex.Message);
            }
            finally
            {
                // The flag is reset even after a failure, so a later key change can start a new
                // pass.
                Interlocked.Exchange(ref _securing, 0);
            }
        });
    }
}
