using System.IO;
using System.Net;

namespace FileSyncClient.Services.Nearby;

/// <summary>
/// Owns the identity, lists, discovery, server and history; disposing stops the network parts and
/// releases discovery and identity.
/// </summary>
public sealed class NearbyService : IAsyncDisposable
{
    public NearbyIdentity Identity { get; }
    public NearbyLists Lists { get; }
    public NearbyDiscovery Discovery { get; }
    public NearbyServer Server { get; }
    public NearbyHistory History { get; }
    private readonly NearbySender _sender;
    private bool _started;

    public NearbyService(string dataDir, Func<NearbyOptions> options, INearbyPrompt prompt,
        int discoveryPort = 47801, int transferPort = 47802,
        IEnumerable<IPEndPoint>? seeds = null, NearbyIdentity? identity = null,
        string platform = "windows", TimeSpan? promptTimeout = null, Func<DateTime>? serverClock = null)
    {
        Identity = identity ?? NearbyIdentity.LoadOrCreate(dataDir);
        Lists = new NearbyLists(dataDir);
        History = new NearbyHistory(dataDir);
        Discovery = new NearbyDiscovery(Identity, options, discoveryPort, transferPort, platform, seeds);
        Server = new NearbyServer(Identity, Lists, prompt, options, transferPort, serverClock, promptTimeout);
        _sender = new NearbySender(Identity, options);

        // Log a finished or failed receive as history (spec 18).
        Server.Event += e =>
        {
            // A completed receive with no saved paths writes nothing. For a failure, the bytes
            // received so far are logged and FileName serves as the error text.
            if (e.Kind == "completed" && e.SavedPaths is { Count: > 0 } okPaths)
                History.Add(true, e.SenderName, okPaths, e.Total);
            else if (e.Kind == "failed")
                History.Add(true, e.SenderName, [], e.Done, failed: true, error: e.FileName ?? "Receiving failed.");
        };
        // A device just blacklisted drops out of discovery (spec 10).
        Lists.Changed += () => { foreach (var e in Lists.Blacklist) Discovery.Forget(e.Id); };
    }

    public IReadOnlyList<NearbyPeer> Peers => Discovery.Peers;

    /// <summary>Start advertising, listening and scanning. The owning side calls this once the
    /// window is up and everything has been wired to the UI.</summary>
    public async Task StartAsync()
    {
        // Both start modes share this flag, so whichever runs first wins until StopAsync.
        if (_started) return;
        _started = true;
        // The server starts first, so the transfer port is already listening when discovery
        // begins.
        await Server.StartAsync();
        Discovery.Start();
    }

    /// <summary>Send-only mode: scan the LAN for devices but do not advertise or receive.
    /// Used by the Send To Nearby context-menu verb so the target sees "Windows PC" without
    /// SaveIt having to run the full network stack all the time.</summary>
    public Task StartSendOnlyAsync()
    {
        if (_started) return Task.CompletedTask;
        _started = true;
        Discovery.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!_started) return;
        _started = false;
        Discovery.Stop();
        await Server.StopAsync();
    }

    /// <summary>Called by INearbyPrompt implementations when the window comes to front.</summary>
    public void NoteActive() => Discovery.NoteActive();

    /// <summary>Kick off an immediate discovery round for the Send window (spec 4.6).</summary>
    public void ScanNow() => Discovery.ScanNow();

    public async Task SendAsync(NearbyPeer peer, IReadOnlyList<string> paths, IProgress<NearbySendProgress> progress, CancellationToken ct)
    {
        // Captured up front: the paths may be gone by the time the transfer ends.
        var size = paths.Sum(p => { try { return new FileInfo(p).Length; } catch (IOException) { return 0L; } });
        try
        {
            await _sender.SendAsync(peer, paths, progress, ct);
            // Only sends that finish are logged here; cancellation and other exceptions leave no
            // history entry.
            History.Add(false, peer.Name, paths, size);
        }
        catch (NearbyDeclinedException)
        {
            History.Add(false, peer.Name, paths, size, failed: true, error: "Not accepted");
            // Rethrown after logging so the caller still sees the outcome.
            throw;
        }
        catch (NearbyFailedException ex)
        {
            History.Add(false, peer.Name, paths, size, failed: true, error: ex.Message);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop before disposing, since stopping still uses discovery.
        await StopAsync();
        Discovery.Dispose();
        Identity.Dispose();
    }
}
