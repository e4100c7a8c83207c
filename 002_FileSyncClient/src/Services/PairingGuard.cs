using System.Collections.Concurrent;

namespace FileSyncClient.Services;

/// <summary>
/// Before a known phone is shown, checks that the server still has the pairing,
/// unless a heartbeat confirmed it only moments ago. Only one question per phone
/// runs at a time.
/// </summary>
public static class PairingGuard
{
    /// <summary>
    /// How long a confirmation from the heartbeat counts.
    /// </summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromSeconds(5);

    /// <summary>
    /// When a heartbeat last confirmed each phone.
    /// </summary>
    private static readonly ConcurrentDictionary<long, DateTime> _confirmed = new();

    /// <summary>
    /// Questions still running, one per phone.
    /// </summary>
    private static readonly ConcurrentDictionary<long, Task<bool>> _asking = new();

    /// <summary>
    /// Asks whether the phone is still paired. Returns <c>null</c> if the answer
    /// cannot be had.
    /// </summary>
    public static Func<long, Task<bool?>>? Ask;

    /// <summary>
    /// The heartbeat reports the phones the server still has paired.
    /// </summary>
    public static void ConfirmedByHeartbeat(IEnumerable<long> phones)
    {
        var now = DateTime.UtcNow;
        // Phones missing from this report keep their old time and simply age past Fresh.
        foreach (var id in phones)
            _confirmed[id] = now;
    }

    /// <summary>
    /// The phone has left the list: it is forgotten, together with its
    /// confirmation.
    /// </summary>
    public static void Drop(long phoneId)
    {
        _confirmed.TryRemove(phoneId, out _);
        TrustedPhones.Remove(phoneId);
    }

    /// <summary>
    /// May the phone still be shown? Unknown phones and phones confirmed within
    /// <see cref="Fresh"/> need no question.
    /// </summary>
    public static async Task<bool> StillPaired(long phoneId)
    {
        // Phones that TrustedPhones has no info for are not checked at all.
        if (TrustedPhones.Info(phoneId) is null)
            return true;

        // The comparison is strict: a confirmation 3 seconds old counts, but one exactly 5 seconds
        // old does not.
        if (_confirmed.TryGetValue(phoneId, out var at)
            && DateTime.UtcNow - at < Fresh)
            return true;

        var ask = Ask;
        if (ask is null)
            return true;   // nobody to ask

        // Concurrent calls for the same phone share one running question. The entry is removed
        // when that question ends, so a later call asks again.
        var asking = _asking.GetOrAdd(phoneId, async id =>
        {
            var answer = await ask(id);
            // When no answer can be had, the phone stays shown rather than being hidden.
            return answer ?? true;
        });
        try
        {
            return await asking;
        }
        finally
        {
            _asking.TryRemove(new KeyValuePair<long, Task<bool>>(phoneId, asking));
        }
    }
}
