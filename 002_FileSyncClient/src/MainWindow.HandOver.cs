/*
 * Three flows of the main window are handled here: handing the main-PC role to a duplicate,
 * pairing a phone over this PC's hotspot, and showing a QR link code a phone scans to sign in. The
 * hand-over reads the copy's row from the cached _replica JSON and checks it locally. It then asks
 * the API to swap and only afterwards rewrites the local role settings. The hotspot dialog polls
 * the client list every two seconds with a dispatcher timer until a phone claims its place, then
 * stops the hotspot and shows the outcome. The link code uses a generation counter so only the
 * latest request may fill the QR controls or keep its secret; superseded secrets are cancelled
 * through the API.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using FileSyncClient.Services;
using Microsoft.UI.Windowing;
using QRCoder;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RowGrid = Microsoft.UI.Xaml.Controls.Grid;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    private async Task HandOverAsync(long copyId)
    {
        // Scans the cached replica JSON for the copy's row. With duplicate ids the last match
        // wins, and a missing or non-array "copies" leaves row null.
        JsonElement? row = null;
        if (_replica is { } r && r.TryGetProperty("copies", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var c in cs.EnumerateArray())
                if (c.GetProperty("id").GetInt64() == copyId) row = c;
        // No matching row means nothing to hand over, so the call ends silently with no message.
        if (row is not { } copy) return;

        // This fallback name is used in every message below when the JSON name is null.
        var name = copy.GetProperty("name").GetString() ?? "the duplicate";

        // Safety net. The host's own check is the real one; this just saves a pointless
        // round trip when the duplicate is offline or visibly behind.
        if (!RecentlySeen(copy.TryGetProperty("last_seen_at", out var seen) ? seen.GetString() : null))
        {
            ShowDuplicatesWarning(name + " is off. It has to be on to take over. Switch it on, or open DRL-FileSync on " + name
                + " and choose “Make this the main PC” there.");
            return;
        }
        // A null percentage skips this check entirely. Math.Floor keeps the shown figure below 100
        // while copying: 99.7 shows as 99%, where "0" formatting alone would round it to 100%.
        if (DuplicateStatus.CopyPercent(copy) is { } pct && pct < 100)
        {
            ShowDuplicatesWarning(name + " is still copying (" + Math.Floor(pct).ToString("0") + "%). Wait until it says up to date, "
                + "or open DRL-FileSync on " + name + " and choose “Make this the main PC” there: it finishes the copy first.");
            return;
        }

        // Declining the confirmation returns before any request is sent.
        if (!await ConfirmAsync("Make " + name + " the main PC?",
            name + " will become the main PC and this PC (" + _settings.DeviceName + ") will become its duplicate server. "
            + "Your phones will back up to " + name + " from now on.\n\n" + NotMoved, "Make it the main PC"))
            return;
        // If the swap request throws, the exception leaves the method before the local role below
        // is written, so the settings still describe a main PC.
        await _api.ReplicaAsync(new { action = "swap", copy_id = copyId });
        AppLog.Info("duplicate", "Handed the main PC's place over to " + name);

        // Entirely local, so it cannot wait for the other PC to be reachable.
        _settings.PcRole = "copy"; _settings.CopyOfId = copyId; _settings.CopyOfName = name;
        // Records the user signed in when the role was set; Save persists all four values
        // together.
        _settings.PcRoleUserId = _settings.UserId; _settings.Save();
        _switchNote = "This PC is now a duplicate server of " + name + ", the new main PC.";
        // The refresh is awaited, so ApplyRoleToHome runs after it completes and with the new
        // settings already saved.
        await RefreshAsync();
        ApplyRoleToHome();
    }

    // Its own small dialog, with the QR code the phone scans to join the hotspot.
    private async void PhoneHotspotPickAsync()
    {
        // The QR box, the success panel and the address line start collapsed. They are revealed
        // later by the tick handler or by HotspotInvitation, which receives them.
        var status = new TextBlock { Text = "Switching on the hotspot…", TextWrapping = TextWrapping.Wrap };
        var progress = new ProgressRing { IsActive = true, Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Center };
        var image = new Image { Width = 220, Height = 220 };
        var qrBox = new Border { Background = new SolidColorBrush(Colors.White), Padding = new Thickness(10), CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Center, Child = image, Visibility = Visibility.Collapsed };
        var done = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed, Children =
        {
            new FontIcon { Glyph = "\uE73E", FontSize = 56, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 184, 92)), HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = "This phone connected successfully", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }
        } };
        var names = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Visibility = Visibility.Collapsed };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Connect phone via hotspot",
            Content = new StackPanel { Spacing = 12, Width = 340, Children =
            {
                new TextBlock { Text = "In the DRL-FileSync app on the phone, open Windows clients, choose “Add Windows client” and scan this code. The phone joins this PC's hotspot and finds this PC on it.", TextWrapping = TextWrapping.Wrap, Opacity = 0.8, FontSize = 12 },
                progress, qrBox, names, done, status,
                new TextBlock { Text = "The hotspot uses its own name and password, kept by Windows, so the phone can join it again later without scanning. It switches off when DRL-FileSync closes.", TextWrapping = TextWrapping.Wrap, Opacity = 0.6, FontSize = 11 }
            } },
            CloseButtonText = "Close", PrimaryButtonText = "Turn off hotspot", RequestedTheme = AppTheme.Dialog
        };

        // Started only from StartHotspot. It is stopped on a claim or when the dialog closes,
        // whichever comes first.
        var clients = DispatcherQueue.CreateTimer();
        clients.Interval = TimeSpan.FromSeconds(2);
        clients.Tick += async (_, _) =>
        {
            List<(string Ip, List<string> Addresses, bool AlreadyAuthorized)> fresh;
            // A failed query is skipped; the next tick asks again.
            try { fresh = await _api.HotspotClientsAsync(); }
            catch (Exception ex) { AppLog.Warn("hotspot", "Could not list the hotspot's clients: " + ex.Message); return; }
            // hostedCount counts clients whose IP is inside the hotspot subnet. addrs gathers each
            // distinct in-subnet address across all clients, so an address listed twice is kept
            // once.
            var hostedCount = fresh.Count(c => c.Ip.StartsWith(FileSyncEndpoints.HotspotSubnet, StringComparison.Ordinal));
            var addrs = fresh
                .SelectMany(c => c.Addresses)
                .Where(a => a.StartsWith(FileSyncEndpoints.HotspotSubnet, StringComparison.Ordinal))
                .Distinct()
                .ToList();

            // A claim is two or more hotspot clients, or any client not yet authorized. For
            // example, one authorized client gives hostedCount 1 and no claim, so polling
            // continues; a second client or an unauthorized one ends it, provided addrs is not
            // empty.
            var claimed = hostedCount >= 2 || fresh.Any(c => !c.AlreadyAuthorized);
            if (claimed && addrs.Count > 0)
            {
                // Stopping the timer first keeps later ticks from repeating this branch; the
                // hotspot is then shut and the phone-hotspot state cleared.
                clients.Stop();
                await _hotspot.StopAsync();
                _hotspotForPhone = false;
                _duplicateEchoAddress = null;

                qrBox.Visibility = Visibility.Collapsed;
                done.Visibility = Visibility.Visible;
                // Read before _duplicateBase is reassigned at the end of this branch. A base
                // containing this PC's web port counts as the fallback and selects one of the
                // other messages.
                var wasFallback = _duplicateBase?.Contains($":{_settings.WebPort}", StringComparison.Ordinal) == true;
                // Message order: a recorded non-fallback base, then no replica data, then a
                // replica marked stale (named, or "back-up" without a name), otherwise the back-up
                // carries on.
                status.Text = !wasFallback && _duplicateBase != null
                    ? "The phone connected. Its address on the hotspot is recorded, and DRL-FileSync will find it at " + _duplicateBase + " from now on."
                    : _replica is not { } r ? "The phone connected. Start DRL-FileSync on it to finish joining."
                    : r.TryGetProperty("stale", out var stale) && stale.GetBoolean()
                        ? "Do not continue here: the phone's "
                            + (r.TryGetProperty("name", out var n) ? n.GetString() : "back-up") + " has not connected for a while. Make it the main PC instead."
                        : "The phone has joined. Its back-up will carry on.";
                status.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 184, 92));
                // Not awaited, so the join QR below is built while the refresh runs.
                _ = RefreshAsync();

                var joinQrGenerator = new QRCodeGenerator();
                // Points at the first in-subnet address with this PC's web port and /join, at ECC
                // level M and 20 pixels per module.
                var joinQr = joinQrGenerator.CreateQrCode($"http://{addrs[0]}:{_settings.WebPort}/join", QRCodeGenerator.ECCLevel.M);
                var joinPng = new PngByteQRCode(joinQr).GetGraphic(20);
                var joinPngStream = new System.IO.MemoryStream(joinPng);
                var joinBitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await joinBitmap.SetSourceAsync(joinPngStream.AsRandomAccessStream());
                image.Source = joinBitmap;
                // May become null when DuplicateBase is null; otherwise any trailing slash is
                // removed.
                _duplicateBase = DuplicateBase?.TrimEnd('/');
                return;
            }

            // With no claim yet, a lone authorized in-subnet client becomes the echo address, or
            // null when addrs is empty.
            if (hostedCount < 2 && fresh.All(c => c.AlreadyAuthorized))
                _duplicateEchoAddress = addrs.FirstOrDefault();

            // Refreshes only once an in-subnet address has appeared.
            if (addrs.Count > 0)
                await RefreshAsync();

            // Until an address appears the line repeats the starting message. Afterwards it joins
            // the addresses with "and" and adds either the waiting note or the echo note, never
            // both.
            names.Text = addrs.Count > 0
                ? "This PC is on its hotspot at " + string.Join(" and ", addrs) + "."
                  + (_duplicateEchoAddress != null ? "" : " Waiting for the phone…")
                  + (_duplicateEchoAddress == null ? "" : " " + _duplicateEchoAddress + " is on the hotspot but has not claimed its place yet; this PC keeps its own address until it does.")
                : "Switching on the hotspot…";
        };

        // Local async void, so it runs synchronously up to its first await and the dialog below is
        // shown without waiting for it to finish.
        async void StartHotspot()
        {
            // pick is false when the replica or its "stable" flag is absent.
            var pick = NeedsHotspotPick(_duplicateEchoAddress, _replica is { } replica
                && replica.TryGetProperty("stable", out var stableBit) && stableBit.GetBoolean());
            // Without a pick, HotspotInvitation starts the hotspot and fills in the dialog: the
            // network, its code, or why it did not start. With a pick, the client list is shown
            // first and the start result follows afterwards.
            if (!pick) await new HotspotInvitation(this, dialog, progress, status, image, qrBox, names, clients).StartHotspotAsync();
            // Timer and client list start in both paths. With a pick, the hotspot is started only
            // afterwards and its result text replaces the status, empty when TryStartAsync returns
            // null.
            clients!.Start();
            _ = ShowHotspotClientListAsync(_duplicateEchoAddress, names,
                titleFor: addr => ClientTitle(addr, pick));
            if (pick) status.Text = (await _hotspot.TryStartAsync() ?? "")!;
        }
        StartHotspot();

        // Closing the dialog always stops polling; only the primary button stops the hotspot, so
        // Close leaves it running.
        var choice = await dialog.ShowAsync();
        clients.Stop();
        if (choice == ContentDialogResult.Primary)
            await _hotspot.StopAsync();
    }

    /// <summary>
    /// One-button dialog; the task completes once the user dismisses it.
    /// </summary>
    private async Task InfoDialogAsync(string title, string text)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK", RequestedTheme = AppTheme.Dialog
        };
        await dialog.ShowAsync();
    }

    private async Task NewLinkCodeAsync()
    {
        // Each call takes a new generation number. An earlier call resuming after an await sees
        // the mismatch and cancels its own secret instead of touching the QR controls.
        var gen = ++_linkGeneration;
        _linkTimer.Stop();
        // The previous secret is cleared before its cancel is sent, and the cancel is not awaited,
        // so the UI resets at once.
        var old = _linkSecret; _linkSecret = null;
        if (old != null) _ = _api.LinkCancelAsync(old);
        LinkQrImage.Source = null;
        LinkQrFrame.Background = (Brush)Application.Current.Resources["ControlFillColorSecondaryBrush"];
        LinkQrOff.Visibility = Visibility.Collapsed;
        LinkQrRefresh.Visibility = Visibility.Collapsed;

        // With no server chosen the busy ring stops and the method returns before any API call.
        var server = ChosenServer();
        if (server == null) { LinkQrBusy.IsActive = false; LinkQrStatus.Text = "Enter the local server address to get a code."; return; }
        LinkQrBusy.IsActive = true; LinkQrStatus.Text = "Getting a code…";
        try
        {
            // The address typed is the one the phone should be handed.
            _settings.ApiBaseUrl = server;
            // The typed server is stored in the settings before this request; the third returned
            // value is discarded.
            var (qr, secret, _) = await _api.LinkStartAsync(_addingProfile);
            if (gen != _linkGeneration) { _ = _api.LinkCancelAsync(secret); return; }

            // The phone gets the address as well as the code: a phone has no built-in way
            // of knowing this PC's LAN address, so the code alone could not have been used.
            var phoneQr = JsonSerializer.Serialize(new { v = 1, api = server, link = qr });
            // The payload carries v set to 1, the server as api and the link code; it is encoded
            // at ECC level M and 12 pixels per module.
            using var qrGen = new QRCodeGenerator();
            using var data = qrGen.CreateQrCode(phoneQr, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(12);
            var mem = new InMemoryRandomAccessStream();
            await mem.WriteAsync(png.AsBuffer());
            // The write leaves the position at the end, so the stream is rewound before
            // SetSourceAsync reads it.
            mem.Seek(0);
            var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            await bmp.SetSourceAsync(mem);
            // Checked again because decoding is another await during which a newer call may have
            // started.
            if (gen != _linkGeneration) { _ = _api.LinkCancelAsync(secret); return; }
            LinkQrImage.Source = bmp;
            // The white frame replaces the placeholder fill behind the finished code.
            LinkQrFrame.Background = new SolidColorBrush(Colors.White);
            // Stored only once the code is shown, so a superseded call never leaves its secret in
            // _linkSecret.
            _linkSecret = secret;
            LinkQrBusy.IsActive = false; LinkQrStatus.Text = "Waiting for your phone…";
            _linkTimer.Start();
        }
        catch (ApiException ex)
        {
            // A failure from a superseded call is dropped. Only ApiException is caught here; other
            // exceptions reach the caller.
            if (gen != _linkGeneration) return;
            LinkQrBusy.IsActive = false;
            LinkQrOff.Visibility = Visibility.Visible;
            LinkQrStatus.Text = "No code right now: " + ex.Message + " You can still sign in with email.";
            LinkQrRefresh.Visibility = Visibility.Visible;
        }
    }
}
