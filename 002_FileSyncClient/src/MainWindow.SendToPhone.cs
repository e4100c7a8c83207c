/*
 * Runs the desktop side of phone traffic: it answers encrypted calls from paired phones, turns
 * items arriving from a phone into notifications, and sends files and links to a phone or to
 * nearby devices. Queued sends are debounced by ScheduleSendQueue and passed to OpenSendToPhone.
 * OpenSendToPhone gathers them in _sendPending and _browserPending, then checks sign-in, lock and
 * readiness. It either hands them to SendDirectAsync when exactly one phone is available, or to a
 * reused PhoneTransfersWindow. StartRemoteAccess and StopRemoteAccess share _remoteStop,
 * _relayLink, _shareHost, _linkBoost and the static NetStats hooks, so each field set on start is
 * cleared on stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using FileSyncClient.Services;
using FileSyncClient.Services.FromPhone;
using FileSyncClient.Services.Relays;
using FileSyncClient.Services.ToPhone;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace FileSyncClient;

/// <summary>
/// The desktop window: profile picker, the drive, the recycle bin, settings and the tray.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Answer calls from paired phones over an encrypted connection.</summary>
    private void StartRemoteAccess()
    {
        // A non-null _remoteStop marks the host as running, so a second call does nothing until
        // StopRemoteAccess clears it.
        if (_remoteStop != null || !_settings.IsLoggedIn) return;
        // The device's signing key is rebuilt from the stored PKCS#8 bytes; the out value, the
        // number of bytes read, is discarded.
        var identity = System.Security.Cryptography.ECDsa.Create();
        identity.ImportPkcs8PrivateKey(_settings.PrivateKeyBytes, out _);
        // The first delegate is evaluated by the host on each call: it answers only while remote
        // access is on and no encryption key is offline. Phone keys come from the trusted list,
        // falling back to PeerKey.
        var host = new RtcHost(
            () => _settings.RemoteAccess && !_encryption.AnyOffline(),
            body => _api.RtcAsync(body),
            _settings.DeviceId,
            identity,
            id => TrustedPhones.Get(id) ?? TrustedPhones.PeerKey(id),
            $"https://127.0.0.1:{LocalServer.Port}")
        {
            TuningApi = body => _api.TuningAsync(body)
        };
        host.Log += m => AppLog.Info("remote", m);
        // When a phone disconnects, the host's Boost is called.
        PhoneActivity.OnPhoneLeft = host.Boost;
        // The share host serves guests of shared items; ShareGate reads ShareMaxConcurrent through
        // a delegate, so a changed setting applies without restarting.
        var shareHost = _shareHost = new ShareHost(
            body => _api.ShareAsync(body), Shares,
            new PhotoShareMedia(_store, new Thumbnails(_store), _drive,
                path => EncryptedFile.Open(path, _encryption.Resolver), _encryption.Resolver),
            new ShareGate(() => _settings.ShareMaxConcurrent));
        shareHost.Log += m => AppLog.Info("share", m);
        // Calls from guests rather than paired phones are routed by the host into the share host.
        host.GuestHandler = (offer, ice, token) => shareHost.AcceptAsync(offer, ice, token);
        host.UseRelays = () => _settings.UseRelays;
        // The relay link is kept in a field so StopRemoteAccess can dispose it.
        _relayLink = host.Relays = new RelayLink();
        NetStats.Relays = _relayLink;
        NetStats.Host = host;
        NetStats.VisitorsNow = () => shareHost.ConnectedVisitors;
        // The delegate is stored so the same instance can be removed from Shares.Created later; a
        // fresh lambda would not unsubscribe.
        _linkBoost = () => host.Boost();
        Shares.Created += _linkBoost;

        AppLog.Info("remote", "Remote access listening for phones (polls the website every few seconds)");
        _remoteStop = new CancellationTokenSource();
        // The token is captured before Task.Run, so the running loop keeps it even after
        // StopRemoteAccess nulls the field.
        var stop = _remoteStop.Token;
        _ = Task.Run(() => host.RunAsync(stop));
        MeasureNetwork("WELVALIO-FileSync started", 60);
    }

    private void StopRemoteAccess()
    {
        // Unsubscribing first stops new shares from boosting a host that is shutting down.
        if (_linkBoost != null)
        {
            Shares.Created -= _linkBoost;
            _linkBoost = null;
        }
        // NetStats drops its reference before the relay link is disposed, so stats readers no
        // longer reach it once it is gone.
        NetStats.Relays = null;
        _relayLink?.Dispose();
        _relayLink = null;
        NetStats.Host = null;
        NetStats.VisitorsNow = null;
        _shareHost?.CloseAll();
        _shareHost = null;
        // Cancelling ends host.RunAsync through its token; nulling the field lets
        // StartRemoteAccess run again.
        _remoteStop?.Cancel();
        _remoteStop = null;
    }

    private void ShowLogin()
    {
        // Signing out tears down everything tied to the signed-in profile, then leaves only the
        // login panel visible and starts link sign-in.
        ResetAddProfileMode();
        UpdateAllButton.Visibility = Visibility.Collapsed;
        WatchdogControl.Apply(false);
        StopRemoteAccess();
        StopWatchers();
        // The server stop is not awaited, so the login screen appears without waiting for it.
        _ = _server.StopAsync();
        // Emptying the trusted list and cache means no phone from the previous session stays
        // trusted.
        TrustedPhones.Update([]);
        PairedPhonesCache.Clear();
        _heartbeat.Stop();
        _countdown.Stop();
        // These flags are reset so the next sign-in starts the engine and server afresh and asks
        // for a profile again.
        _engineStarted = false;
        _serverStarting = false;
        _profile = null;
        _locked = false;

        ProfilePanel.Visibility = Visibility.Collapsed;
        QrBox.Visibility = Visibility.Collapsed;
        QrCountdown.Text = "";
        HomePanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Collapsed;
        DrivePanel.Visibility = Visibility.Collapsed;
        BinPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        MainArea.Visibility = Visibility.Visible;
        RolePanel.Visibility = Visibility.Collapsed;
        WizardPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        StartLinkSignIn();
    }

    /// <summary>Turn "something arrived" into a notification card.</summary>
    private void OnFromPhone(FromPhoneItem item)
    {
        // Arrivals are reported off the UI thread, so the work is queued onto the dispatcher. The
        // try/catch keeps a failing card from escaping into the dispatcher loop.
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                // While transfers are locked, the hint names only the sender and never the
                // content; clicking it opens the window.
                if (PhoneTransfersLocked)
                {
                    _tray.ShowHint(
                        "Something arrived from " + item.From + ". Open WELVALIO-FileSync and choose your profile to see it.",
                        ShowWindow);
                    return;
                }
                // Profile isolation: a person only sees what their profile received.
                if (!IsOwner && item.UserId != CurrentUserId) return;
                // The checks run in order: auto-open links, then photos, then videos. Anything
                // else, or a kind whose setting is off, gets a toast card; for example, a photo
                // with OpenPhotosAutomatically off falls through to ShowFor.
                if (item.Kind == "link" && _settings.OpenLinksAutomatically)
                {
                    LinkToastWindow.OpenWebLink(item.Text);
                    _tray.ShowHint("Opened a link from " + item.From + ": " + item.Label,
                        ShowFromPhone);
                }
                else if (item.Kind == "file" && item.MediaKind == "photo" && _settings.OpenPhotosAutomatically)
                {
                    OpenReceivedFileDirectly(item);
                    _tray.ShowHint("Opened a photo from " + item.From + ": " + item.Label, ShowFromPhone);
                }
                else if (item.Kind == "file" && item.MediaKind == "video" && _settings.OpenVideosAutomatically)
                {
                    OpenReceivedFileDirectly(item);
                    _tray.ShowHint("Opened a video from " + item.From + ": " + item.Label, ShowFromPhone);
                }
                else
                    LinkToastWindow.ShowFor(item, ShowFromPhone, OpenReceivedFile);
            }
            catch (Exception ex)
            {
                Services.AppLog.Warn("fromphone", "Could not show the notification: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// An empty list still opens the send window, and anything already pending is carried along.
    /// </summary>
    private void SendToPhone_Click(object sender, RoutedEventArgs e) => OpenSendToPhone([]);

    private async void SpeedTest_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the phone's device id as a boxed long; otherwise the click is
        // ignored.
        if (sender is not FrameworkElement button || button.Tag is not long deviceId) return;
        string name = TrustedPhones.Info(deviceId)?.Device ?? "your phone";
        await SpeedTestDialog.ShowAsync(Content.XamlRoot, deviceId, name);
    }

    /// <summary>
    /// The phones a send can go to: every paired phone, with whether it is online now and
    /// whether it is listening for pushes.
    /// </summary>
    private List<PhoneChoice> PhonesForSending()
    {
        // Your own phone(s) first.
        IEnumerable<PairedDevice> shown = IsOwner ? _pairedPhones
            : _pairedPhones.Where(p => p.UserId == CurrentUserId).ToList();
        // The current user's phones sort first (key 0), then the rest by name using
        // current-culture, case-insensitive order. For example, an owner's own "zeta" comes before
        // another user's "Alpha". A phone counts as online if it was seen within the last 100
        // seconds.
        return shown.OrderBy(p => p.UserId == CurrentUserId ? 0 : 1)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new PhoneChoice(p.Id, p.Name, p.UserName ?? "", p.UserId ?? 0,
                PhoneActivity.IsConnected(p.Id), PhoneActivity.Route(p.Id),
                PhoneActivity.SeenWithin(p.Id, TimeSpan.FromSeconds(100)),
                PhoneActivity.IsListening(p.Id))).ToList();
    }

    /// <summary>
    /// Queued sends, gathered together: the window opens once, a moment after the last one, so
    /// sending several items at once need not stack up several windows.
    /// </summary>
    private void ScheduleSendQueue()
    {
        // The timer is created once and reused by later calls.
        if (_sendTimer == null)
        {
            _sendTimer = DispatcherQueue.CreateTimer();
            _sendTimer.Interval = TimeSpan.FromMilliseconds(900);
            _sendTimer.IsRepeating = false;
            _sendTimer.Tick += (_, _) =>
            {
                // Each queue is drained by Take, and each destination opens only if its own queue
                // had something.
                var files = SendQueue.Take();
                var items = BrowserInbox.Take();
                if (files.Count > 0 || items.Count > 0) OpenSendToPhone(files, items);
                var others = SendQueue.Others.Take();
                if (others.Count > 0) OpenSendToOthers(others);
                var folders = SendQueue.Folders.Take();
                if (folders.Count > 0) OpenShareFolders(folders);
            };
        }
        // Stop then Start restarts the 900 ms interval, so each call pushes the tick back. For
        // example, three items queued 300 ms apart produce one tick, 900 ms after the third.
        _sendTimer.Stop();
        _sendTimer.Start();
    }

    private void OpenSendToPhone(IEnumerable<string> paths, IEnumerable<BrowserItem> fromBrowser = null)
    {
        // Paths are de-duplicated case-insensitively, so C:\a.txt and c:\A.TXT are kept once;
        // browser items are added without de-duplication.
        foreach (var p in paths)
            if (!_sendPending.Contains(p, StringComparer.OrdinalIgnoreCase)) _sendPending.Add(p);
        if (fromBrowser != null) _browserPending.AddRange(fromBrowser);

        // When signed out, browser items are dropped with a hint. If only files are pending, the
        // window is shown and the files wait in _sendPending for the next call.
        if (!_settings.IsLoggedIn)
        {
            if (DropBrowserItems("WELVALIO-FileSync is not signed in. Sign in, then send it again.")) return;
            ShowWindow();                                                    // sign in first
            return;
        }
        if (PhoneTransfersLocked)
        {
            if (DropBrowserItems("WELVALIO-FileSync is locked. Choose your profile in WELVALIO-FileSync, then send it again.")) return;
            ShowWindow();
            if (_sendPending.Count > 0)
            {
                ProfileError.Severity = InfoBarSeverity.Informational;
                // The count is pluralised by hand: "1 file", "3 files".
                ProfileError.Message = $"Choose your profile to send {_sendPending.Count} file{(_sendPending.Count == 1 ? "" : "s")} to a phone.";
                ProfileError.IsOpen = true;
            }
            return;
        }
        if (_toPhone == null)
        {
            // Until _toPhone exists, the call retries itself on the dispatcher every 1.5 s, up to
            // 20 times (about 30 s). After that the counter resets and browser items are dropped,
            // while pending files stay queued.
            if (++_sendWaits <= 20)
                _ = Task.Delay(1500).ContinueWith(_ => DispatcherQueue.TryEnqueue(
                    () => OpenSendToPhone([])));
            else
            {
                _sendWaits = 0;
                DropBrowserItems("WELVALIO-FileSync was not ready. Send it again in a moment.");
            }
            return;
        }
        _sendWaits = 0;

        var phones = PhonesForSending();
        // One phone and something to send: it goes straight away, without the send window.
        if ((_sendPending.Count > 0 || _browserPending.Count > 0) && phones.Count == 1)
        {
            _ = SendDirectAsync(phones[0]);
            return;
        }
        // With no paired phone, browser items are dropped; the method returns only when no files
        // are pending, otherwise those files still go to the window.
        if (_browserPending.Count > 0 && phones.Count == 0
            && DropBrowserItems("No phone is paired with WELVALIO-FileSync yet. Pair one in the WELVALIO-FileSync app on your phone."))
            if (_sendPending.Count == 0) return;
        // An open window is reused; closed clears the field so the next send creates a new one.
        _sendWindow ??= new PhoneTransfersWindow(_toPhone, _fromPhone, _drive, PhonesForSending, _encryption, CurrentName,
            IsOwner ? null : CurrentUserId,
            closed: () => _sendWindow = null,
            openLinks: ShowSharedLinks,
            nearby: () => _nearby);

        // Pending files move into the window and the list is cleared, so the next call does not
        // add them twice.
        _sendWindow.ExpandSend(true);
        _sendWindow.AddFiles(_sendPending);
        _sendPending.Clear();
        if (_browserPending.Count > 0)
        {
            // Browser items with a file path join the files. Text-only items are joined with
            // newlines into the message, so two links become two lines.
            _sendWindow.AddFiles(_browserPending.Where(i => i.FilePath != null).Select(i => i.FilePath));
            var text = string.Join("\n", _browserPending.Where(i => i.FilePath == null).Select(i => i.Text));
            if (text.Length > 0) _sendWindow.SetMessage(text);
            _browserPending.Clear();
        }
        _sendWindow.ShowPhonesTab();
        WindowFocus.BringToFront(_sendWindow);
    }

    /// <summary>
    /// Wake a phone's app with a push. Best-effort: a failure is only logged.
    /// </summary>
    private async Task WakePhoneAsync(long deviceId)
    {
        // Failures are caught and logged at info level, so a failed push never reaches the caller.
        try
        {
            var push = await _api.WakePhoneAsync(deviceId);
            AppLog.Info("tophone", $"Wake-up push for phone {deviceId}: {push}");
        }
        catch (Exception ex)
        {
            AppLog.Info("tophone", $"Wake-up push for phone {deviceId} not sent: {ex.Message}");
        }
    }

    /// <summary>Empty the pending send list and answer with a clear message. Returns true
    /// when there is nothing left to do.</summary>
    private bool DropBrowserItems(string why)
    {
        // Returns false when there is nothing to drop, letting callers continue with their own
        // handling.
        if (_browserPending.Count == 0) return false;
        AppLog.Info("tophone", "Browser items not sent: " + why);
        // Each item is marked done in BrowserInbox so none is left outstanding there.
        foreach (var item in _browserPending) BrowserInbox.Done(item);
        _browserPending.Clear();
        _tray.ShowHint("Not sent to your phone. " + why, ShowWindow);
        // True only when no files are pending either, which tells callers they can stop.
        return _sendPending.Count == 0;
    }

    /// <summary>
    /// Send files or a link to one phone, right now, without the send window. The staging and
    /// encrypting runs in the background; a slim progress strip is the feedback.
    /// </summary>
    private async Task SendDirectAsync(PhoneChoice phone)
    {
        // _progressNow applies to this one send only and is reset at once.
        bool progressNow = _progressNow;
        _progressNow = false;
        // The pending lists are copied and cleared before any await, so items queued while this
        // runs start a new batch.
        var files = _sendPending.ToList();
        var items = _browserPending.ToList();
        _sendPending.Clear();
        _browserPending.Clear();

        var sender = new ToPhoneSender(_toPhone, _encryption, CurrentName);
        var problems = new List<string>();
        var sent = 0;
        var textIds = new List<long>();
        string what = null;

        // Counts files plus browser items that carry a file; for example, 2 files, 1 link and 1
        // browser file give 3.
        int fileCount = files.Count + items.Count(i => i.FilePath != null);
        long totalBytes = files.Sum(f => FileSize(f)) + items.Sum(i => FileSize(i.FilePath));
        var tracker = new SendProgressTracker(DispatcherQueue, phone.Name, fileCount, totalBytes,
            ShowFromPhone, progressNow);

        try
        {
            // Staging and encryption run on a pool thread. The counters and lists are changed only
            // inside this lambda and are read after the await.
            await Task.Run(() =>
            {
                foreach (var path in files)
                {
                    tracker.StartFile(Path.GetFileName(path), FileSize(path));
                    // Stage returns null on success or a problem text; what keeps the first
                    // successful name for the summary.
                    var problem = sender.Stage(path, phone, copied: tracker.Copied, securing: tracker.Securing);
                    if (problem == null) { sent++; what ??= Path.GetFileName(path); }
                    else problems.Add(problem);
                }
                foreach (var item in items)
                {
                    // The finally marks every browser item done even if staging throws.
                    try
                    {
                        if (item.FilePath != null)
                        {
                            tracker.StartFile(item.Name ?? Path.GetFileName(item.FilePath), FileSize(item.FilePath));
                            var problem = sender.Stage(item.FilePath, phone, item.Name,
                                copied: tracker.Copied, securing: tracker.Securing);
                            if (problem == null) { sent++; what ??= item.Label; }
                            else problems.Add(problem);
                        }
                        else
                        {
                            // Text items are sent at once, and their ids are kept so
                            // WatchDeliveryAsync can follow them.
                            textIds.Add(sender.SendText(phone, item.Text ?? "", item.Title));
                            sent++;
                            what ??= item.Label;
                        }
                    }
                    finally { BrowserInbox.Done(item); }   // one way out, success or failure
                }
            });
        }
        catch (StoreLockedException)
        {
            // A locked store ends the loop early; items staged before it still count as sent.
            problems.Add("WELVALIO-FileSync is locked until your phone provides the key. Open WELVALIO-FileSync on your phone and try again.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problems.Add(ex.Message);
        }

        AppLog.Info("tophone", $"Sent directly to {phone.Name}: {sent} sent, {problems.Count} problem(s)" +
            (problems.Count == 0 ? "" : ": " + string.Join(" ", problems)));

        // A phone that is offline collects the item when it comes online; only a phone that
        // is reachable is told straight away.
        string fate = phone.Listening || phone.Connected || phone.Online
            ? $"{phone.Name} is being told now and downloads it in a moment."
            : $"{phone.Name} is offline. It arrives as soon as the phone is online.";
        // Three outcomes: everything sent, some sent, or nothing sent.
        if (problems.Count == 0)
        {
            // Links get a tray hint; files finish in the strip.
            string label = sent == 1 ? what : $"{sent} items";
            // sent minus textIds.Count is the number of files staged: 2 files and 1 link give 3 −
            // 1 = 2, so the file path is taken.
            if (sent - textIds.Count > 0)
            {
                // When Finish returns false, a tray hint follows 2.5 s later instead, unless
                // _outgoing is showing.
                if (!tracker.Finish(true, label + " is ready on this PC. " + fate,
                        "Waiting for " + phone.Name))
                {
                    string message = label + " is ready on this PC. " + fate;
                    _ = Task.Delay(2500).ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
                    {
                        if (_outgoing?.Showing != true) _tray.ShowHint(message, ShowFromPhone);
                    }));
                }
            }
            else
            {
                // label can be null here when what was never set, so it is replaced by an empty
                // string.
                tracker.Finish(true, "", null);       // links only: no strip
                // Not awaited; the watch runs on its own and reports through the tray.
                WatchDeliveryAsync(phone, textIds, label ?? "");
            }
        }
        else if (sent > 0)
        {
            string message = $"Sent {sent} to {phone.Name}, but not everything: {string.Join(" ", problems)}";
            // Partial success uses the same fallback: a tray hint only when Finish returns false.
            if (!tracker.Finish(false, message, "Sent, with problems"))
                _tray.ShowHint(message, ShowFromPhone);
        }
        else
        {
            string message = "Could not send to " + phone.Name + ": " + string.Join(" ", problems);
            if (!tracker.Finish(false, string.Join(" ", problems), null))
                _tray.ShowHint(message, ShowFromPhone);
        }
    }

    /// <summary>
    /// The desktop watches whether the phone actually collected a link. Nothing for 25 seconds
    /// and the tray says it has not been picked up yet.
    /// </summary>
    private async Task WatchDeliveryAsync(PhoneChoice phone, List<long> ids, string label)
    {
        // Polls every 700 ms for up to 25 s, about 35 checks. An empty id list counts as done
        // after the first check.
        var deadline = DateTime.UtcNow.AddSeconds(25);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(700);
            bool done;
            try
            {
                // An id counts as collected when its record is not in "waiting"; a missing record
                // or a null _toPhone also counts as collected.
                done = ids.All(id => _toPhone?.Get(id, phone.Id) is not { State: "waiting" });
            }
            catch (Exception) { return; }
            if (done)
            {
                DispatcherQueue.TryEnqueue(
                    () => _tray.ShowHint(phone.Name + " has it: " + label, ShowFromPhone));
                return;
            }
        }
        DispatcherQueue.TryEnqueue(() => _tray.ShowHint(
            phone.Name + " has not picked it up yet. It arrives as soon as the phone is online.",
            ShowFromPhone));
    }

    // ------------------------------------------------------------------ Nearby ("Send to Others")

    private Services.Nearby.NearbyOptions NearbyOptionsNow() => new(
        _settings.NearbyEnabled,
        _settings.NearbyVisible,
        string.IsNullOrWhiteSpace(_settings.NearbyName) ? _settings.DeviceName : _settings.NearbyName,
        string.IsNullOrWhiteSpace(_settings.NearbyFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "WELVALIO-FileSync", "Received")
            : _settings.NearbyFolder);

    private void StartNearby()
    {
        // A non-null _nearby means the service already exists, so only the first call creates it.
        if (_nearby != null) return;                 // already running
        try
        {
            // The service is created even when the feature is off, so a later toggle can start
            // listening without rebuilding it.
            _nearby = new Services.Nearby.NearbyService(
                Path.Combine(DataDir(), "nearby"), NearbyOptionsNow, new WindowsNearbyPrompt(DispatcherQueue));
            _nearby.Server.Event += OnNearbyReceive;
            // The Send to Others toggle gates this: when it is off, listening is not started.
            if (_settings.NearbyEnabled) _ = StartNearbyAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("nearby", "Send to Others could not start: " + ex.Message, ex);
            // Clearing the field after a failure lets a later call try again.
            _nearby = null;
        }
    }

    private async Task StartNearbyAsync()
    {
        // Exceptions are logged here because callers start this without awaiting it.
        try { await _nearby.StartAsync(); }
        catch (Exception ex)
        {
            AppLog.Warn("nearby", "Send to Others could not listen (is another program using its port?): " + ex.Message, ex);
        }
    }

    private void OnNearbyReceive(Services.Nearby.NearbyReceiveEvent e)
    {
        // Only completed events with at least one saved path produce a hint.
        if (e.Kind != "completed" || e.SavedPaths is not { Count: > 0 } saved) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            _tray.ShowHint($"{e.SenderName} sent {(saved.Count == 1 ? Path.GetFileName(saved[0]) : saved.Count + " files")}. Click to see {(saved.Count == 1 ? "it" : "them")}.",
                () =>
                {
                    // explorer's /select, argument opens the folder with the first saved file
                    // highlighted; a failure to launch is ignored.
                    try { Process.Start("explorer.exe", "/select,\"" + saved[0] + "\""); }
                    catch (Exception) { }
                });
        });
    }
}
