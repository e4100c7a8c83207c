using System.Net;
using System.Security.Cryptography;
using FileSyncClient.Services;
using FileSyncClient.Services.Replica;
using WebsiteStandIn;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// A copy PC pulling from its main PC: the main PC's LocalServer on 127.0.0.1 with the replica
/// provider MainWindow.19 gives it, and the copy's own stores in another folder, kept in step by
/// ReplicaService as MainWindow.5 builds it, over HttpReplicaPeer pinned to the main PC's key.
/// </summary>
[Collection("Network")]
public sealed class ReplicaPullTests : PhoneServer
{
    const long CopyId = 9001;
    ShareStore _shares = null!;

    protected override Task StartServer(DriveStore drive, ChatService chat)
    {
        _shares = new ShareStore(Path.Combine(Data, "shares.json"));
        return _server.StartAsync(_settings, _store, drive, chat, _encryption, () => Task.CompletedTask, _shares,
            replica: new ReplicaProvider(_settings, _store, drive, _shares, null, new ReplicaState(Path.Combine(Data, "replica.json")), _encryption),
            plan: new Services.Plan.PlanState(null));
    }

    string CopyRoot => Path.Combine(_root, "copy");

    // The copy PC: its settings, stores and ReplicaService; the website stand-in takes its reports.
    (ReplicaService Service, PhotoStore Store, AppSettings Settings) Copy(string apiBase)
    {
        var settings = new AppSettings { PhotosFolder = Path.Combine(CopyRoot, "Photos"), DeviceName = "Copy PC",
            DeviceId = CopyId, ApiBaseUrl = apiBase };
        settings.EnsureKeyPair();
        var data = Path.Combine(CopyRoot, "data");
        var store = new PhotoStore(settings.AllPhotoFolders, settings.BackupFolders, data, settings.GetOrCreateSpace, settings.SpaceFolders);
        var drive = new DriveStore(() => Path.Combine(CopyRoot, "Drive"));
        var shares = new ShareStore(Path.Combine(data, "shares.json"));
        var service = new ReplicaService(settings, new ApiClient(settings), new ReplicaState(Path.Combine(data, "replica.json")),
            () => store, () => drive, () => new { }, () => null, () => shares);
        return (service, store, settings);
    }

    ReplicaPeerInfo Main(string publicKey) =>
        new() { Id = 1, Name = "Main PC", Role = "main", PublicKey = publicKey, LanHosts = ["127.0.0.1"] };

    [Fact]
    public async Task ACopyPullsFromTheMainPcAndBinsWhatTheMainPcDeleted()
    {
        await using var site = await Website.StartAsync(0);
        var (copy, store, settings) = Copy(Website.BaseUrl(site));
        TrustedPhones.UpdatePeers([new ReplicaPeerInfo { Id = CopyId, Name = "Copy PC", Role = "copy", PublicKey = settings.PublicKey }]);
        string kept = await BackUp(RandomNumberGenerator.GetBytes(5000));
        string gone = await BackUp(RandomNumberGenerator.GetBytes(6000));
        string owner = _store.OwnerOf(gone)!;
        Directory.CreateDirectory(Path.Combine(_root, "Drive"));
        File.WriteAllText(Path.Combine(_root, "Drive", "notes.txt"), "shopping list");

        await copy.TickAsync(true, [Main(_settings.PublicKey)]);
        Assert.True(store.Has(kept) && store.Has(gone));
        Assert.Equal(await File.ReadAllBytesAsync(_store.PathOf(kept)), await File.ReadAllBytesAsync(store.PathOf(kept)));
        // The Drive file is listed, but the Drive's path check is Windows's ("\"), so on Linux the
        // main PC cannot resolve it and it counts as not copied yet.
        Assert.Equal(("problem", 2, 3), (copy.Progress.State, copy.Progress.Synced, copy.Progress.Total));
        Assert.Equal("1 could not be copied and will be tried again.", copy.Progress.Note);

        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Delete, $"/v1/photos/{gone}")).StatusCode);
        await copy.TickAsync(true, [Main(_settings.PublicKey)]);
        Assert.True(store.Has(kept));
        Assert.False(store.Has(gone));
        Assert.Single(store.ListBin(owner));
    }

    [Fact]
    public async Task AWrongPinOrANonPeerIsRefused()
    {
        await using var site = await Website.StartAsync(0);
        var (copy, store, settings) = Copy(Website.BaseUrl(site));
        string hash = await BackUp(RandomNumberGenerator.GetBytes(3000));
        const string unreachable = "Main PC cannot be reached on this network. It is tried again every minute.";

        // A peer, but the key pinned is not the main PC's: its certificate is refused.
        TrustedPhones.UpdatePeers([new ReplicaPeerInfo { Id = CopyId, Name = "Copy PC", Role = "copy", PublicKey = settings.PublicKey }]);
        using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            await copy.TickAsync(true, [Main(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()))]);
        Assert.Equal(("problem", unreachable), (copy.Progress.State, copy.Progress.Note));

        // The right pin, but the main PC does not know this PC as its peer.
        TrustedPhones.UpdatePeers([]);
        await copy.TickAsync(true, [Main(_settings.PublicKey)]);
        Assert.Equal(("problem", unreachable), (copy.Progress.State, copy.Progress.Note));
        Assert.False(store.Has(hash));
        // A paired phone is not the other PC either.
        Assert.Equal(HttpStatusCode.Forbidden, (await AnnaSends(HttpMethod.Get, "/v1/replica/photos")).StatusCode);
    }
}
