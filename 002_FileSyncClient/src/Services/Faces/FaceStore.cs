using System.Data;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services.Faces;

/// <summary>Faces database: each user's settings, people and faces, synced between their computers.
/// Held in one database file, encrypted or plain.</summary>
public sealed class FaceStore
{
    /// <summary>"Maybe": similar enough to review — the question button and the gallery's filters use it.</summary>
    public const float MaybeSimilarity = 0.363f;
    /// <summary>How far ahead the best match has to be before a face is placed on its own.</summary>
    private const float Margin = 0.08f;
    private readonly string _file;
    private readonly Func<DbKeyChoice>? _dbKeys;
    /// <summary>The key the open file needs (64-hex), while it is encrypted — the connections open with it.</summary>
    private string? _keyHex;
    /// <summary>Whether the open file is encrypted: decided where it is opened (<see cref="TryReady"/>).</summary>
    private bool _fileEncrypted;

    /// <summary>"Sure" itself depends on the placement level: low is tolerant, high is strict.</summary>
    public static float SureSimilarity(int askLevel) => askLevel switch
    {
        0 => 0.46f,
        2 => 0.58f,
        _ => 0.52f,
    };

    /// <summary>False while the file is encrypted and no key is here — until one arrives and
    /// <see cref="TryReady"/> opens it. Access waits for that (<see cref="Open"/> throws meanwhile).</summary>
    public bool IsReady { get; private set; }

    private readonly Dictionary<long, List<Rec>> _index = [];

