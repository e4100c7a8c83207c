using System.Diagnostics; // Stopwatch: how long a pass took, in the log
using System.Drawing;
using FileSyncClient.Services.Gallery; // PhotoStore (reads), Thumbnails (the LAN's picture of a photo)

namespace FileSyncClient.Services.Faces;

/// <summary>
/// Looks at every photo that has arrived for a user who has face recognition turned on, and
/// remembers which faces are in it. It starts a little after the rest of the program, waits
/// while the user's files are encrypted, and sleeps between passes until new photos arrive.
/// </summary>
public sealed class FaceScanner : IDisposable
{
    // How far ahead the scanner reads and decodes the next photos while the engine works on one.
    private const int Ahead = 3;
    // How long the scanner waits for a nudge when it has looked at every photo there is.
    private static readonly TimeSpan IdleWait = TimeSpan.FromSeconds(30);
    // The face rows whose photo no longer exists are taken away at most this often, per user.
    private static readonly TimeSpan CleanUpEvery = TimeSpan.FromMinutes(5);

    private readonly PhotoStore _store; // the phone's photos, already stored and indexed
    private readonly FaceStore _faces; // where what the scanner found lives, apart from the phone
    private readonly Thumbnails _thumbs; // the small copy of each photo is what the engine looks at
    // How many times each photo's picture could not be read; after two retries it is saved with no faces.
    private readonly Dictionary<string, int> _noPicture = [];
    private readonly Func<long, bool> _isLocked; // whether the phone's files are encrypted right now
    // When the scanner last went looking for rows whose photo is gone, per user.
    private readonly Dictionary<long, DateTime> _lastCleanUp = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _wake = new(0, 1); // new photos nudge it awake between passes

    private FaceEngine? _engine; // created the first time there is a model to run and a job to do
    private bool _modelsMissing; // the two files could not be read: stop asking, say so once
    private bool _waitingForKey; // the phone is sending photos this PC cannot read yet
    private long _scanningUser; // whose photos the scanner is looking at right now, 0 for nobody
    private Task? _loop; // the background loop, once started

    // Whether the scanner may look at a user's photos, asked once per pass for each user.
    private readonly Func<long, bool> _allowed;

    /// <param name="allowed">whether the scanner may look at the user's photos, asked once per pass; all users when null</param>
    public FaceScanner(PhotoStore store, FaceStore faces, Func<long, bool> isLocked, Func<long, bool>? allowed = null)
    {
        // Null means every user is allowed.
        _allowed = allowed ?? (_ => true);
        _store = store;
        _faces = faces;
        _isLocked = isLocked;
        _thumbs = new Thumbnails(store);
        store.PhotoStored += Nudge;
    }

    /// <summary>The two models the scanner reads with, beside the executable (private).</summary>
    private static string ModelDir => Path.Combine(AppContext.BaseDirectory, "Models", "Faces");

    /// <summary>
    /// Begins looking at photos in the background. It keeps looking for as long as the process is
    /// running, so a photo that arrives later is looked at on arrival.
    /// </summary>
    public void Start() => _loop = Task.Run(Loop);

    /// <summary>
    /// The scanner is likely to have work: a photo has arrived, or the face switch has been
    /// turned on.
    /// </summary>
    public void Nudge()
    {
        // The semaphore holds at most one release, so any number of nudges between passes add up
        // to a single wake-up.
        try { _wake.Release(); } catch (SemaphoreFullException) { /* one pass already pending */ }
    }

    /// <summary>Whether the scanner is looking at the photos, right now, of the given user (public).</summary>
    public bool IsScanning(long user) => Interlocked.Read(ref _scanningUser) == user;

    /// <summary>
    /// How far along the user's scan is: the photos that have been looked at, and all of them (public).
    /// </summary>
    public (long Scanned, long Total) Progress(long user)
    {
        // the numbers are counted over every folder that belongs to the user
        var folders = TrustedPhones.FoldersOfUser(user);
        return _store.CountPhotosForOwners(folders, _faces.Settings(user).ScanSeq);
    }

