namespace FileSyncClient.Services;

/// <summary>
/// Makes WELVALIO FileSync run once on this PC.
///
/// Starting the app a second time hands control to the copy that is already running instead:
/// that copy is brought to the front, or told to pick up the files the new launch queued.
/// </summary>
public static class SingleInstance
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _showSignal;
    private static EventWaitHandle? _sendSignal;

    private static string Suffix => "";

    /// <summary>True if this is the only copy running. If not, another copy has been woken up.</summary>
    public static bool TryAcquire(bool quiet = false)
    {
        // Local\ limits this to the current session. The static field keeps the mutex alive for
        // the life of the process.
        _mutex = new Mutex(initiallyOwned: true, $@"Local\FileSync.Client{Suffix}", out var first);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\FileSync.Client.Show{Suffix}");
        // AutoReset: several Sets before a wait wake the listener only once, so each wake must
        // take the whole queue.
        _sendSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\FileSync.Client.Send{Suffix}");

        // A running copy is told to come to the front, or, when quiet, only to take the queued files.
        if (!first) (quiet ? _sendSignal : _showSignal).Set();
        return first;
    }

    public static void ListenForSend(Action onSend)
    {
        // This must run after TryAcquire, which creates the signal. onSend runs on this background
        // thread, not the UI thread.
        new Thread(() => { while (true) { _sendSignal!.WaitOne(); onSend(); } }) { IsBackground = true }.Start();
    }

    /// <summary>Runs <paramref name="onShow"/> each time another launch asks this copy to come forward.</summary>
    public static void ListenForShow(Action onShow)
    {
        new Thread(() =>
        {
            while (true) { _showSignal!.WaitOne(); onShow(); }
        })
        { IsBackground = true }.Start();
    }
}