    /// <summary>Creates the file's directory and opens the file when its state allows it.</summary>
    public FaceStore(string dbFile, Func<DbKeyChoice>? dbKeys = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dbFile)!);
        _file = dbFile;
        _dbKeys = dbKeys;
        TryReady();
    }

    /// <summary>Opens when the file's state allows it — subject to <see cref="IsReady"/>: an
    /// encrypted file is opened with the accounts' keys, the first that works (without a key
    /// there is nothing more to do now); a plain file continues as plain, until
    /// <see cref="SealAtExit"/> looks at the settings; no file → in the mode of the settings.
    /// Returns False without a working key. Called at construction and before every connection
    /// (<see cref="Open"/>), so it is retried until it succeeds.</summary>
    public bool TryReady()
    {
        lock (_gate)
        {
            if (IsReady) return true;
            var choice = _dbKeys?.Invoke();
            // An empty file counts as no file, so it is set up in the mode the settings ask for.
            var exists = File.Exists(_file) && new FileInfo(_file).Length > 0;
            if (exists && !EncryptedDb.IsPlainFile(_file))
            {
                // Each account key is tried against the file. The first that opens it is kept for
                // all later connections.
                _keyHex = choice is null ? null
                    : EncryptedDb.FindWorkingKey(_file, choice, ScopeFaces);
                // The store stays not ready. Open calls TryReady again, so a key that arrives
                // later still opens the file.
                if (_keyHex is null) return false;
                _fileEncrypted = true;
            }
            else if (!exists && choice is { Encrypt: true,
                         AccountKeys: { Count: > 0 } accountKeys })
            {
                // A new file is created encrypted with the first account's key when the settings
                // ask for encryption.
                _keyHex = EncryptedDb.KeyHex(accountKeys[0], ScopeFaces);
                _fileEncrypted = true;
            }
            else if (choice?.AccountKeys is { Count: > 0 })
                _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], ScopeFaces);
            InitSchema();
            IsReady = true;
            return true;
        }
    }

    /// <summary>End of the program: if encryption is wanted and the file is a plaintext one — it
    /// is converted, in place; if encryption is off and the file is encrypted — it turns plain.
    /// Returns the conversion's result, or null when nothing is to be done.</summary>
    public string? SealAtExit(DbKeyChoice choice)
    {
        lock (_gate)
        {
            // Without account keys nothing is converted, in either direction.
            if (!IsReady || choice.AccountKeys.Count == 0) return null;
            if (!_fileEncrypted && choice.Encrypt)
                return EncryptedDb.ConvertFile(_file, null,
                    EncryptedDb.KeyHex(choice.AccountKeys[0], ScopeFaces));
            if (_fileEncrypted && !choice.Encrypt && _keyHex != null)
                return EncryptedDb.ConvertFile(_file, _keyHex, null);
            return null;
        }
    }

    /// <summary>Every public call holds this lock for its whole work, results included: one call at a time.</summary>
    private readonly object _gate = new();

    SqliteConnection Open()
    {
        // When the file still cannot be opened, every public call fails with StoreLockedException
        // instead of reaching an unopened file.
        if (!IsReady && !TryReady()) throw new StoreLockedException();
        return EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
    }

    /// <summary>Scope of the store's at-rest key derivation — named for the subject it serves.</summary>
    private const string ScopeFaces = "faces";

    private void InitSchema()
    {
        using var c = EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);

        // settings: one row per user - activation, placement level, scan index, revision;
        // faces: every face found in a photo, together with its embedding ("float32" BLOB)
        // so grouping starts without recalculation.
        Run(c, """
            CREATE TABLE IF NOT EXISTS settings(
                user_id   INTEGER PRIMARY KEY,
                enabled   INTEGER NOT NULL DEFAULT 0,
                ask_level INTEGER NOT NULL DEFAULT 1,
                scan_seq  INTEGER NOT NULL DEFAULT 0,
                rev       INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS people(
                id      INTEGER PRIMARY KEY AUTOINCREMENT,
                user_id INTEGER NOT NULL,
                name    TEXT);
            CREATE TABLE IF NOT EXISTS faces(
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                user_id     INTEGER NOT NULL,
                hash        TEXT NOT NULL,
                x REAL NOT NULL, y REAL NOT NULL, w REAL NOT NULL, h REAL NOT NULL,
                score       REAL NOT NULL,
                fp          BLOB NOT NULL,
                good        INTEGER NOT NULL,
                person_id   INTEGER,
                confirmed   INTEGER NOT NULL DEFAULT 0,
                cand_person INTEGER,
                cand_sim    REAL,
                skipped     INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS idx_faces_user_hash ON faces(user_id, hash);
            CREATE INDEX IF NOT EXISTS idx_faces_user_person ON faces(user_id, person_id);
            CREATE TABLE IF NOT EXISTS rejections(
                face_id   INTEGER NOT NULL,
                person_id INTEGER NOT NULL,
                PRIMARY KEY (face_id, person_id));
            """);
    }

    /// <summary>Runs a statement with named parameters; returns the number of affected rows.</summary>
    private static int Run(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, val) in args) cmd.Parameters.AddWithValue(name, val ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, val) in args) cmd.Parameters.AddWithValue(name, val ?? DBNull.Value);
        // NULL in the database comes out of ExecuteScalar as DBNull — it is returned as null here
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    /// <summary>Marks the user's state as changed: the settings row is created if missing and
    /// its revision is bumped, so the change is passed on by the sync.</summary>
    private static void Touch(SqliteConnection db, long user)
    {
        // The row is created first so the revision update always has a row to bump.
        Run(db, "INSERT OR IGNORE INTO settings(user_id) VALUES($u)", ("$u", user));
        Run(db, "UPDATE settings SET rev = rev + 1 WHERE user_id = $u", ("$u", user));
    }

    private static byte[] ToBytes(float[] f)
    {
        // Four bytes per float, in the machine's byte order; 128 floats become 512 bytes.
        var b = new byte[f.Length * 4];
        Buffer.BlockCopy(f, 0, b, 0, b.Length);
        return b;
    }

    private static float[] ToFloats(byte[] b)
    {
        // The length must be a multiple of 4; otherwise BlockCopy is asked for more bytes than the
        // array holds and throws.
        var f = new float[b.Length / 4];
        Buffer.BlockCopy(b, 0, f, 0, b.Length);
        return f;
    }

    /// <summary>Settings of a given user; the row is established on the first request, with the startup state off.</summary>
    public FaceSettings Settings(long user)
    {
        lock (_gate)
        {
            using var c = Open();
            Run(c, "INSERT OR IGNORE INTO settings(user_id) VALUES($u)", ("$u", user));
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT enabled, ask_level, scan_seq, rev FROM settings WHERE user_id = $u";
            cmd.Parameters.AddWithValue("$u", user);
            using var r = cmd.ExecuteReader();
            // The insert above guarantees the row, so Read always succeeds.
            r.Read();
            return new FaceSettings(r.GetInt64(0) != 0, (int)r.GetInt64(1), r.GetInt64(2), r.GetInt64(3));
        }
    }

    /// <summary>Changing the function's activation state.</summary>
    public void SetEnabled(long user, bool on)
    {
        lock (_gate)
        {
            using var c = Open();
            Run(c, "INSERT OR IGNORE INTO settings(user_id) VALUES($u)", ("$u", user));
            Run(c, "UPDATE settings SET enabled = $e WHERE user_id = $u", ("$e", on ? 1 : 0), ("$u", user));
            Touch(c, user);
        }
    }

    /// <summary>Change of the user's placement level; it affects the placement of new faces.</summary>
    public void SetAskLevel(long user, int level)
    {
        lock (_gate)
        {
            using var c = Open();
            Run(c, "INSERT OR IGNORE INTO settings(user_id) VALUES($u)", ("$u", user));
            Run(c, "UPDATE settings SET ask_level = $a WHERE user_id = $u",
                ("$a", Math.Clamp(level, 0, 2)), ("$u", user));
            Touch(c, user);
        }
    }

    /// <summary>Revisions of the users that have a settings row (even without faces).</summary>
    public Dictionary<long, long> Revs()
    {
        lock (_gate)
        {
            var r = new Dictionary<long, long>();
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT user_id, rev FROM settings";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) r[rd.GetInt64(0)] = rd.GetInt64(1);
            return r;
        }
    }

    /// <summary>The user's state for syncing: settings, people, faces (with their embedding),
    /// rejections — null when the user has no settings row.</summary>
    public FaceSnapshot? Export(long user)
    {
        lock (_gate)
        {
            using var c = Open();
            FaceSnapshot? snap = null;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT enabled, ask_level, rev FROM settings WHERE user_id = $u";
                cmd.Parameters.AddWithValue("$u", user);
                using var r = cmd.ExecuteReader();
                if (r.Read()) snap = new FaceSnapshot(user, r.GetInt64(0) != 0,
                    (int)r.GetInt64(1), r.GetInt64(2), [], [], []);
            }
            // A user without a settings row has nothing to sync.
            if (snap == null) return null;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id, name FROM people WHERE user_id = $u";
                cmd.Parameters.AddWithValue("$u", user);
                using var r = cmd.ExecuteReader();
                while (r.Read()) snap.People.Add(new SnapPerson(r.GetInt64(0),
                    r.IsDBNull(1) ? null : r.GetString(1)));
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT id, hash, x, y, w, h, score, fp, good, person_id, confirmed,
                           cand_person, cand_sim, skipped
                    FROM faces WHERE user_id = $u
                    """;
                cmd.Parameters.AddWithValue("$u", user);
                using var r = cmd.ExecuteReader();
                while (r.Read()) snap.Faces.Add(new SnapFace(r.GetInt64(0), r.GetString(1),
                    r.GetFloat(2), r.GetFloat(3), r.GetFloat(4), r.GetFloat(5), r.GetFloat(6),
                    (byte[])r[7], r.GetInt64(8) != 0, r.IsDBNull(9) ? null : r.GetInt64(9),
                    r.GetInt64(10) != 0, r.IsDBNull(11) ? null : r.GetInt64(11),
                    r.IsDBNull(12) ? null : r.GetDouble(12), r.GetInt64(13) != 0));
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT rj.face_id, rj.person_id FROM rejections rj
                    JOIN faces f ON f.id = rj.face_id WHERE f.user_id = $u
                    """;
                cmd.Parameters.AddWithValue("$u", user);
                using var r = cmd.ExecuteReader();
                while (r.Read()) snap.Rejections.Add(new SnapRejection(r.GetInt64(0), r.GetInt64(1)));
            }
            return snap;
        }
    }

    /// <summary>Replaces the user's rows with those of the snapshot; old ids are translated to
    /// new ones — other users are not touched. The scan index only advances to the given value,
    /// never back. The whole replacement runs in one transaction.</summary>
    public void Import(long user, FaceSnapshot snap, long? advanceScanTo)
    {
        lock (_gate)
        {
            using var c = Open();
            // Disposing the transaction without a commit rolls every delete and insert back, so a
            // failed import leaves the old rows.
            using var tx = c.BeginTransaction();
            // Rejections go before faces, because their subquery finds the user's faces.
            Run(c, "DELETE FROM rejections WHERE face_id IN (SELECT id FROM faces WHERE user_id = $u)", ("$u", user));
            Run(c, "DELETE FROM faces WHERE user_id = $u", ("$u", user));
            Run(c, "DELETE FROM people WHERE user_id = $u", ("$u", user));
            Run(c, "INSERT OR IGNORE INTO settings(user_id) VALUES($u)", ("$u", user));
            Run(c, "UPDATE settings SET enabled = $e, ask_level = $a WHERE user_id = $u",
                ("$e", snap.Enabled ? 1 : 0), ("$a", Math.Clamp(snap.AskLevel, 0, 2)), ("$u", user));
            Dictionary<long, long> people = [];
            // Maps a snapshot person id to the new row id. Null stays null, and an id that is not
            // among the snapshot's people becomes null, leaving the face unassigned.
            long? Person(long? old) => old is long o && people.TryGetValue(o, out var n) ? n : null;
            foreach (var p in snap.People)
            {
                Run(c, "INSERT INTO people(user_id, name) VALUES($u, $n)", ("$u", user), ("$n", p.Name));
                // Snapshot ids are not reused: each row gets a fresh id, and the map carries old
                // to new for the faces, candidates and rejections below.
                people[p.Id] = (long)Scalar(c, "SELECT last_insert_rowid()")!;
            }
            Dictionary<long, long> faces = [];
            foreach (var f in snap.Faces)
            {
                Run(c, """
                    INSERT INTO faces(user_id, hash, x, y, w, h, score, fp, good, person_id,
                                      confirmed, cand_person, cand_sim, skipped)
                    VALUES($u,$hash,$x,$y,$w,$hh,$s,$fp,$g,$p,$c,$cp,$cs,$sk)
                    """, ("$u", user),
                    ("$hash", f.Hash), ("$x", f.X), ("$y", f.Y), ("$w", f.W), ("$hh", f.H),
                    ("$s", f.Score), ("$fp", f.Fp), ("$g", f.Good ? 1 : 0),
                    ("$p", Person(f.PersonId)), ("$c", f.Confirmed ? 1 : 0),
                    ("$cp", Person(f.CandPerson)), ("$cs", Person(f.CandPerson) is null ? null : f.CandSim),
                    ("$sk", f.Skipped ? 1 : 0));
                faces[f.Id] = (long)Scalar(c, "SELECT last_insert_rowid()")!;
            }
            foreach (var rj in snap.Rejections)
            {
                // A rejection is kept only when both its face and its person came with the
                // snapshot. Anything else would point at rows of another user or at nothing.
                if (faces.TryGetValue(rj.FaceId, out var fn) && Person(rj.PersonId) is long pn)
                    Run(c, "INSERT OR IGNORE INTO rejections(face_id, person_id) VALUES($f, $p)",
                        ("$f", fn), ("$p", pn));
            }
            // The scan index only moves forward; a smaller value leaves it as it is.
            if (advanceScanTo is { } s)
                Run(c, "UPDATE settings SET scan_seq = MAX(scan_seq, $s) WHERE user_id = $u", ("$s", s), ("$u", user));
            // The local revision is bumped rather than taken from the snapshot. The settings row,
            // and so the revision, is only ever set here and by Touch.
            Touch(c, user);
            tx.Commit();
            // The cache is dropped only after the commit. It is rebuilt from the new rows on the
            // next IndexOf.
            _index.Remove(user);
        }
    }

    /// <summary>The accounts with faces work turned on.</summary>
    public List<long> EnabledUsers()
    {
        lock (_gate)
        {
            List<long> list = [];
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT user_id FROM settings WHERE enabled = 1";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetInt64(0));
            return list;
        }
    }

    /// <summary>The faces of a photo go into the store (<see cref="FoundFace.Good"/>
    /// distinguishes the good ones from the others) and the good ones into the groups.</summary>
    /// <remarks>Replacing: the rows of an earlier pass of this photo are removed — the faces
    /// together with their rejection records, then the people who have run out — before the
    /// new faces are inserted.</remarks>
    public void AddPhoto(long user, string hash, long seq, List<FoundFace> faces)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // Without a settings row the scalar is null and level 1 applies, which gives the 0.52
            // sure level.
            var sure = FaceStore.SureSimilarity((int)(Scalar(c,
                "SELECT ask_level FROM settings WHERE user_id = $u", ("$u", user)) as long? ?? 1L));
            int removed = RemoveFacesOf(c, user, [hash]);
            // The cached records may point at faces and people just deleted, so the cache is
            // dropped and rebuilt from the remaining rows.
            if (removed > 0) _index.Remove(user);
            var index = IndexOf(c, user);
            bool changed = removed > 0;
            foreach (var f in faces)
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO faces(user_id, hash, x, y, w, h, score, fp, good) VALUES($u,$h,$x,$y,$w,$hh,$s,$fp,$g); SELECT last_insert_rowid()";
                cmd.Parameters.AddWithValue("$u", user);
                cmd.Parameters.AddWithValue("$h", hash);
                cmd.Parameters.AddWithValue("$x", f.X); cmd.Parameters.AddWithValue("$y", f.Y);
                cmd.Parameters.AddWithValue("$w", f.W); cmd.Parameters.AddWithValue("$hh", f.H);
                cmd.Parameters.AddWithValue("$s", f.Score);
                cmd.Parameters.AddWithValue("$fp", ToBytes(f.Fingerprint));
                cmd.Parameters.AddWithValue("$g", f.Good ? 1 : 0);
                long id = (long)cmd.ExecuteScalar()!;
                // The row is stored anyway, so the photo counts as indexed.
                if (!f.Good) continue; // a tiny/small face is not placed in the people
                var rec = new Rec { Id = id, Fp = f.Fingerprint };
                // Place runs before the face joins the index, so the face is never compared with
                // itself. Assign inside Place sets rec.Person, so the record goes into the cache
                // already grouped.
                Place(c, user, index, rec, sure);
                index.Add(rec);
                changed = true;
            }
            // the scan index advances in any case — even if the photo has no face
            Run(c, "UPDATE settings SET scan_seq = MAX(scan_seq, $s) WHERE user_id = $u", ("$s", seq), ("$u", user));
            // An empty photo with nothing removed changes no synced state, so the revision stays
            // as it is.
            if (changed || faces.Count > 0) Touch(c, user);
            tx.Commit();
        }
    }

    /// <summary>Removes all faces of the given photos together with their rejection records,
    /// then the people who have run out; returns the number of removed faces.</summary>
    private static int RemoveFacesOf(SqliteConnection db, long user, IEnumerable<string> hashes)
    {
        int removed = 0;
        foreach (var h in hashes)
        {
            // Rejections go first: their subquery finds the faces by hash, which the next
            // statement deletes.
            Run(db, "DELETE FROM rejections WHERE face_id IN " +
                    "(SELECT id FROM faces WHERE user_id = $u AND hash = $h)",
                ("$u", user), ("$h", h));
            removed += Run(db, "DELETE FROM faces WHERE user_id = $u AND hash = $h",
                ("$u", user), ("$h", h));
        }
        if (removed > 0)
        {
            // People are removed only once no face of the user points at them. Faces that only
            // name a person as candidate do not keep it.
            Run(db, """
                DELETE FROM people WHERE user_id = $u
                    AND id NOT IN (SELECT person_id FROM faces
                                   WHERE user_id = $u AND person_id IS NOT NULL)
                """, ("$u", user));
            // candidates pointing at people that no longer exist are cleared
            Run(db, """
                UPDATE faces SET cand_person = NULL, cand_sim = NULL
                WHERE user_id = $u AND cand_person IS NOT NULL
                  AND cand_person NOT IN (SELECT id FROM people WHERE user_id = $u)
                """, ("$u", user));
        }
        return removed;
    }

    /// <summary>The photos already indexed for the user — hash list.</summary>
    public List<string> Hashes(long user)
    {
        lock (_gate)
        {
            List<string> l = [];
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Photos with no faces have no rows and never appear here; the scan index tracks
            // those.
            cmd.CommandText = "SELECT DISTINCT hash FROM faces WHERE user_id = $u";
            cmd.Parameters.AddWithValue("$u", user);
            using var r = cmd.ExecuteReader();
            while (r.Read()) l.Add(r.GetString(0));
            return l;
        }
    }

    /// <summary>Removing the faces of photos that are no longer here; returns the number removed.</summary>
    public int RemoveHashes(long user, IReadOnlyCollection<string> hashes)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            int removed = RemoveFacesOf(c, user, hashes);
            if (removed > 0)
            {
                _index.Remove(user);
                Touch(c, user);
            }
            tx.Commit();
            return removed;
        }
    }

    #region The people and the grouping index

    private sealed class Rec { public long Id, Person; public float[] Fp = []; }

    List<Rec> IndexOf(SqliteConnection db, long user)
    {
        // The per-user list is cached across calls. Every change to faces or people must either
        // update it or drop it.
        if (_index.TryGetValue(user, out var c)) return c;
        c = [];
        using var cmd = db.CreateCommand();
        // Only good faces are grouped. A NULL person becomes 0, which means unplaced everywhere
        // below.
        cmd.CommandText = "SELECT id, person_id, fp FROM faces WHERE user_id = $u AND good = 1";
        cmd.Parameters.AddWithValue("$u", user);
        using var r = cmd.ExecuteReader();
        while (r.Read()) c.Add(new Rec { Id = r.GetInt64(0), Person = r.IsDBNull(1) ? 0 : r.GetInt64(1), Fp = ToFloats((byte[])r[2]) });
        _index[user] = c;
        return c;
    }

    /// <summary>Similarity with each person, by the average of the three closest faces: a
    /// one-off match counts less than the person's typical face.</summary>
    private static Dictionary<long, float> Scores(List<Rec> index, float[] fp, HashSet<long>? rejected)
    {
        Dictionary<long, List<float>> per = [];
        foreach (var o in index)
        {
            // People rejected for this face are left out before scoring.
            if (o.Person == 0 || rejected?.Contains(o.Person) == true) continue;
            var s = FaceEngine.Similarity(fp, o.Fp);
            if (!per.TryGetValue(o.Person, out var l)) per[o.Person] = l = [];
            l.Add(s);
        }
        // Each person scores the average of their top three similarities. For 0.70, 0.60, 0.50 and
        // 0.20 that is 0.60. A person with only one face scores that single similarity.
        return per.ToDictionary(p => p.Key, p => p.Value.OrderByDescending(x => x).Take(3).Average());
    }

    void Place(SqliteConnection db, long user, List<Rec> index, Rec face, float sure)
    {
        var ranked = Scores(index, face.Fp, null).OrderByDescending(s => s.Value).ToList();
        if (ranked.Count > 0)
        {
            var (best, sim) = ranked[0];
            var second = ranked.Count > 1 ? ranked[1].Value : 0f;
            // With one known person, second is 0 and only the sure level applies. With several,
            // the best must lead by the margin: sure 0.52, best 0.60 and second 0.55 differ by
            // only 0.05, so the face becomes a "maybe" for the best person instead of being
            // placed.
            if (sim >= sure && sim - second >= Margin)
            {
                Assign(db, face, best, false);
                return;
            }
            // Below the sure level but at least 0.363, the best person is only offered as a
            // question.
            if (sim >= MaybeSimilarity)
            {
                SetCandidate(db, face.Id, best, sim);
                return; // a "maybe" waits for the user's answer
            }
        }
        // Establishing a new person: the most similar face that is not yet in a person,
        // and they both become a person.
        Rec? mate = null;
        float pairBest = 0;
        foreach (var o in index)
        {
            if (o.Person != 0) continue;
            var s = FaceEngine.Similarity(face.Fp, o.Fp);
            // A new person needs an unplaced face at least at the sure level. A lone dissimilar
            // face stays unplaced until a match arrives.
            if (s >= sure && s > pairBest) (mate, pairBest) = (o, s);
        }
        // No match means the face stays unplaced with no candidate.
        if (mate == null) return;
        Run(db, "INSERT INTO people(user_id, name) VALUES($u, NULL)", ("$u", user));
        long personId = (long)Scalar(db, "SELECT last_insert_rowid()")!;
        Assign(db, mate, personId, false);
        Assign(db, face, personId, false);
        // Pulling in whoever fits the new person now.
        foreach (var o in index.Where(o => o.Person == 0 && o != mate && o != face).ToList())
        {
            if (Scores(index.Where(x => x.Person == personId).ToList(), o.Fp, null)
                    .TryGetValue(personId, out var s))
            {
                if (s >= sure) Assign(db, o, personId, false);
                else if (s >= MaybeSimilarity) SetCandidate(db, o.Id, personId, s);
            }
        }
    }

    static void Assign(SqliteConnection db, Rec face, long person, bool confirmed)
    {
        face.Person = person;
        // Placing a face clears its open question.
        Run(db, "UPDATE faces SET person_id = $p, confirmed = $c, cand_person = NULL, cand_sim = NULL WHERE id = $i",
            ("$p", person), ("$c", confirmed ? 1 : 0), ("$i", face.Id));
    }

    static void SetCandidate(SqliteConnection db, long faceId, long person, float sim)
        => Run(db, "UPDATE faces SET cand_person = $p, cand_sim = $s WHERE id = $i",
            ("$p", person), ("$s", sim), ("$i", faceId));

    #endregion

    #region The user's report

    /// <summary>The counts of the user's people, open questions and faces.</summary>
    public FaceTotals Totals(long user)
    {
        lock (_gate)
        {
            using var c = Open();
            // Only people that still have faces are counted.
            int persons = Convert.ToInt32(Scalar(c,
                "SELECT COUNT(*) FROM people WHERE user_id = $u AND id IN (SELECT person_id FROM faces WHERE user_id = $u)",
                ("$u", user)) ?? 0);
            int questions = Convert.ToInt32(Scalar(c,
                "SELECT COUNT(*) FROM faces WHERE user_id = $u AND person_id IS NULL AND cand_person IS NOT NULL",
                ("$u", user)) ?? 0);
            int faces = Convert.ToInt32(Scalar(c,
                "SELECT COUNT(*) FROM faces WHERE user_id = $u", ("$u", user)) ?? 0);
            return new FaceTotals(persons, questions, faces);
        }
    }

    public List<PersonRow> People(long user)
    {
        lock (_gate)
        {
            List<PersonRow> list = [];
            using var c = Open();
            using var cmd = c.CreateCommand();
            // The JOIN leaves out people without faces. The picture face is a confirmed one first,
            // then the largest box.
            cmd.CommandText = """
                SELECT p.id, p.name, COUNT(DISTINCT f.hash),
                       (SELECT f2.id FROM faces f2 WHERE f2.person_id = p.id
                        ORDER BY f2.confirmed DESC, f2.w * f2.h DESC LIMIT 1)
                FROM people p JOIN faces f ON f.person_id = p.id
                WHERE p.user_id = $u GROUP BY p.id ORDER BY COUNT(DISTINCT f.hash) DESC
                """;
            cmd.Parameters.AddWithValue("$u", user);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new PersonRow(r.GetInt64(0),
                r.IsDBNull(1) ? null : r.GetString(1), r.GetInt32(2), r.GetInt64(3)));
            return list;
        }
    }

    public List<string> PersonPhotos(long user, long person)
    {
        lock (_gate)
        {
            List<string> list = [];
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT hash FROM faces WHERE user_id = $u AND person_id = $p";
            cmd.Parameters.AddWithValue("$u", user);
            cmd.Parameters.AddWithValue("$p", person);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
    }

    public bool Rename(long user, long person, string name)
    {
        lock (_gate)
        {
            using var c = Open();
            // A blank name is stored as NULL, meaning unnamed.
            int ret = Run(c, "UPDATE people SET name = $n WHERE id = $p AND user_id = $u",
                ("$n", string.IsNullOrWhiteSpace(name) ? null : name.Trim()), ("$p", person), ("$u", user));
            // Names are part of the synced state, so the revision is bumped.
            if (ret > 0) Touch(c, user); // names are synced too
            return ret > 0;
        }
    }

    public bool Merge(long user, long from, long into)
    {
        lock (_gate)
        {
            if (from == into) return false;
            using var c = Open();
            int n = Convert.ToInt32(Scalar(c,
                "SELECT COUNT(*) FROM people WHERE user_id = $u AND id IN ($a, $b)",
                ("$u", user), ("$a", from), ("$b", into)) ?? 0);
            // Both ids must be people of this user. Any other count means one is missing or
            // belongs to someone else.
            if (n != 2) return false;
            // Moved faces count as confirmed, since the user decided the merge.
            Run(c, "UPDATE faces SET person_id = $i, confirmed = 1 WHERE user_id = $u AND person_id = $f",
                ("$i", into), ("$u", user), ("$f", from));
            // Open questions for the removed person now ask about the merged one.
            Run(c, "UPDATE faces SET cand_person = $i WHERE user_id = $u AND cand_person = $f",
                ("$i", into), ("$u", user), ("$f", from));
            Run(c, "DELETE FROM people WHERE id = $f", ("$f", from));
            // The cache is updated in place rather than dropped, so it stays in step with the
            // moved faces.
            foreach (var r in IndexOf(c, user).Where(r => r.Person == from)) r.Person = into;
            Touch(c, user);
            return true;
        }
    }

    /// <summary>The uncertain matches that are waiting for the answer of the user (the top of the list first).</summary>
    public List<QuestionRow> Questions(long user, int limit)
    {
        lock (_gate)
        {
            List<QuestionRow> list = [];
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                SELECT f.id, f.hash, f.cand_person, p.name,
                       (SELECT f2.id FROM faces f2 WHERE f2.person_id = f.cand_person
                        ORDER BY f2.confirmed DESC, f2.w * f2.h DESC LIMIT 1)
                FROM faces f JOIN people p ON p.id = f.cand_person
                WHERE f.user_id = $u AND f.person_id IS NULL AND f.cand_person IS NOT NULL
                ORDER BY f.skipped, f.cand_sim DESC LIMIT $l
                """;
            cmd.Parameters.AddWithValue("$u", user);
            // The limit is clamped to 1..50.
            cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 50));
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new QuestionRow(r.GetInt64(0), r.GetString(1), r.GetInt64(2),
                r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? 0 : r.GetInt64(4)));
            return list;
        }
    }

    public bool Answer(long user, long faceId, string answer)
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT cand_person FROM faces WHERE id = $i AND user_id = $u AND person_id IS NULL AND cand_person IS NOT NULL";
            cmd.Parameters.AddWithValue("$i", faceId);
            cmd.Parameters.AddWithValue("$u", user);
            // Only a still-open question of this user is answered. A placed face, or one with no
            // candidate, returns false.
            if (cmd.ExecuteScalar() is not long person) return false;
            var index = IndexOf(c, user);
            var rec = index.FirstOrDefault(r => r.Id == faceId);
            switch (answer)
            {
                case "yes":
                    // Assign also updates the cached record. Without one, only the row is changed.
                    if (rec != null) Assign(c, rec, person, true);
                    else Run(c, "UPDATE faces SET person_id = $p, confirmed = 1, cand_person = NULL, cand_sim = NULL WHERE id = $i",
                        ("$p", person), ("$i", faceId));
                    break;
                case "no":
                    // Not that person: record the rejection, then look for another candidate among the rest.
                    Run(c, "INSERT OR IGNORE INTO rejections(face_id, person_id) VALUES($f, $p)",
                        ("$f", faceId), ("$p", person));
                    Recandidate(c, index, rec, faceId);
                    break;
                case "skip":
                    // Skipped questions come after the others.
                    Run(c, "UPDATE faces SET skipped = skipped + 1 WHERE id = $i", ("$i", faceId));
                    // The skip count only orders the questions, so the revision is not bumped.
                    return true; // no change to the grouping - the revision is not bumped
                default: return false;
            }
            Touch(c, user);
            return true;
        }
    }

    void Recandidate(SqliteConnection db, List<Rec> index, Rec? rec, long faceId)
    {
        // People already rejected for this face are left out.
        HashSet<long> rejected = [];
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT person_id FROM rejections WHERE face_id = $f";
            cmd.Parameters.AddWithValue("$f", faceId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) rejected.Add(r.GetInt64(0));
        }
        // rec is null when the face is not in the index, which holds only good faces. Such a face
        // gets no new candidate.
        if (rec != null)
        {
            // With nothing left to score, FirstOrDefault yields a value of 0. That is below
            // MaybeSimilarity, so the candidate is cleared.
            var best = Scores(index, rec.Fp, rejected).OrderByDescending(s => s.Value).FirstOrDefault();
            if (best.Value >= MaybeSimilarity)
            {
                SetCandidate(db, faceId, best.Key, best.Value);
                return;
            }
        }
        Run(db, "UPDATE faces SET cand_person = NULL, cand_sim = NULL WHERE id = $i", ("$i", faceId));
    }

    /// <summary>The face's box on the photo — with several faces, the user can see which one is meant.</summary>
    public FaceBox? Box(long user, long faceId)
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT hash, x, y, w, h FROM faces WHERE id = $i AND user_id = $u";
            cmd.Parameters.AddWithValue("$i", faceId);
            cmd.Parameters.AddWithValue("$u", user);
            using var r = cmd.ExecuteReader();
            return r.Read() ? new FaceBox(r.GetString(0), (float)r.GetDouble(1), (float)r.GetDouble(2),
                (float)r.GetDouble(3), (float)r.GetDouble(4)) : null;
        }
    }

    /// <summary>Deletes all the user's faces and people; the scan index starts over.</summary>
    public void DeleteAll(long user)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // Rejections go before faces, because their subquery finds the user's faces.
            Run(c, "DELETE FROM rejections WHERE face_id IN (SELECT id FROM faces WHERE user_id = $u)", ("$u", user));
            Run(c, "DELETE FROM faces WHERE user_id = $u", ("$u", user));
            Run(c, "DELETE FROM people WHERE user_id = $u", ("$u", user));
            // The settings row stays, with its activation and level; only the scan starts over.
            Run(c, "UPDATE settings SET scan_seq = 0 WHERE user_id = $u", ("$u", user));
            Touch(c, user);
            tx.Commit();
            _index.Remove(user);
        }
    }

    #endregion
}
