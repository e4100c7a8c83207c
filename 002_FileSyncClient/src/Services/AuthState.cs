/*
 * Keeps one PIN or password per account for the Locked folder and checks it, saving each account's
 * state to locked.json in the data folder given to Init. Init loads the dictionary once, and
 * Setup, Verify and Change then read and update it under one lock, saving the whole file after
 * each change. A wrong guess raises a counter, and the fifth one blocks the account for ten
 * minutes. Failures are raised as LockedException with an HTTP-style status that the routes pass
 * straight back to the phone.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>The encrypted Locked folder's PIN: never stored, only a salted PBKDF2 hash, so whoever gets the file learns nothing.</summary>
public sealed class LockedPin
{
    [System.Text.Json.Serialization.JsonPropertyName("salt")] public string Salt { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("hash")] public string Hash { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("fails")] public int Fails { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("locked_until")] public string? LockedUntil { get; set; }
}

public sealed class LockedException : Exception
{
    /// <summary>
    /// The HTTP status LockedRoutes replies with; 400 unless the thrower picks another.
    /// </summary>
    public int Status { get; }
    /// <summary>For the 429 replies: the app shows this as a countdown.</summary>
    public int? RetryAfter { get; }

    public LockedException(string message, int status = 400, int? retryAfter = null) : base(message)
    {
        Status = status;
        RetryAfter = retryAfter;
    }
}

/// <summary>
/// The encrypted Locked folder's PIN on this PC: one PIN per account. Only the salt and a
/// PBKDF2 hash are saved, and the PIN itself is never stored anywhere, on purpose.
/// </summary>
public static class LockedStore
{
    /// <summary>
    /// Each PIN check runs PBKDF2-SHA256 this many times, which makes every guess slow.
    /// </summary>
    private const int Iterations = 120_000;
    private const int MaxFails = 5;
    private static readonly TimeSpan LockFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Guards _file and _users, and every Save runs while holding it.
    /// </summary>
    private static readonly object Gate = new();
    private static string _file = "";
    /// <summary>
    /// Keyed by the account id as a string, which is how the JSON object stores it.
    /// </summary>
    private static Dictionary<string, LockedPin> _users = new();

    /// <summary>
    /// Must run before any other member, or Save has no path. A missing file leaves the map as it
    /// is, and an unreadable one is logged and replaced by an empty map.
    /// </summary>
    public static void Init(string dataDir)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(dataDir);
            _file = Path.Combine(dataDir, "locked.json");
            try
            {
                if (File.Exists(_file))
                {
                    _users = JsonSerializer.Deserialize<Dictionary<string, LockedPin>>(File.ReadAllText(_file))
                             ?? new Dictionary<string, LockedPin>();
                }
            }
            catch (Exception e)
            {
                AppLog.Warn("locked", "The Locked folder file could not be read: " + e.Message);
                _users = new Dictionary<string, LockedPin>();
            }
        }
    }

    /// <summary>
    /// Writes the full JSON to a side file, then moves it over locked.json, so a failed write
    /// leaves the old file whole. Callers hold Gate.
    /// </summary>
    private static void Save()
    {
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_users));
        File.Move(tmp, _file, overwrite: true);
    }

    /// <summary>4 to 8 digits, or a password of 8 to 64 characters.</summary>
    public static bool IsValidPin(string? pin) =>
        pin is { Length: >= 4 and <= 64 } && (pin.Length >= 8 || pin.All(char.IsAsciiDigit));

    /// <summary>
    /// Gives a 32-byte key, Base64-encoded, so the same PIN and salt always give the same string.
    /// </summary>
    private static string HashOf(string pin, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, 32));

    public static bool HasPin(long user)
    {
        lock (Gate) return _users.ContainsKey(user.ToString());
    }

    public static void Setup(long user, string? pin)
    {
        // Validation comes before the lock, so a bad PIN never touches the store. An existing PIN
        // is refused with 409 and can only be replaced through Change.
        if (!IsValidPin(pin)) throw new LockedException("The PIN must be 4 to 8 digits, or the password 8 to 64 characters.");
        lock (Gate)
        {
            if (_users.ContainsKey(user.ToString()))
            {
                throw new LockedException("A PIN is already set.", 409);
            }
            var salt = RandomNumberGenerator.GetBytes(16);
            _users[user.ToString()] = new LockedPin { Salt = Convert.ToBase64String(salt), Hash = HashOf(pin!, salt) };
            Save();
        }
    }

    /// <summary>Throws LockedException (403) for a wrong PIN, (429) when there have been too many tries.</summary>
    public static void Verify(long user, string? pin)
    {
        lock (Gate)
        {
            if (!_users.TryGetValue(user.ToString(), out var entry))
            {
                throw new LockedException("No PIN has been set yet.", 404);
            }
            // A missing or unparsable LockedUntil means the account is not blocked. With 450
            // seconds left the reply is 429 with RetryAfter 450.
            if (DateTime.TryParse(entry.LockedUntil, null, DateTimeStyles.RoundtripKind, out var until) && until > DateTime.UtcNow)
            {
                throw new LockedException("Too many wrong tries. Try again later.", 429, (int)(until - DateTime.UtcNow).TotalSeconds);
            }
            // A PIN that fails IsValidPin is not hashed. Its empty value never matches the stored
            // hash, so it counts as a wrong try like any other.
            var provided = IsValidPin(pin) ? HashOf(pin!, Convert.FromBase64String(entry.Salt)) : "";
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(provided), Convert.FromBase64String(entry.Hash)))
            {
                entry.Fails++;
                // The fifth wrong try resets the counter and blocks the account for ten minutes.
                // After that, five more wrong tries are needed to block it again.
                if (entry.Fails >= MaxFails)
                {
                    entry.Fails = 0;
                    entry.LockedUntil = (DateTime.UtcNow + LockFor).ToString("o");
                }
                Save();
                throw new LockedException("Wrong PIN or password.", 403);
            }
            // A right PIN clears both the counter and any expired block.
            entry.Fails = 0;
            entry.LockedUntil = null;
            Save();
        }
    }

    /// <summary>
    /// Needs the old PIN to pass Verify first, so a wrong old PIN counts toward the lockout. The
    /// new entry gets a fresh salt and zeroed counters.
    /// </summary>
    public static void Change(long user, string? oldPin, string? newPin)
    {
        if (!IsValidPin(newPin)) throw new LockedException("The new PIN must be 4 to 8 digits, or the password 8 to 64 characters.");
        Verify(user, oldPin);
        lock (Gate)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            _users[user.ToString()] = new LockedPin { Salt = Convert.ToBase64String(salt), Hash = HashOf(newPin!, salt) };
            Save();
        }
    }
}
