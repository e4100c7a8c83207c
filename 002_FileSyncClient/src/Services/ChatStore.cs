/*
 * Keeps one machine's chat history in SQLite: the people list, messages, a receipt row per
 * recipient and message, and one reaction per member per message. The file may be encrypted with
 * SQLCipher. TryReady must succeed before anything else works: it finds or derives the key and
 * builds the schema, and Open retries it on every call, throwing StoreLockedException while no key
 * opens the file. Conversation membership is always worked out from the set of active people,
 * never stored. Add writes a message with blank receipts, MarkDelivered and MarkSeen fill those
 * receipts in, and StatusOf folds them into a sender-side status. Read paths map rows with
 * ReadMessage, then attach reply previews, reactions and status through Decorate and StatusOf.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services;

/// <summary>
/// Peer-to-peer messaging — one SQLite database per machine:
///
///   convo : "family", or the two ids of a direct chat lower-first —
///           "u{min}-u{max}", a convention both ends compute identically, so
///           no convo row needs to cross the wire.
///   author: sender_user = the ACCOUNT id.
///   dedup : UNIQUE(sender_user, client_id) — a send retried across a laggy
///           link can only ever store one row.
///
/// The database file may be one SQLCipher EncryptedDb under the derived
/// `chat` key.
/// </summary>
public sealed partial class ChatStore
{
    /// <summary>
    /// The group conversation id, used by Add and Participants and also as the group entry in
    /// Conversations.
    /// </summary>
    public const string Family = "family";
    /// <summary>
    /// Add truncates a longer body rather than rejecting it; a 9000-character body is stored as its
    /// first 8000 characters.
    /// </summary>
    public const int MaxTextLength = 8000;

    private readonly string _file;
    private readonly Func<DbKeyChoice> _dbKeys;
    /// <summary>
    /// Hex key for the "chat" purpose, either derived from the first account key or found by
    /// FindWorkingKey; OpenRaw passes it on only while _fileEncrypted is true.
    /// </summary>
    private string? _keyHex;
    private bool _fileEncrypted; // does chat.db itself carry the SQLCipher layer?
    /// <summary>
    /// The order must match the ordinal reads in ReadMessage (index 10 is reply_to, 11 is deleted);
    /// the other message queries spell out the same list inline.
    /// </summary>
    private const string MessageColumns = "id, convo, sender_user, sender_name, kind, body, file_name, file_size, sent_at, client_id, reply_to, deleted";
    /// <summary>
    /// Set only inside TryReady, under _readyLock, after InitSchema has run.
    /// </summary>
    public bool IsReady { get; private set; }

    /// <summary>
    /// Matches ids such as "u12-u40"; TryParseDirect then enforces the lower-first order.
    /// </summary>
    [GeneratedRegex(@"^u(\d+)-u(\d+)$")]
    private static partial Regex DirectPattern();

    /// <summary>
    /// Serializes key resolution in TryReady with the file conversion in SealAtExit.
    /// </summary>
    private readonly object _readyLock = new();
    /// <summary>
    /// A null dbKeys means no key choice is ever offered, so an existing encrypted file can never
    /// become ready.
    /// </summary>
    public ChatStore(string dbFile, Func<DbKeyChoice>? dbKeys = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dbFile)!);
        _file = dbFile;
        _dbKeys = dbKeys;
        // A false result here is not an error: the store stays unready, and every Open tries
        // again.
        TryReady();
    }

    public bool TryReady()
    {
        lock (_readyLock)
        {
            if (IsReady) return true;
            var choice = _dbKeys?.Invoke();
            // A zero-byte file counts as new, so it can still be created encrypted.
            bool existed = File.Exists(_file) && new FileInfo(_file).Length > 0;
            // An existing non-plain file can only be opened with a key that actually works against
            // it; no key (or a null choice) returns false and leaves the store unready.
            if (existed && !EncryptedDb.IsPlainFile(_file))
            {
                _keyHex = choice is null ? null : EncryptedDb.FindWorkingKey(_file, choice, "chat");
                if (_keyHex is null) return false;
                _fileEncrypted = true;
            }
            else if (!existed && choice is { Encrypt: true, AccountKeys: { Count: > 0 } })
            {
                // A new file with encryption requested is keyed from the first account key, and
                // InitSchema then creates it under that key.
                _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "chat");
                _fileEncrypted = true;
            }
            else if (choice is { AccountKeys: { Count: > 0 } })
                _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "chat");
            // Uses OpenRaw rather than Open, because Open would call back into TryReady while
            // IsReady is still false.
            InitSchema();
            IsReady = true;
            return true;
        }
    }

    /// <summary>The exit-time seal: converts the file to or from SQLCipher to
    /// match the chosen mode. An unready store, or a choice without an account
    /// key, is skipped (null).</summary>
    public string? SealAtExit(DbKeyChoice choice)
    {
        lock (_readyLock)
        {
            // Returns null for every no-op case; otherwise it returns whatever ConvertFile
            // returns.
            if (!IsReady || choice.AccountKeys.Count <= 0) return null;
            // Plain to encrypted: keyed from the chosen first account key, not from _keyHex.
            if (!_fileEncrypted && choice.Encrypt)
                return EncryptedDb.ConvertFile(_file, null, EncryptedDb.KeyHex(choice.AccountKeys[0], "chat"));
            // Encrypted to plain: decrypts with the key that opened the file during TryReady.
            if (_fileEncrypted && !choice.Encrypt && _keyHex is not null)
                return EncryptedDb.ConvertFile(_file, _keyHex, null);
            return null;
        }
    }

    /// <summary>
    /// Idempotent, so it runs on every TryReady. CREATE TABLE IF NOT EXISTS never changes an
    /// existing table, so reply_to and deleted are added afterwards by ALTER. Brand-new files get
    /// them the same way, since the CREATE statement does not declare them.
    /// </summary>
    private void InitSchema()
    {
        using var db = OpenRaw();
        Run(db, """
            CREATE TABLE IF NOT EXISTS people(
                user_id INTEGER PRIMARY KEY,
                name    TEXT NOT NULL,
                active  INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS messages(
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                convo       TEXT NOT NULL,
                sender_user INTEGER NOT NULL,
                sender_name TEXT NOT NULL,
                kind        TEXT NOT NULL,
                body        TEXT,
                file_name   TEXT,
                file_size   INTEGER,
                file_path   TEXT,
                sent_at     TEXT NOT NULL,
                client_id   TEXT NOT NULL,
                UNIQUE(sender_user, client_id));
            CREATE INDEX IF NOT EXISTS idx_messages_convo ON messages(convo, id);
            CREATE TABLE IF NOT EXISTS receipts(
                msg_id       INTEGER NOT NULL,
                user_id      INTEGER NOT NULL,
                delivered_at TEXT,
                seen_at      TEXT,
                PRIMARY KEY (msg_id, user_id));
            CREATE INDEX IF NOT EXISTS idx_receipts_user ON receipts(user_id, seen_at);
            CREATE TABLE IF NOT EXISTS reactions(
                msg_id  INTEGER NOT NULL,
                user_id INTEGER NOT NULL,
                emoji   TEXT NOT NULL,
                PRIMARY KEY (msg_id, user_id));
            """);
        // Columns added later — existing stores grow them in place.
        var cols = new HashSet<string>();
        using (var c = db.CreateCommand())
        {
            // In the table_info result, column 1 holds the column name.
            c.CommandText = "PRAGMA table_info(messages)";
            using var r = c.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(1));
        }
        if (!cols.Contains("reply_to")) Run(db, "ALTER TABLE messages ADD COLUMN reply_to INTEGER");
        // ALTER TABLE needs the DEFAULT for a NOT NULL column, so rows already present read back
        // as 0 (not deleted).
        if (!cols.Contains("deleted")) Run(db, "ALTER TABLE messages ADD COLUMN deleted INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Every public operation goes through here. Each call opens a fresh connection, which the
    /// caller disposes.
    /// </summary>
    private SqliteConnection Open()
    {
        if (!IsReady && !TryReady())
            throw new StoreLockedException();
        return OpenRaw();
    }

    // Migration internals open RAW (keyed as of the current file state) — by the
    // time IsReady, TryReady has already resolved the right key for the file.
    private SqliteConnection OpenRaw() => EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);

    /// <summary>
    /// Returns the number of affected rows, which MarkDelivered uses to spot new acknowledgements.
    /// A null value is bound as DBNull, so SQL NULL is stored.
    /// </summary>
    private static int Run(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var c = db.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns null when the query yields no row, which is how Add's dedup lookup and React's
    /// lookup detect a miss.
    /// </summary>
    private static object? Scalar(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var c = db.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c.ExecuteScalar();
    }
    /// <summary>
    /// Round-trip ISO 8601 text in UTC; receipts and sent_at store it as TEXT.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    // ---- People -------------------------------------------------------------
    public void RememberPeople(IEnumerable<ChatPerson> people)
    {
        // Duplicate user ids collapse to their first entry, so the first name given wins. The ids
        // are longs, so joining them below builds a plain numeric IN list.
        var list = people.GroupBy(p => p.UserId).Select(g => g.First()).ToList();
        using var db = Open();
        // The upsert also reactivates someone who returns, and takes their latest name.
        foreach (var p in list)
            Run(db, "INSERT INTO people(user_id, name, active) VALUES($i, $n, 1) " +
                    "ON CONFLICT(user_id) DO UPDATE SET name = $n, active = 1",
                ("$i", p.UserId), ("$n", p.Name));
        // Presence IS the listed set — anyone no longer listed goes inactive.
        if (list.Count == 0) Run(db, "UPDATE people SET active = 0");
        else Run(db, "UPDATE people SET active = 0 WHERE user_id NOT IN (" +
                     string.Join(",", list.Select(p => p.UserId)) + ")");
    }

    /// <summary>
    /// Only active people, sorted by name case-insensitively. Every membership decision in this
    /// class is built from this list.
    /// </summary>
    public List<ChatPerson> People()
    {
        var list = new List<ChatPerson>();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT user_id, name FROM people WHERE active = 1 ORDER BY name COLLATE NOCASE";
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(new ChatPerson(r.GetInt64(0), r.GetString(1)));
        return list;
    }

    /// <summary>The direct-chat convo id for two account ids — lower-first, on
    /// every machine.</summary>
    public static string DirectId(long a, long b) => $"u{Math.Min(a, b)}-u{Math.Max(a, b)}";
    /// <summary>
    /// Accepts only the canonical lower-first form: "u3-u7" parses to 3 and 7, while "u7-u3" and
    /// "u3-u3" fail because a must be less than b.
    /// </summary>
    private static bool TryParseDirect(string convo, out long a, out long b)
    {
        a = b = 0;
        var m = DirectPattern().Match(convo);
        return m.Success && long.TryParse(m.Groups[1].Value, out a)
            && long.TryParse(m.Groups[2].Value, out b) && a < b;
    }

    /// <summary>Is `user` a member of `convo`, given the people we can see?
    /// Pure over the active set — also called per-row over a backlog.</summary>
    private static bool InConversation(string convo, long user, HashSet<long> active)
    {
        // An inactive viewer is in no conversation, not even the family one.
        if (!active.Contains(user)) return false;
        if (convo == Family) return true;
        // A direct chat needs the user to be one of its two ids, and both ends must still be
        // active.
        if (TryParseDirect(convo, out var a, out var b))
            return (a == user || b == user) && active.Contains(a) && active.Contains(b);
        return false;
    }

    /// <summary>The members of a conversation. Family = everyone on; a direct
    /// chat = exactly its two ids when we know both of them.</summary>
    public List<long> Participants(string convo)
    {
        // The family conversation includes the sender, and Add removes them later. A direct chat
        // where either side is inactive yields an empty list, so Add refuses to send into it.
        var ids = People().Select(p => p.UserId).ToHashSet();
        if (convo == Family) return ids.ToList();
        if (TryParseDirect(convo, out var a, out var b) && ids.Contains(a) && ids.Contains(b))
            return [a, b];
        return [];
    }

    // ---- Messages -------------------------------------------------------
    private static ChatMessage ReadMessage(SqliteDataReader r)
    {
        // Status is left null here; WithStatus, Get and LastMessage fill it only for the viewer's
        // own messages.
        bool deleted = r.GetInt64(11) != 0;
        // A deleted message reads back with no body, file name or size.
        return new ChatMessage(
            r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetString(4),
            deleted || r.IsDBNull(5) ? null : r.GetString(5),
            deleted || r.IsDBNull(6) ? null : r.GetString(6),
            deleted || r.IsDBNull(7) ? null : r.GetInt64(7),
            r.GetString(8), r.GetString(9), null,
            ReplyTo: r.IsDBNull(10) ? null : r.GetInt64(10),
            Deleted: deleted);
    }

    // Reply preview and reactions, looked up per message.
    private static ChatMessage Decorate(SqliteConnection db, ChatMessage m)
    {
        // A reply whose target row no longer exists gets an empty name and "Deleted message".
        if (m.ReplyTo is { } rid)
        {
            using var c = db.CreateCommand();
            c.CommandText = "SELECT sender_name, kind, body, file_name, deleted FROM messages WHERE id = $id";
            c.Parameters.AddWithValue("$id", rid);
            using var r = c.ExecuteReader();
            if (r.Read())
            {
                // Preview by target: a tombstone shows "Deleted message", images and videos get
                // fixed labels, files show their name, and anything else shows its body.
                string preview = r.GetInt64(4) != 0 ? "Deleted message" : r.GetString(1) switch
                {
                    "image" => "Photo",
                    "video" => "Video",
                    "file" => r.IsDBNull(3) ? "File" : r.GetString(3),
                    _ => r.IsDBNull(2) ? "" : r.GetString(2),
                };
                // Caps the preview at 120 characters plus an ellipsis: a 130-character body
                // becomes 121 characters.
                if (preview.Length > 120) preview = preview[..120] + "…";
                m = m with { ReplyName = r.GetString(0), ReplyText = preview };
            }
            else m = m with { ReplyName = "", ReplyText = "Deleted message" };
        }
        // Reactions come back in rowid order. Changing an emoji updates the row in place, so it
        // keeps its position.
        var reactions = new List<ChatReaction>();
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT user_id, emoji FROM reactions WHERE msg_id = $id ORDER BY rowid";
            c.Parameters.AddWithValue("$id", m.Id);
            using var r = c.ExecuteReader();
            while (r.Read()) reactions.Add(new ChatReaction(r.GetInt64(0), r.GetString(1)));
        }
        return m with { Reactions = reactions };
    }

    // For our own outgoing messages: delivered = every addressee acked, seen =
    // every addressee read it.
    private static string StatusOf(SqliteConnection db, long messageId)
    {
        // SUM over the boolean tests counts the filled timestamps; COALESCE turns the NULL from
        // SUM over zero rows into 0.
        using var c = db.CreateCommand();
        c.CommandText = "SELECT COUNT(*), COALESCE(SUM(delivered_at IS NOT NULL), 0), " +
                        "COALESCE(SUM(seen_at IS NOT NULL), 0) FROM receipts WHERE msg_id = $id";
        c.Parameters.AddWithValue("$id", messageId);
        using var r = c.ExecuteReader();
        r.Read();
        long n = r.GetInt64(0), del = r.GetInt64(1), seen = r.GetInt64(2);
        // No receipts means the message had no other recipients. Otherwise, with 3 receipts, 3
        // delivered and 2 seen the status is "delivered", and with only 2 delivered it is "sent".
        if (n == 0) return "sent";
        if (seen == n) return "seen";
        return del == n ? "delivered" : "sent";
    }

    /// <summary>
    /// Shares one connection across every Decorate and StatusOf call in the batch; only messages
    /// the viewer sent get a status.
    /// </summary>
    private List<ChatMessage> WithStatus(List<ChatMessage> messages, long viewer)
    {
        using var db = Open();
        return messages.Select(m => Decorate(db, m.SenderUser == viewer
            ? m with { Status = StatusOf(db, m.Id) } : m)).ToList();
    }

    /// <summary>One message, exactly as this peer renders it — with its status
    /// when the viewer sent it.</summary>
    public ChatMessage? Get(long id, long viewer)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id, convo, sender_user, sender_name, kind, body, file_name, file_size, " +
                        "sent_at, client_id, reply_to, deleted FROM messages WHERE id = $id";
        c.Parameters.AddWithValue("$id", id);
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        var m = ReadMessage(r);
        // Finishes the reader before Decorate and StatusOf run their own queries on the same
        // connection.
        r.Close();
        return Decorate(db, m.SenderUser == viewer ? m with { Status = StatusOf(db, id) } : m);
    }

    /// <summary>
    /// Store a message and its receipt rows. Returns the stored message plus
    /// the OTHER members of its conversation. null if the sender isn't in the
    /// conversation or the client id is empty or longer than 64 characters.
    /// </summary>
    public (ChatMessage Message, bool Created, List<long> Participants)? Add(
        string convo, long sender, string senderName, string kind, string? body,
        string? fileName, long? fileSize, string? filePath, string clientId, long? replyTo = null)
    {
        // Participants opens its own connection before this method opens its own.
        var participants = Participants(convo);
        // The client id must be 1 to 64 characters, and the sender must be an active member of the
        // conversation.
        if (!participants.Contains(sender) || clientId.Length is > 64 or 0) return null;
        if (body is { Length: > MaxTextLength }) body = body[..MaxTextLength];
        var others = participants.Where(u => u != sender).ToList();

        using var db = Open();
        // Dedup: a resend with the same sender and client id returns the stored row with Created
        // set to false, and writes no new receipts.
        var existing = Scalar(db, "SELECT id FROM messages WHERE sender_user = $s AND client_id = $c",
            ("$s", sender), ("$c", clientId));
        if (existing is not null) return (Get(Convert.ToInt64(existing), sender)!, false, others);

        // A reply only threads if it points at a message of THIS conversation.
        if (replyTo is not null && Convert.ToInt64(Scalar(db,
                "SELECT COUNT(*) FROM messages WHERE id = $id AND convo = $c",
                ("$id", replyTo), ("$c", convo)))==0)
            replyTo = null;

        Run(db, """
            INSERT INTO messages(convo, sender_user, sender_name, kind, body, file_name, file_size, file_path, sent_at, client_id, reply_to)
            VALUES($convo, $s, $n, $k, $b, $fn, $fs, $fp, $at, $c, $re)
            """, ("$convo", convo), ("$s", sender), ("$n", senderName), ("$k", kind),
             ("$b", body), ("$fn", fileName),
             ("$fs", fileSize), ("$fp", filePath), ("$at", Now()), ("$c", clientId), ("$re", replyTo));
        // last_insert_rowid is read on the same connection, so it is this insert's id.
        long id = Convert.ToInt64(Scalar(db, "SELECT last_insert_rowid()"));
        // One blank receipt per other member: a family of 4 active people gives 3 rows. These rows
        // drive StatusOf, the unread counts and MarkSeen.
        foreach (var u in others) Run(db,
            "INSERT INTO receipts(msg_id, user_id) VALUES($m, $u)", ("$m", id), ("$u", u));
        // Read back with the sender as viewer, so a new message carries status "sent".
        return (Get(id, sender)!, true, others);
    }

    /// <summary>A conversation page, oldest → newest. `before` pages backwards.</summary>
    public List<ChatMessage> Messages(string convo, long viewer, long? before = null, int limit = 50)
    {
        // Takes the newest rows first, then reverses them. With ids 1–120 and limit 50, the first
        // page is 71–120 in ascending order, and before=71 then gives 21–70.
        var list = new List<ChatMessage>();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id, convo, sender_user, sender_name, kind, body, file_name, file_size, " +
                        "sent_at, client_id, reply_to, deleted FROM messages WHERE convo = $c " +
                        "AND ($b IS NULL OR id < $b) ORDER BY id DESC LIMIT $n";
        c.Parameters.AddWithValue("$c", convo);
        c.Parameters.AddWithValue("$b", before is null ? DBNull.Value : before);
        // A limit outside 1–200 is clamped, so 0 fetches one row.
        c.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 200));
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(ReadMessage(r));
        list.Reverse();
        return WithStatus(list, viewer);
    }

    /// <summary>
    /// Messages the viewer can see that are newer than `afterId` — the whole
    /// conversation set in one ordered scan, filtered by active membership.
    /// </summary>
    public List<ChatMessage> MessagesAfter(long viewer, long afterId, int limit = 1000)
    {
        // Membership is judged against who is active now, not who was active when each message was
        // sent.
        var active = People().Select(p => p.UserId).ToHashSet();
        var list = new List<ChatMessage>();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id, convo, sender_user, sender_name, kind, body, file_name, file_size, " +
                        "sent_at, client_id, reply_to, deleted FROM messages WHERE id > $a ORDER BY id LIMIT $n";
        c.Parameters.AddWithValue("$a", afterId);
        // Scans at most three times the limit; the loop stops as soon as limit visible messages
        // are collected.
        c.Parameters.AddWithValue("$n", limit * 3);   // overfetch: not every row is mine to see
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            var m = ReadMessage(r);
            if (InConversation(m.Convo, viewer, active)) list.Add(m);
            if (list.Count >= limit) break;
        }
        return WithStatus(list, viewer);
    }

    // ---- Conversation summaries ---------------------------------------------
    public List<ChatConversation> Conversations(long viewer)
    {
        // An inactive viewer gets nothing. Otherwise there is one direct entry per other active
        // person, even with no messages, and the family entry appears once at least two people are
        // active.
        var people = People();
        if (!people.Any(p => p.UserId == viewer)) return [];
        var list = new List<ChatConversation>();
        foreach (var p in people.Where(p => p.UserId != viewer))
        {
            string convo = DirectId(viewer, p.UserId);
            list.Add(new ChatConversation(convo, "direct", p.Name, p.UserId,
                LastMessage(convo, viewer), UnreadIn(convo, viewer)));
        }
        if (people.Count >= 2)
            list.Add(new ChatConversation(Family, "group", "Family", null,
                LastMessage(Family, viewer), UnreadIn(Family, viewer)));
        // Conversations with no messages sort as id 0, after any with messages, and ties are
        // broken by title.
        return list.OrderByDescending(c => c.Last?.Id ?? 0)
            .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Tombstones are included, so a deleted last message still shows, as ReadMessage's blanked
    /// form.
    /// </summary>
    private ChatMessage? LastMessage(string convo, long viewer)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id, convo, sender_user, sender_name, kind, body, file_name, file_size, " +
                        "sent_at, client_id, reply_to, deleted FROM messages WHERE convo = $c " +
                        "ORDER BY id DESC LIMIT 1";
        c.Parameters.AddWithValue("$c", convo);
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        var m = ReadMessage(r);
        r.Close();
        return Decorate(db, m.SenderUser == viewer ? m with { Status = StatusOf(db, m.Id) } : m);
    }

    /// <summary>
    /// Only receipts addressed to the viewer are counted, so their own messages never count as
    /// unread. Tombstones are excluded.
    /// </summary>
    public int UnreadIn(string convo, long viewer)
    {
        using var db = Open();
        return Convert.ToInt32(Scalar(db,
            "SELECT COUNT(*) FROM receipts r JOIN messages m ON m.id = r.msg_id " +
            "WHERE r.user_id = $u AND r.seen_at IS NULL AND m.convo = $c AND m.deleted = 0",
            ("$u", viewer), ("$c", convo)));
    }

    /// <summary>
    /// Same count as UnreadIn, but across every conversation, with no active-membership filter.
    /// </summary>
    public int UnreadTotal(long viewer)
    {
        using var db = Open();
        return Convert.ToInt32(Scalar(db,
            "SELECT COUNT(*) FROM receipts r JOIN messages m ON m.id = r.msg_id " +
            "WHERE r.user_id = $u AND r.seen_at IS NULL AND m.deleted = 0", ("$u", viewer)));
    }

    /// <summary>
    /// Mark messages delivered. Returns the messages actually NEWLY acknowledged
    /// with their conversation, sender and resulting status.
    /// </summary>
    public List<ChatDelivery> MarkDelivered(long viewer, IEnumerable<long> messageIds)
    {
        // The update only matches a receipt with no delivery time yet, so repeated or unknown ids
        // change 0 rows and return nothing.
        var delivered = new List<ChatDelivery>();
        using var db = Open();
        foreach (var id in messageIds)
            if (Run(db, "UPDATE receipts SET delivered_at = $t WHERE msg_id = $m " +
                        "AND user_id = $u AND delivered_at IS NULL",
                    ("$t", Now()), ("$m", id), ("$u", viewer)) != 0)
                delivered.Add(DeliveryOf(db, id));
        return delivered;
    }

    /// <summary>Bulk-read a conversation up to a message id — seen implies
    /// delivered.</summary>
    public List<ChatDelivery> MarkSeen(long viewer, string convo, long upTo)
    {
        // Ids are collected first and the updates run after the reader is done. Only unseen
        // receipts at or below upTo are touched.
        var ids = new List<long>();
        using var db = Open();
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT r.msg_id FROM receipts r JOIN messages m ON m.id = r.msg_id " +
                            "WHERE r.user_id = $u AND r.seen_at IS NULL AND m.convo = $c AND m.id <= $up";
            c.Parameters.AddWithValue("$u", viewer);
            c.Parameters.AddWithValue("$c", convo);
            c.Parameters.AddWithValue("$up", upTo);
            using var r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        var seen = new List<ChatDelivery>();
        foreach (var id in ids)
        {
            // COALESCE keeps an earlier delivery time; a receipt seen without a delivery time is
            // stamped delivered at the same moment.
            Run(db, "UPDATE receipts SET seen_at = $t, delivered_at = COALESCE(delivered_at, $t) " +
                    "WHERE msg_id = $m AND user_id = $u", ("$t", Now()), ("$m", id), ("$u", viewer));
            // Read after the update, so the status reflects this seen mark.
            seen.Add(DeliveryOf(db, id));
        }
        return seen;
    }

    /// <summary>
    /// Expects the message row to exist; it is only called after a receipt update for that id has
    /// matched.
    /// </summary>
    private ChatDelivery DeliveryOf(SqliteConnection db, long id)
    {
        using var c = db.CreateCommand();
        c.CommandText = "SELECT convo, sender_user FROM messages WHERE id = $id";
        c.Parameters.AddWithValue("$id", id);
        using var r = c.ExecuteReader();
        r.Read();
        string convo = r.GetString(0);
        long sender = r.GetInt64(1);
        r.Close();
        return new ChatDelivery(id, convo, sender, StatusOf(db, id));
    }

    // ---- Delete · react · search · status ------------------------------
    /// <summary>Delete for everyone (the author only): a TOMBSTONE, so every
    /// peer converges on "Message deleted". Returns the conversation, its
    /// members and the former attachment path.</summary>
    public (string Convo, List<long> Participants, string? Path)? Delete(long id, long viewer)
    {
        // Only the author can delete, and only once; a missing row or a second delete returns
        // null. The row stays as a tombstone, so ids, threads and receipts keep resolving.
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT convo, sender_user, file_path, deleted FROM messages WHERE id = $id";
        c.Parameters.AddWithValue("$id", id);
        using var r = c.ExecuteReader();
        if (!r.Read() || r.GetInt64(1) != viewer || r.GetInt64(3) != 0) return null;
        string convo = r.GetString(0);
        string? path = r.IsDBNull(2) ? null : r.GetString(2);
        r.Close();
        // Clears the content and the stored path, and drops reactions. The file itself is left
        // alone; its former path is returned to the caller.
        Run(db, "UPDATE messages SET deleted = 1, body = NULL, file_name = NULL, file_size = NULL, " +
                "file_path = NULL WHERE id = $id", ("$id", id));
        Run(db, "DELETE FROM reactions WHERE msg_id = $id", ("$id", id));
        return (convo, Participants(convo), path);
    }

    /// <summary>Toggle/replace one member's reaction ("" removes it).</summary>
    public (string Convo, List<long> Participants, List<ChatReaction> Reactions)? React(
        long id, long viewer, string? emoji)
    {
        // Tombstones and unknown ids both return null, because the scalar is not a string.
        using var db = Open();
        var conv = Scalar(db, "SELECT convo FROM messages WHERE id = $id AND deleted = 0", ("$id", id));
        if (conv is not string convo) return null;
        var participants = Participants(convo);
        if (!participants.Contains(viewer)) return null;
        // A null, empty or whitespace emoji removes the viewer's reaction.
        if (string.IsNullOrWhiteSpace(emoji))
            Run(db, "DELETE FROM reactions WHERE msg_id = $m AND user_id = $u", ("$m", id), ("$u", viewer));
        else
        {
            emoji = emoji.Trim();
            // Measured after trimming, in UTF-16 units; a longer value returns null and changes
            // nothing.
            if (emoji.Length > 16) return null;
            Run(db, "INSERT INTO reactions(msg_id, user_id, emoji) VALUES($m, $u, $e) " +
                    "ON CONFLICT(msg_id, user_id) DO UPDATE SET emoji = $e", ("$m", id), ("$u", viewer), ("$e", emoji));
        }
        // A stub message with no ReplyTo makes Decorate run only its reactions query.
        var reactions = Decorate(db, new ChatMessage(id, convo, 0, "", "text",
            null, null, null, "", "", null)).Reactions ?? [];
        return (convo, participants, reactions);
    }

    /// <summary>Case-insensitive search over THIS device's history — the whole
    /// family's messages live here, so search is local.</summary>
    public List<ChatMessage> Search(long viewer, string query, string? convo, int limit = 50)
    {
        query = query.Trim();
        // A blank or whitespace query returns nothing rather than matching everything.
        if (query.Length == 0) return [];
        var active = People().Select(p => p.UserId).ToHashSet();
        // Uses '!' as the LIKE escape, escaping it first so the escapes added later are not
        // doubled: "50%_off!" becomes "%50!%!_off!!%".
        string pattern = "%" + query.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";
        var list = new List<ChatMessage>();
        using var db = Open();
        using var c = db.CreateCommand();
        // SQLite's LIKE ignores case only for ASCII letters. Tombstones are skipped, and a null
        // convo searches all conversations.
        c.CommandText = $"SELECT {MessageColumns} FROM messages WHERE deleted = 0 AND ($c IS NULL OR convo = $c) " +
                        "AND (body LIKE $q ESCAPE '!' OR file_name LIKE $q ESCAPE '!') ORDER BY id DESC LIMIT $n";
        c.Parameters.AddWithValue("$c", convo ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("$q", pattern);
        // Reads up to four times the limit, since some rows belong to conversations the viewer is
        // not in.
        c.Parameters.AddWithValue("$n", limit * 4);
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            var m = ReadMessage(r);
            if (InConversation(m.Convo, viewer, active)) list.Add(m);
            if (list.Count >= limit) break;
        }
        return WithStatus(list, viewer);
    }

    /// <summary>Per-member receipt detail for MY message — who has it, and when
    /// each got past "delivered". null if the message isn't mine.</summary>
    public List<ChatReceipt>? Receipts(long id, long viewer)
    {
        // Returns null unless the viewer wrote the message.
        using var db = Open();
        if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM messages WHERE id = $id AND sender_user = $u",
                ("$id", id), ("$u", viewer))) == 0) return null;
        var list = new List<ChatReceipt>();
        using var c = db.CreateCommand();
        // The LEFT JOIN keeps receipts for people without a name row, and their name reads as an
        // empty string.
        c.CommandText = "SELECT r.user_id, COALESCE(p.name, ''), r.delivered_at, r.seen_at FROM receipts r " +
                        "LEFT JOIN people p ON p.user_id = r.user_id WHERE r.msg_id = $id " +
                        "ORDER BY p.name COLLATE NOCASE";
        c.Parameters.AddWithValue("$id", id);
        using var rd = c.ExecuteReader();
        while (rd.Read()) list.Add(new ChatReceipt(rd.GetInt64(0), rd.GetString(1),
            rd.IsDBNull(2) ? null : rd.GetString(2), rd.IsDBNull(3) ? null : rd.GetString(3)));
        return list;
    }


    /// <summary>Every attachment this sender stored, as (messageId, filePath) —
    /// the set that rides along in a backup.</summary>
    public List<(long MessageId, string Path)> AttachmentsOfSender(long sender)
    {
        // Tombstones have file_path cleared, so they never appear here.
        var list = new List<(long MessageId, string Path)>();
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id, file_path FROM messages " +
                        "WHERE sender_user = $u AND file_path IS NOT NULL";
        c.Parameters.AddWithValue("$u", sender);
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add((r.GetInt64(0), r.GetString(1)));
        return list;
    }
    /// <summary>Resolve an attachment to its path, if `messageId` is a message
    /// the viewer is party to with an attachment. null otherwise.</summary>
    public (string Path, string FileName)? Attachment(long messageId, long viewer)
    {
        string? path, name;
        using (var db = Open())
        using (var c = db.CreateCommand())
        {
            // Needs a stored path and a live message; the display name falls back to the last
            // segment of the path.
            c.CommandText = "SELECT convo, file_path, file_name FROM messages " +
                            "WHERE id = $id AND file_path IS NOT NULL AND deleted = 0";
            c.Parameters.AddWithValue("$id", messageId);
            using var r = c.ExecuteReader();
            if (!r.Read()) return null;
            string convo = r.GetString(0);
            path = r.GetString(1);
            name = r.IsDBNull(2) ? Path.GetFileName(path) : r.GetString(2);
            r.Close();
            var people = People().Select(p => p.UserId).ToHashSet();
            // People opens its own connection while this one is still open; membership is judged
            // against the current active set.
            if (!InConversation(convo, viewer, people)) return null;
        }
        return (path, name!);
    }
}
