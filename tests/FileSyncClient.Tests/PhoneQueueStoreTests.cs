/*
 * Checks the two phone queues, each kept in a database file opened with keys from
 * EncryptionManager.DbKeys. FromPhoneStore.Add treats a repeated client id from the same user as
 * the same item, keeping the first text and raising Added once. ToPhoneStore wakes a waiter when
 * an item is added, and PendingFor hands out waiting items and marks them delivered. Done finishes
 * an item only for the user it belongs to.
 */
using FileSyncClient.Services;
using FileSyncClient.Services.FromPhone;
using FileSyncClient.Services.ToPhone;
using Xunit;

namespace FileSyncClient.Tests;

public class PhoneQueueStoreTests
{
    [Fact]
    public void FromPhoneAddIsIdempotentAndFiresAddedOnce()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var encryption = new EncryptionManager(dir, () => 1);
        var store = new FromPhoneStore(Path.Combine(dir, "fromphone.db"), () => encryption.DbKeys());
        var fired = new List<FromPhoneItem>();
        store.Added += fired.Add;

        var a = store.Add(7, "x1", 1, "Pixel", "link", "https://example.org/a", "A", null, null, 0);
        var b = store.Add(7, "x1", 1, "Pixel", "link", "https://example.org/changed", "B", null, null, 0);

        Assert.Equal(a.Id, b.Id);
        Assert.Equal("https://example.org/a", b.Text);
        Assert.Equal(a.Id, Assert.Single(fired).Id);
        Assert.Single(store.List());
    }

    [Fact]
    public async Task ToPhoneWaiterWakesAndPendingForThenDoneMoveTheItemAlong()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var encryption = new EncryptionManager(dir, () => 1);
        var store = new ToPhoneStore(Path.Combine(dir, "tophone.db"), Path.Combine(dir, "staging"), () => encryption.DbKeys());

        var wait = store.WaitForNewAsync(7, TimeSpan.FromSeconds(20), CancellationToken.None);
        await Task.Delay(100);
        // The waiter must not finish before an item exists for user 7.
        Assert.False(wait.IsCompleted);
        var item = store.Add(7, "Pixel", "PC", "text", "hello", null, null, 0, null);
        await wait.WaitAsync(TimeSpan.FromSeconds(5));

        // PendingFor returns the item as it was, still waiting, while the stored copy is now
        // delivered.
        Assert.Equal("waiting", Assert.Single(store.PendingFor(7)).State);
        Assert.Equal("delivered", store.Get(item.Id, 7)!.State);
        Assert.False(store.Done(item.Id, 8, "saved"));         // another phone's item
        Assert.True(store.Done(item.Id, 7, "saved"));
        Assert.Empty(store.PendingFor(7));
        Assert.Equal("Saved on the phone", store.Get(item.Id, 7)!.StateText);
    }
}
