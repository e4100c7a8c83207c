/*
 * View models here turn phone, nearby-device and transfer records into display strings, brushes
 * and visibilities for bindings. ActiveTransferVm is built once per running transfer, and each
 * Update rebuilds its text and flags and then raises PropertyChanged for them. SendProgressTracker
 * starts a one-shot timer on the UI dispatcher. If the send is still running when the timer fires,
 * the tracker opens a SendProgressWindow and feeds it figures. Worker calls to StartFile, Copied
 * and Securing queue Push on the UI thread, and Finish marks the tracker done and hands the result
 * to the window, whose own timer later closes it.
 */
using FileSyncClient.Services;
using FileSyncClient.Services.Nearby;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinRT;
using Windows.Storage.Pickers;
namespace FileSyncClient
{
    // One line in the phone list.
    public sealed class PhoneChoiceVm
    {
        private static readonly SolidColorBrush Green = new(Windows.UI.Color.FromArgb(255, 46, 160, 67));
        private static readonly SolidColorBrush Grey = new(Windows.UI.Color.FromArgb(255, 140, 140, 140));

        public PhoneChoiceVm(PhoneChoice phone, bool showOwner)
        {
            Phone = phone;
            Owner = phone.Owner;
            // Owner is read through Length, so it must not be null here; the owner line shows only
            // when the caller asks for it and the owner is non-empty.
            OwnerVisibility = showOwner && phone.Owner.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public PhoneChoice Phone { get; }
        public string Name => Phone.Name;
        public string Owner { get; }
        public Visibility OwnerVisibility { get; }

        /// <summary>
        /// Flags are checked in order Listening, Connected, Online. A listening phone adds its
        /// route only when it is also Connected with a non-null route, while a phone that is only
        /// Connected adds any non-null route.
        /// </summary>
        public string StatusText => Phone.Listening
            ? "Connected. It gets this at once." + (Phone.Connected && Phone.Route is not null ? " · " + Phone.Route : "")
            : Phone.Connected ? "Connected now" + (Phone.Route is null ? "" : " · " + Phone.Route)
            : Phone.Online ? "Online. It gets this within a minute."
            : "Not connected. It gets this when it connects.";

        /// <summary>
        /// Listening counts as Connected here, so only three words are ever shown.
        /// </summary>
        public string ShortStatus => Phone.Listening || Phone.Connected ? "Connected"
            : Phone.Online ? "Online" : "Offline";
        /// <summary>
        /// The dot and the status text share one rule: green for any of the three flags, grey
        /// otherwise.
        /// </summary>
        public Brush DotBrush => Phone.Listening || Phone.Connected || Phone.Online ? Green : Grey;
        public Brush StatusBrush => Phone.Listening || Phone.Connected || Phone.Online ? Green : Grey;
    }

    // One PC or phone near this one.
    public sealed class NearbyPeerVm
    {
        public NearbyPeerVm(NearbyPeer peer) => Peer = peer;

        public NearbyPeer Peer { get; }
        public string Name => Peer.Name;
        /// <summary>
        /// Any platform other than "windows", including empty or unknown values, is shown as an
        /// Android phone.
        /// </summary>
        public string Kind => Peer.Platform == "windows" ? "Windows PC" : "Android phone";
        public string Glyph => Peer.Platform == "windows" ? "\uE770" : "\uE8EA";
    }

    // One line in the Transfers log about a transfer that is still running.
    public sealed class ActiveTransferVm : System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly SolidColorBrush Blue = new(Windows.UI.Color.FromArgb(255, 0, 120, 212));
        private static readonly SolidColorBrush Green = new(Windows.UI.Color.FromArgb(255, 46, 160, 67));
        private static readonly SolidColorBrush Grey = new(Windows.UI.Color.FromArgb(255, 140, 140, 140));
        private static readonly SolidColorBrush Amber = new(Windows.UI.Color.FromArgb(255, 224, 138, 0));
        private static readonly SolidColorBrush AmberFill = new(Windows.UI.Color.FromArgb(70, 255, 193, 7));
        private static readonly SolidColorBrush NoFill = new(Windows.UI.Color.FromArgb(0, 0, 0, 0));

