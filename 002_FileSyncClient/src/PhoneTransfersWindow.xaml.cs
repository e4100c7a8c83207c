/*
 * Stages files and text in `_files` and `_text`, then sends them either through ToPhoneSender to
 * listed phones or through the nearby service to a discovered device. Content is staged by
 * dropping, picking, the clipboard or callers such as AddFiles and SetMessage. Refresh redraws the
 * staged summary and chains into RefreshPhones, RedrawNearby and RefreshHistory, which merges
 * received, sent and nearby history into one list sorted newest first. A 3-second timer redraws
 * phones and nearby devices while no send runs, and a 700 ms timer updates the in-progress cards
 * from TransferProgress. Both send paths share the `_sending` flag, so a send started while
 * another runs returns without sending; string keys compared with the last draw skip redraws when
 * nothing shown has changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using FileSyncClient.Services;
using FileSyncClient.Services.FromPhone;
using FileSyncClient.Services.Nearby;
using FileSyncClient.Services.ToPhone;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace FileSyncClient;

/// <summary>
/// One window for everything going between here and the phones: sending files, sending text, and what has
/// gone into and out of the list.
/// </summary>
public sealed partial class PhoneTransfersWindow : Window
{
    /// <summary>
    /// A new source is made at the start of each nearby send, so the cancel button and the window's
    /// close act on the latest one.
    /// </summary>
    private CancellationTokenSource? _nearbyCts;          // cancels a send to a nearby device
    /// <summary>
    /// Holds "off" while the service is missing or discovery is stopped, otherwise the peers' ids,
    /// names and addresses joined by "|"; starting empty matches a scan with no peers, so nothing
    /// is assigned then.
    /// </summary>
    private string _nearbyKey = "";                        // to redraw the devices list only when it changes
    private readonly ToPhoneStore _store;
    private readonly FromPhoneStore? _received;
    private readonly DriveStore _drive;
    /// <summary>
    /// Called on each RefreshPhones, so the phone list is read again on every 3-second tick rather
    /// than fixed at construction.
    /// </summary>
    private readonly Func<List<PhoneChoice>> _phones;
    private readonly EncryptionManager _encryption;
    private readonly ToPhoneSender _sendService;
    /// <summary>
    /// When set, history and active transfers are filtered to this user id; when null, every user's
    /// items show and ClearAll_Click clears the whole received store.
    /// </summary>
    private readonly long? _onlyUser;
    /// <summary>
    /// Invoked last in the Closed handler, after the timers stop and the events are unhooked.
    /// </summary>
    private readonly Action _closed;
    private readonly Action _openLinks;
    private readonly Func<NearbyService?> _nearbyGetter;              // read when needed: it may start with the app
    /// <summary>
    /// True from the start of a phone or nearby send until its finally block; while set, the live
    /// timer skips redraws, the clipboard is not read and new sends return at once.
    /// </summary>
    private bool _sending;
    private readonly DispatcherQueueTimer _live;
    private readonly DispatcherQueueTimer _moving;          // the speed and the ETA move on their own timer, not on every engine message
    private List<NearbyHistoryItem> _nearbyItems = new();  // the nearby history, as last read
    /// <summary>
    /// Full paths staged for sending; AddFiles and the clipboard file path skip case-insensitive
    /// duplicates, and a successful send removes the files it delivered.
    /// </summary>
    private readonly List<string> _files = new();
    /// <summary>
    /// Always trimmed on entry; phones get the text only when no files are staged, and a nearby
    /// send turns it into a file.
    /// </summary>
    private string _text = "";

    /// <summary>
    /// The phones as last returned by `_phones`; All_Click sends to this list and RefreshHistory
    /// uses its ids to pick which sent items belong here.
    /// </summary>
    private List<PhoneChoice> _shown = new();
    /// <summary>
    /// The last reads of the received and sent stores, kept so the flyout buttons can find a row by
    /// id and ClearAll_Click knows what to remove.
    /// </summary>
    private List<FromPhoneItem> _receivedItems = new();
    private List<ToPhoneItem> _sentItems = new();
    private string _signature = "";                             // what was drawn last, so a 3-second refresh that has nothing new redraws nothing

    /// <summary>
    /// Used only in the constructor, to scale the starting window size by the monitor's DPI.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Calls the getter on every use, so a service that appears after the window opened is seen by
    /// later calls.
    /// </summary>
    private NearbyService? Nearby => _nearbyGetter();

    public PhoneTransfersWindow(ToPhoneStore store, FromPhoneStore? received, DriveStore drive,
        Func<List<PhoneChoice>> phones, EncryptionManager encryption, string senderName, long? onlyUser,
        Action closed, Action? openLinks = null, Func<NearbyService?>? nearby = null)
    {
        // Missing callbacks become no-ops, so later calls need no null checks.
        _openLinks = openLinks ?? (() => { });
        _nearbyGetter = nearby ?? (() => null);
        _store = store; _received = received; _drive = drive; _phones = phones; _encryption = encryption;
        // The sender name goes only into this sender; the window keeps no other copy of it.
        _sendService = new ToPhoneSender(store, encryption, senderName);
        _onlyUser = onlyUser; _closed = closed;
        InitializeComponent();
        AppTheme.Register(this);
        Title = "Transfers";
        // 96 DPI is 100% scaling and Math.Max keeps the factor at least 1: at 144 DPI the window
        // opens at 1170 by 1230 pixels, and below 96 DPI it stays at 780 by 820.
        var scale = Math.Max(1, GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0);
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(780 * scale), (int)(820 * scale)));

        // Store events may arrive off the UI thread, so their handlers only queue RefreshHistory
        // on the dispatcher.
        store.Changed += OnChanged;
        if (received != null) received.Added += OnReceived;
        _live = DispatcherQueue.CreateTimer();
        _live.Interval = TimeSpan.FromSeconds(3);
        // Not while a send is going: every phone card would be rebuilt under the user's finger, and the nearby list too.
        _live.Tick += (_, _) => { if (!_sending) { RefreshPhones(); RedrawNearby(); } };
        _live.Start();
        // `_activeRows` is an ObservableCollection, so the adds and removes in RefreshMoving reach
        // the list without ItemsSource being set again.
        ActiveList.ItemsSource = _activeRows;
        _moving = DispatcherQueue.CreateTimer();
        _moving.Interval = TimeSpan.FromMilliseconds(700);
        _moving.Tick += (_, _) => RefreshMoving();
        _moving.Start();
        // The close handler below undoes each of these subscriptions and stops both timers.
        if (Nearby != null) Nearby.History.Changed += OnNearbyHistoryChanged;
        Closed += (_, _) =>
        {
            if (Nearby != null) Nearby.History.Changed -= OnNearbyHistoryChanged;
            _nearbyCts?.Cancel();                             // stop a transfer nobody is watching any more
            _live.Stop();
            _moving.Stop();
            store.Changed -= OnChanged;
            if (received != null) received.Added -= OnReceived;
            _closed();
        };

        // First draw of the staged summary, the phones, the nearby devices and the history.
        Refresh();
    }

    // ── nearby devices ───────────────────────────────────────────────────────

    public void ShowNearbyTab()
    {
        // Marks the nearby service as in use and asks for a scan now, then draws the current state
        // at once.
        Nearby?.NoteActive();
        Nearby?.ScanNow();
        RedrawNearby();
    }

    public void ShowPhonesTab()
    {
    }

    /// <summary>
    /// Dims the devices area to 55% and blocks clicks on it while a send runs, instead of disabling
    /// each card.
    /// </summary>
    private void SetDevicesEnabled(bool on)
    {
        DevicesPanel.IsHitTestVisible = on;
        DevicesPanel.Opacity = on ? 1 : 0.55;
    }

    /// <summary>
    /// History may change off the UI thread, so the reread is queued on the dispatcher.
    /// </summary>
    private void OnNearbyHistoryChanged() => DispatcherQueue.TryEnqueue(RefreshHistory);

    /// <summary>
    /// Same steps as ShowNearbyTab; RedrawNearby disables this button while a send runs or
    /// discovery is off.
    /// </summary>
    private void LookAgain_Click(object sender, RoutedEventArgs e)
    {
        Nearby?.NoteActive();
        Nearby?.ScanNow();
        RedrawNearby();
    }

    private void RedrawNearby()
    {
        // Returns when the cards control is not there yet.
        if (NearbyCards == null) { return; }
        var nearby = Nearby;
        if (nearby == null || !nearby.Discovery.IsRunning)
        {
            // The cards are cleared once on entering the off state; later calls find the "off" key
            // and skip the reassignment.
            if (_nearbyKey != "off") { _nearbyKey = "off"; NearbyCards.ItemsSource = null; }
            LookedText.Text = "";
            NearbyEmpty.Text = nearby == null ? "Not ready yet." : "Send to Others is off (Settings).";
            NearbyEmpty.Visibility = Visibility.Visible;
            LookAgainButton.IsEnabled = false;
            return;
        }
        LookAgainButton.IsEnabled = !_sending;
        var last = nearby.Discovery.LastScan;
        var ago = DateTime.UtcNow - last;
        // DateTime.MinValue means no scan has finished yet. Example: 42 seconds reads "42 s ago",
        // 200 seconds reads "3 min ago", and anything under 5 seconds is "just now".
        LookedText.Text = last == DateTime.MinValue ? "looking…"
            : ago.TotalSeconds < 5 ? "just now"
            : ago.TotalSeconds < 90 ? $"{(int)ago.TotalSeconds} s ago"
            : $"{(int)Math.Round(ago.TotalMinutes)} min ago";
        var peers = nearby.Peers;
        NearbyEmpty.Text = "Nobody nearby.";
        ToolTipService.SetToolTip(NearbyEmpty, "The other device needs WELVALIO-FileSync with Send to Others on, and the same Wi-Fi. Guest networks and a phone's hotspot often stop devices from seeing each other.");
        NearbyEmpty.Visibility = peers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The key changes when any peer's id, name or address changes or peers are added, removed
        // or reordered; only then are the cards rebuilt.
        var key = string.Join("|", peers.Select(p => p.Id + p.Name + p.Address?.ToString()));
        if (key == _nearbyKey) { return; }
        _nearbyKey = key;
        NearbyCards.ItemsSource = peers.Select(p => new NearbyPeerVm(p)).ToList();
    }

    private async void NearbyCard_Click(object sender, RoutedEventArgs e)
    {
        // Each card's Tag carries its view model; a click from anything else is ignored.
        if (sender is not FrameworkElement { Tag: NearbyPeerVm vm }) { return; }
        // The clipboard is read first, so when nothing is staged a card click alone sends whatever
        // was copied.
        await TakeClipboardIfNothingStagedAsync();
        await SendToNearbyAsync(vm.Peer);
    }

    /// <summary>
    /// Cancels the token given to the nearby send; a cancellation that surfaces as
    /// OperationCanceledException is reported as "Cancelled." in SendToNearbyAsync.
    /// </summary>
    private void CancelNearby_Click(object sender, RoutedEventArgs e) => _nearbyCts?.Cancel();

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Only drags that carry storage items are accepted; others get no accepted operation.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) { return; }
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Ready to send";
        e.DragUIOverride.IsGlyphVisible = false;
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        // The deferral keeps the drop data usable across the await and is completed in finally on
        // every outcome.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Folders are not StorageFile and fall out here; File.Exists also drops files with no
            // usable local path.
            var paths = items.OfType<StorageFile>().Select(f => f.Path).Where(File.Exists).ToList();
            AddFiles(paths);
            // Any item left out, a folder or a file that failed the filter, brings up the folder
            // note.
            if (items.Count > paths.Count) { Say(InfoBarSeverity.Informational, "Folders are not sent. Put them in a zip first."); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        {
            Say(InfoBarSeverity.Warning, "Those could not be read.");
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async Task SendToNearbyAsync(NearbyPeer peer)
    {
        var nearby = Nearby;
        // Returns quietly when the nearby service is gone or another send is running.
        if (nearby == null || _sending) { return; }
        // The nearby send takes a list of file paths, so staged text with no files is written to a
        // text file in the temp folder and staged in its place.
        if (_files.Count == 0 && _text.Length > 0)
        {
            try
            {
                var folder = Path.Combine(Path.GetTempPath(), "WELVALIO-FileSync-clipboard");
                Directory.CreateDirectory(folder);
                // Counts as a link only for an absolute http or https URI with no space or line
                // break; this decides only whether the file name starts with "Link " or "Text ".
                var isLink = Uri.TryCreate(_text, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    && !_text.Contains(' ') && !_text.Contains('\n');
                // The local time down to the second follows the prefix in the file name.
                var path = Path.Combine(folder, (isLink ? "Link " : "Text ") + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt");
                File.WriteAllText(path, _text);
                _files.Add(path);
                // Text is cleared once it is a staged file, so it is not staged twice.
                _text = "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (_files.Count == 0)
        {
            Say(InfoBarSeverity.Warning, "Nothing to send. Copy a file, a picture or some text, or drop files here.");
            return;
        }

        _sending = true;
        // Created before any await, so the cancel button shown next always has a source to cancel.
        _nearbyCts = new CancellationTokenSource();
        Result.IsOpen = false;
        Busy.Visibility = BusyText.Visibility = CancelNearbyButton.Visibility = Visibility.Visible;
        Busy.IsIndeterminate = true;
        BusyText.Text = "Waiting for " + peer.Name + " to accept…";
        // From here until finally, the cards ignore clicks and the live timer skips its redraws.
        SetDevicesEnabled(false);
        // Each report is queued on the dispatcher before any control is touched.
        var progress = new Progress<NearbySendProgress>(p => DispatcherQueue.TryEnqueue(() =>
        {
            // Stages other than these three leave the display as it is.
            switch (p.Stage)
            {
                case "preparing":
                    BusyText.Text = "Getting " + p.FileName + " ready…";
                    break;
                case "waiting":
                    BusyText.Text = "Waiting for " + peer.Name + " to accept…";
                    Busy.IsIndeterminate = true;
                    break;
                case "sending":
                    Busy.IsIndeterminate = false;
                    Busy.Maximum = 1;
                    // An overall fraction across all files with Maximum 1: 300 MB sent of 1.2 GB
                    // shows 0.25, and a zero total shows 0 instead of dividing by zero.
                    Busy.Value = p.AllSize > 0 ? (double)p.AllSent / p.AllSize : 0;
                    BusyText.Text = $"Sending {p.FileName}  ({Size(p.AllSent)} of {Size(p.AllSize)})";
                    break;
            }
        }));
        try
        {
            // A copy of the list is passed, so changes to `_files` during the await do not alter
            // what is being sent.
            await nearby.SendAsync(peer, _files.ToList(), progress, _nearbyCts.Token);
            Say(InfoBarSeverity.Success, peer.Name + " accepted and got " + (_files.Count == 1 ? "the file" : "all " + _files.Count + " files") + ".");
            // Only a completed send empties the staging list; declined, failed or cancelled sends
            // keep the files for another try.
            _files.Clear();
        }
        catch (NearbyDeclinedException)
        {
            Say(InfoBarSeverity.Warning, peer.Name + " did not accept the files.");
        }
        catch (NearbyFailedException ex)
        {
            Say(InfoBarSeverity.Error, ex.Message);
        }
        catch (OperationCanceledException)
        {
            Say(InfoBarSeverity.Informational, "Cancelled.");
        }
        finally
        {
            // Runs on every outcome: the busy bar and cancel button are hidden, the cards work
            // again and Refresh redraws everything.
            _sending = false;
            Busy.Visibility = BusyText.Visibility = CancelNearbyButton.Visibility = Visibility.Collapsed;
            Busy.IsIndeterminate = true;
            SetDevicesEnabled(true);
            Refresh();
        }
    }

    // ── controlling a transfer (cancel / pause / resume), without asking again ──

    /// <summary>Control, fast or slow straight from the card: no dialog, no flyout.</summary>
    private void Control_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is the transfer key and the button's Name picks the verb; any button not named
        // for pause or resume sends cancel.
        if (sender is not FrameworkElement b || b.Tag is not string key) { return; }
        var verb = b.Name switch { "PauseButton" => "pause", "ResumeButton" => "resume", _ => "cancel" };
        TransferProgress.RequestCommand(key, verb);
        RefreshMoving();                                       // show it before the engine has had the message
    }
    private void Fast_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement b || b.Tag is not string key) { return; }
        // The card's current IsFast decides the toggle: a fast transfer drops to 1 connection, any
        // other asks for 4.
        var row = _activeRows.FirstOrDefault(r => r.Key == key);
        if (row == null) { return; }
        TransferProgress.SetConnections(key, row.IsFast ? 1 : 4);
        RefreshMoving();
    }

    /// <summary>The cards that move: speed, the amount, how long is left, and the buttons with the right arrow on them.
    /// Cheap: it walks a short list and only touches what changed. The whole window is never rebuilt for this.</summary>
    private void RefreshMoving()
    {
        // Filtered to one user when `_onlyUser` is set, as the history is.
        var now = TransferProgress.Active().Where(t => _onlyUser == null || t.UserId == _onlyUser).ToList();
        // Rows whose key is no longer active go first; ToList copies them, so the collection is
        // not changed while it is enumerated.
        foreach (var gone in _activeRows.Where(r => now.All(t => t.Key != r.Key)).ToList()) { _activeRows.Remove(gone); }
        foreach (var t in now)
        {
            var row = _activeRows.FirstOrDefault(r => r.Key == t.Key);
            // New transfers get a new card; existing cards are updated in place rather than
            // replaced.
            if (row == null) { _activeRows.Add(new ActiveTransferVm(t)); }
            else { row.Update(t); }
        }
        ActiveList.Visibility = _activeRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty note shows only when both the history and the active cards are empty;
        // RefreshHistory applies the same rule.
        EmptyText.Visibility = _listEmpty && _activeRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ExpandSend(bool expand)
    {
        // Kept for the old call shape: the send section is always visible in this window now.
    }

    /// <summary>"Send to..." from right-click in Explorer: what was selected is already here when the window opens.</summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // Blank paths and case-insensitive duplicates are skipped, so dropping the same file twice
        // stages it once.
        foreach (var path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path) && !_files.Contains(path, StringComparer.OrdinalIgnoreCase)) { _files.Add(path); }
        }
        Refresh();
        // Any earlier result message is closed once the staged content changes.
        Result.IsOpen = false;
    }

    /// <summary>Text to send. Replaces what was there rather than appending: two copies of the same question is four cards.</summary>
    public void SetMessage(string text)
    {
        // Trimmed, so text of only spaces stages nothing.
        _text = text.Trim();
        Refresh();
        Result.IsOpen = false;
    }

    private void ClearReady_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        _text = "";
        Refresh();
        Result.IsOpen = false;
    }

    private void OnChanged() => DispatcherQueue.TryEnqueue(RefreshHistory);

    private void OnReceived(FromPhoneItem item) => DispatcherQueue.TryEnqueue(RefreshHistory);

    /// <summary>
    /// Steps of 1024: 1536 bytes gives "1.5 KB", 5,000,000 bytes gives "4.8 MB", and gigabytes keep
    /// two decimals.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => bytes + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#") + " KB",
        < 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("0.#") + " MB",
        _ => (bytes / (1024.0 * 1024 * 1024)).ToString("0.##") + " GB",
    };

    // ── "Send to..." ─────────────────────────────────────────────────────────

    private void Refresh()
    {
        // No files and no text: the prompt is dimmed and the clear button hidden.
        if (_files.Count == 0 && _text.Length == 0)
        {
            ReadyIcon.Glyph = "\uE710";          // add
            WhatText.Text = "Drop files here to send";
            WhatText.Opacity = 0.6;
            ClearReadyButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            ReadyIcon.Glyph = "\uE7C3";          // up arrow tray
            WhatText.Opacity = 1;
            ClearReadyButton.Visibility = Visibility.Visible;
            if (_files.Count == 0)
            {
                // Text only: longer than 80 characters shows the first 80 and an ellipsis.
                WhatText.Text = _text.Length > 80 ? _text.Substring(0, 80) + "…" : _text;
            }
            else
            {
                var bytes = 0L;
                // Files that vanished or cannot be read count as zero bytes instead of stopping
                // the summary.
                foreach (var path in _files) { try { bytes += new FileInfo(path).Length; } catch { } }
                var names = string.Join(", ", _files.Take(3).Select(Path.GetFileName));
                // Example: five files totalling 3 MB named a to e read "5 files · 3 MB  ·  a, b, c
                // +2".
                WhatText.Text = $"{_files.Count} file{(_files.Count == 1 ? "" : "s")} · {Size(bytes)}  ·  {names}{(_files.Count > 3 ? $" +{_files.Count - 3}" : "")}";
            }
        }
        // RefreshPhones in turn rereads the history, so one Refresh redraws the whole window.
        RefreshPhones();
        RedrawNearby();
    }

    /// <summary>
    /// The phone cards' names, statuses and owners as last drawn, to skip rebuilding them when
    /// nothing shown changed.
    /// </summary>
    private string _phoneKey = "";
    /// <summary>
    /// True when the merged history is empty; RefreshMoving reads it to decide on the empty note.
    /// </summary>
    private bool _listEmpty = true;
    private readonly ObservableCollection<ActiveTransferVm> _activeRows = new();   // one card per move

    private void RefreshPhones()
    {
        _shown = _phones();
        // Show the owner on each card only when the phones of more than one person are listed.
        var owners = _shown.Select(p => p.UserId).Distinct().Count();
        var items = _shown.Select(p => new PhoneChoiceVm(p, owners > 1)).ToList();
        // The key covers only what the cards show, so a tick with the same phones keeps the
        // existing cards.
        var key = string.Join("|", items.Select(c => c.Name + c.ShortStatus + c.Owner));
        if (key != _phoneKey) { _phoneKey = key; PhoneCards.ItemsSource = items; }
        NoPhones.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // "All" appears only when there are at least two phones.
        AllButton.Visibility = _shown.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // The sent list depends on which phones are shown, so the history is reread after the
        // phone list.
        RefreshHistory();
    }

    private void RefreshHistory()
    {
        // Up to 200 received items, for one user when set; a locked store shows as an empty list
        // rather than failing.
        try { _receivedItems = _received?.List(200, _onlyUser) ?? new List<FromPhoneItem>(); }
        catch (StoreLockedException) { _receivedItems = new List<FromPhoneItem>(); }
        try
        {
            // Only sent items whose device id is among the shown phones are listed.
            var mine = _shown.Select(p => p.Id).ToHashSet();
            // Recent(200) is taken before the filter, so fewer than 200 may remain.
            _sentItems = _store.Recent(200).Where(i => mine.Contains(i.DeviceId)).ToList();
        }
        catch (StoreLockedException) { _sentItems = new List<ToPhoneItem>(); }
        // Nearby history is read whole, with no count limit here.
        _nearbyItems = Nearby?.History.List().ToList() ?? new List<NearbyHistoryItem>();
        // Each source maps to TransferVm, and the union is sorted newest first by WhenUtc.
        var all = _receivedItems.Select(i => new TransferVm(i)).Concat(_sentItems.Select(i => new TransferVm(i))).Concat(_nearbyItems.Select(i => new TransferVm(i)))
            .OrderByDescending(r => r.WhenUtc).ToList();

        // Redraw the history only when something in it changed, not because a progress message arrived
        var signature = string.Join("|", all.Select(r => r.Key + r.Subtitle));
        if (signature != _signature)
        {
            _signature = signature;
            // The newest row goes in the main list and the rest in the expander, hidden when
            // empty; four transfers give one on top and "3 earlier transfers".
            ItemList.ItemsSource = all.Take(1).ToList();
            var earlier = all.Skip(1).ToList();
            OlderList.ItemsSource = earlier;
            OlderExpander.Visibility = earlier.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OlderExpander.Header = earlier.Count == 1 ? "1 earlier transfer" : $"{earlier.Count} earlier transfers";
        }
        // Set even when the signature matched, so the empty note always follows the latest read.
        _listEmpty = all.Count == 0;
        EmptyText.Visibility = _listEmpty && _activeRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Upload (files → send area) ───────────────────────────────────────────

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Every file type.
            var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { "*" } };
            // A desktop window must hand its handle to the picker before the picker can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            var files = await picker.PickMultipleFilesAsync();
            if (files != null && files.Count > 0)
            {
                // Picked files go through AddFiles, so duplicates are skipped and the summary
                // redraws.
                AddFiles(files.Select(f => f.Path).Where(File.Exists));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            Say(InfoBarSeverity.Warning, "Those could not be read.");
        }
    }

    /// <summary>
    /// Runs the callback given to the constructor, a no-op when none was given.
    /// </summary>
    private void Links_Click(object sender, RoutedEventArgs e) => _openLinks();

    private async void PhoneCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: PhoneChoiceVm vm }) { return; }
        await TakeClipboardIfNothingStagedAsync();
        await SendAsync(new List<PhoneChoice> { vm.Phone });
    }

    private async void All_Click(object sender, RoutedEventArgs e)
    {
        await TakeClipboardIfNothingStagedAsync();
        // Sends to the phone list from the last refresh.
        await SendAsync(_shown);
    }

    /// <summary>"Send to..." reads the clipboard when there is nothing here yet, so copying a link in the browser is
    /// all it takes. If the user already dropped the files in or typed the text, those win.</summary>
    private async Task TakeClipboardIfNothingStagedAsync()
    {
        // Returns when a send is running or anything is staged, so dropped files or typed text are
        // never replaced by the clipboard.
        if (_sending || _files.Count > 0 || _text.Length > 0) { return; }
        try
        {
            var content = Clipboard.GetContent();
            // Formats are checked in order, files, then text, then bitmap, and only the first one
            // present is taken.
            if (content.Contains(StandardDataFormats.StorageItems))
            {
                foreach (var item in await content.GetStorageItemsAsync())
                {
                    if (item is StorageFile f && File.Exists(f.Path) && !_files.Contains(f.Path, StringComparer.OrdinalIgnoreCase)) { _files.Add(f.Path); }
                }
                return;
            }
            if (content.Contains(StandardDataFormats.Text))
            {
                var text = (await content.GetTextAsync()) ?? "";
                _text = text.Trim();
                return;
            }
            if (content.Contains(StandardDataFormats.Bitmap))
            {
                // The bitmap is handed to BrowserInbox.AddPicture as a stream with a fixed name;
                // when the result has a FilePath, that path is staged.
                var image = BrowserInbox.AddPicture(
                    (await (await content.GetBitmapAsync()).OpenReadAsync()).AsStreamForRead(),
                    "Clipboard picture.bmp");
                if (image.FilePath != null) { _files.Add(image.FilePath); }
            }
        }
        catch (Exception)
        {
            // Nothing readable this time.
        }
    }

    /// <summary>
    /// Every status message goes through this one InfoBar, so a new message replaces the last.
    /// </summary>
    private void Say(InfoBarSeverity severity, string text)
    {
        Result.Severity = severity;
        Result.Message = text;
        Result.IsOpen = true;
    }

    private async Task SendAsync(List<PhoneChoice> targets)
    {
        // Does nothing while another send runs or when there are no targets.
        if (_sending || targets.Count == 0) { return; }
        var message = _text;
        if (_files.Count == 0 && message.Length == 0)
        {
            Say(InfoBarSeverity.Warning, "Nothing to send. Copy a file, a picture or some text, or drop files here.");
            return;
        }
        // Text over 100,000 characters is refused before anything is sent.
        if (message.Length > 100000) { Say(InfoBarSeverity.Warning, "That message is too long."); return; }

        _sending = true;
        SetDevicesEnabled(false);
        Busy.Visibility = BusyText.Visibility = Visibility.Visible;
        Busy.IsIndeterminate = true;
        try
        {
            var sent = 0;
            var problems = new List<string>();

            // With files staged only the files are sent; staged text stays for a later send.
            if (_files.Count == 0)
            {
                // Text is quick to stage: a plain loop on the UI thread.
                foreach (var phone in targets) { _sendService.SendText(phone, message, null); sent++; }
                // Text is cleared after going to every target, and here `sent` counts one per
                // phone.
                _text = "";
            }
            else
            {
                // For files, `sent` counts files rather than phones, and a file counts only when
                // no phone reported a problem for it.
                var done = new List<string>();
                foreach (var path in _files.ToList())
                {
                    BusyText.Text = "Preparing " + Path.GetFileName(path) + "…";
                    foreach (var phone in targets)
                    {
                        // A file is staged on a worker, or the window freezes for the whole of a big video.
                        var staged = await Task.Run(() => Stage(path, phone));
                        // Stage returns null on success and a message otherwise; the first failing
                        // phone stops that file for the phones after it.
                        if (staged != null) { problems.Add(staged); break; }
                    }
                    // A file counts as done when no problem starts with its name and a colon, so
                    // this depends on the message format Stage returns.
                    if (problems.All(p => !p.StartsWith(Path.GetFileName(path) + ":"))) { done.Add(path); sent++; }
                }
                // "Sent" takes it off the list, so sending again is a deliberate act, not an accident.
                foreach (var path in done) { _files.Remove(path); }
            }

            Refresh();
            // Example: two targets read "Sent to 2 phones.".
            var where = targets.Count == 1 ? targets[0].Name : $"{targets.Count} phones";
            // With one target the hint follows its Connected, Listening and Online flags; with
            // several a general note is used.
            var reached = targets.Count == 1 && (targets[0].Connected || targets[0].Listening || targets[0].Online)
                ? "It should appear on the phone in a moment."
                : targets.Count == 1 ? "FileSync is not running on your phone. Open the app to receive the file."
                : "On phones where FileSync is not running, open the app to receive the file.";
            // Nothing wrong is success, a partial send is a warning listing the problems, and
            // nothing sent is an error.
            if (problems.Count == 0) { Say(InfoBarSeverity.Success, $"Sent to {where}. {reached}"); }
            else if (sent > 0) { Say(InfoBarSeverity.Warning, $"Sent {sent} to {where}, but not everything: {string.Join(" ", problems)}"); }
            else { Say(InfoBarSeverity.Error, string.Join(" ", problems)); }
        }
        catch (StoreLockedException)
        {
            // A locked store ends the send at whichever step threw and says how to unlock it.
            Say(InfoBarSeverity.Error, "WELVALIO-FileSync is locked until your phone provides the key. Open WELVALIO-FileSync on your phone and try again.");
        }
        finally
        {
            // Reset on every outcome, including a locked store.
            _sending = false;
            SetDevicesEnabled(true);
            Busy.Visibility = BusyText.Visibility = Visibility.Collapsed;
        }
    }

    private string Stage(string path, PhoneChoice phone)
    {
        // Runs on a worker thread through Task.Run; the three nulls are passed as they stand.
        return _sendService.Stage(path, phone, null, null, null);
    }

    /// <summary>The row in the received list behind a button in the flyout, by the id it was built with.</summary>
    private FromPhoneItem? ReceivedOf(object sender)
    {
        // Received rows are tagged "d" plus their id; any other tag, or one whose rest is not a
        // number, gives null. Example: "d42" finds the received item with id 42.
        if (sender is not FrameworkElement { Tag: string tag } || !tag.StartsWith('d') ||
            !long.TryParse(tag.AsSpan(1), out var id)) { return null; }
        // Looked up in the last read, so a row removed since then gives null.
        return _receivedItems.FirstOrDefault(i => i.Id == id);
    }

    private async Task Tell(string title, string text)
    {
        // Shown over this window's content, in the dialog theme.
        await new ContentDialog { RequestedTheme = AppTheme.Dialog, Title = title, Content = text, CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
    }

    /// <summary>The row in the computers list behind a button in the flyout, by the id it was built with.</summary>
    private NearbyHistoryItem? NearbyOf(object sender)
    {
        // Nearby rows use the "n" prefix, so a tag matches at most one of ReceivedOf and NearbyOf.
        if (sender is not FrameworkElement { Tag: string tag } || !tag.StartsWith('n') ||
            !long.TryParse(tag.AsSpan(1), out var id)) { return null; }
        return _nearbyItems.FirstOrDefault(i => i.Id == id);
    }

    // Everything Windows itself will run by double click, by extension.
    internal static readonly HashSet<string> Runnable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".bat", ".cmd", ".com", ".scr", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
        ".hta", ".lnk", ".reg", ".jar", ".dll", ".cpl", ".msc", ".appx", ".msix"
    };

    /// <summary>"Copy" on a copy of text: back to the clipboard, where it can be put into something else.</summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Only received rows can be copied; a null Text copies an empty string.
        var item = ReceivedOf(sender);
        if (item == null) { return; }
        var package = new DataPackage();
        package.SetText(item.Text ?? "");
        Clipboard.SetContent(package);
    }

    /// <summary>"Open" on a row: a link in the browser, a file with its app. A file Windows would run is not started from here.</summary>
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // A received link opens in the browser and stops there.
        var item = ReceivedOf(sender);
        if (item?.Kind == "link") { LinkToastWindow.OpenWebLink(item.Text); return; }
        // A nearby row opens its first file that still exists.
        var path = NearbyOf(sender)?.Paths.FirstOrDefault(File.Exists);
        // For a received row the path becomes its resolved drive path; if resolving throws
        // DriveException nothing opens.
        try { if (item != null) { path = _drive.Resolve(item.Path); } } catch (DriveException) { return; }
        if (path == null || !File.Exists(path)) { return; }
        // The extension is checked case-insensitively against Runnable; such files get a dialog
        // instead of being started.
        if (Runnable.Contains(Path.GetExtension(path))) { await Tell("Not opened", "This file can run a program, so it is not opened from here. Use Show in folder if you trust it."); return; }
        // Shell execute opens the file with its associated app; a Win32Exception from the start is
        // ignored.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { }
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        // Nearby rows are handled first and end here either way.
        var nearby = NearbyOf(sender);
        if (nearby != null)
        {
            var path = nearby.Paths.FirstOrDefault(File.Exists);
            // Opens Explorer with the file selected; the path is quoted so spaces survive.
            if (path != null) { try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { } }
            return;
        }
        var item = ReceivedOf(sender);
        if (item == null) { return; }
        try
        {
            var full = _drive.Resolve(item.Path);
            // When the file is gone but its folder remains, the folder opens instead; with
            // neither, nothing happens.
            if (File.Exists(full)) { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + full + "\"") { UseShellExecute = true }); }
            else if (Directory.Exists(Path.GetDirectoryName(full) ?? "")) { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Path.GetDirectoryName(full) + "\"") { UseShellExecute = true }); }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or DriveException) { }
    }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The tag's first letter picks the store, "d" received, "n" nearby history, anything else
        // the sent store, and the rest must parse as the id.
        if (sender is not FrameworkElement { Tag: string tag } || tag.Length < 2 ||
            !long.TryParse(tag.AsSpan(1), out var id)) { return; }
        try
        {
            if (tag[0] == 'd') { _received?.Remove(id); }
            else if (tag[0] == 'n') { Nearby?.History.Remove(id); }
            else { _store.Remove(id); }
        }
        catch (StoreLockedException)
        {
        }
        // Rereads the history even when the store was locked.
        RefreshHistory();
    }

    private async void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // With nothing listed, no dialog is shown.
        if (_receivedItems.Count + _sentItems.Count + _nearbyItems.Count == 0) { return; }
        var confirm = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            Title = "Clear the list?",
            Content = "This takes everything off the list, sent and received. Received files stay where they were saved.",
            PrimaryButtonText = "Clear all", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close, XamlRoot = Content.XamlRoot
        };
        // Only the primary button clears; Close is the default button, so Enter cancels.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) { return; }
        try
        {
            // Without a user filter the whole received store is cleared; with one, only the items
            // listed for that user are removed one by one.
            if (_onlyUser == null) { _received?.Clear(); }
            else { foreach (var item in _receivedItems) { _received?.Remove(item.Id); } }
            // Sent items are removed only as listed, which means the shown phones and the 200 most
            // recent.
            foreach (var item in _sentItems) { _store.Remove(item.Id); }
            // Nearby history is cleared entirely, whatever the user filter.
            Nearby?.History.Clear();
        }
        catch (StoreLockedException) { }
        // Rereads, so the list matches what the stores hold even after a clear stopped partway.
        RefreshHistory();
    }
}
