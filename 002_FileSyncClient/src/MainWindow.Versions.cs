using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using FileSyncClient.Services;
using FileSyncClient.Services.Replica;
using FileSyncClient.Services.Scan;
using FileSyncClient.Services.Transfer;
using FileSyncClient.Services.Versions;
using FileSyncClient.Services.Watching;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Pickers;
using QRCoder;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Path = System.IO.Path;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace FileSyncClient;

/// <summary>
/// Versions
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Order matters: refresh and re-check first, then pick an installer, confirm, push to each
    /// backup server in turn, and update this PC last. Returning before the confirmation changes
    /// nothing.
    /// </summary>
    private async void UpdateAll_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingAll || _checkingUpdates) return;
        UpdateAllBar.IsOpen = false;
        await RefreshAsync();
        await CheckUpdatesAsync();

        // Only a definite true stops here; any other answer goes on to look for an update.
        if (EverythingCurrent() == true)
        {
            var copies = CopyVersions().Count;
            // With copies = 2 the text reads "This PC and 2 duplicate servers run FileSync …";
            // with copies = 0 the server part is left out.
            SayUpdateAll(
                $"Everything is up to date. This PC{(copies > 0 ? $" and {copies} duplicate server{(copies == 1 ? "" : "s")}" : "")} run FileSync {_latestVersion}.",
                InfoBarSeverity.Success);
            return;
        }

        // the copies are other servers of the same account; a server that belongs to
        // someone else is none of this PC's business
        var peers = BackupServers();
        // With duplicate servers that cannot be reached yet, nothing is updated, not even this PC.
        // Without any duplicates, an empty list goes on to update this PC alone.
        if (peers.Count == 0 && HasDuplicateServers())
        {
            SayUpdateAll("No backup server is reachable through your account yet. Try again in a minute.",
                InfoBarSeverity.Informational);
            return;
        }

        string? installer = AppUpdate.FindInstaller();
        // an installer is published on the website; always check there, otherwise a copy
        // that pins a version with a local path would never see a newer build and would
        // file-pick forever
        if (!(_api.IsOffline?.Invoke() ?? false))
        {
            SayUpdateAll("Looking for the newest version on the website…");
            (string Path, Version Version)? latest = await AppUpdate.FetchLatestAsync(_settings.ApiBaseUrl,
                progress => DispatcherQueue.TryEnqueue(() =>
                    SayUpdateAll($"Looking for the newest version on the website… {progress}%")));
            // The website build replaces the local installer only when strictly newer; a local
            // file whose version cannot be read counts as 0.0, so any fetched version wins.
            if (latest is { } found && (installer is null ||
                                        found.Version > (AppUpdate.VersionOf(installer) ?? new Version(0, 0))))
                installer = found.Path;
            // Closes the progress text left by the fetch.
            UpdateAllBar.IsOpen = false;
        }

        if (installer is null)
        {
            // a file from a disk is the last resort; never publish it to the other copies
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.Downloads };
            picker.FileTypeFilter.Add(".exe");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            installer = (await picker.PickSingleFileAsync())?.Path;
            // A cancelled picker ends the whole run without a message.
            if (installer is null) return;
        }

        var offered = AppUpdate.VersionOf(installer);
        if (offered == null || !AppUpdate.LooksLikeInstaller(installer))
        {
            SayUpdateAll("That file is not a DRL-FileSync installer.", InfoBarSeverity.Warning);
            return;
        }

        // An installer older than this PC goes ahead only when every copy reports a version at
        // least as new as this PC. A copy with an unknown version blocks it.
        if (offered < AppUpdate.Current)
        {
            // refusing here beats the copy refusing one by one: "nothing is current" used to put
            // a copy pinned to the real build into a pick-a-file loop with nothing to pick
            if (CopyVersions().Any(c => c.Version == null || c.Version < AppUpdate.Current))
            {
                SayUpdateAll(
                    $"This PC runs {AppUpdate.Current}, which is newer than the newest installer that is available ({offered}). " +
                    "The newest version has to be published to the website first, or choose its installer file.",
                    InfoBarSeverity.Warning);
                return;
            }
        }

        // what the terminology's matching refusals say, worded for this question
        string? cannotMove = AppUpdate.CannotUpdate();
        // Equal versions mean this PC is not reinstalled, and the confirmation leaves out the
        // restart sentence.
        bool updateThisPc = offered > AppUpdate.Current;
        // never the raw hosts list entry, it still begins with the Base64 device id
        string names = string.Join(", ", peers.Select(s => s.Name));
        string? question = peers.Count == 0
            ? $"Version {offered} will be installed on this PC. DRL-FileSync restarts by itself; your files and settings are kept."
            : $"Version {offered} will be sent to {peers.Count} backup server{(peers.Count == 1 ? "" : "s")} ({names}). " +
              "Each one that is older closes and restarts by itself; its files and settings are kept." +
              (updateThisPc && cannotMove == null ? "\n\nThen this PC is updated too and restarts." : "");
        if (!await ConfirmAsync(peers.Count == 0 ? "Update" : "Update all", question,
                peers.Count == 0 ? "Update" : "Update all")) return;

        _updatingAll = true;
        ShowUpdateAllButton();
        var log = new List<string>();
        var failed = false;
        try
        {
            // One key signs for every server, and it is disposed once the loop and this PC's step
            // are over.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(_settings.PrivateKeyBytes, out _);
            // the bundle has to be SHA-256 hashed before it is sent, and this PC can be the
            // newest installed app in the cluster; on the UI thread that reads as a hang. The
            // hash sent is the bundle's, and the bundle is the file sent.
            string bundle = await Task.Run(() => UpdateBundle.Build(installer, offered.ToString()));
            string sha256 = await Task.Run(() => AppUpdate.HashOf(bundle));
            foreach (var server in peers)
            {
                SayUpdateAll($"Updating {server.Name}…");
                string card = $"update:{server.Name}";
                ActivityFeed.Report(card, server.Name, $"Updating DRL-FileSync to {offered}");
                try
                {
                    // The local network is tried first; null means no LAN host answered, so the
                    // internet route follows.
                    using var local = await HttpReplicaPeer.FindAsync(_settings.DeviceId, ecdsa,
                        server.PublicKey, server.LanHosts ?? new List<string>(), LocalServer.Port, default);
                    // most servers sit in another network: get there the way a replica would
                    PcRtcLink? net = null;
                    HttpReplicaPeer? stream = null;
                    try
                    {
                        if (local == null)
                        {
                            SayUpdateAll($"{server.Name} is not on this network. Connecting over the internet…");
                            ActivityFeed.Report(card, server.Name, "Connecting over the internet");
                            net = await PcRtcLink.ConnectAsync(
                                body => SignalingCall($"api/cloud/servers/{server.Id}/invite", body),
                                _settings.DeviceId, ecdsa, server.Id, server.PublicKey,
                                timeout: TimeSpan.FromSeconds(100), log: _ => { });
                            if (net == null)
                            {
                                // the reason has to be findable: "does not answer" is the one
                                // text that says nothing about what to do
                                log.Add($"{server.Name}: could not connect, on this network or over the internet. Is it " +
                                        "on, with DRL-FileSync running and “Reach this PC away from home” switched on there? " +
                                        "A DRL-FileSync older than 1.0.0.491 on that PC cannot accept the internet route: " +
                                        "update it once on that PC itself. (Some networks also block direct links.)");
                                failed = true;
                                ActivityFeed.Finish(card, "problem", "Not reachable");
                                // continue still runs the finally below, which disposes whatever
                                // was opened.
                                continue;
                            }

                            stream = HttpReplicaPeer.OverLink(net.Handler, _settings.DeviceId, ecdsa);
                        }

                        // Exactly one of the two is set here: the LAN peer, or the peer over the
                        // internet link.
                        HttpReplicaPeer peer = local ?? stream!;
                        AppUpdateInfo info = await peer.AppInfoAsync(default);
                        if (!info.CanUpdate)
                        {
                            // "this replica has no sync folders" is the wrong thing to say about
                            // a PC that was refused before we asked it anything
                            log.Add($"{server.Name}: cannot be updated this way. {info.Reason}");
                            failed = true;
                            ActivityFeed.Finish(card, "problem", info.Reason);
                            continue;
                        }

                        // A version that does not parse is not taken as current, so the push goes
                        // ahead.
                        if (Version.TryParse(info.Version, out var already) && already >= offered)
                        {
                            log.Add($"{server.Name}: already up to date ({info.Version}).");
                            ActivityFeed.Finish(card, "done", $"Already on {info.Version}");
                            continue;
                        }

                        // a long upload looks the same as a dead one; the card carries how far it got
                        long lastShown = -1;
                        string reply = await peer.PushUpdateAsync(bundle, sha256, default,
                            (sent, total) =>
                            {
                                // Progress is posted only when the whole percent grows, so the UI
                                // gets at most 101 updates per server.
                                long percent = sent * 100 / total;
                                if (percent <= lastShown) return;
                                lastShown = percent;
                                long n = sent, d = total;
                                DispatcherQueue.TryEnqueue(() =>
                                {
                                    SayUpdateAll($"Updating {server.Name}… {n * 100 / d}%");
                                    ActivityFeed.Report(card, server.Name,
                                        $"Uploading the update, {Format.Bytes(n)} of {Format.Bytes(d)}", "", null,
                                        "stopped");
                                });
                            });
                        log.Add($"{server.Name}: {reply}");
                        AppLog.Info("update", $"Sent {offered} to {server.Name}: {reply}");
                        ActivityFeed.Finish(card, "done", reply);
                    }
                    finally
                    {
                        stream?.Dispose();
                        net?.Dispose();
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException
                                               or System.Text.Json.JsonException or ApiException or TimeoutException)
                {
                    log.Add($"{server.Name}: {ex.Message}");
                    failed = true;
                    ActivityFeed.Finish(card, "problem", ex.Message);
                    AppLog.Warn("update", $"Updating {server.Name} failed: {ex.Message}");
                }
            }

            // The latest known version only ever rises; a run with an older installer leaves it as
            // it is.
            if (offered > (_latestVersion ?? new Version(0, 0)))
            {
                _latestVersion = offered;
                _settings.LatestFileSyncVersion = offered.ToString();
                _settings.Save();
            }

            // this PC last, and only when it is the outdated one: it restarts as soon as Setup starts
            if (updateThisPc)
            {
                if (cannotMove != null)
                {
                    log.Add($"This PC: not updated. {cannotMove}");
                    failed = true;
                }
                else
                {
                    log.Add("This PC: updating now, DRL-FileSync restarts.");
                    // this restarts every sync and network of the PC: over and done, so no Stop
                    ActivityFeed.Report("update:self", _settings.DeviceName,
                        $"Updating DRL-FileSync to {offered}", "", null, "stopped");
                    ActivityFeed.Finish("update:self", "done", "Restarting to finish");
                    // The report is shown before Setup starts, and the pause gives it time to be
                    // read before the restart.
                    SayUpdateAll(string.Join("\n", log), failed ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
                    await Task.Delay(1500);
                    if (!AppUpdate.InstallHere(installer))
                    {
                        // Overwrites the "updating now" line added just above, which is still the
                        // last entry.
                        log[^1] = "This PC: Setup could not be started.";
                        failed = true;
                        ActivityFeed.Report("update:self", _settings.DeviceName,
                            $"Updating DRL-FileSync to {offered}", "", null, "stopped");
                        ActivityFeed.Finish("update:self", "problem", "Setup could not be started");
                    }
                }
            }
            else
            {
                log.Add($"This PC: already on {AppUpdate.Current}.");
            }
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException)
        {
            log.Add(ex.Message);
            failed = true;
        }
        finally
        {
            // Cleared even after a failure, so the button becomes usable again.
            _updatingAll = false;
            ShowUpdateAllButton();
        }

        SayUpdateAll(string.Join("\n", log), failed ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
        // the whole status after the copies have restarted, not seconds after the push
        _ = Task.Delay(TimeSpan.FromSeconds(90)).ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
            _ = RefreshAsync()));
    }

    private static readonly HttpClient SignalingHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// One call to the website's signalling for a link to another PC: the body goes as JSON to
    /// <c>{ApiBaseUrl}/{path}</c>, signed in as this PC, and the answer's JSON comes back. A
    /// refusal throws ApiException with the website's message, as ApiClient's calls do.
    /// </summary>
    private async Task<System.Text.Json.JsonElement> SignalingCall(string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_settings.ApiBaseUrl.TrimEnd('/')}/{path}")
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _settings.Token);
        using var response = await SignalingHttp.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        System.Text.Json.JsonElement data;
        try { data = System.Text.Json.JsonDocument.Parse(text).RootElement.Clone(); }
        catch (System.Text.Json.JsonException)
        {
            throw new ApiException($"The server sent an unexpected reply (HTTP {(int)response.StatusCode}).");
        }
        if (!response.IsSuccessStatusCode)
            throw new ApiException(data.TryGetProperty("error", out var err) ? err.GetString() ?? "Request failed." : "Request failed.");
        return data;
    }
}