        public string Key { get; }
        public string Title { get; private set; } = "";
        public string DirGlyph { get; }
        public Brush DirBrush { get; }
        public string Subtitle { get; private set; } = "";
        public double Fraction { get; private set; }
        public bool Indeterminate { get; private set; }
        public bool Paused { get; private set; }
        public bool IsFast { get; private set; }
        private readonly bool _canFast;
        public Visibility FastVisibility => _canFast ? Visibility.Visible : Visibility.Collapsed;
        public Brush FastBackground => IsFast ? AmberFill : NoFill;
        public Brush FastForeground => IsFast ? Amber : Grey;
        public string FastTip => IsFast
            ? "Fast: the phone uses several connections. Click to use one."
            : "Go faster: ask the phone to use several connections (home Wi-Fi).";
        public Visibility PauseVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility ResumeVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility CancelVisibility { get; private set; } = Visibility.Collapsed;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));

        public ActiveTransferVm(TransferInfo t)
        {
            Key = t.Key;
            // The fast toggle is offered only for sends to a phone of at least 64 MiB (67,108,864
            // bytes). It is fixed here and Update never changes it.
            _canFast = t.Kind == TransferKind.ToPhone && t.Total >= 64 * 1024 * 1024;
            (DirGlyph, DirBrush) = t.Kind switch
            {
                TransferKind.FromPhone => ("\uE74B", (Brush)Blue),
                TransferKind.ToPhone => ("\uE74A", (Brush)Green),
                _ => ("\uE895", (Brush)Grey),
            };
            // Update fills the text and flags. PropertyChanged has no subscribers yet, so its
            // Changed calls have no effect here.
            Update(t);
        }

        // How long is left at the current speed; whole seconds once away.
        private static string LeftText(TimeSpan left) =>
            left.TotalSeconds < 60 ? $"{Math.Max(1, (int)left.TotalSeconds)} s left"
            : left.TotalMinutes < 60 ? $"about {(int)Math.Ceiling(left.TotalMinutes)} min left"
            : $"{(int)left.TotalHours} h {left.Minutes} min left";

        /// <summary>
        /// Rebuilds every shown value from a fresh TransferInfo snapshot. It is the only place the
        /// mutable properties change, so the list row follows the service only as often as this is
        /// called.
        /// </summary>
        public void Update(TransferInfo t)
        {
            bool known = t.Total > 0;
            // Done is clamped to Total when Total is known, so the percentage never passes 100.
            // For example, Done 120 with Total 100 shows 100 of 100 and 100%. With no known Total,
            // Done is shown as it is.
            long shown = Math.Min(t.Done, t.Total > 0 ? t.Total : t.Done);
            // The percentage is truncated rather than rounded: 999 of 1000 bytes shows 99%.
            string progress = known
                ? $"{PhoneTransfersWindow.Size(shown)} of {PhoneTransfersWindow.Size(t.Total)} · {(int)(100d * shown / t.Total)}%"
                : PhoneTransfersWindow.Size(shown);
            // Speed and time left appear only while no stage is named. Time left also needs a
            // known Total not yet reached: for example, 300 MB left at 10 MB/s gives 30 s and "30
            // s left".
            if (t.BytesPerSecond > 0 && t.Stage.Length == 0)
            {
                progress += " · " + PhoneTransfersWindow.Size((long)t.BytesPerSecond) + "/s";
                if (known && t.Total > shown)
                    progress += " · " + LeftText(TimeSpan.FromSeconds((t.Total - shown) / t.BytesPerSecond));
            }

            Title = t.Name;
            // The default arm covers Preparing and any other kind. ToPhone adds the connection
            // count only when more than one connection is in use.
            Subtitle = t.Kind switch
            {
                TransferKind.FromPhone => "From " + t.Phone + " · " + progress,
                TransferKind.ToPhone => "To " + t.Phone + " · " + progress
                    + (t.Connections > 1 ? $" · {t.Connections} connections" : ""),
                // During the preparation stage there is no byte count and a
                // different file each time, so name the stage rather than a
                // figure that would jump around.
                _ => t.Stage.Length > 0
                    ? $"Getting it ready for {t.Phone} · {t.Stage}…"
                    : "Getting it ready for " + t.Phone + " · " + progress,
            };
            // Only "pc" reads as "here"; any other value, empty included, reads as "on the phone".
            string where = t.StateBy == "pc" ? "here" : "on the phone";
            // A pending command outranks the state. A row in State "paused" with Command "resume"
            // shows "Resuming…" rather than "Paused here".
            string suffix = t.Command switch
            {
                "pause" => "Pausing…",
                "cancel" => "Cancelling…",
                "resume" => "Resuming…",
                _ => t.State switch
                {
                    "paused" => "Paused " + where,
                    "cancelled" => "Cancelled " + where,
                    "stopped" => "Stopped, waiting for the phone to carry on",
                    _ => "",
                },
            };
            if (suffix.Length > 0) Subtitle += " · " + suffix;

            // "stopped" counts as paused too, so it gets Resume and a still bar.
            bool paused = t.State is "paused" or "stopped";
            Paused = paused;
            bool preparing = t.Kind == TransferKind.Preparing;
            // Any non-empty State, "paused" included, counts as ended for the Pause button, so
            // Pause is hidden while paused.
            bool ended = t.State.Length > 0;
            // Preparing rows get no buttons. Pause needs no pending command, Resume hides once a
            // resume is sent, and Cancel stays visible while paused but hides once cancelled or a
            // cancel is sent.
            PauseVisibility = !preparing && !ended && t.Command.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            ResumeVisibility = !preparing && paused && t.Command != "resume"
                ? Visibility.Visible : Visibility.Collapsed;
            CancelVisibility = !preparing && t.State != "cancelled" && t.Command != "cancel"
                ? Visibility.Visible : Visibility.Collapsed;
            // The bar spins when the size is unknown or a stage is being named, but never while
            // paused.
            Indeterminate = (!known || t.Stage.Length > 0) && !Paused;
            Fraction = known ? (double)shown / t.Total : 0;
            // Wanted, the requested connection count, wins when set. Otherwise the count is
            // inferred from Connections: Connections 3 with no Wanted gives 2, which is fast,
            // while Wanted 1 with Connections 3 is not fast.
            IsFast = (t.Wanted ?? (t.Connections > 1 ? 2 : 1)) > 1;
            // Fast colours and tip derive from IsFast and so are raised with it. Key, the
            // direction values and FastVisibility are fixed at construction and are not raised.
            foreach (var p in new[] { "Title", "Subtitle", "Fraction", "Indeterminate", "Paused",
                    "PauseVisibility", "ResumeVisibility", "CancelVisibility", "IsFast",
                    "FastBackground", "FastForeground", "FastTip" })
                Changed(p);
        }
    }

    // One line in the Transfers log: a link sent to the phone, text or a
    // file received from it, or carried between people's PCs.
    public sealed class TransferVm
    {
        private static readonly SolidColorBrush Blue = new(Windows.UI.Color.FromArgb(255, 0, 120, 212));
        private static readonly SolidColorBrush Green = new(Windows.UI.Color.FromArgb(255, 46, 160, 67));
        /// <summary>
        /// Only the nearby-device constructor sets this; the other rows fall back on the direction
        /// text.
        /// </summary>
        private string? _tip;
        public string Key { get; }
        public DateTime WhenUtc { get; }
        public bool FromPhone { get; }
        public string DirGlyph => FromPhone ? "\uE74B" : "\uE74A";
        public Brush DirBrush => FromPhone ? Blue : Green;
        public string DirTip => _tip ?? (FromPhone ? "Received from a phone" : "Sent to a phone");
        public string Glyph { get; }
        public string Title { get; }
        public string Detail { get; }
        public string Subtitle { get; }
        public Visibility DetailVisibility => Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OpenVisibility { get; }
        public Visibility CopyVisibility { get; }
        public Visibility FolderVisibility { get; }

        /// <summary>
        /// Any kind other than "link" or "file" gets the text glyph.
        /// </summary>
        private static string Glyphs(string kind) => kind switch
        {
            "link" => "🔗",
            "file" => "📄",
            _ => "📝",
        };

        /// <summary>
        /// Times within today show the clock time only, yesterday adds the word "Yesterday", and
        /// older times add day and month. All use the current culture and local time.
        /// </summary>
        private static string When(DateTime utc)
        {
            var local = utc.ToLocalTime();
            if (local.Date == DateTime.Today) return local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
            if (local.Date == DateTime.Today.AddDays(-1)) return "Yesterday " + local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
            return local.ToString("d MMM, t", System.Globalization.CultureInfo.CurrentCulture);
        }

        public TransferVm(FileSyncClient.Services.FromPhone.FromPhoneItem item)
        {
            // The "d", "n" and "u" prefixes keep ids from three sources apart in one list. Id 5
            // from the phone becomes "d5", never equal to a sent item's "u5".
            Key = "d" + item.Id;
            FromPhone = true;
            WhenUtc = item.ReceivedUtc;
            Glyph = Glyphs(item.Kind);
            Title = item.Kind switch
            {
                "link" => !string.IsNullOrWhiteSpace(item.Title) ? item.Title! : item.Host!,
                "file" => item.Name ?? "File",
                _ => !string.IsNullOrWhiteSpace(item.Title) ? item.Title! : "Text",
            };
            // Only links and text carry a body, so DetailVisibility collapses for files.
            Detail = item.Kind is "link" or "text" ? (item.Text ?? "") : "";
            Subtitle = "From " + item.From + "  ·  " + When(item.ReceivedUtc)
                + (item.Kind == "file" ? "  ·  " + PhoneTransfersWindow.Size(item.Size) : "");
            // Links get Open and Copy, files get Open and Folder, and text gets Copy only.
            OpenVisibility = item.Kind is "link" or "file" ? Visibility.Visible : Visibility.Collapsed;
            CopyVisibility = item.Kind is "link" or "text" ? Visibility.Visible : Visibility.Collapsed;
            FolderVisibility = item.Kind == "file" ? Visibility.Visible : Visibility.Collapsed;
        }

        public TransferVm(FileSyncClient.Services.Nearby.NearbyHistoryItem item)
        {
            Key = "n" + item.Id;
            FromPhone = item.Incoming;
            _tip = item.Incoming ? "Received from another person's device" : "Sent to another person's device";
            WhenUtc = item.WhenUtc;
            Glyph = "📄";
            Title = item.Title;
            Detail = "";
            // Open and Folder appear only for a received, unfailed item with at least one path
            // still on disk. This is checked once, when the row is built, so a later deletion is
            // not reflected.
            bool canOpen = item.Incoming && !item.Failed && item.Paths.Any(System.IO.File.Exists);
            // Size is left out when it is zero. A failed item ends with its note, or "Not sent"
            // when there is none.
            Subtitle = $"{(item.Incoming ? "From" : "To")} {item.Device}  ·  {When(item.WhenUtc)}"
                + (item.Size > 0 ? "  ·  " + PhoneTransfersWindow.Size(item.Size) : "")
                + (item.Failed ? "  ·  " + (item.Note ?? "Not sent") : item.Incoming ? "  ·  Received" : "  ·  Accepted and delivered");
            OpenVisibility = canOpen ? Visibility.Visible : Visibility.Collapsed;
            CopyVisibility = Visibility.Collapsed;
            FolderVisibility = canOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        public TransferVm(FileSyncClient.Services.ToPhone.ToPhoneItem item)
        {
            Key = "u" + item.Id;
            FromPhone = false;
            WhenUtc = item.CreatedUtc;
            Glyph = Glyphs(item.Kind);
            Title = item.Label;
            Detail = "";
            // The trusted-phones record for the device id gives the current name; the name stored
            // with the item is used when Info returns null.
            string phone = TrustedPhones.Info(item.DeviceId)?.Device ?? item.PhoneName;
            Subtitle = "To " + phone + "  ·  " + When(item.CreatedUtc)
                + (item.Kind == "file" ? "  ·  " + PhoneTransfersWindow.Size(item.Size) : "")
                + "  ·  " + item.StateText;
            // Sent items have no actions.
            OpenVisibility = CopyVisibility = FolderVisibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The live "Sending to …" window. The tracker below opens it only when
    /// a send is not done at once.
    /// </summary>
    public sealed partial class SendProgressWindow : Window
    {
        private const int Width = 420;
        private const int Height = 196;
        private readonly Action _seeAll;
        private readonly DispatcherQueueTimer _closeTimer;

        internal SendProgressWindow(string phoneName, Action seeAll, string? header = null)
        {
            _seeAll = seeAll;
            InitializeComponent();
            AppTheme.Register(this);
            Title = "WELVALIO-FileSync";
            // Any error loading the icon is swallowed, so the window still opens without it.
            try
            {
                if (System.IO.File.Exists(AppTheme.IconPath))
                    AppIcon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(AppTheme.IconPath));
            }
            catch (Exception) { }
            // A caller may give its own header in place of "Sending to …".
            HeaderText.Text = header ?? "Sending to " + phoneName;
            // One-shot close timer: Finish starts it and Hide stops it.
            _closeTimer = DispatcherQueue.CreateTimer();
            _closeTimer.IsRepeating = false;
            _closeTimer.Tick += (_, _) => Hide();
            ToastChrome.Show(this, Root, Width, Height, margin: 16);
        }

        /// <summary>
        /// A negative fraction means unknown and makes the bar spin, leaving its last value alone.
        /// Values above 1 are clamped; the tracker passes -1 while encrypting or when the total is
        /// zero.
        /// </summary>
        internal void Set(string file, double fraction, string status)
        {
            FileText.Text = file;
            Bar.IsIndeterminate = fraction < 0;
            if (fraction >= 0) Bar.Value = Math.Min(1, fraction);
            StatusText.Text = status;
        }

        /// <summary>
        /// The row closes itself after 12 s while waiting, 4 s after success and 30 s after a
        /// failure. The failure time is longest, so the message can be read.
        /// </summary>
        internal void Finish(bool ok, string message, string? header = null)
        {
            // While waiting, the bar keeps running; it turns to a number only
            // once something has really happened.
            bool waiting = ok && header != null && header.StartsWith("Waiting", StringComparison.Ordinal);
            HeaderText.Text = header ?? (ok ? "Ready for your phone" : "Could not send");
            Bar.IsIndeterminate = waiting;
            if (!waiting) Bar.Value = ok ? 1 : 0;
            Bar.ShowError = !ok;
            FileText.Text = "";
            StatusText.Text = message;
            _closeTimer.Interval = TimeSpan.FromSeconds(ok ? (waiting ? 12 : 4) : 30);
            _closeTimer.Start();
        }

        /// <summary>
        /// Stopping the timer first keeps a pending tick from calling Close again after a manual
        /// close. Any exception from Close is swallowed.
        /// </summary>
        internal void Hide()
        {
            _closeTimer.Stop();
            try { Close(); } catch (Exception) { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Hide();

        /// <summary>
        /// The callback runs before the window closes.
        /// </summary>
        private void SeeAll_Click(object sender, RoutedEventArgs e)
        {
            _seeAll();
            Hide();
        }
    }

    /// <summary>
    /// Watches a send from when it starts and turns the progress figures from
    /// the worker into the window above. A send that finishes within the
    /// short wait never sees a window.
    /// </summary>
    public sealed class SendProgressTracker
    {
        /// <summary>
        /// Sends finishing within 1.2 s never open a window.
        /// </summary>
        private static readonly TimeSpan ShowAfter = TimeSpan.FromSeconds(1.2);

        private readonly DispatcherQueue _ui;
        private readonly string _phone;
        private readonly long _totalBytes;
        private readonly int _fileCount;
        private readonly Action _seeAll;
        private readonly DispatcherQueueTimer _delay;
        private SendProgressWindow? _window;
        /// <summary>
        /// Push and the timer tick read this on the UI queue, and it is volatile so a Finish from
        /// another thread is seen.
        /// </summary>
        private volatile bool _finished;

        // The last figures from the worker, kept so that the bar can keep
        // moving while one large file is copied.
        private int _index;
        /// <summary>
        /// Bytes of all files before the current one. With files of 10 MB and 20 MB, the second
        /// StartFile adds 10 MB here.
        /// </summary>
        private long _before;
        private long _inFile;
        private long _fileSize;
        private bool _securing;
        /// <summary>
        /// Gates Copied so that at most about four pushes a second reach the UI queue.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _sinceUpdate = System.Diagnostics.Stopwatch.StartNew();
        private string _file = "";

        // How fast the copying is going, measured over spans of at least half
        // a second and smoothed so that the figure does not leap around from
        // update to update.
        private DateTime _sampledAt = DateTime.UtcNow;
        /// <summary>
        /// Total bytes at the last rate sample; the gap to the next sample gives the measured
        /// speed.
        /// </summary>
        private long _sampledBytes;
        private double _rate;

        public SendProgressTracker(DispatcherQueue ui, string phoneName, int fileCount, long totalBytes, Action seeAll, bool immediate = false)
        {
            _ui = ui;
            _phone = phoneName;
            _fileCount = fileCount;
            _totalBytes = totalBytes;
            _seeAll = seeAll;
            _delay = ui.CreateTimer();
            // With immediate, the window opens after 50 ms instead of the usual wait.
            _delay.Interval = immediate ? TimeSpan.FromMilliseconds(50) : ShowAfter;
            _delay.IsRepeating = false;
            _delay.Tick += (_, _) =>
            {
                // A send with nothing to move (only pending items) never needs
                // a window at all.
                if (_finished || _fileCount == 0) return;
                // The timer belongs to the UI queue, so the window is created on the UI thread.
                _window = new SendProgressWindow(_phone, _seeAll);
                // Shows the figures gathered so far instead of an empty window.
                Push();
            };
            _delay.Start();
        }

        public void StartFile(string name, long size)
        {
            // The lock keeps Push from reading a mix of old and new file fields.
            lock (this)
            {
                // The first file adds nothing. Each later file adds the previous file's full
                // declared size, whatever Copied last reported for it.
                if (_index > 0) _before += _fileSize;
                _index++;
                _file = name;
                _fileSize = size;
                _inFile = 0;
                _securing = false;
            }
            _ui.TryEnqueue(Push);
        }

        public void Copied(long bytes)
        {
            // A running byte count for the current file, written without the lock; Push adds it to
            // the bytes before it.
            _inFile = bytes;
            // A large file reports thousands of times, and redrawing the
            // window for each one kept the UI busy. Sample a few times a second.
            if (_sinceUpdate.ElapsedMilliseconds < 250) return;
            _sinceUpdate.Restart();
            _ui.TryEnqueue(Push);
        }

        public void Securing()
        {
            // Stays set until the next StartFile clears it.
            _securing = true;
            _ui.TryEnqueue(Push);
        }

        private void Push()
        {
            // Pushes already queued when the window is missing or the send has finished do
            // nothing.
            if (_window == null || _finished) return;
            long done;
            string file;
            int index;
            bool securing;
            lock (this)
            {
                done = _before + _inFile;
                file = _file;
                index = _index;
                securing = _securing;
            }
            // The file-number prefix appears only for sends of more than one file.
            string prefix = _fileCount > 1 ? $"File {index} of {_fileCount}: " : "";
            if (securing)
            {
                // The long final step, with no further per-file count; a bar
                // stuck on 100 % would look hung.
                _window.Set(prefix + file, -1, "Encrypting…");
                return;
            }
            // A total of zero gives -1, which makes the bar spin, and the percentage then reads 0.
            double fraction = _totalBytes > 0 ? (double)done / _totalBytes : -1;
            var now = DateTime.UtcNow;
            double span = (now - _sampledAt).TotalSeconds;
            // The rate is resampled only when at least half a second has passed since the last
            // sample, then smoothed 70/30. For example, 50 MB/s followed by a measured 20 MB/s
            // gives 0.7×50 + 0.3×20 = 41 MB/s.
            if (span >= 0.5)
            {
                // Clamped at zero, so a falling byte count cannot make the speed negative.
                double measured = Math.Max(0, done - _sampledBytes) / span;
                _rate = _rate <= 0 ? measured : 0.7 * _rate + 0.3 * measured;
                _sampledBytes = done;
                _sampledAt = now;
            }
            string rate = "";
            if (_rate > 0)
            {
                rate = " · " + Gb((long)_rate) + "/s";
                if (_totalBytes > done)
                {
                    // Same bands as the Transfers row: under a minute in whole seconds (at least
                    // 1), under an hour in minutes rounded up, then hours and minutes.
                    var left = TimeSpan.FromSeconds((_totalBytes - done) / _rate);
                    rate += left.TotalSeconds < 60
                        ? $" · {Math.Max(1, (int)left.TotalSeconds)} s left"
                        : left.TotalMinutes < 60
                            ? $" · about {(int)Math.Ceiling(left.TotalMinutes)} min left"
                            : $" · {(int)left.TotalHours} h {left.Minutes} min left";
                }
            }
            _window.Set(prefix + file, fraction,
                $"Getting it ready · {Gb(done)} of {Gb(_totalBytes)} · {(int)(Math.Max(0, fraction) * 100)}%{rate}");
        }

        /// <returns>True when a window was open and shows the result.</returns>
        public bool Finish(bool ok, string message, string? header = null)
        {
            // The flag is set first so that a timer tick or queued Push still running becomes a
            // no-op. False tells the caller no window showed the result.
            _finished = true;
            _delay.Stop();
            if (_window == null) return false;
            _window.Finish(ok, message, header);
            return true;
        }

        /// <summary>
        /// Below 1 GiB the size shows as whole MB, otherwise as GB with one decimal. 524,288,000
        /// bytes gives "500 MB", and 1,610,612,736 gives "1.5 GB".
        /// </summary>
        private static string Gb(long bytes) => bytes < 1073741824L
            ? $"{bytes / 1048576.0:0} MB"
            : $"{bytes / 1073741824.0:0.0} GB";
    }
}
