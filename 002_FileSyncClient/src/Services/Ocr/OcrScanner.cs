using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace FileSyncClient.Services.Ocr;

/// <summary>
/// Reads the text out of the photos so they can be searched by what is
/// in them. Runs on a background thread while the app is open and picks
/// up where it left off.
/// </summary>
public sealed class OcrScanner : IDisposable
{
    static readonly TimeSpan IdleWait = TimeSpan.FromSeconds(30);
    static readonly TimeSpan CleanUpEvery = TimeSpan.FromMinutes(5);

    private const int MaxSide = 3000;

    readonly PhotoStore _store;
    readonly OcrStore _ocr;
    readonly Func<long, bool> _isLocked;

    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Capacity 1 folds any number of nudges into a single pending wake, so a burst of stored
    /// photos wakes the loop once.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0, 1);

    DateTime _lastCleanUp;
    OcrEngine? _engine;
    bool _noEngine;
    bool _waitingForKey;
    int _scanning;

    readonly Dictionary<string, int> _failed = new();

    public OcrScanner(PhotoStore store, OcrStore ocr, Func<long, bool> isLocked)
    {
        _store = store;
        _ocr = ocr;
        _isLocked = isLocked;
        store.PhotoStored += Nudge;
    }

    public void Start() => Task.Run(Loop);