    /// <summary>The whole of the scanner, run on its own thread until the process ends (private).</summary>
    private async Task Loop()
    {
        // let the rest of the program start before the scanner competes with it for the disk
        await PauseAsync(TimeSpan.FromSeconds(20));

        while (!_stop.IsCancellationRequested)
        {
            var worked = false;
            try
            {
                // the users with the switch on, each scanned on their own
                var users = _faces.EnabledUsers();
                foreach (var user in users)
                {
                    if (_stop.IsCancellationRequested) break;
                    worked |= await ScanSome(user);
                }

                // Clean-up runs only on a pass where no user had photos to look at, so it never
                // competes with scanning.
                if (!worked)
                {
                    // everything is looked at: take away the face rows whose photo is gone
                    foreach (var user in users) CleanUp(user);
                }
            }
            catch (StoreLockedException)
            {
                // the files are encrypted right now; a later pass tries again
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Warn("faces", $"The face scan hit a problem and will try again: {ex.Message}");
            }
            finally
            {
                // This runs after an exception too, so IsScanning never reports a user whose pass
                // has ended.
                Interlocked.Exchange(ref _scanningUser, 0); // nobody is being looked at between two users' passes
            }

            // After a pass that found work, the next pass follows almost at once; otherwise the
            // loop waits for a nudge or the idle wait.
            if (worked) await PauseAsync(TimeSpan.FromMilliseconds(50));
            else await WaitForWorkAsync();
        }
    }

    private async Task PauseAsync(TimeSpan time)
    {
        try { await Task.Delay(time, _stop.Token); } catch (OperationCanceledException) { /* stopping */ }
    }

    /// <summary>
    /// Waits until a new photo is nudged, or until the idle wait has passed, so a photo that
    /// arrived without a nudge is still looked at.
    /// </summary>
    private async Task WaitForWorkAsync()
    {
        try
        {
            // A timeout returns false and skips the burst delay, because no photo is known to have
            // arrived.
            if (await _wake.WaitAsync(IdleWait, _stop.Token))
            {
                // photos tend to arrive in bursts: wait a little so the pass sees more of them
                await Task.Delay(1500, _stop.Token);
            }
        }
        catch (OperationCanceledException) { /* stopping */ }
    }

