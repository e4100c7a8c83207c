namespace FileSyncClient.Services;

/// <summary>
/// How many shared-file transfers run at once; connected viewers wait their turn.
///
/// <see cref="ShareHost"/> takes one of these and hands it to every <see cref="ShareSession"/>
/// it accepts.
///
/// A downloader and a player are different viewers of the same link: both are gated.
/// </summary>
public sealed class ShareGate
{
    public const int DefaultLimit = 5;
    public const int MinLimit = 1;
    public const int MaxLimit = 20;

    private readonly object _lock = new();
    private readonly LinkedList<Waiter> _line = new();
    private readonly Dictionary<object, int> _activeBy = new();
    private int _active;
    private readonly Func<int> _limit;

    /// <summary>How many people may wait at once, on top of the ones sending. A queue is a
    /// promise to hold the request open, and a promise is a thread and a socket.</summary>
    public int MaxWaiting { get; set; } = 100;

    /// <summary>
    /// With no delegate, the limit is DefaultLimit.
    /// </summary>
    public ShareGate(Func<int>? limit = null) => _limit = limit ?? (() => DefaultLimit);

    /// <summary>
    /// Read on every use and clamped, so a delegate returning 0 gives 1 and one returning 50 gives
    /// 20.
    /// </summary>
    private int Limit => Math.Clamp(_limit(), MinLimit, MaxLimit);

    public int Active { get { lock (_lock) return _active; } }
    public int Waiting { get { lock (_lock) return _line.Count; } }

    /// <summary>
    /// Wait for a send slot. Returns null when too many are already waiting;
    /// <paramref name="told"/> is called with the waiter's place in line whenever it changes.
    /// </summary>
    /// <remarks>
    /// <paramref name="owner"/> groups this download or stream with everything else its viewer
    /// has on the go: each one alone, the last free slot goes to whoever asked first, however much
    /// she already had.
    /// </remarks>
    public async Task<Slot> EnterAsync(Action<int>? told, CancellationToken ct, object? owner = null)
    {
        LinkedListNode<Waiter> node;
        lock (_lock)
        {
            // The fast path is taken only with nobody in line, so a newcomer cannot overtake
            // waiters while a freed slot is between Release and Pump.
            if (_active < Limit && _line.Count == 0)
            {
                _active++;
                Count(owner, +1);
                return new Slot(this, owner);
            }
            // Null despite the non-nullable type; callers must check. Only waiters count toward
            // MaxWaiting.
            if (_line.Count >= MaxWaiting) return null!;
            node = _line.AddLast(new Waiter { Told = told, Owner = owner });
        }
        Tell();

        using var _ = ct.Register(() =>
        {
            var removed = false;
            lock (_lock)
            {
                // Only a node still in line is cancelled. Once Pump has removed it, the turn
                // stands and the caller owns a slot to dispose.
                if (node.List != null) { _line.Remove(node); removed = true; }
            }
            if (removed) { node.Value.Turn.TrySetCanceled(ct); Tell(); }
        });
        return await node.Value.Turn.Task;
    }

    private void Release(object? owner)
    {
        lock (_lock)
        {
            // Never drops below zero, even if releases outnumber grants.
            if (_active > 0) _active--;
            Count(owner, -1);
        }
        Pump();
    }

    private void Count(object? owner, int by)
    {
        // Unowned slots go uncounted. Owners reaching zero are removed, so the table holds only
        // owners with slots.
        if (owner is null) return;
        var now = (_activeBy.GetValueOrDefault(owner)) + by;
        if (now <= 0) _activeBy.Remove(owner);
        else _activeBy[owner] = now;
    }

    /// <summary>
    /// Chooses the waiter whose owner holds the fewest running slots, earliest in line on a tie.
    /// Waiters A (2 running) then B (0): B goes first.
    /// </summary>
    private LinkedListNode<Waiter>? Fairest()
    {
        LinkedListNode<Waiter>? best = null;
        var bestOwner = int.MaxValue;
        for (var n = _line.First; n != null; n = n.Next)
        {
            var owner = n.Value.Owner == null ? 0 : _activeBy.GetValueOrDefault(n.Value.Owner);
            if (owner < bestOwner) { best = n; bestOwner = owner; if (owner == 0) break; }
        }
        return best;
    }

    /// <summary>The slot count is read live; call this after it changes.</summary>
    public void LimitChanged() => Pump();

    private void Pump()
    {
        var woken = new List<Waiter>();
        lock (_lock)
        {
            // Can hand out several slots in one pass, for example after the limit was raised.
            while (_active < Limit && _line.Count > 0)
            {
                var node = Fairest()!;
                var next = node.Value;
                _line.Remove(node);
                _active++;
                Count(next.Owner, +1);
                woken.Add(next);
            }
        }
        foreach (var w in woken)
            if (!w.Turn.TrySetResult(new Slot(this, w.Owner))) Release(w.Owner);
        Tell();
    }

    private void Tell()
    {
        // Ranked under the lock, asked after it. The ranking counts each user's slots and waits
        // together: one count for all of them would mark a transfer down by the slots those same
        // transfers hold, and a second user would be shown behind a queue that is not hers at all.
        List<(Waiter, int)> asked;
        lock (_lock)
        {
            var seen = new Dictionary<object, int>();
            var ranked = _line.Select((w, i) =>
            {
                // Ahead is the owner's running slots plus its own earlier waits. X running 2 and
                // waiting at 0 and 2, Y waiting at 1: Y is told 1, then X 2 and 3.
                var ahead = w.Owner == null ? 0 : _activeBy.GetValueOrDefault(w.Owner) + seen.GetValueOrDefault(w.Owner);
                if (w.Owner != null) seen[w.Owner] = seen.GetValueOrDefault(w.Owner) + 1;
                return (w, ahead, i);
            }).OrderBy(x => x.Item2).ThenBy(x => x.Item3).ToList();
            asked = new List<(Waiter, int)>();
            var place = 0;
            foreach (var (w, _, _) in ranked)
            {
                place++;
                // Only a changed place is reported.
                if (w.LastTold == place) continue;
                w.LastTold = place;
                asked.Add((w, place));
            }
        }
        foreach (var (w, place) in asked)
        {
            // A callback that throws is not this queue's problem to repair, and must not stop it
            // telling the people still behind it.
            try { w.Told?.Invoke(place); } catch { }
        }
    }

    private sealed class Waiter
    {
        /// <summary>
        /// Completing the turn from Pump or the cancel callback does not run the waiter's
        /// continuation on that thread.
        /// </summary>
        public readonly TaskCompletionSource<Slot> Turn = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Action<int>? Told;
        public int LastTold;
        public object? Owner;
    }

    public sealed class Slot : IDisposable
    {
        private readonly ShareGate _gate;
        private readonly object? _owner;
        private int _released;

        internal Slot(ShareGate gate, object? owner)
        {
            _gate = gate;
            _owner = owner;
        }

        public void Dispose()
        {
            // Only the first Dispose releases; later ones do nothing.
            if (Interlocked.Exchange(ref _released, 1) == 0) _gate.Release(_owner);
        }
    }
}
