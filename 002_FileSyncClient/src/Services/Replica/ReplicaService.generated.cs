/*
 * Keeps this PC in step with the other PCs of its pair. TickAsync picks the peers of the opposite
 * role and calls SyncWithAsync for each one. SyncWithAsync opens a link using this device's
 * private key and reads the peer's info; on a copy, it also adopts the main PC's folders and
 * library. It then either stops early when the peer's fingerprint is unchanged or runs a full
 * ReplicaSync. Progress goes through Set, which feeds the activity feed and raises Changed, and
 * through ReportAsync, which only copies send to the website. _running stops passes from
 * overlapping, and SetPaused and Stop cancel the pass in flight through _cts.
 */
using System.Net.Http;

using FileSyncClient.Services.Faces;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services.Replica;

/// <summary>
/// Keeps this PC in step with the other PC of its duplicate pair. A copy pulls
/// from its main PC, takes over its library, and reports its progress to the
/// website; a main PC fetches back from its copies. A pass can be paused,
/// stopped, or asked for right away.
/// </summary>
public sealed class ReplicaService
{
    /// <summary>
    /// Once 30 minutes have passed since the last full pass, the next pass runs in full even if the
    /// peer's fingerprint has not changed.
    /// </summary>
    static readonly TimeSpan FullCheckEvery = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Unforced progress reports go out at most once every 15 seconds.
    /// </summary>
    static readonly TimeSpan ReportEvery = TimeSpan.FromSeconds(15);

    readonly AppSettings _settings;
    readonly ApiClient _api;
    readonly ReplicaState _state;
    readonly Func<PhotoStore?> _store;
    readonly Func<DriveStore?> _drive;
    readonly Func<object> _status;
    readonly Func<FaceStore?>? _faces;
    readonly Func<ShareStore?>? _shares;

    ReplicaProgress _progress = new("idle", 0, 0, "");
    /// <summary>
    /// Holds each peer's fingerprint from its last complete pass. It is dropped when a pass is
    /// incomplete or the held-links report fails, so the next tick runs in full.
    /// </summary>
    readonly Dictionary<long, string> _fingerprint = new();
    /// <summary>
    /// MinValue makes the first pass a full one.
    /// </summary>
    DateTime _lastFull = DateTime.MinValue;

    DateTime _lastReport = DateTime.MinValue;
    /// <summary>
    /// Both flags are written by the running pass and also by RunNow and SetPaused.
    /// </summary>
    volatile bool _running;
    volatile bool _runNow;
    CancellationTokenSource? _cts;
    string _who = "";
    /// <summary>
    /// Label for the activity feed entry; it is set for each peer just before a full sync.
    /// </summary>
    string _what = "Copying";

    public ReplicaService(AppSettings settings, ApiClient api, ReplicaState state,
        Func<PhotoStore?> store, Func<DriveStore?> drive, Func<object> status,
        Func<FaceStore?>? faces = null, Func<ShareStore?>? shares = null)
    {
        _settings = settings;
        _api = api;
        _state = state;
        _store = store;
        _drive = drive;
        _status = status;
        _faces = faces;
        _shares = shares;
    }

    public event Action? Changed;
    public ReplicaProgress Progress => _progress;
    public bool Running => _running;
    public bool Paused => _state.Paused;
    public DateTime? LastFinishedUtc => _state.LastFinishedUtc;

    void Set(ReplicaProgress p)
    {
        // For example, a copying state with Synced 40 and Total 100 shows "40 of 100 files". At
        // 100 of 100 the entry finishes as done.
        _progress = p;
        // Only a copy with something left is still in progress; anything else
        // ends the feed entry.
        if (p.State == "copying" && p.Synced < p.Total)
            ActivityFeed.Report("replica:self", _settings.DeviceName, _what,
                $"{p.Synced:N0} of {p.Total:N0} files", stopHint: "stopped");
        else
            ActivityFeed.Finish("replica:self",
                p.State == "problem" ? "problem" : p.State == "paused" ? "stopped" : "done",
                p.State == "idle" ? "Everything is copied" : p.Note);
        Changed?.Invoke();
    }

    /// <summary>Do not wait for the next pass.</summary>
    public void RunNow() => _runNow = true;

    public void SetPaused(bool paused)
    {
        _state.SetPaused(paused);
        // Cancelling makes the pass throw OperationCanceledException, which TickAsync swallows.
        if (paused) _cts?.Cancel();
        Set(paused
            ? new ReplicaProgress("paused", _progress.Synced, _progress.Total, "Paused.")
            : new ReplicaProgress("idle", _progress.Synced, _progress.Total, "Resuming…"));
        // Resuming asks for a full pass right away, which skips the fingerprint shortcut.
        if (!paused) _runNow = true;
    }

    public void Stop() => _cts?.Cancel();

