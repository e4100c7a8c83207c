/*
 * Builds a diagnostics window in code from five key/value cards and one history card, and keeps a
 * map from each row key to the TextBlock that shows its value. Refresh reads the shared
 * NetBenchmark and NetStats state and writes text into those blocks. It runs once at construction,
 * every second on a dispatcher timer, and whenever NetBenchmark raises Changed. Measure starts a
 * benchmark on a worker thread, and Copy walks the card tree to put a plain-text report on the
 * clipboard. Live transfer rates come from byte totals remembered between Refresh calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI.Xaml.Controls;
using FileSyncClient.Services;

namespace FileSyncClient;

/// <summary>Shows what the app can see of this PC's network, what it costs to ask the website, and lets the
/// measurement be run again on request.</summary>
public sealed partial class NetworkDiagnosticsWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Called at click time rather than at construction, so a measurement uses whatever website
    /// address is current then.
    /// </summary>
    readonly System.Func<string> _websiteUrl;
    readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _live;
    /// <summary>
    /// Filled by Section and read by Set. Keys must be unique across all sections, because a
    /// repeated key would replace the earlier row's TextBlock and leave that row stuck on its dash.
    /// </summary>
    readonly Dictionary<string, TextBlock> _values = new();
    StackPanel? _history;
    /// <summary>
    /// Timestamps of the history list as last drawn; the history card is rebuilt only when the
    /// current list yields a different string.
    /// </summary>
    string _historySignature = "";
    /// <summary>
    /// Byte totals and time at the previous Refresh, the baseline for the per-second rates. Because
    /// the totals start at 0, the first rate shown spreads every byte since start over the seconds
    /// since this window was created.
    /// </summary>
    long _lastPhone, _lastShare;
    System.DateTime _lastAt = System.DateTime.UtcNow;

    public NetworkDiagnosticsWindow(System.Func<string> websiteUrl)
    {
        _websiteUrl = websiteUrl;
        InitializeComponent();
        FileSyncClient.Services.AppTheme.Register(this);
        Title = "Network diagnostics";
        // Window DPI over the 96 of 100% scaling, never below 1. For example, 144 DPI gives 1.5
        // and a 1080×1350 window.
        var scale = System.Math.Max(1, GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0);
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(720 * scale), (int)(900 * scale)));

        // The order of these calls fixes the order of cards in Body, and Copy reports them in that
        // same order.
        Section("This network", "Measured when WELVALIO-FileSync starts and whenever the network changes. \"Direct connections\" decides whether people who open a shared link (and phones away from home) can reach this PC without help.",
            ("connection", "Connected with"), ("direct", "Direct connections"), ("ipv6", "IPv6 address"), ("website", "Website answers in"), ("measured", "Measured"));
        Section("Asking the website", "WELVALIO-FileSync asks the website now and then whether a phone or a visitor wants to connect. A visitor waits at most one of these intervals.",
            ("mode", "Rhythm"), ("last", "Last answer"), ("next", "Next question"), ("count", "Questions since start"), ("failed", "Failed questions"));
        Section("Connected right now", "\"Ready for the CGNAT fallback\" counts a phone that could fall back to carrying its requests through the website (api/rtc.php) if WebRTC does not open directly - most will never actually need to; see Settings > Connection.",
            ("phones", "Phones over the internet"), ("visitors", "People on shared links"), ("served", "Served since start"), ("turned", "Could not connect"), ("fallback", "Ready for the CGNAT fallback"));
        Section("Data moved since WELVALIO-FileSync started", null,
            ("phoneout", "Phones: sent"), ("phonein", "Phones: received"), ("shareout", "Shared links: sent"), ("sharein", "Shared links: received"));
        Section("Relays", "Volunteer computers running WELVALIO-FileSync Relay can tell this PC at once when somebody wants it (Settings > Connection > Use relays). Off unless you turn it on.",
            ("ruse", "Use relays"), ("rheld", "Relays given to this PC"), ("ralive", "Connected now"));

        // Built by hand instead of through Section because its lines are rebuilt wholesale rather
        // than keyed. Copy picks them up through its nested-StackPanel branch.
        var historyCard = NewCard();
        var historyPanel = new StackPanel { Spacing = 6 };
        historyPanel.Children.Add(new TextBlock { Text = "Earlier measurements", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"] });
        _history = new StackPanel { Spacing = 2 };
        historyPanel.Children.Add(_history);
        historyCard.Child = historyPanel;
        Body.Children.Add(historyCard);

        // Fills every row at once instead of leaving dashes until the first timer tick.
        Refresh();
        // The event is reached through the type, so it outlives this window. Removing the handler
        // on Closed stops a closed window from being refreshed and kept alive. The Closed lambda
        // reads _live only when it runs, after the field has been assigned below.
        NetBenchmark.Changed += OnBenchmarkChanged;
        Closed += (_, _) => { _live.Stop(); NetBenchmark.Changed -= OnBenchmarkChanged; };
        _live = DispatcherQueue.CreateTimer();
        _live.Interval = System.TimeSpan.FromSeconds(1);
        _live.Tick += (_, _) => Refresh();
        _live.Start();
    }

    /// <summary>
    /// Refresh touches controls, so it is posted to this window's dispatcher whichever thread
    /// raised the event.
    /// </summary>
    void OnBenchmarkChanged() => DispatcherQueue.TryEnqueue(Refresh);

    static Microsoft.UI.Xaml.Controls.Border NewCard() => new()
    {
        Padding = new Microsoft.UI.Xaml.Thickness(16), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
        BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
        Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
        BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
    };

    /// <summary>
    /// Each row adds its label TextBlock and then its value TextBlock to the grid. Copy depends on
    /// that pairing order. Values start as a dash until Refresh sets them.
    /// </summary>
    void Section(string title, string? note, params (string key, string label)[] rows)
    {
        var card = NewCard();
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = title, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"] });
        if (note != null) panel.Children.Add(new TextBlock { Text = note, Opacity = 0.7, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, FontSize = 12 });
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 16, RowSpacing = 4, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(210) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
            var name = new TextBlock { Text = rows[i].label, Opacity = 0.7 };
            var value = new TextBlock { Text = "–", IsTextSelectionEnabled = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
            Microsoft.UI.Xaml.Controls.Grid.SetRow(name, i); Microsoft.UI.Xaml.Controls.Grid.SetRow(value, i);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(value, 1);
            grid.Children.Add(name); grid.Children.Add(value);
            _values[rows[i].key] = value;
        }
        panel.Children.Add(grid);
        card.Child = panel;
        Body.Children.Add(card);
    }

    /// <summary>
    /// Compares against local time, so callers must pass local times. For example, 45 s gives "45
    /// seconds ago" and 600 s gives "10 minutes ago". At 5400 s (90 minutes) it switches to hours,
    /// so 7200 s gives "2 hours ago". A time in the future counts as "just now".
    /// </summary>
    static string Ago(System.DateTime at)
    {
        var seconds = (System.DateTime.Now - at).TotalSeconds;
        return seconds < 5 ? "just now"
            : seconds < 90 ? $"{seconds:0} seconds ago"
            : seconds < 5400 ? $"{seconds / 60:0} minutes ago"
            : $"{seconds / 3600:0.#} hours ago";
    }

    /// <summary>
    /// A null or unrecognised value falls to the discard case.
    /// </summary>
    static string NatText(string nat) => nat switch
    {
        "open" => "Allowed (the network lets people connect straight to this PC)",
        "symmetric" => "Often blocked (this network gives every destination its own port)",
        "blocked" => "Blocked (no answer from the test servers)",
        _ => "Could not be told",
    };

    /// <summary>
    /// Skips unknown keys and writes only when the text differs, so the one-second refresh does not
    /// reassign unchanged text.
    /// </summary>
    void Set(string key, string text)
    {
        if (_values.TryGetValue(key, out var tb) && tb.Text != text) tb.Text = text;
    }

    /// <summary>
    /// Each section below reads its own source and falls back to dashes when that source is null,
    /// so any mix of missing state still renders.
    /// </summary>
    void Refresh()
    {
        var latest = NetBenchmark.Latest;
        // While a run is active the button stays disabled; the next Refresh after Running clears
        // turns it back on.
        MeasureButton.IsEnabled = !NetBenchmark.Running;
        // The branches below avoid overwriting this with a time while a run is still in progress.
        if (NetBenchmark.Running) Set("measured", "Measuring…");
        if (latest == null)
        {
            Set("connection", "Not measured yet"); Set("direct", "–"); Set("ipv6", "–"); Set("website", "–");
            if (!NetBenchmark.Running) Set("measured", "Not yet (press Measure now)");
        }
        else
        {
            Set("connection", latest.Network);
            Set("direct", NatText(latest.Nat));
            Set("ipv6", latest.Ipv6 ? "Yes" : "No");
            // Three cases. A median exists (say 42 ms with 5 of 5 answered): full summary. No
            // median but some answer: only the first request got through. Otherwise: no answer at
            // all.
            Set("website", latest.MedianMs is { } m ? $"{m:0} ms typically (first request {latest.FirstMs:0} ms), {latest.Ok} of {latest.Tried} requests answered"
                : latest.Ok > 0 ? $"First request {latest.FirstMs:0} ms; the rest did not answer"
                : "No answer from the website");
            if (!NetBenchmark.Running) Set("measured", $"{Ago(latest.At)} ({latest.Reason})");
        }

        var host = NetStats.Host;
        if (host == null)
        {
            Set("mode", "Not running (remote access is off or nobody is signed in)");
            Set("last", "–"); Set("next", "–"); Set("count", "–"); Set("failed", "–");
        }
        else
        {
            Set("mode", host.Active
                ? host.InQuickRhythm ? $"Quick: every {host.PollInterval.TotalSeconds:0} seconds (a phone, a visitor or a new link was here recently)" : $"Slow: every {host.IdlePollInterval.TotalSeconds:0} seconds"
                : "Paused (remote access is switched off)");
            Set("last", host.LastPollAt is { } p ? $"{Ago(p)}, took {host.LastPollMs:0} ms" : "No answer yet");
            var wait = (host.NextPollAt - System.DateTime.Now).TotalSeconds;
            // A default NextPollAt means nothing is scheduled yet; a time already past shows "now"
            // rather than a negative count.
            Set("next", host.NextPollAt == default ? "–" : wait > 0 ? $"in {wait:0} seconds" : "now");
            Set("count", host.Polls.ToString("N0"));
            Set("failed", host.PollFailures == 0 ? "None" : $"{host.PollFailures:N0}" + (host.LastPollError != null ? " (last: " + host.LastPollError + ")" : ""));
        }
        Set("phones", host == null ? "–" : host.ConnectedPeers.ToString());
        Set("fallback", host == null ? "–" : host.FallbackKeysHeld.ToString());
        // VisitorsNow is a delegate that may be unset, which shows a dash.
        Set("visitors", NetStats.VisitorsNow?.Invoke().ToString() ?? "–");
        Set("served", NetStats.VisitorsTotal.ToString("N0"));
        // The guard avoids dividing by zero. For example, 3 failures out of 60 visitors reads "3
        // (5% of those who tried)".
        Set("turned", NetStats.VisitorsFailed.ToString("N0") + (NetStats.VisitorsTotal > 0 && NetStats.VisitorsFailed > 0
            ? $" ({100.0 * NetStats.VisitorsFailed / NetStats.VisitorsTotal:0}% of those who tried)" : ""));

        var now = System.DateTime.UtcNow;
        // A Changed-triggered Refresh can land just after a timer tick. The 0.2 s floor keeps a
        // tiny interval from inflating the rate: 10 KB after 0.05 s is averaged over 0.2 s.
        var seconds = System.Math.Max(0.2, (now - _lastAt).TotalSeconds);
        var phoneTotal = NetStats.PhoneOut + NetStats.PhoneIn;
        var shareTotal = NetStats.ShareOut + NetStats.ShareIn;
        var phoneRate = (phoneTotal - _lastPhone) / seconds;
        var shareRate = (shareTotal - _lastShare) / seconds;
        // The baseline moves on every call, whatever triggered it, so each rate covers only the
        // span since the previous Refresh.
        _lastPhone = phoneTotal; _lastShare = shareTotal; _lastAt = now;
        Set("phoneout", NetStats.Bytes(NetStats.PhoneOut));
        Set("phonein", NetStats.Bytes(NetStats.PhoneIn) + "      now: " + NetStats.Rate(phoneRate));
        Set("shareout", NetStats.Bytes(NetStats.ShareOut));
        Set("sharein", NetStats.Bytes(NetStats.ShareIn) + "      now: " + NetStats.Rate(shareRate));

        var relays = NetStats.Relays;
        Set("ruse", host == null ? "–" : host.UsingRelays ? "On" : "Off");
        Set("rheld", relays == null ? "–" : relays.Count.ToString());
        Set("ralive", relays == null ? "–" : relays.Alive.ToString());

        var history = NetBenchmark.History;
        // A new or removed measurement changes the joined ticks and forces a redraw; otherwise the
        // panel is left untouched. Only the first 12 entries are ever listed.
        var signature = string.Join("|", history.Select(h => h.At.Ticks));
        if (_history != null && signature != _historySignature)
        {
            _historySignature = signature;
            _history.Children.Clear();
            if (history.Count == 0) _history.Children.Add(new TextBlock { Text = "None yet.", Opacity = 0.7 });
            foreach (var h in history.Take(12))
                _history.Children.Add(new TextBlock
                {
                    Text = $"{h.At:d MMM HH:mm}   {h.Network}   direct: {h.Nat}   IPv6: {(h.Ipv6 ? "yes" : "no")}   website: {(h.MedianMs is { } m ? m.ToString("0") + " ms" : "no answer")}   ({h.Reason})",
                    FontSize = 12, IsTextSelectionEnabled = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                });
        }
    }

    void Measure_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Read on the UI thread before handing off. The button is disabled at once instead of
        // waiting for Refresh to see Running.
        var url = _websiteUrl();
        MeasureButton.IsEnabled = false;
        System.Threading.Tasks.Task.Run(() => NetBenchmark.RunAsync(url, "asked for in this window"));
    }

    void Copy_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        sb.AppendLine("WELVALIO-FileSync network diagnostics, " + System.DateTime.Now.ToString("d MMM yyyy HH:mm"));
        // In each card the first child, if it is a styled non-empty TextBlock, is the heading.
        // Section notes have no style and sit in no grid or nested panel, so they are left out of
        // the report.
        foreach (var card in Body.Children.OfType<Microsoft.UI.Xaml.Controls.Border>())
        {
            if (card.Child is not StackPanel panel) continue;
            foreach (var child in panel.Children)
            {
                if (child is TextBlock heading && heading.Style != null && heading.Text.Length > 0 && child == panel.Children[0])
                {
                    sb.AppendLine().AppendLine(heading.Text);
                    continue;
                }
                if (child is Microsoft.UI.Xaml.Controls.Grid grid)
                    for (var i = 0; i + 1 < grid.Children.Count; i += 2)
                        sb.AppendLine("  " + ((TextBlock)grid.Children[i]).Text + ": " + ((TextBlock)grid.Children[i + 1]).Text);
                else if (child is StackPanel nested)
                    foreach (var tb in nested.Children.OfType<TextBlock>()) sb.AppendLine("  " + tb.Text);
            }
        }
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(sb.ToString());
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }

    /// <summary>
    /// Returns the DPI of the monitor the window is on, used above to scale the initial size.
    /// </summary>
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint hwnd);
}