    /// <summary>A photo was stored: look at it before the idle wait ends.</summary>
    public void Nudge()
    {
        // Release throws when a wake is already pending, and that wake covers this photo too.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    public bool IsScanning => Volatile.Read(ref _scanning) == 1;

    /// <summary>How many photos have been read so far, and out of how many.</summary>
    public (long Done, long Total) Progress() => _store.CountPhotosForScan(_ocr.Cursor());

    // --- the loop ---

    async Task Loop()
    {
        await PauseAsync(TimeSpan.FromSeconds(40));

        while (!_stop.IsCancellationRequested)
        {
            bool worked = false;
            try
            {
                worked = await ScanSome();
            }
            catch (StoreLockedException)
            {
                // A vault was locked under us: wait for the unlock.
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                AppLog.Warn("ocr",
                    "Reading text in photos hit a problem and will try again: " + e.Message);
            }
            finally { Volatile.Write(ref _scanning, 0); }

            // Clean up only when there is no more work, so it never
            // competes with the OCR for the disk.
            if (!worked)
            {
                try { CleanUp(); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // It is only clean-up: remembering a photo longer is
                    // never wrong.
                }
            }

            if (worked) await PauseAsync(TimeSpan.FromMilliseconds(100));
            else await WaitForWorkAsync();
        }
    }

    async Task PauseAsync(TimeSpan time)
    {
        // Stopping ends the wait quietly, and the loop then sees the cancellation and exits.
        try { await Task.Delay(time, _stop.Token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>Wait until there might be work again, or the idle time runs out.</summary>
    async Task WaitForWorkAsync()
    {
        try
        {
            // After a wake, the extra 1.5 s lets photos stored together be taken in one pass.
            if (await _wake.WaitAsync(IdleWait, _stop.Token))
                await Task.Delay(1500, _stop.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Read a few photos. True if there was something to read.</summary>
    async Task<bool> ScanSome()
    {
        long cursor = _ocr.Cursor();
        var batch = _store.ListPhotosForScan(cursor, 10);
        if (batch.Count == 0) return false;
        // Without an engine the loop goes idle. The missing engine is remembered, so it is not
        // looked for again while this scanner lives.
        if (!EnsureEngine()) return false;

        // Set only once there is both a batch and an engine; the finally in Loop clears it.
        Volatile.Write(ref _scanning, 1);
        var clock = Stopwatch.StartNew();
        int done = 0;

        foreach (var row in batch)
        {
            if (_stop.IsCancellationRequested) break;

            // A photo in a vault that is locked right now cannot be read
            // yet. Keep it to go back for once the vault is unlocked.
            long? owner = TrustedPhones.UserOfFolder(row.Owner);
            if (owner is long id && _isLocked(id))
            {
                if (!_waitingForKey)
                    AppLog.Info("ocr",
                        "Reading text is waiting for the key: the photos are encrypted and this PC does not have it yet.");
                _waitingForKey = true;
                // Stop rather than skip: photos are taken in cursor order, so stepping past this
                // one would move the cursor beyond it and it would never be read.
                break;
            }
            // Cleared on the first readable photo, so the key message is logged once per locked
            // stretch.
            _waitingForKey = false;

            OcrPhoto? result;
            try
            {
                result = await ReadAsync(row.Hash);
            }
            catch (CryptographicException)
            {
                // The batch ends without counting a failure or moving the cursor, so this photo
                // comes first on the next pass.
                break;
            }
            catch (Exception e) when (e is not OperationCanceledException and not StoreLockedException)
            {
                AppLog.Warn("ocr", "Could not read a photo, trying again later: " + e.Message);
                result = null;
            }

            if (result is null)
            {
                // Could not be loaded this time. Forget it after a few
                // tries rather than try the same photo forever. Keep the
                // cursor where it is so it can be tried again.
                int fails = _failed.GetValueOrDefault(row.Hash) + 1;
                // Counts live only in memory, so a restart gives every photo three fresh tries.
                // The third failure stores a marker and moves on.
                if (fails < 3)
                {
                    _failed[row.Hash] = fails;
                    break;
                }
                _failed.Remove(row.Hash);
                // Lines "[]" keeps the stored value a valid empty JSON array.
                result = new OcrPhoto(row.Hash, 0, 0, "failed", "", "[]");
            }

            // Stored before the cursor moves: if stopped in between, the photo is read again,
            // never skipped.
            _ocr.Put(result);
            _ocr.SetCursor(row.Seq);
            done++;
            await PauseAsync(TimeSpan.FromMilliseconds(150));
        }

        if (done > 0)
            AppLog.Info("ocr", string.Format(
                "Read {0} photo(s) in {1:F1} s ({2} ms each)",
                done, clock.Elapsed.TotalSeconds, clock.ElapsedMilliseconds / done));
        return done > 0;
    }

    bool EnsureEngine()
    {
        if (_engine != null) return true;
        if (_noEngine) return false;
        _engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (_engine != null) return true;

        _noEngine = true;
        AppLog.Warn("ocr",
            "Windows has no text-reading language installed, so photos are not read for text.");
        return false;
    }

    /// <summary>Read one photo. Null if its bytes cannot be opened at all.</summary>
    async Task<OcrPhoto?> ReadAsync(string hash)
    {
        byte[] bytes;
        using (var stream = _store.OpenRead(hash))
        {
            if (stream is null) return null;
            using var copy = new MemoryStream();
            await stream.CopyToAsync(copy, _stop.Token);
            bytes = copy.ToArray();
        }
        return await ReadBytesAsync(hash, bytes);
    }

    /// <summary>
    /// Read the text of one photo from its bytes. Null only if the bytes
    /// are not a photo at all; a picture with no text in it is a result,
    /// not a failure.
    /// </summary>
    public async Task<OcrPhoto?> ReadBytesAsync(string hash, byte[] bytes)
    {
        if (!EnsureEngine()) return null;

        using var mem = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(mem.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            // Detaching keeps the disposal of the writer from closing the stream the decoder still
            // needs.
            writer.DetachStream();
        }
        // The writer left the position at the end, and the decoder must start from the first byte.
        mem.Seek(0);

        BitmapDecoder decoder;
        try
        {
            decoder = await BitmapDecoder.CreateAsync(mem);
        }
        catch (Exception)
        {
            return null;
        }

        // Make the longest side a known size before reading. Every photo
        // is read at the same scale, so no box is clipped at the edge of
        // the part that was read. Larger photos are made smaller, which
        // holds the words just as well at a fraction of the cost.
        var transform = new BitmapTransform();
        uint longest = Math.Max(decoder.PixelWidth, decoder.PixelHeight);
        if (longest > MaxSide)
        {
            // A 6000 × 4000 photo gets scale 0.5 and is read at 3000 × 2000. Math.Max keeps a very
            // thin side at least 1 pixel, e.g. 9000 × 2 becomes 3000 × 1.
            double scale = MaxSide / (double)longest;
            transform.ScaledWidth = (uint)Math.Max(1, decoder.PixelWidth * scale);
            transform.ScaledHeight = (uint)Math.Max(1, decoder.PixelHeight * scale);
        }

        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            transform, ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage);

        // A size the engine does not take is treated like unreadable bytes.
        if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0 ||
            bitmap.PixelWidth > OcrEngine.MaxImageDimension ||
            bitmap.PixelHeight > OcrEngine.MaxImageDimension)
            return null;

        var result = await _engine!.RecognizeAsync(bitmap);

        // These are the read size after scaling, not the original size. Word boxes come in these
        // pixels, and these are also the stored Width and Height.
        double w = bitmap.PixelWidth;
        double h = bitmap.PixelHeight;
        var lines = new List<object>();
        var all = new System.Text.StringBuilder();
        foreach (var line in result.Lines)
        {
            // A line with no words would leave its box at MaxValue.
            if (line.Words.Count == 0) continue;
            double x = double.MaxValue, y = double.MaxValue;
            double xe = 0, ye = 0;
            var words = new List<object>();
            foreach (var word in line.Words)
            {
                var b = word.BoundingRect;
                x = Math.Min(x, b.X); y = Math.Min(y, b.Y);
                xe = Math.Max(xe, b.X + b.Width);
                ye = Math.Max(ye, b.Y + b.Height);
                // Boxes are fractions of the read size, clamped to 0..1 and rounded to 4 places: a
                // word at x 750 in a 3000-wide read is 0.25.
                words.Add(new { t = word.Text, b = Box(b.X, b.Y, b.Width, b.Height, w, h) });
            }
            lines.Add(new
            {
                t = line.Text,
                b = Box(x, y, xe - x, ye - y, w, h),
                w = words,
            });
            all.Append(line.Text).Append('\n');
        }

        string lang = _engine.RecognizerLanguage.LanguageTag;
        return new OcrPhoto(
            hash, (int)w, (int)h, lang,
            all.ToString().TrimEnd(),
            System.Text.Json.JsonSerializer.Serialize(lines));
    }

    /// <summary>A box as a fraction of the photo's width and height.</summary>
    static double[] Box(double x, double y, double bw, double bh, double w, double h) =>
    [
        Math.Round(Math.Clamp(x / w, 0, 1), 4, MidpointRounding.AwayFromZero),
        Math.Round(Math.Clamp(y / h, 0, 1), 4, MidpointRounding.AwayFromZero),
        Math.Round(Math.Clamp(bw / w, 0, 1), 4, MidpointRounding.AwayFromZero),
        Math.Round(Math.Clamp(bh / h, 0, 1), 4, MidpointRounding.AwayFromZero),
    ];

    // --- clean-up ---

    void CleanUp()
    {
        // The first idle pass always cleans up, since the last time starts at the earliest date.
        if (DateTime.UtcNow - _lastCleanUp < CleanUpEvery) return;
        _lastCleanUp = DateTime.UtcNow;

        var hashes = _ocr.Hashes();
        if (hashes.Count == 0) return;

        var existing = _store.ExistingHashes(hashes, underIncoming: true);
        var gone = hashes.Where(h => !existing.Contains(h)).ToList();
        if (gone.Count == 0) return;

        AppLog.Info("ocr", $"Forgot the text of {_ocr.Remove(gone)} photo(s) that were deleted");
    }

    public void Dispose()
    {
        _store.PhotoStored -= Nudge;
        _stop.Cancel();
    }
}

/// <summary>The result of reading one photo.</summary>
public sealed record OcrPhoto(
    string Hash,
    int Width,
    int Height,
    string Lang,
    string Text,
    string Lines
);
