using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FileSyncClient.Services
{
    public sealed class PhotoCollection
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("created")] public string Created { get; set; } = "";
        [JsonPropertyName("items")] public List<string> Items { get; set; } = new();
    }

    public sealed class UserCollections
    {
        /// <summary>
        /// Bumped on every change, so a client whose copy is older knows it has
        /// to look — and one whose copy is current never downloads the lot.
        /// </summary>
        [JsonPropertyName("rev")] public long Rev { get; set; }
        [JsonPropertyName("collections")] public List<PhotoCollection> Collections { get; set; } = new();
    }

    /// <summary>
    /// A collection the user can't have — a name already taken, a missing id.
    /// Carries the status to send back, 400 unless the thing asked for doesn't
    /// exist at all.
    /// </summary>
    public sealed class CollectionException : Exception
    {
        public CollectionException(string message, int status = 400) : base(message)
            => Status = status;
        public int Status { get; }
    }

    /// <summary>
    /// Collections live with the agent and follow the account, not the phone:
    /// sign in anywhere and you have them. Favourites always exists — there is
    /// nothing to create it from, so it is made the first time the account's
    /// collections are looked at.
    /// </summary>
    public static partial class CollectionStore
    {
        private static readonly object Gate = new();
        private static string _file = "";
        private static Dictionary<string, UserCollections> _users = new();

        public const string FavoritesId = "favorites";
        public const int MaxNameLength = 80;
        public const int MaxCollections = 500;

        [GeneratedRegex("^[0-9a-f]{64}$")]
        private static partial Regex HashPattern();

        public static void Init(string dataDir)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(dataDir);
                _file = Path.Combine(dataDir, "collections.json");
                try
                {
                    if (File.Exists(_file))
                        _users = JsonSerializer.Deserialize<Dictionary<string, UserCollections>>(
                                     File.ReadAllText(_file)) ?? new();
                }
                catch (Exception ex)
                {
                    // The next Save writes only what is in memory, replacing the unreadable file.
                    AppLog.Info("collections", "The collections file could not be read, starting empty: " + ex.Message);
                    _users = new();
                }
            }
        }

        /// <summary>
        /// Caller holds Gate. Creates the account's entry and Favourites in memory only, with no
        /// rev bump or save, so they reach disk with the next change. Favourites always goes first
        /// in the list.
        /// </summary>
        private static UserCollections Of(long user)
        {
            // Keyed by the user id as text, matching the JSON object keys in the file.
            if (!_users.TryGetValue(user.ToString(), out var u))
                _users[user.ToString()] = u = new UserCollections();
            if (u.Collections.All(c => c.Id != FavoritesId))
                u.Collections.Insert(0, new PhotoCollection
                {
                    Id = FavoritesId, Name = "Favourites", Created = DateTime.UtcNow.ToString("o"),
                });
            return u;
        }

        private static void Save(UserCollections u)
        {
            // Rev moves only for this user, but the whole dictionary is written. Writing a temp
            // file and moving it over keeps collections.json from being left half-written.
            u.Rev++;
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_users));
            File.Move(tmp, _file, overwrite: true);
        }

        private static string CleanName(string? name)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) throw new CollectionException("Give the collection a name.");
            if (n.Length > MaxNameLength)
                throw new CollectionException($"Names can be up to {MaxNameLength} characters.");
            return n;
        }

        private static List<string> CleanHashes(IEnumerable<string>? hashes)
        {
            // A hash is a sha256, so 64 hex characters exactly. Anything else is
            // the client's bug, and silently storing rubbish in a user's
            // collection would be much harder to find.
            var clean = (hashes ?? Array.Empty<string>()).Select(h => (h ?? "").ToLowerInvariant())
                .Where(h => HashPattern().IsMatch(h)).Distinct().ToList();
            if (clean.Count > 5000)
                throw new CollectionException("Send up to 5000 photos at a time.");
            return clean;
        }

        /// <summary>
        /// The collections, and the rev that names them. If the client already
        /// has that rev the answer is the rev alone, so a phone pulling
        /// collections every launch doesn't get the whole list each time.
        /// </summary>
        public static (long Rev, List<PhotoCollection>? Collections) List(long user, long? knownRev)
        {
            lock (Gate)
            {
                var u = Of(user);
                // A null knownRev never equals Rev, so it gets the full list. Copies let the
                // caller serialize the result after the lock is released.
                return (u.Rev, knownRev == u.Rev ? null : u.Collections.Select(Copy).ToList());
            }
        }

        private static PhotoCollection Copy(PhotoCollection c)
            => new() { Id = c.Id, Name = c.Name, Created = c.Created, Items = c.Items.ToList() };

        public static string Create(long user, string? name)
        {
            lock (Gate)
            {
                var u = Of(user);
                var clean = CleanName(name);
                // Favourites counts toward the limit, leaving 499 named albums.
                if (u.Collections.Count >= MaxCollections)
                    throw new CollectionException("That is the most collections one account can have.");
                // Case-insensitive: "trip" and "Trip" being two collections would
                // only ever annoy.
                if (u.Collections.Any(c => string.Equals(c.Name, clean, StringComparison.OrdinalIgnoreCase)))
                    throw new CollectionException("There is already a collection with that name.");
                // First 12 of the 32 hex digits of a fresh GUID.
                var id = Guid.NewGuid().ToString("N")[..12];
                u.Collections.Add(new PhotoCollection { Id = id, Name = clean, Created = DateTime.UtcNow.ToString("o") });
                Save(u);
                return id;
            }
        }

        private static PhotoCollection Find(UserCollections u, string id)
            => u.Collections.FirstOrDefault(c => c.Id == id)
               ?? throw new CollectionException("That collection no longer exists.", 404);

        public static void Rename(long user, string? id, string? name)
        {
            lock (Gate)
            {
                var u = Of(user);
                var c = Find(u, id!);
                // Checked before the name, so Favourites is refused whatever name is sent.
                if (c.Id == FavoritesId) throw new CollectionException("Favourites cannot be renamed.");
                var clean = CleanName(name);
                // Excluding itself lets a collection change only the case of its own name.
                if (u.Collections.Any(x => x.Id != c.Id
                        && string.Equals(x.Name, clean, StringComparison.OrdinalIgnoreCase)))
                    throw new CollectionException("There is already a collection with that name.");
                c.Name = clean;
                Save(u);
            }
        }

        public static void Delete(long user, string? id)
        {
            lock (Gate)
            {
                var u = Of(user);
                var c = Find(u, id!);
                if (c.Id == FavoritesId) throw new CollectionException("Favourites cannot be deleted.");
                u.Collections.Remove(c);
                Save(u);
            }
        }

        /// <summary>
        /// How many of the hashes were new to the collection.
        /// </summary>
        public static int Add(long user, string? id, IEnumerable<string>? hashes)
        {
            lock (Gate)
            {
                var u = Of(user);
                var c = Find(u, id!);
                // The set makes each membership check constant time; new hashes are appended in
                // the order sent.
                var have = c.Items.ToHashSet();
                int added = 0;
                foreach (var h in CleanHashes(hashes))
                {
                    if (have.Add(h)) { c.Items.Add(h); added++; }
                }
                // No change means no save and no rev bump, so phones holding the current rev
                // aren't sent the list again.
                if (added > 0) Save(u);
                return added;
            }
        }

        public static int Remove(long user, string? id, IEnumerable<string>? hashes)
        {
            lock (Gate)
            {
                var u = Of(user);
                var c = Find(u, id!);
                var gone = CleanHashes(hashes).ToHashSet();
                int removed = c.Items.RemoveAll(gone.Contains);
                if (removed > 0) Save(u);
                return removed;
            }
        }
    }
}