    /// <summary>One pass with every peer of the other role: a copy syncs with
    /// its main PC, a main PC with its copies.</summary>
    public async Task TickAsync(bool isCopy, IReadOnlyList<ReplicaPeerInfo> peers)
    {
        // A tick that arrives while a pass is running returns at once.
        if (_running) return;
        if (_store() is null) return;

        // A copy targets peers with role "main" and a main PC targets "copy" peers. Peers without
        // a public key are skipped, because the link needs that key.
        var target = peers.Where(p => p.Role == (isCopy ? "main" : "copy")
                                      && !string.IsNullOrEmpty(p.PublicKey)).ToList();
        if (target.Count == 0) return;
        if (_state.Paused)
        {
            Set(new ReplicaProgress("paused", _progress.Synced, _progress.Total, "Paused."));
            return;
        }

        // _running is set only after every early return, and the finally block clears it. Clearing
        // _runNow there means a RunNow request is used up by this pass, even if the pass fails.
        _running = true;
        _cts = new CancellationTokenSource();
        try
        {
            foreach (var peer in target)
                await SyncWithAsync(peer, isCopy, _cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Error("duplicate", "Keeping the duplicate pair in step failed", ex);
            Set(new ReplicaProgress("problem", _progress.Synced, _progress.Total,
                "Something went wrong: " + ex.Message));
        }
        finally { _running = false; _runNow = false; }
    }

    async Task SyncWithAsync(ReplicaPeerInfo peer, bool isCopy, CancellationToken ct)
    {
        var photoStore = _store()!;
        using var key = System.Security.Cryptography.ECDsa.Create();
        key.ImportPkcs8PrivateKey(_settings.PrivateKeyBytes, out _);

        using HttpReplicaPeer? link = await HttpReplicaPeer.FindAsync(_settings.DeviceId, key, peer.PublicKey,
            peer.LanHosts ?? new List<string>(), LocalServer.Port, ct);
        if (link is null)
        {
            Set(new ReplicaProgress("problem", _progress.Synced, _progress.Total,
                $"{peer.Name} cannot be reached on this network. It is tried again every minute."));
            // The report is forced so the website sees the unreachable state at once.
            await ReportAsync(isCopy, force: true);
            return;
        }

        var info = await link.InfoAsync(ct);

        // A copy takes over the main PC's phone folders and folder owners.
        if (isCopy)
        {
            TrustedPhones.AdoptFolders(info.PhoneFolders);
            TrustedPhones.AdoptOwners(info.FolderOwners);
        }

        // A copy uses the library of its main PC.
        if (isCopy && info.LibraryId.Length > 0 && info.LibraryId != _settings.LibraryId)
        {
            AppLog.Info("duplicate", $"This PC now uses the library of {peer.Name} ({info.LibraryId})");
            _settings.LibraryId = info.LibraryId;
            _settings.Save();
        }

        // Nothing changed there and nothing is outstanding here: one look, done.
        if (_fingerprint.TryGetValue(peer.Id, out var known)
            && known == info.Fingerprint && !_runNow
            && DateTime.UtcNow - _lastFull < FullCheckEvery
            && _state.LastFinishedUtc is not null)
        {
            // Set runs only when the state is not already idle with a note, so repeated quick
            // passes do not keep raising Changed.
            if (_progress.State != "idle" || _progress.Note.Length == 0)
                Set(new ReplicaProgress("idle", _progress.Synced, _progress.Total, "Everything is copied."));
            await ReportAsync(isCopy, force: false);
            return;
        }

        _what = isCopy ? $"Copying from {peer.Name}" : $"Fetching back from {peer.Name}";
        var sync = new ReplicaSync(photoStore, _drive(), _state, _faces?.Invoke(), _shares?.Invoke());
        var result = await sync.RunAsync(link, isCopy,
            p => { Set(p); ReportAsync(isCopy, force: false); }, ct);

        // This is only reached when RunAsync returns, so a cancelled pass leaves the timer
        // unchanged.
        _lastFull = DateTime.UtcNow;
        // A copy tells the website which share links it holds; the fingerprint
        // is only kept when that worked too.
        var heldLinksReported = !isCopy || await TellWebsiteHeldLinksAsync();
        if (result.Complete && heldLinksReported)
            _fingerprint[peer.Id] = info.Fingerprint;
        else
            _fingerprint.Remove(peer.Id);

        if (result.Copied > 0 || result.Deleted > 0)
        {
            var direction = isCopy ? "Copied from" : "Fetched back from";
            AppLog.Info("duplicate", $"{direction} {peer.Name}: {result.Copied} file(s), {result.Deleted} removed, {result.Failed} failed");
        }
        await ReportAsync(isCopy, force: true);
    }

    async Task<bool> TellWebsiteHeldLinksAsync()
    {
        var shares = _shares?.Invoke();
        // With no share store there is nothing to report, and that counts as success.
        if (shares is null) return true;
        try
        {
            await _api.ShareAsync(new { action = "hold", share_ids = shares.ReplicatedIds() });
            return true;
        }
        catch (Exception ex) when (ex is ApiException or DeviceRemovedException or HttpRequestException)
        {
            return false;
        }
    }

    async Task ReportAsync(bool isCopy, bool force)
    {
        if (!isCopy) return;
        if (!force && DateTime.UtcNow - _lastReport < ReportEvery) return;
        // The timestamp is taken before the call, so a failed report still waits out the 15
        // seconds.
        _lastReport = DateTime.UtcNow;
        try
        {
            // ApiException and DeviceRemovedException are swallowed here. An HttpRequestException
            // is not caught, so it ends the pass as a problem.
            await _api.ReplicaAsync(new { action = "report", synced = _progress.Synced, total = _progress.Total, status = _status() });
        }
        catch (Exception ex) when (ex is ApiException or DeviceRemovedException) { }
    }
}