    /// <summary>
    /// Looks at the user's photos that no pass has looked at yet: 20 at a time, and saves each
    /// one's answer as soon as it is known. Returns whether it looked at any photo at all.
    /// </summary>
    private async Task<bool> ScanSome(long user)
    {
        var settings = _faces.Settings(user);
        // the user folders that answer to this user
        var folders = TrustedPhones.FoldersOfUser(user);
        if (!settings.Enabled || folders.Count == 0)
            return false; // while the switch is off the scanner has no work

        if (!_allowed(user)) return false;

        if (_isLocked(user))
        {
            // The flag makes the message appear once per locked stretch instead of on every pass.
            if (!_waitingForKey) AppLog.Info("faces", "The face scan is waiting for the key: the photos are encrypted and this PC does not have it yet.");
            _waitingForKey = true; // nothing here can read the files while they are closed
            return false;
        }
        _waitingForKey = false;

        var rows = _store.ListForOwners(folders, settings.ScanSeq, 20);
        // With nothing to look at, the models are never loaded.
        if (rows.Count == 0) return false;
        if (!EnsureEngine()) return false;

        // The user is marked as being scanned only once there are rows and a ready engine.
        Interlocked.Exchange(ref _scanningUser, user);
        var clock = Stopwatch.StartNew();
        var ahead = new Queue<(GalleryRow Row, Task<byte[]?> Bytes)>();
        var next = 0;
        void Fill()
        {
            // never read more than Ahead photos beyond the row the scan is on
            while (ahead.Count < Ahead && next < rows.Count)
            {
                var row = rows[next++];
                // A video gets an already finished null task, so the queue keeps row order without
                // reading anything.
                ahead.Enqueue((row, row.Type == "photo" ? Picture(row.Hash) : Task.FromResult<byte[]?>(null)));
            }
        }
        Fill();

        var done = 0;
        while (ahead.Count > 0)
        {
            // The switch is read again before every photo, so turning it off stops the pass at the
            // next photo.
            if (_stop.IsCancellationRequested || !_faces.Settings(user).Enabled)
                break;

            var (row, reading) = ahead.Dequeue();
            // Refilling right after the dequeue keeps up to Ahead reads running while this photo
            // is decoded and searched.
            Fill();

            // videos are not searched
            var found = new List<FoundFace>();
            if (row.Type == "photo")
                try
                {
                    var bytes = await reading;
                    if (bytes is null)
                    {
                        // The picture could not be read, which is often only for a moment: the pass
                        // stops here and tries again later. After two retries the photo is saved
                        // with no faces in it.
                        var tries = _noPicture.GetValueOrDefault(row.Hash);
                        // The counts go 0 to 1, then 1 to 2, and the third failed read falls
                        // through with an empty list. A photo's read is therefore tried three
                        // times before it is saved with no faces.
                        if (tries >= 2)
                        {
                            _noPicture.Remove(row.Hash);
                        }
                        else
                        {
                            _noPicture[row.Hash] = tries + 1;
                            // The reads already started for the following photos are dropped here.
                            // Those photos are not saved in this pass either.
                            Forget(ahead);
                            break;
                        }
                    }
                    else
                    {
                        found = await Task.Run(() => FindIn(bytes));
                    }
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // The keys went away while a file was being read: not the photo's fault,
                    // so it is not marked as looked at
                    Forget(ahead);
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not StoreLockedException)
                {
                    // one unreadable photo is not worth starving the rest: it is remembered as
                    // scanned with no faces in it, which is true as far as the engine could tell
                    AppLog.Warn("faces", $"Could not look at a photo, skipping it: {ex.Message}");
                }

            // This is reached for videos, for photos that threw, and for photos after their third
            // failed read, always with an empty list.
            _faces.AddPhoto(user, row.Hash, row.Seq, found);
            done++;
            await PauseAsync(TimeSpan.FromMilliseconds(30));
        }

        // a pipeline that ended early leaves reads in flight that nobody will wait for
        Forget(ahead);

        // Checking done first also keeps the per-photo figure from dividing by zero.
        if (done > 0)
            AppLog.Info("faces", $"Looked at {done} photo(s) in {clock.Elapsed.TotalSeconds:F1} s ({clock.ElapsedMilliseconds / done} ms each)");
        return done > 0;
    }

