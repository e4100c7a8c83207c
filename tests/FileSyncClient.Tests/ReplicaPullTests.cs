using System.Net;
using System.Security.Cryptography;
using System.Text;
using FileSyncClient.Services;
using FileSyncClient.Services.Replica;
using FileSyncClient.Services.Versions;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// A copy PC pulling from its main PC: the main PC's LocalServer on 127.0.0.1 with the replica
/// provider MainWindow.Engine gives it, and the copy's own stores in another folder, kept in step by
/// ReplicaService as MainWindow.Startup builds it, over HttpReplicaPeer pinned to the main PC's key.
/// The same server, as a copy's, also takes "Update all" as MainWindow.Versions pushes it.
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
        await using var site = await Site.StartAsync();
        var (copy, store, settings) = Copy(site.Url);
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
        await using var site = await Site.StartAsync();
        var (copy, store, settings) = Copy(site.Url);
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

    [Fact]
    public async Task UpdateAll_pushes_the_bundle_to_a_copy_and_refuses_damage_and_non_installers()
    {
        // This LocalServer is the copy's; it runs 0.1 from the folder Setup installed into; Setup
        // itself is not started here.
        var launched = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        AppUpdate.CurrentProvider = () => new Version(0, 1);
        AppUpdate.InstalledDirProvider = () => AppContext.BaseDirectory;
        AppUpdate.StagingFolder = () => Path.Combine(_root, "staging");
        AppUpdate.Launcher = (setup, dir) => launched.TrySetResult(setup);

        // An installer as the release script makes one: a PE program with a version, the marker,
        // and over a megabyte.
        var installer = Path.Combine(_root, "FileSync-Setup.exe");
        File.Copy(typeof(AppUpdate).Assembly.Location, installer);
        using (var f = new FileStream(installer, FileMode.Append))
        {
            f.Write("FSINSTL1"u8);
            f.Write(new byte[1_100_000]);
        }
        var offered = AppUpdate.VersionOf(installer)!;
        Assert.True(AppUpdate.LooksLikeInstaller(installer));

        // The main PC, known to the copy as its main peer.
        using var mainKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var main = Main(Convert.ToBase64String(mainKey.ExportSubjectPublicKeyInfo()));
        TrustedPhones.UpdatePeers([main]);

        var bundle = UpdateBundle.Build(installer, offered.ToString());
        var sha256 = AppUpdate.HashOf(bundle);
        using var peer = await HttpReplicaPeer.FindAsync(main.Id, mainKey, _settings.PublicKey, ["127.0.0.1"], LocalServer.Port, default);
        Assert.NotNull(peer);
        var info = await peer.AppInfoAsync(default);
        Assert.True(info.CanUpdate, info.Reason);
        Assert.Equal("0.1", info.Version);

        long lastSent = 0, total = 0;
        var answer = await peer.PushUpdateAsync(bundle, sha256, default, (sent, of) => { lastSent = sent; total = of; });
        Assert.Equal($"Updating to {offered}. FileSync restarts by itself.", answer);
        Assert.Equal(new FileInfo(bundle).Length, total);
        Assert.Equal(total, lastSent);
        var staged = await launched.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(sha256, AppUpdate.HashOf(staged));

        // A hash that is not the file's: 400, and nothing is staged from it.
        var damaged = await Assert.ThrowsAsync<HttpRequestException>(() =>
            peer.PushUpdateAsync(bundle, new string('0', 64), default));
        Assert.Equal("The file arrived damaged. Try again.", damaged.Message);

        // Intact, but not an installer (no "MZ" start): 400.
        var notInstaller = Path.Combine(_root, "notes.exe");
        File.WriteAllBytes(notInstaller, Encoding.ASCII.GetBytes("PK FSINSTL1").Concat(new byte[1_100_000]).ToArray());
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            peer.PushUpdateAsync(notInstaller, AppUpdate.HashOf(notInstaller), default));
        Assert.Equal("That file is not a FileSync installer.", refused.Message);
        Assert.False(File.Exists(Path.Combine(_root, "staging", "FileSync-Setup.exe.part")));
    }
}
