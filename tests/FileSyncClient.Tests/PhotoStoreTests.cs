using FileSyncClient.Services.Replica;
using System.Security.Cryptography;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

// TrustedPhones is static, shared with the server tests, so these run in the same collection.
[Collection("Network")]
public sealed class PhotoStoreTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "photostore-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    static PairedDevice Phone(long id, string name, long user, ECDsa key) => PhoneServer.Phone(id, name, user, "User " + user, key);

    [Fact]
    public void PhonesKeepTheirFoldersAndOnlyTheListedOnesAreTrusted()
    {
        string data = Path.Combine(_root, "data");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        TrustedPhones.Init(data, _root);
        TrustedPhones.Update([Phone(1, "Pixel", 7, key), Phone(2, "Pixel", 8, key), Phone(3, "Pixel", 7, key)]);
        Assert.Equal(["Pixel", "Pixel (2)", "Pixel (3)"], new long[] { 1, 2, 3 }.Select(id => TrustedPhones.Info(id)!.Folder));
        Assert.Equal(["Pixel", "Pixel (3)"], TrustedPhones.FoldersOfUser(7).Order());
        Assert.Null(TrustedPhones.DeviceOfFolder("Pixel (2)", 7));

        // After a restart, and with the phone renamed, it keeps its folder; a phone no longer listed
        // is not trusted, nor one unpaired since.
        TrustedPhones.Init(data, _root);
        var renamed = Phone(1, "Anna's phone", 7, key);
        TrustedPhones.Update([renamed, Phone(2, "Pixel", 8, key)]);
        Assert.Equal("Pixel", TrustedPhones.Info(1)!.Folder);
        Assert.Null(TrustedPhones.Get(3));
        Assert.Equal(7, TrustedPhones.UserOfFolder("Pixel (3)"));
        TrustedPhones.Remove(2);
        Assert.Null(TrustedPhones.Get(2));
        Assert.Equal(1, TrustedPhones.Count);

        // The other PC of a duplicate pair signs with its own key: it passes the signature check,
        // and only the main one is the main peer.
        TrustedPhones.UpdatePeers([
            new ReplicaPeerInfo { Id = 50, Role = "main", PublicKey = renamed.PublicKey },
            new ReplicaPeerInfo { Id = 51, Role = "copy", PublicKey = renamed.PublicKey }]);
        Assert.NotNull(TrustedPhones.Get(50));
        Assert.True(TrustedPhones.IsPeer(51) && TrustedPhones.IsMainPeer(50) && !TrustedPhones.IsMainPeer(51));
        Assert.Null(TrustedPhones.Info(50));
        TrustedPhones.UpdatePeers([]);
    }

    [Fact]
    public async Task BackupCopiesFollowTheLibraryAndBringBackALostFolder()
    {
        string photos = Path.Combine(_root, "Photos"), backup = Path.Combine(_root, "Backup");
        var store = new PhotoStore([photos], [backup], Path.Combine(_root, "data"), (_, _) => "", () => []);
        byte[] a = RandomNumberGenerator.GetBytes(2000), b = RandomNumberGenerator.GetBytes(3000);
        string ha = Convert.ToHexString(SHA256.HashData(a)).ToLowerInvariant();
        string hb = Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
        Assert.Equal(ReceiveStatus.OffsetMismatch,
            (await store.ReceiveAsync(ha, "a.jpg", "", 500, a.Length, new MemoryStream(a), default, ownerFolder: "Pixel")).Status);
        Assert.Equal(ReceiveStatus.Complete,
            (await store.ReceiveAsync(ha, "a.jpg", "", 0, a.Length, new MemoryStream(a), default, ownerFolder: "Pixel")).Status);
        Assert.Equal(ReceiveStatus.Complete,
            (await store.ReceiveAsync(hb, "b.mp4", "", 0, b.Length, new MemoryStream(b), default, ownerFolder: "Pixel")).Status);
        Assert.Equal("video", store.Row(hb)!.Type);

        store.SyncBackups();
        Assert.Equal(a, File.ReadAllBytes(Path.Combine(backup, "Pixel", "a.jpg")));
        store.MoveToBin(hb);
        store.SyncBackups();
        Assert.False(File.Exists(Path.Combine(backup, "Pixel", "b.mp4")));

        // The photo folder's drive is gone: what has a backup copy comes back, into the main folder.
        Directory.Delete(photos, true);
        string newMain = Path.Combine(_root, "NewPhotos");
        var moved = new PhotoStore([newMain], [backup], Path.Combine(_root, "data"), (_, _) => "", () => []);
        Assert.Equal((1, 0), moved.HandleLostFolder(photos, false));
        Assert.Equal(a, File.ReadAllBytes(moved.PathOf(ha)!));
        Assert.Equal(Path.Combine(newMain, "Pixel", "a.jpg"), moved.PathOf(ha));
    }
}