    /// <summary>
    /// Stops waiting for reads that were started ahead and then not needed, observing any error one of them has so
    /// it does not go unobserved (private static).
    /// </summary>
    private static void Forget(Queue<(GalleryRow Row, Task<byte[]?> Bytes)> ahead)
    {
        foreach (var (_, reading) in ahead)
            _ = reading.ContinueWith(t => t.Exception, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        ahead.Clear();
    }

    /// <summary>
    /// A photo's thumbnail bytes, or null when there is no thumbnail for it.
    /// </summary>
    private async Task<byte[]?> Picture(string hash)
    {
        var file = await _thumbs.GetAsync(hash, 1024, _stop.Token);
        if (file == null) return null;
        await using var source = _thumbs.OpenRead(file);
        using var copy = new MemoryStream();
        await source.CopyToAsync(copy, _stop.Token);
        return copy.ToArray();
    }

    /// <summary>Decodes one picture's bytes and finds the faces in them (private).</summary>
    private List<FoundFace> FindIn(byte[] picture)
    {
        // Bitmap needs its stream open for as long as the bitmap lives; both are disposed only
        // after FindFaces returns.
        using var memory = new MemoryStream(picture);
        using var bitmap = new Bitmap(memory);
        return _engine!.FindFaces(bitmap);
    }

    /// <summary>
    /// Takes away the face rows whose photo is not there any more, at most once per the
    /// clean-up interval and per user.
    /// </summary>
    private void CleanUp(long user)
    {
        // UtcNow keeps the interval unaffected by local clock changes such as daylight saving.
        if (_lastCleanUp.TryGetValue(user, out var when) && DateTime.UtcNow - when < CleanUpEvery)
            return;
        _lastCleanUp[user] = DateTime.UtcNow;

        var hashes = _faces.Hashes(user);
        // A user with no face rows costs no query on the photo store.
        if (hashes.Count == 0) return;

        var present = _store.ExistingHashes(hashes, true);
        var deleted = hashes.Where(h => !present.Contains(h)).ToList();
        if (deleted.Count == 0) return;

        var forgot = _faces.RemoveHashes(user, deleted);
        AppLog.Info("faces", $"Forgot {forgot} face(s) of {deleted.Count} photo(s) that were deleted");
    }

    /// <summary>
    /// Loads the two models, once: models that cannot be loaded are reported once and then not
    /// looked for again.
    /// </summary>
    /// <returns>Whether the engine is ready to look at something.</returns>
    private bool EnsureEngine()
    {
        if (_engine != null) return true;
        // Once loading has failed, it is never tried again for the life of this scanner.
        if (_modelsMissing) return false;

        try
        {
            _engine = new FaceEngine(
                Path.Combine(ModelDir, "face_detection_yunet_2023mar.onnx"),
                Path.Combine(ModelDir, "face_recognition_sface_2021dec.onnx"));
            return true;
        }
        catch (Exception ex)
        {
            _modelsMissing = true;
            AppLog.Warn("faces", $"The face models could not be loaded, so the face scan is off: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A picture of one face, cut out of the photo's thumbnail, for the screen to show:
    /// square, a little more than the box so the whole face is there, never more than the
    /// photo itself.
    /// </summary>
    /// <returns>the cut-out as JPEG bytes, or null when the photo's thumbnail is not there</returns>
    public async Task<byte[]?> CropAsync(FaceBox box, int size, CancellationToken cancel)
    {
        var file = await _thumbs.GetAsync(box.Hash, 1024, cancel);
        if (file == null) return null;
        await using var source = _thumbs.OpenRead(file);
        using var copy = new MemoryStream();
        await source.CopyToAsync(copy, cancel);
        // The copy leaves the stream at its end, and Bitmap must read from the start.
        copy.Position = 0;

        using var photo = new Bitmap(copy);
        var cx = (box.X + box.W / 2f) * photo.Width;
        var cy = (box.Y + box.H / 2f) * photo.Height;
        // The box is in fractions of the photo. For a 1000×800 thumbnail and a box at X 0.1, Y
        // 0.2, W 0.2, H 0.25, the centre is (200, 260) and the side is max(200, 200) × 1.4 = 280,
        // so the cut starts at (60, 120).
        var side = Math.Max(box.W * photo.Width, box.H * photo.Height) * 1.4f;
        // Capping the side at the photo's shorter edge keeps photo.Width - side and photo.Height -
        // side at zero or more, which Math.Clamp needs: it throws when its maximum is below its
        // minimum.
        side = Math.Min(side, Math.Min(photo.Width, photo.Height));
        // Clamping moves the square inward rather than shrinking it, so a face near an edge ends
        // up off-centre but the cut-out never reaches past the photo.
        var left = Math.Clamp(cx - side / 2, 0f, photo.Width - side);
        var top = Math.Clamp(cy - side / 2, 0f, photo.Height - side);

        // The cut-out is always size by size pixels, whatever the side of the square, so the face
        // is scaled to fit.
        using var cut = new Bitmap(size, size);
        using (var paint = Graphics.FromImage(cut))
        {
            paint.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            paint.DrawImage(photo,
                new RectangleF(0, 0, size, size),
                new RectangleF(left, top, side, side),
                GraphicsUnit.Pixel);
        }
        using var result = new MemoryStream();
        cut.Save(result, System.Drawing.Imaging.ImageFormat.Jpeg);
        return result.ToArray();
    }

    public void Dispose()
    {
        // Unsubscribing first means the store no longer calls into a scanner that is stopping.
        _store.PhotoStored -= Nudge;
        _stop.Cancel();
        // The engine is released only after the loop has stopped using it.
        try { _loop?.Wait(); } catch (AggregateException) { /* the loop ended by cancellation */ }
        _engine?.Dispose();
    }
}
