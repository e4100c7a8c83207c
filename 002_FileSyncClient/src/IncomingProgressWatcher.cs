using FileSyncClient.Services;
using Microsoft.UI.Dispatching;

namespace FileSyncClient;

/// <summary>
/// The progress pop-up for transfers of one kind that the phone drives. It opens once
/// something has been going for a moment, shows how far along it is, and when everything
/// has gone quiet it says how it ended.
/// </summary>
public sealed class IncomingProgressWatcher
{
    // How long something has to be going before the pop-up opens, and how long everything
    // has to be quiet before it reports the end.
    static readonly TimeSpan ShowAfter = TimeSpan.FromSeconds(1);
    static readonly TimeSpan Between = TimeSpan.FromSeconds(2);

    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    private readonly TransferKind _kind;

    /// <summary>Whether the desktop is being covered right now, so no names are shown.</summary>
    private readonly Func<bool> _locked;

    /// <summary>
    /// Whether a transfer, by its user id, is one this pc should report.
    /// </summary>
    private readonly Func<long, bool> _mine;
    private readonly Action _seeAll;

    private SendProgressWindow? _window;
    private DateTime? _firstSeen;
    private DateTime? _idleSince;
    private string _phone = "";

    /// <summary>
    /// Every file this session has seen, by key. It is what gets reported when all have gone,
    /// since they drop out of the active list as they finish.
    /// </summary>
    private readonly Dictionary<string, (string Name, long Done, long Total, string State)> _session = new();

    public IncomingProgressWatcher(
        DispatcherQueue ui, TransferKind kind, Func<bool> locked, Func<long, bool> mine, Action seeAll)
    {
        _kind = kind;
        _locked = locked;
        _mine = mine;
        _seeAll = seeAll;
        _timer = ui.CreateTimer();
        // Checked twice a second, so ShowAfter and Between are counted in half-second steps.
        _timer.Interval = TimeSpan.FromMilliseconds(500);
        _timer.Tick += (_, _) =>
        {
            // A failed look is logged and the next tick tries again.
            try { Look(); }
            catch (Exception e) { AppLog.Warn("fromphone", "Progress pop-up: " + e.Message); }
        };
        _timer.Start();
    }

    /// <summary>
    /// True already while ShowAfter is being waited out, before any window exists.
    /// </summary>
    public bool Showing => _window != null || _firstSeen != null;

    /// <summary>Whether it comes from the phone rather than going to it.</summary>
    private bool Receiving => _kind == TransferKind.FromPhone;

    private void Look()
    {
        var now = DateTime.UtcNow;
        // While the desktop is covered the pop-up says "your phone" and "A file" rather than
        // any names.
        var hidden = _locked();
        // Those this pc should report, or all of this kind while the desktop is covered; the
        // ones with no state yet are still going.
        var mine = TransferProgress.Active()
            .Where(t => t.Kind == _kind && (hidden || _mine(t.UserId))).ToList();
        var active = mine.Where(t => t.State.Length == 0).ToList();
        // Recorded before the checks, so finished entries that are still listed keep their final
        // state for Finish.
        foreach (var t in mine) _session[t.Key] = (t.Name, t.Done, t.Total, t.State);

        if (active.Count == 0)
        {
            // Reset, so separate short bursts never add up toward ShowAfter.
            _firstSeen = null;
            if (_window == null)
            {
                // No window means nothing was reported. Once the list is empty these files are
                // dropped, so they don't appear in the next window's report.
                if (mine.Count == 0) _session.Clear();
                return;
            }
            _idleSince ??= now;
            if (now - _idleSince >= Between) Finish(hidden);
            return;
        }

        _idleSince = null;
        _firstSeen ??= now;
        if (_window == null)
        {
            if (now - _firstSeen < ShowAfter) return;
            // Fixed for the window's life; Finish uses it in its title.
            _phone   = hidden ? "your phone" : active[0].Phone;
            _window  = new SendProgressWindow(_phone, _seeAll,
                Receiving ? "Receiving from " + _phone : "Sending to " + _phone);
        }

        var onPhone  = active.Sum(t => t.Done);
        var onPhoneOf = active.Sum(t => t.Total);
        var speed    = active.Sum(t => t.BytesPerSecond);
        var name   = hidden ? "A file"
                   : active.Count == 1 ? active[0].Name
                   : $"{active[0].Name} and {active.Count - 1} more";
        // -1 when no total is known; Min keeps an overshoot at 100%. For 300 MB of 1200 MB, fill
        // is 0.25 and shows 25%.
        var fill   = onPhoneOf > 0 ? (double)Math.Min(onPhone, onPhoneOf) / onPhoneOf : -1;
        var size   = $"{Gb(onPhone)} of {Gb(onPhoneOf)} · {(int)(Math.Max(0, fill) * 100)}%";
        if (speed > 0)
        {
            size = size + " · " + Gb((long)speed) + "/s";
            if (onPhoneOf > onPhone)
            {
                // For example, 45.5 s gives "45 s left", 90 s gives "about 2 min left", and 3 h 5
                // min gives "3 h 5 min left".
                var left = TimeSpan.FromSeconds((onPhoneOf - onPhone) / speed);
                size += left.TotalSeconds < 60 ? $" · {Math.Max(1, (int)left.TotalSeconds)} s left"
                      : left.TotalMinutes < 60 ? $" · about {(int)Math.Ceiling(left.TotalMinutes)} min left"
                      : $" · {(int)left.TotalHours} h {left.Minutes} min left";
            }
        }

        _window.Set(name, fill, size);
    }

    /// <summary>
    /// Everything this session has seen has finished, failed or been cut short: say so, and
    /// let the next transfer open a window of its own.
    /// </summary>
    private void Finish(bool hidden)
    {
        // Finish is only reached while a window is open.
        var win = _window!;
        var files = _session.Values.ToList();
        _window       = null;
        _idleSince    = null;
        _session.Clear();

        var names = hidden ? "Open FileSync and choose your profile to see it."
                 : files.Count == 1 ? files[0].Name : $"{files.Count} files";

        // Checked in this order, so one cancelled file makes the whole report "cancelled", ahead
        // of paused or cut short.
        if (files.Any(f => f.State == "cancelled")) { win.Finish(false, names, "Transfer cancelled"); return; }
        if (files.Any(f => f.State is "paused" or "stopped"))
            { win.Finish(false, names + ". It can be resumed in Phone Transfers.", "Transfer paused"); return; }
        if (files.Any(f => f.Total > 0 && f.Done < f.Total))
            { win.Finish(false, "It stopped before everything arrived. The phone can resume it.", "Transfer stopped"); return; }
        if (Receiving) { win.Finish(true, names, "Received from " + _phone); return; }

        // Totals rather than Done: past the checks above, every file with a known total has all of
        // it.
        var bytes = files.Sum(f => f.Total);
        var covered   = hidden ? names
            : files.Count == 1
            ? files[0].Name + " · " + Gb(bytes) + " is now on the phone."
            : $"{files.Count} files · {Gb(bytes)} are now on the phone.";
        win.Finish(true, covered, "Delivered to " + _phone);
    }

    /// <summary>
    /// Binary units: 1,610,612,736 bytes shows as "1.5 GB". Anything under 1 GiB is shown in MB, so
    /// 524,288 bytes is "0.5 MB".
    /// </summary>
    private static string Gb(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB"
                          : $"{bytes / (double)(1L << 20):0.0} MB";
}
