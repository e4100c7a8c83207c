using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

// The encrypted store's keys come from the website stand-in, which sets the static MachineId.
[Collection("Network")]
public class ChatStoreTests
{
    private static string NewDir() => Directory.CreateTempSubdirectory().FullName;

    // As MainWindow builds it: the chat store's keys come from the EncryptionManager.
    private static (ChatService Chat, EncryptionManager Encryption) Build(string dir)
    {
        var encryption = new EncryptionManager(dir, () => 1);
        var chat = new ChatService(new ChatStore(Path.Combine(dir, "chat.db"), () => encryption.DbKeys()),
            () => Path.Combine(dir, "Chat"));
        return (chat, encryption);
    }

    [Fact]
    public void SendReplyReceiptsReactDeleteAndSearch()
    {
        var (chat, _) = Build(NewDir());
        chat.Store.RememberPeople([new ChatPerson(1, "Ann"), new ChatPerson(2, "Bob")]);
        var convo = ChatStore.DirectId(2, 1);

        var hi = chat.SendText(1, "Ann", convo, "c1", "  hello there ")!;
        Assert.Equal(("hello there", "sent"), (hi.Body, hi.Status));
        Assert.Equal(hi.Id, chat.SendText(1, "Ann", convo, "c1", "retried")!.Id);   // same client id: one row
        var reply = chat.SendText(2, "Bob", convo, "c2", "hey", replyTo: hi.Id)!;
        Assert.Equal(("Ann", "hello there"), (reply.ReplyName, reply.ReplyText));

        var list = chat.Store.Conversations(1);
        Assert.Equal(["Bob", "Family"], list.Select(c => c.Title));
        Assert.Equal((reply.Id, 1), (list[0].Last.Id, list[0].Unread));
        Assert.Equal([hi.Id, reply.Id], chat.Store.Messages(convo, 1).Select(m => m.Id));

        // sent → delivered (fetched) → seen
        chat.Fetched(2, chat.Store.Messages(convo, 2));
        Assert.Equal("delivered", chat.Store.Get(hi.Id, 1)!.Status);
        chat.Seen(2, convo, reply.Id);
        Assert.Equal("seen", chat.Store.Get(hi.Id, 1)!.Status);

        Assert.True(chat.React(2, hi.Id, "👍"));
        Assert.Equal("👍", Assert.Single(chat.Store.Get(hi.Id, 1)!.Reactions!).Emoji);
        Assert.True(chat.React(2, hi.Id, ""));
        Assert.Empty(chat.Store.Get(hi.Id, 1)!.Reactions!);

        Assert.Single(chat.Store.Search(2, "HELLO", null));
        Assert.False(chat.Delete(2, hi.Id));                   // only the author
        Assert.True(chat.Delete(1, hi.Id));
        var tomb = chat.Store.Get(hi.Id, 2)!;
        Assert.True(tomb.Deleted);
        Assert.Null(tomb.Body);
        Assert.Empty(chat.Store.Search(2, "hello", null));
        Assert.Equal("Deleted message", chat.Store.Get(reply.Id, 2)!.ReplyText);
    }

    [Fact]
    public async Task EncryptedStoreLocksWithoutTheRightKeyAndSealsAtExit()
    {
        // The keys come from the website stand-in: the owner's phone switches encryption and hands it this
        // PC's key; the PC asks for them (keys.php pc_state), as MainWindow's EncryptionSyncNow does.
        await using var site = await Site.StartAsync();
        var (settings, api) = await site.SignedInPc();
        async Task Keys(EncryptionManager encryption, bool enabled, byte[] key)
        {
            await site.Control("set_encryption", new { enabled, pc_id = settings.DeviceId, key = Convert.ToBase64String(key) });
            await encryption.SyncAsync(api);
        }
        var dir = NewDir();
        var file = Path.Combine(dir, "chat.db");
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var encryption = new EncryptionManager(dir, () => 1);
        await Keys(encryption, true, key);
        var first = new ChatService(new ChatStore(file, () => encryption.DbKeys()), () => dir);   // a new file, encrypted
        first.Store.RememberPeople([new ChatPerson(1, "Ann"), new ChatPerson(2, "Bob")]);
        first.SendText(1, "Ann", ChatStore.Family, "c1", "secret");
        Assert.False(EncryptedDb.IsPlainFile(file));

        // After a restart the key is no longer in memory: the store is locked.
        var (chat, restarted) = Build(dir);
        Assert.False(chat.Store.IsReady);
        Assert.Throws<StoreLockedException>(() => chat.Store.People());
        await Keys(restarted, true, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        Assert.Throws<StoreLockedException>(() => chat.Store.People());
        await Keys(restarted, true, key);
        Assert.Equal("secret", chat.Store.Messages(ChatStore.Family, 2).Single().Body);

        // Encryption switched off: the exit seal makes the file plain; on again: encrypted.
        await Keys(restarted, false, key);
        Assert.Null(chat.Store.SealAtExit(restarted.DbKeys()));
        Assert.True(EncryptedDb.IsPlainFile(file));
        await Keys(restarted, true, key);
        var plain = new ChatStore(file, () => restarted.DbKeys());
        Assert.Null(plain.SealAtExit(restarted.DbKeys()));
        Assert.False(EncryptedDb.IsPlainFile(file));
        Assert.Equal(2, new ChatStore(file, () => restarted.DbKeys()).People().Count);
    }
}
