/*
 * Drives the static CollectionStore for one user. A fresh store lists only Favourites, and names
 * must be unique once trimmed and compared without case. Favourites cannot be renamed. The
 * revision moves only when a call really changes something, so List with the current revision
 * returns null instead of the collections.
 */
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

// CollectionStore is static, and PhoneRoutesTests points it at its own folder: same collection.
[Collection("Network")]
public class CollectionStoreTests
{
    [Fact]
    public void FavouritesFirstAndRevMovesOnlyOnAChange()
    {
        CollectionStore.Init(Directory.CreateTempSubdirectory().FullName);
        const long user = 3003;
        var h1 = new string('a', 64);
        var h2 = new string('B', 64);

        var (rev0, start) = CollectionStore.List(user, null);
        Assert.Equal(CollectionStore.FavoritesId, Assert.Single(start!).Id);

        var id = CollectionStore.Create(user, " Trip ");
        Assert.Throws<CollectionException>(() => CollectionStore.Create(user, "trip"));
        Assert.Throws<CollectionException>(() => CollectionStore.Rename(user, CollectionStore.FavoritesId, "X"));
        CollectionStore.Rename(user, id, "Summer");
        // Only the two 64-character strings count; the malformed entry is skipped, not thrown on.
        Assert.Equal(2, CollectionStore.Add(user, id, [h1, h2, "not-a-hash"]));
        var (rev1, _) = CollectionStore.List(user, null);
        Assert.Equal(0, CollectionStore.Add(user, id, [h1]));
        Assert.Equal(0, CollectionStore.Remove(user, id, [new string('c', 64)]));
        var (rev2, unchanged) = CollectionStore.List(user, rev1);
        Assert.Equal(rev1, rev2);
        Assert.Null(unchanged);                              // the phone already has this rev
        Assert.Equal(1, CollectionStore.Remove(user, id, [h2]));

        var (rev3, now) = CollectionStore.List(user, rev1);
        // Four changes moved it: Create, Rename, the first Add and the last Remove. The refused
        // calls and the two calls that changed nothing did not.
        Assert.Equal(rev0 + 4, rev3);
        Assert.Equal(["Favourites", "Summer"], now!.Select(c => c.Name));
        Assert.Equal([h1], now[1].Items);
    }
}
