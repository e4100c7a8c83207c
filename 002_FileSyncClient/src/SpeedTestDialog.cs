using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FileSyncClient;

/// <summary>
/// Speed Test: a Fast.com-style view of the link between this PC and a
/// phone -- download and upload gauges, the latency sample, and a graph
/// of both phases.
/// </summary>
static class SpeedTestDialog
{
    // The line colors, shared by the gauges and the graph.
    private static readonly Windows.UI.Color Blue = Windows.UI.Color.FromArgb(255, 0, 120, 212);
    private static readonly Windows.UI.Color Green = Windows.UI.Color.FromArgb(255, 46, 160, 67);

    public static async Task ShowAsync(Microsoft.UI.Xaml.XamlRoot root, long phoneId, string phoneName)
    {
        var status = new TextBlock
        {
            FontSize = 14, TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        var download = new SpeedGauge("Download", Blue);
        var upload = new SpeedGauge("Upload", Green);
        var latency = new TextBlock
        {
            FontSize = 30, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var pill = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Spacing = 2, MinWidth = 90,
            Children =
            {
                new TextBlock { Text = "Latency", FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center },
                latency,
                new TextBlock { Text = "ms", FontSize = 12, Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Center }
            }
        };
        var graph = new SpeedGraph();

        var gauges = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { download, pill, upload }
        };
        var content = new StackPanel
        {
            Width = 580, Spacing = 8,
            Children =
            {
                status,
                gauges,
                new Viewbox { Stretch = Microsoft.UI.Xaml.Media.Stretch.None, Child = graph }
            }
        };
        // Run again starts disabled because a test is requested as soon as the dialog opens.
        var dialog = new ContentDialog
        {
            RequestedTheme = Services.AppTheme.Dialog, XamlRoot = root,
            Title = "Test Speed · " + phoneName,
            Content = content, PrimaryButtonText = "Run again",
            CloseButtonText = "Close", IsPrimaryButtonEnabled = false,
            // Wide enough for the gauges and the graph side by side.
            Resources = { ["ContentDialogMaxWidth"] = 680d }
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            args.Cancel = true;                 // keep the dialog open while it runs
            Services.SpeedTests.Request(phoneId);
        };

        void Sync()
        {
            var st = Services.SpeedTests.Get(phoneId);
            var samples = Services.SpeedTests.SamplesOf(phoneId);
            // Until the service knows this phone, nothing on screen is updated.
            if (st == null) return;
            // The latest sample of each phase: the reading at x = now.
            double nowDown = samples.LastOrDefault(x => x.Phase == "down")?.Mbps ?? 0;
            double nowUp = samples.LastOrDefault(x => x.Phase == "up")?.Mbps ?? 0;

            // Any phase not listed, Failed included, shows the service's message. A route other
            // than "Wi-Fi" is reported as the internet.
            status.Text = st.Phase switch
            {
                Services.SpeedTests.Phase.Waiting => "Waiting for the phone… keep WELVALIO-FileSync open on it.",
                Services.SpeedTests.Phase.Pinging => "Measuring latency…",
                Services.SpeedTests.Phase.Download => "Testing download…",
                Services.SpeedTests.Phase.Upload => "Testing upload…",
                Services.SpeedTests.Phase.Done => "Done" + (st.Route == null ? ""
                    : st.Route == "Wi-Fi" ? " · measured over Wi-Fi"
                    : " · measured over the internet"),
                _ => "Test failed: " + st.Message
            };
            // Until a positive latency arrives, the latency shows a dash.
            latency.Text = st.PingMs > 0 ? $"{st.PingMs:0}" : "–";
            // A finished phase shows its final number; the running one shows
            // its latest sample.
            download.Show(st.DownMbps > 0 ? st.DownMbps
                : st.Phase == Services.SpeedTests.Phase.Download ? nowDown : 0);
            upload.Show(st.UpMbps > 0 ? st.UpMbps
                : st.Phase == Services.SpeedTests.Phase.Upload ? nowUp : 0);
            graph.Draw(samples, Blue, Green);
            // Run again is enabled only once the test is over, so a new run cannot be requested
            // while one is running.
            dialog.IsPrimaryButtonEnabled = st.Phase is Services.SpeedTests.Phase.Done
                or Services.SpeedTests.Phase.Failed;
        }

        // First-open: run the test right away (Fast.com starts measuring the
        // moment you open it -- a screen of '--' you then have to tap past is
        // just friction). "Run again" re-runs it after the test finishes.
        Services.SpeedTests.Request(phoneId);
        // Sync right away, so the first frame shows the real state without waiting for the first
        // tick.
        Sync();
        // The needles step toward each sample on every tick; the readings
        // themselves refresh every sixth tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        int ticks = 0;
        // The needles step about 30 times a second. Sync runs on the first tick and then every
        // sixth one, about every 200 ms (6 × 33 ms).
        timer.Tick += (_, _) => { download.Step(); upload.Step(); if (ticks++ % 6 == 0) Sync(); };
        timer.Start();
        // The timer stops however the dialog closes, so Sync never runs against a closed dialog.
        try { await dialog.ShowAsync(); } finally { timer.Stop(); }
    }
}
