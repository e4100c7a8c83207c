using System.Text.Json;
using System.Threading.Channels;

namespace FileSyncClient.Services;

/// <summary>Chat conversation service: messaging and file/media sharing between users.
///          Per-user real-time delivery is exposed as a subscription (the SSE bridge wraps
///          each one in a per-user channel).</summary>
public sealed class ChatService
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".bmp" };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".3gp" };

    public ChatStore Store { get; }
    private readonly Func<string> _chatFolder;
    private readonly object _lock = new();
    private readonly Dictionary<long, List<Channel<string>>> _subscribers = new();

    public ChatService(ChatStore store, Func<string> chatFolder)
    {
        Store = store;
        _chatFolder = chatFolder;
    }

    public string ChatFolder => _chatFolder();

    public sealed class Subscription : IDisposable
    {
        private readonly Action _remove;
        public ChannelReader<string> Reader { get; }
        internal Subscription(ChannelReader<string> reader, Action remove) { Reader = reader; _remove = remove; }
        public void Dispose() => _remove();
    }

    /// <summary>Opens a real-time inbox for <paramref name="userId"/>.</summary>
    public Subscription Subscribe(long userId)
    {
        // Unbounded, so TryWrite inside the lock never waits and never drops for lack of room.
        var channel = Channel.CreateUnbounded<string>();
        lock (_lock)
        {
            // A user may hold several channels at once, one per open stream, and each receives
            // every event.
            if (!_subscribers.TryGetValue(userId, out var list)) _subscribers[userId] = list = [];
            list.Add(channel);
        }
        return new Subscription(channel.Reader, () =>
        {
            lock (_lock)
            {
                if (_subscribers.TryGetValue(userId, out var list))
                {
                    list.Remove(channel);
                    // Removing the empty list makes IsOnline false once the user's last stream
                    // closes.
                    if (list.Count == 0) _subscribers.Remove(userId);
                }
            }
            // Completing after removal lets the reader's loop end; nothing writes to the channel
            // afterwards.
            channel.Writer.TryComplete();
        });
    }

    public bool IsOnline(long userId)
    {
        lock (_lock) return _subscribers.ContainsKey(userId);
    }

    /// <summary>Fires after each published event.</summary>
    public event Action? Activity;

    private void Publish(long userId, string eventName, object payload)
    {
        // One server-sent event frame, ended by a blank line. The serialized JSON escapes
        // newlines, so it fits on one data line.
        var msg = $"event: {eventName}\ndata: {JsonSerializer.Serialize(payload, Json)}\n\n";
        lock (_lock)
        {
            if (_subscribers.TryGetValue(userId, out var list))
                foreach (var channel in list) channel.Writer.TryWrite(msg);
        }
        // Raised even when the user has no subscriber.
        Activity?.Invoke();
    }

    /// <summary>image | video | file — by extension.</summary>
    public static string KindFor(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        // The extension includes the dot and is matched case-insensitively; a name without one
        // gives "file".
        return ImageExtensions.Contains(ext) ? "image" : VideoExtensions.Contains(ext) ? "video" : "file";
    }

    /// <summary>Sends a text message. Null when the text is empty.
    ///          <paramref name="replyTo"/> turns the message into a quote reply.</summary>
    public ChatMessage? SendText(long sender, string senderName, string convo, string? clientId, string text,
        long? replyTo = null)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        return Dispatch(Store.Add(convo, sender, senderName, "text", text, null, null, null, clientId, replyTo));
    }

    /// <summary>Sends a media/file message whose content was uploaded by the client
    ///          (kind = the kind the client declared), optionally a quote reply.</summary>
    public ChatMessage? SendAttachment(long sender, string senderName, string convo, string? clientId,
        string kind, string? caption, string fileName, long fileSize, string relativePath,
        long? replyTo = null)
    {
        // A blank or whitespace-only caption is stored as no body.
        string? body = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
        return Dispatch(Store.Add(convo, sender, senderName, kind, body, fileName, fileSize, relativePath,
            clientId, replyTo));
    }

    /// <summary>Delivers a freshly stored message (new id): updates the sender's own view
    ///          and sends it to each recipient, marking it delivered for recipients that are online.</summary>
    private ChatMessage? Dispatch((ChatMessage Message, bool NewMessage, List<long> Recipients)? added)
    {
        if (added is not { } a) return null;
        // When the store reports the message is not new, nothing is republished, so recipients
        // never receive it twice.
        if (!a.NewMessage) return a.Message;
        Publish(a.Message.SenderUser, "message", a.Message);
        foreach (long recipient in a.Recipients)
        {
            // Status is the sender's delivery state, so recipients get null, the same as other
            // incoming messages.
            Publish(recipient, "message", a.Message with { Status = null });
            // Only recipients with an open subscription are marked delivered here; others are
            // marked when they fetch.
            if (IsOnline(recipient))
                PublishReceipts(Store.MarkDelivered(recipient, [a.Message.Id]));
        }
        // Re-read so the sender gets the status as changed by the deliveries above.
        return Store.Get(a.Message.Id, a.Message.SenderUser);
    }

    /// <summary>Deletes a message; cascades to the server-stored file and the miniature thumbnail.</summary>
    public bool Delete(long viewer, long messageId)
    {
        var deleted = Store.Delete(messageId, viewer);
        if (deleted is not { } d) return false;
        if (d.Path is not null)
        {
            try
            {
                string root = Path.GetFullPath(ChatFolder);
                string full = Path.GetFullPath(Path.Combine(root, d.Path));
                // Only files under the chat folder are removed: a relative path that resolves
                // outside it through ".." is skipped. The appended separator stops a sibling
                // folder whose name merely starts with the same text, such as "chat2" next to
                // "chat", from matching.
                if (full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    File.Delete(full);
                // The thumbnail is named by message id and removed whenever the message had a
                // file; File.Delete does nothing when it is absent.
                File.Delete(Path.Combine(root, ".thumbs", messageId + ".jpg"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Deletion is relayed to every participant, so the message disappears on all sides.
        foreach (long p in d.Participants)
            Publish(p, "deleted", new { msg_id = messageId, convo = d.Convo });
        return true;
    }

    /// <summary>Toggles a reaction; relays the full updated reaction list to all participants.</summary>
    public bool React(long viewer, long messageId, string emoji)
    {
        var result = Store.React(messageId, viewer, emoji);
        if (result is not { } r) return false;
        foreach (long p in r.Participants)
            Publish(p, "reaction", new { msg_id = messageId, convo = r.Convo, reactions = r.Reactions });
        return true;
    }

    /// <summary>Marks fetched incoming messages delivered and relays the receipts to their senders.</summary>
    public void Fetched(long viewer, IEnumerable<ChatMessage> messages) =>
        PublishReceipts(Store.MarkDelivered(viewer, messages.Where(m => m.SenderUser != viewer).Select(m => m.Id)));

    /// <summary>Marks the conversation read up to <paramref name="upTo"/>, relays the receipts
    ///          to the senders and syncs the reader's other devices.</summary>
    public void Seen(long viewer, string convo, long upTo)
    {
        var changes = Store.MarkSeen(viewer, convo, upTo);
        // With no changes, no receipts and no seen_sync are sent.
        if (changes.Count == 0) return;
        PublishReceipts(changes);
        Publish(viewer, "seen_sync", new { convo, up_to = upTo });
    }

    private void PublishReceipts(List<ChatDelivery> changes)
    {
        foreach (var change in changes)
            Publish(change.SenderUser, "receipt", new { msg_id = change.MessageId, convo = change.Convo, status = change.Status });
    }
}

/// <summary>A chat participant.</summary>
public record ChatPerson(long UserId, string Name);

/// <summary>A chat message: text or a file/media message. Status is the delivery state
///          (null for incoming); ReplyTo optionally quotes another message by id.</summary>
public record ChatMessage(
    long Id,
    string Convo,
    long SenderUser,
    string SenderName,
    string Kind,
    string? Body,
    string? FileName,
    long? FileSize,
    string SentAt,
    string? ClientId,
    string? Status,
    long? ReplyTo = null,
    string? ReplyName = null,
    string? ReplyText = null,
    bool Deleted = false,
    List<ChatReaction>? Reactions = null);

/// <summary>A delivery/read receipt of a message for one of its recipients.</summary>
public record ChatReceipt(long UserId, string Name, string? DeliveredAt, string? SeenAt);

/// <summary>A user's emoji reaction on a message.</summary>
public record ChatReaction(long UserId, string Emoji);
