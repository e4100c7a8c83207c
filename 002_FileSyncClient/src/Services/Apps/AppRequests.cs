using System.Security.Cryptography;

namespace FileSyncClient.Services.Apps;

/// <summary>The access wizard. An app that needs a folder creates a request and shows the user a six-digit
/// code. The user sees the waiting requests and taps Allow or Deny.
///
/// Each key has at most one open request at a time. Up to five requests can wait, at most twenty can be
/// opened a minute, and an unanswered request stays open for five minutes. The limits stop the list from
/// being filled with requests.</summary>
public sealed class AppRequests
{
    /// <summary>How long an unanswered request stays open.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan KeepAnswer = TimeSpan.FromMinutes(2);
    public const int MaxWaiting = 5;
    private const int MaxPerMinute = 20;

    private AppGrantStore _grants;
    private Func<DateTime>? _clock;
    private readonly List<Request> _all = new();
    private readonly Queue<DateTime> _recent = new();
    private readonly object _lock = new();

    public AppRequests(AppGrantStore grants, Func<DateTime>? clock = null)
    {
        _grants = grants;
        _clock = clock;
    }

    private DateTime Now => _clock?.Invoke() ?? DateTime.UtcNow;

    private void Sweep()
    {
        var now = Now;
        // A waiting request expires five minutes after Created, and an answered one two minutes
        // after Answered, because Answered is only set once a request is decided.
        _all.RemoveAll(r => r.State == State.Pending ? now - r.Created > Lifetime : now - r.Answered > KeepAnswer);
    }

    /// <summary>Open a request. The same app asking twice while one is open gets the same request back, so a
    /// retry does not pile up codes. The code differs from those of all other waiting requests, so one request
    /// cannot be mistaken for another.</summary>
    public Request Create(string publicKey, string name, string domain)
    {
        using var _ = AppGrantStore.ParseKey(publicKey, out var keyId);
        lock (_lock)
        {
            Sweep();

            // A retry from the same key returns before the rate limits, so it never uses up a
            // slot.
            var existing = _all.FirstOrDefault(r => r.KeyId == keyId && r.State == State.Pending);
            if (existing != null) return existing;

            var now = Now;
            while (_recent.Count > 0 && now - _recent.Peek() > TimeSpan.FromMinutes(1)) _recent.Dequeue();
            // Both limits are checked before enqueueing, so a refused call takes no slot.
            if (_recent.Count >= MaxPerMinute || _all.Count(r => r.State == State.Pending) >= MaxWaiting)
                throw new AppGrantException("Too many requests waiting. Try again in a few minutes.", 429);
            _recent.Enqueue(now);

            string code;
            // D6 pads to six digits, so 42 becomes "000042". With at most five waiting codes out
            // of a million, the loop ends quickly.
            do { code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"); }
            while (_all.Any(r => r.State == State.Pending && r.Code == code));

            // Sixteen random bytes give a 32-character lowercase hex id.
            var request = new Request(
                Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                code,
                publicKey,
                keyId,
                Clean(name, 60),
                Clean(domain, 100) is { Length: > 0 } d ? d : null,
                now);
            _all.Add(request);
            return request;
        }
    }

    /// <summary>Take out characters that cannot be shown as text and trim the ends. The value came in over the
    /// network, so it cannot be trusted just because it is displayed.</summary>
    private static string Clean(string? text, int max = 60)
    {
        var t = new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Only a name (max 60) gets "App" when empty; an empty domain stays empty and becomes
        // null.
        if (t == "" && max == 60) t = "App";
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>Sweeps first, so a request that has run out is not found.</summary>
    public Request? Find(string id)
    {
        lock (_lock) { Sweep(); return _all.FirstOrDefault(r => r.Id == id); }
    }

    /// <summary>Oldest first, so the order in the window does not jump about as requests are added.</summary>
    public List<Request> Waiting()
    {
        lock (_lock) { Sweep(); return _all.Where(r => r.State == State.Pending).OrderBy(r => r.Created).ToList(); }
    }

    /// <summary>The code decides which request is answered, and Allow only ever makes a folder for that
    /// request.</summary>
    public Request? Answer(string code, bool allow, long userId, long quotaBytes)
    {
        lock (_lock)
        {
            Sweep();
            // Only waiting requests match, because codes of answered ones may be reused.
            var request = _all.FirstOrDefault(r => r.Code == code && r.State == State.Pending);
            if (request == null) return null;

            if (allow)
            {
                // If Add throws, the state is not changed, so the request stays waiting.
                var grant = _grants.Add(request.PublicKey, request.Name, request.Domain, userId, quotaBytes);
                request.Folder = grant.Folder;
                request.State = State.Allowed;
            }
            else request.State = State.Denied;
            request.Answered = Now;
            return request;
        }
    }

    /// <summary>Unanswered requests run out after five minutes; decided ones are kept two minutes longer so the
    /// user can see what a tap did. This is in memory only.</summary>
    public sealed record Request(string Id, string Code, string PublicKey, string KeyId, string Name, string? Domain,
        DateTime Created)
    {
        public State State { get; set; }
        public string? Folder { get; set; }
        public DateTime Answered { get; set; }
    }

    public enum State { Pending, Allowed, Denied }
}
