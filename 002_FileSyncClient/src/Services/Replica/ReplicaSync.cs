/*
 * Pulls a peer PC's whole library here: the photo list and the Drive file list are read page by
 * page, filtered against tombstones and FromPeer flags, and copied item by item. Photo bytes go
 * through PhotoStore.ReceiveAsync; Drive files go through a temporary file into
 * DriveStore.ReceiveAsync. People data follows, then share links. In follow mode, anything gone
 * from the peer is then moved to the Bin. ReplicaState is shared by every step: it records which
 * hashes and paths came by plain pull or by follow, the tombstones and the face baselines, and it
 * is saved once at the end. Drive files, people data, shares and deletions each run only if
 * nothing before them stopped the run.
 */
using System.Security.Cryptography;

namespace FileSyncClient.Services.Replica;

/// <summary>
/// Pulls everything on the other PC into the local library.
/// Given a list of what the peer has and a byte source,
/// <see cref="PhotoStore.ReceiveAsync"/> does the actual storing.
/// </summary>
/// <remarks>
/// <para>
/// What crosses to this PC is everything <b>including locked photos</b>: the lock is a password
/// for opening inside the app, not a confidentiality boundary. They copy across on the same terms
/// as any other photo, and the "From the main PC" mark keeps them out of the phone upload.
/// </para>
/// <para>
/// Bytes are only transferred for photos this PC does not have yet. That is what makes second
/// and later passes cheap. A copy that stops midway resumes at the
/// <see cref="PhotoStore.PartialLength"/> it reports.
/// </para>
/// </remarks>
public sealed class ReplicaSync
{
    /// <summary>
    /// Destination for photo bytes; also answers Has, PartialLength and FreeBytes for the resume
    /// and space checks.
    /// </summary>
    private PhotoStore _store;

    private DriveStore _drive;

    /// <summary>
    /// Persistent memory across runs: pulled and from-peer sets, tombstones, face baselines and the
    /// Paused flag checked before each item.
    /// </summary>
    private ReplicaState _state;

    /// <summary>
    /// When null, SyncFacesAsync returns at once and people data is not copied.
    /// </summary>
    private FileSyncClient.Services.Faces.FaceStore? _faces;

    /// <summary>
    /// When null, share links are never imported, even in follow mode.
    /// </summary>
    private ShareStore? _shares;

    /// <summary>Items fetched from the peer per call.</summary>
    public const int PageSize = 500;

    /// <summary>Seconds of tolerance between the two PCs' FAT32 timestamps (2 s resolution).</summary>
    private const long TimeSlack = 3L;

    /// <summary>
    /// Connects the destinations: this machine's photo store and the "FileSync" folder on its
    /// Drive, with the state that remembers what has been copied across. The face and share
    /// stores are optional so the client's existing callers and tests are unaffected; when given,
    /// the share links and the person assignments travel with the photos.
    /// </summary>
    public ReplicaSync(
        PhotoStore store,
        DriveStore drive,
        ReplicaState state,
        FileSyncClient.Services.Faces.FaceStore? faces = null,
        ShareStore? shares = null)
    {
        _store = store;
        _drive = drive;
        _state = state;
        _faces = faces;
        _shares = shares;
    }

    /// <summary>
    /// One pass of the pull. Without <paramref name="follow"/> it only adds; with it, what was
    /// deleted on the other PC is also moved into the Bin here.
    /// </summary>
    public async Task<ReplicaResult> RunAsync(
        IReplicaPeer peer,
        bool follow,
        Action<ReplicaProgress>? report,
        CancellationToken ct)
    {
        // The full listing is gathered before any copying, because the follow-mode deletion step
        // needs every hash the peer still has.
        List<ReplicaPhoto> photos = new List<ReplicaPhoto>();
        string? next = (string?)null;
        ReplicaPage<ReplicaPhoto> page;
        do
        {
            // The cursor starts null and each page hands back the next one; the loop ends only
            // when the peer reports Done.
            page = await peer.PhotosAsync(next, 500, ct);
            photos.AddRange(page.Items);
            next = page.Next;
        }
        while (!page.Done);

        // The Drive listing is fetched even when the local Drive folder is unavailable, so the
        // warning can count it and follow-mode deletion can compare against it.
        List<ReplicaDriveFile> files = new List<ReplicaDriveFile>();
        next = (string?)null;
        ReplicaPage<ReplicaDriveFile> drivePage;
        do
        {
            drivePage = await peer.DriveAsync(next, 1000, ct);
            files.AddRange(drivePage.Items);
            next = drivePage.Next;
        }
        while (!drivePage.Done);

        // In a plain pull, a hash this PC pulled earlier but no longer has was removed here. It
        // becomes a tombstone so later plain pulls do not bring it back. Follow mode skips this
        // step and ignores tombstones.
        if (!follow)
        {
            foreach (string hash in _state.PulledHashes())
            {
                if (!_store.Has(hash))
                {
                    _state.AddTombstone(hash);
                }
            }
            foreach (string path in _state.DrivePulledPaths())
            {
                if (!DriveHas(path))
                {
                    _state.AddDriveTombstone(path);
                }
            }
        }

        // Follow takes every row. A plain pull drops rows the peer itself got from another PC,
        // which stops photos bouncing between machines, and drops tombstoned hashes. Example: 100
        // rows, 5 FromPeer and 2 tombstoned, gives 93 candidates.
        List<ReplicaPhoto> candidates = photos.Where<ReplicaPhoto>((ReplicaPhoto p) => follow || (!p.FromPeer && !_state.IsTombstone(p.Hash))).ToList<ReplicaPhoto>();
        bool driveAvailable = _drive.Available;
        if (!driveAvailable && files.Count > 0)
        {
            AppLog.Warn("duplicate", $"The Drive folder is not available (its drive is not connected); {files.Count:N0} Drive file(s) are not copied for now");
        }
        // With no Drive folder, no Drive files are candidates, so they are left out of the total
        // as well as the copying.
        List<ReplicaDriveFile> fileList = ((!driveAvailable) ? new List<ReplicaDriveFile>() : files.Where<ReplicaDriveFile>((ReplicaDriveFile f) => follow || (!f.FromPeer && !_state.IsDriveTombstone(f.Path))).ToList<ReplicaDriveFile>());
        int total = candidates.Count + fileList.Count;
        // Items already present count as synced from the start, so progress shows the real
        // backlog. Example: 93 candidates of which 90 are held, plus 10 Drive files of which 4 are
        // current, gives synced 94 of total 103, "9 to copy".
        int synced = candidates.Count<ReplicaPhoto>((ReplicaPhoto p) => _store.Has(p.Hash)) + fileList.Count<ReplicaDriveFile>((ReplicaDriveFile f) => DriveCurrent(f));
        Action<string, int, int, string> act = delegate (string stateName, int s, int t, string text)
        {
            report?.Invoke(new ReplicaProgress(stateName, s, t, text));
        };
        act("copying", synced, total, (synced >= total) ? "Everything is copied." : $"{total - synced:N0} to copy");
        int copied = 0;
        int deleted = 0;
        int failed = 0;
        bool stopped = false;
        string note = "";
        foreach (ReplicaPhoto photo in candidates)
        {
            // Checked before each photo, so a pause or cancel takes effect between files and never
            // mid-transfer.
            if (ct.IsCancellationRequested || _state.Paused)
            {
                stopped = true;
                note = (_state.Paused ? "Paused." : "Stopped.");
                break;
            }
            // Present photos cost nothing and touch no counter; this is what makes repeat passes
            // cheap.
            if (_store.Has(photo.Hash))
            {
                continue;
            }
            try
            {
                // The resume point is clamped to the reported size. Example: 1500 bytes already on
                // disk of a 4000-byte photo gives offset 1500, so 2500 free bytes are needed. A
                // partial larger than the size clamps to the size.
                long offset = Math.Min(_store.PartialLength(photo.Hash), Math.Max(0L, photo.Size));
                // Running out of space ends the whole run rather than just this photo, since later
                // photos would not fit either.
                if (photo.Size - offset > _store.FreeBytes())
                {
                    stopped = true;
                    note = "This PC's drive is full.";
                    break;
                }
                // A null stream counts as one failure; the continue also skips the progress report
                // below.
                Stream? stream = await peer.OpenPhotoAsync(photo.Hash, offset, ct);
                try
                {
                    if (stream == null)
                    {
                        int num = failed;
                        failed = num + 1;
                        continue;
                    }
                    else
                    {
                        // A blank Space is treated as none, and the flag passed alongside says
                        // whether the photo belongs to a Space.
                        string? space = ((!string.IsNullOrWhiteSpace(photo.Space)) ? photo.Space : null);
                        ReceiveResult outcome = await _store.ReceiveAsync(photo.Hash, photo.Name, photo.Taken, offset, photo.Size, stream, ct, space, space != null, photo.Owner, photo.FolderEnc, photo.Locked);
                        switch (outcome.Status)
                        {
                            // AlreadyHave counts as a copy too. In follow mode the hash is
                            // recorded as from-peer, so a later deletion on the peer moves it to
                            // the Bin here. In a plain pull it is recorded as pulled, so deleting
                            // it here tombstones it.
                            case ReceiveStatus.Complete:
                            case ReceiveStatus.AlreadyHave:
                                {
                                    int num = copied;
                                    copied = num + 1;
                                    num = synced;
                                    synced = num + 1;
                                    if (follow)
                                    {
                                        _state.AddFromPeer(photo.Hash);
                                    }
                                    else
                                    {
                                        _state.AddPulled(photo.Hash);
                                    }
                                    break;
                                }
                            // Each stopping status only leaves the switch here; the stopped check
                            // after the finally block ends the loop once the stream is disposed.
                            case ReceiveStatus.Partial:
                                stopped = true;
                                note = "The connection to the other PC dropped. It carries on at the next try.";
                                break;
                            case ReceiveStatus.NoSpace:
                                stopped = true;
                                note = "This PC's drive is full.";
                                break;
                            case ReceiveStatus.Locked:
                                stopped = true;
                                note = "Waiting for the encryption key.";
                                break;
                            // Counted as a failure without a log entry; the next run starts again
                            // from PartialLength.
                            case ReceiveStatus.OffsetMismatch:
                                {
                                    int num = failed;
                                    failed = num + 1;
                                    break;
                                }
                            // Any other status is taken as a fingerprint mismatch: the received
                            // photo was dropped by the store.
                            default:
                                {
                                    int num = failed;
                                    failed = num + 1;
                                    AppLog.Warn("duplicate", "A copied photo did not match its fingerprint and was dropped: " + photo.Name);
                                    break;
                                }
                        }
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        await ((IAsyncDisposable)stream).DisposeAsync();
                    }
                }
                if (stopped)
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                stopped = true;
                note = "Stopped.";
                break;
            }
            catch (HttpRequestException ex)
            {
                stopped = true;
                note = "The other PC cannot be reached: " + ex.Message;
                break;
            }
            catch (IOException ex)
            {
                stopped = true;
                note = "The connection to the other PC dropped: " + ex.Message;
                break;
            }
            // Reports each time copied is a multiple of 10. That includes copied being 0, so skips
            // and failures before the first copy report every time.
            if (copied % 10 == 0)
            {
                act("copying", synced, total, $"{Math.Max(0, total - synced):N0} to copy");
            }
        }
        // Drive files are copied only after the photo loop finishes without stopping.
        if (!stopped)
        {
            foreach (ReplicaDriveFile file in fileList)
            {
                if (ct.IsCancellationRequested || _state.Paused)
                {
                    stopped = true;
                    note = (_state.Paused ? "Paused." : "Stopped.");
                    break;
                }
                if (DriveCurrent(file))
                {
                    continue;
                }
                try
                {
                    // A Skipped outcome (a plain pull meeting an existing but different file)
                    // counts as neither copied nor failed, so it stays in the "to copy" figure.
                    DriveOutcome outcome = await CopyDriveFileAsync(peer, file, follow, ct);
                    if (outcome == DriveOutcome.Copied)
                    {
                        int num = copied;
                        copied = num + 1;
                        num = synced;
                        synced = num + 1;
                    }
                    else if (outcome == DriveOutcome.NoSpace)
                    {
                        stopped = true;
                        note = "This PC's drive is full.";
                        break;
                    }
                    else if (outcome != DriveOutcome.Skipped)
                    {
                        int num = failed;
                        failed = num + 1;
                    }
                }
                catch (OperationCanceledException)
                {
                    stopped = true;
                    note = "Stopped.";
                    break;
                }
                catch (HttpRequestException ex)
                {
                    stopped = true;
                    note = "The other PC cannot be reached: " + ex.Message;
                    break;
                }
                catch (IOException ex)
                {
                    int num = failed;
                    failed = num + 1;
                    AppLog.Warn("duplicate", "A Drive file could not be copied (" + file.Path + "): " + ex.Message);
                }
                catch (DriveException ex)
                {
                    int num = failed;
                    failed = num + 1;
                    AppLog.Warn("duplicate", "A Drive file could not be copied (" + file.Path + "): " + ex.Message);
                }
                if (copied % 10 == 0)
                {
                    act("copying", synced, total, $"{Math.Max(0, total - synced):N0} to copy");
                }
            }
        }
        // Errors from the people data that are not cancellations or network errors count as one
        // failure but do not stop the run, so the steps after it still happen.
        if (!stopped)
        {
            try
            {
                await SyncFacesAsync(peer, follow, ct);
            }
            catch (OperationCanceledException)
            {
                stopped = true;
                note = "Stopped.";
            }
            catch (HttpRequestException ex)
            {
                stopped = true;
                note = "The other PC cannot be reached: " + ex.Message;
            }
            catch (Exception ex) when (ex is StoreLockedException || ex is IOException || ex is Microsoft.Data.Sqlite.SqliteException)
            {
                AppLog.Warn("duplicate", "Could not copy the people data: " + ex.Message);
                int num = failed;
                failed = num + 1;
            }
        }
        // Share links are taken over only when following; a null list from the peer imports
        // nothing.
        if (follow && !stopped && _shares != null)
        {
            try
            {
                List<ShareRecord>? links = await peer.SharesAsync(ct);
                if (links != null)
                {
                    int imported = _shares.ImportFromMain(links);
                    if (imported > 0)
                    {
                        AppLog.Info("duplicate", $"Took over {imported} share link(s) from the other PC");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                stopped = true;
                note = "Stopped.";
            }
            catch (HttpRequestException ex)
            {
                stopped = true;
                note = "The other PC cannot be reached: " + ex.Message;
            }
        }
        // A hash recorded as from-peer that the peer no longer lists was deleted there, so it goes
        // to the Bin here. The continue keeps its state entry when the move fails, so the next run
        // tries again.
        if (follow && !stopped)
        {
            HashSet<string> there = new HashSet<string>(photos.Select<ReplicaPhoto, string>((ReplicaPhoto p) => p.Hash));
            foreach (string hash in _state.FromPeerHashes().Where<string>((string h) => !there.Contains(h)))
            {
                try
                {
                    _store.MoveToBin(hash);
                    int num = deleted;
                    deleted = num + 1;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    AppLog.Warn("duplicate", "Could not move a deleted photo into the Bin: " + ex.Message);
                    continue;
                }
                _state.RemoveFromPeer(hash);
            }
            // Paths are compared ignoring case. A file already gone locally is not counted, but
            // its state entry is still cleared.
            HashSet<string> thereFiles = new HashSet<string>(from f in files
                                                             select f.Path, StringComparer.OrdinalIgnoreCase);
            foreach (string path in _state.DriveFromPeerPaths().Where<string>((string p) => !thereFiles.Contains(p)))
            {
                try
                {
                    if (DriveHas(path))
                    {
                        _drive.Delete(path);
                        int num = deleted;
                        deleted = num + 1;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is DriveException)
                {
                    AppLog.Warn("duplicate", "Could not move a deleted Drive file into the Bin: " + ex.Message);
                    continue;
                }
                _state.RemoveDriveFromPeer(path);
            }
        }
        // Saved even after a stop, so pulled hashes and tombstones recorded up to that point
        // persist.
        _state.Save();
        // A run counts as finished only with no stop and no failure.
        bool finished = !stopped && failed == 0;
        if (finished)
        {
            _state.MarkFinished();
        }
        // A specific stop note wins over the failure count.
        if (note == "" && failed > 0)
        {
            note = $"{failed:N0} could not be copied and will be tried again.";
        }
        // The final state is "paused" when stopped with Paused set and "problem" for any other
        // stop, including a user cancel. Without a stop it is "problem" if anything failed and
        // "idle" otherwise.
        act(stopped ? (_state.Paused ? "paused" : "problem") : ((failed > 0) ? "problem" : "idle"), synced, total, (note == "") ? "Everything is copied." : note);
        return new ReplicaResult(copied, deleted, failed, synced, total, finished, note);
    }

    /// <summary>
    /// People and face tags, per account.
    ///
    /// Each account's people data is compared by its edit revision on both PCs against the last
    /// revisions both agreed on. With no such record yet, a plain pull only records the current
    /// revisions when this PC already has people data, so nothing here is overwritten.
    ///
    /// When the other PC changed the data, following takes it over outright; a plain pull only
    /// takes it over where this PC did not change it, so an edit made here survives.
    /// </summary>
    private async Task SyncFacesAsync(IReplicaPeer peer, bool follow, CancellationToken ct)
    {
        // No face store means people data is never compared or copied.
        if (_faces == null)
        {
            return;
        }
        // Per-account edit revisions come from the peer's info; with none, there is nothing to
        // compare.
        ReplicaInfo info = await peer.InfoAsync(ct);
        if (info.FaceRevs == null || info.FaceRevs.Count == 0)
        {
            return;
        }
        Dictionary<long, long> mine = _faces.Revs();
        // The second item of the store's replica summary is passed on as the upload limit only
        // when following.
        long lastSeq = _store.ReplicaSummary().Item2;
        foreach (KeyValuePair<long, long> entry in info.FaceRevs)
        {
            ct.ThrowIfCancellationRequested();
            long user = entry.Key;
            long peerRev = entry.Value;
            long hasMine;
            // An absent account leaves hasMine at 0, so local data counts as present only with a
            // positive revision.
            mine.TryGetValue(user, out hasMine);
            bool here = mine.ContainsKey(user) && hasMine > 0;
            (long, long)? baseline = _state.FaceBase(user);
            bool peerMoved = !baseline.HasValue ? peerRev > 0 : baseline.Value.Item1 != peerRev;
            bool mineMoved = !baseline.HasValue ? here : (baseline.Value.Item2 != hasMine);
            // First sight of an account in a plain pull with local data: only the current
            // revisions are recorded, and nothing is imported. Example: peer 6 and mine 3 store
            // baseline (6, 3).
            if (!baseline.HasValue && here && !follow)
            {
                _state.SetFaceBase(user, peerRev, hasMine);
            }
            else if (peerMoved && (!mineMoved || follow))
            {
                FileSyncClient.Services.Faces.FaceSnapshot? snapshot = await peer.FacesAsync(user, ct);
                // A null snapshot leaves the baseline alone, so the import is retried next run.
                if (!(snapshot == null))
                {
                    long? uploadThrough = ((!follow) ? ((long?)null) : lastSeq);
                    _faces.Import(user, snapshot, uploadThrough);
                    // The local revision is read back after the import rather than reusing
                    // hasMine, so the next comparison starts from the imported state.
                    _state.SetFaceBase(user, peerRev, _faces.Revs().GetValueOrDefault(user));
                    AppLog.Info("duplicate", $"Took over the people data of account {user} from the other PC ({snapshot.People.Count} people, {snapshot.Faces.Count} faces)");
                }
            }
        }
    }

    /// <summary>Whether this PC's Drive folder already has <paramref name="rel"/>. False when the folder is unavailable.</summary>
    private bool DriveHas(string rel)
    {
        // A DriveException from Resolve is treated as the file not being there.
        try
        {
            return File.Exists(_drive.Resolve(rel));
        }
        catch (DriveException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the copy on this PC is the same file as the one on the main PC. Compares the size
    /// the peer reported against this PC's readable length and the modification time within
    /// <see cref="TimeSlack"/> seconds (FAT32 keeps 2-second timestamps).
    /// </summary>
    private bool DriveCurrent(ReplicaDriveFile f)
    {
        // Any DriveException makes the file look out of date, which sends it on to
        // CopyDriveFileAsync.
        try
        {
            string local = _drive.Resolve(f.Path);
            if (!File.Exists(local))
            {
                return false;
            }
            FileInfo info = new FileInfo(local);
            // Compares the length ReadableLength derives from the on-disk length, not the raw file
            // length, against the peer's size.
            if (EncryptedFile.ReadableLength(local, info.Length) != f.Size)
            {
                return false;
            }
            // Example: a local time of 1000 against a peer time of 1003 is current; 1004 is not,
            // and the file is copied again.
            long theirs = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeSeconds();
            return Math.Abs(theirs - f.ModifiedUnix) <= TimeSlack;
        }
        catch (DriveException)
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads one Drive file from the peer into this PC's "FileSync" folder through a temporary
    /// file, and sets its modification time to match the other PC's.
    /// Creates missing parent folders on this PC as it descends the path.
    /// </summary>
    private async Task<DriveOutcome> CopyDriveFileAsync(IReplicaPeer peer, ReplicaDriveFile file, bool follow, CancellationToken ct)
    {
        // A plain pull never overwrites an existing file; following replaces it.
        bool exists = DriveHas(file.Path);
        if (exists && !follow)
        {
            return DriveOutcome.Skipped;
        }
        // The whole size must fit, because Drive copies do not resume.
        if (file.Size > _drive.FreeBytes())
        {
            return DriveOutcome.NoSpace;
        }
        // Creates each ancestor in turn: "a/b/c.jpg" yields "a" then "a/b". A folder that cannot
        // be created is ignored here and shows up as a failed receive later.
        string[] parts = file.Path.Split('/');
        for (int i = 1; i < parts.Length; i++)
        {
            string folder = string.Join('/', parts[..i]);
            try
            {
                if (!Directory.Exists(_drive.Resolve(folder)))
                {
                    _drive.CreateFolder(folder);
                }
            }
            catch (DriveException)
            {
            }
        }
        // A unique name in the system temp folder; the outer finally removes it on every path.
        string temp = Path.Combine(Path.GetTempPath(), "filesync-replica-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            Stream? body = await peer.OpenDriveFileAsync(file.Path, ct);
            FileStream output;
            try
            {
                if (body == null)
                {
                    return DriveOutcome.Failed;
                }
                output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                try
                {
                    await body.CopyToAsync(output, ct);
                }
                finally
                {
                    await ((IAsyncDisposable)output).DisposeAsync();
                }
            }
            finally
            {
                if (body != null)
                {
                    await ((IAsyncDisposable)body).DisposeAsync();
                }
            }
            // A short or long download does not match the peer's size and fails without touching
            // the existing copy.
            long length = new FileInfo(temp).Length;
            if (length != file.Size)
            {
                return DriveOutcome.Failed;
            }
            output = File.OpenRead(temp);
            string hash;
            try
            {
                // The digest is taken from the finished temp file as lower-case hex and handed to
                // the Drive store with the bytes.
                byte[] digest = await SHA256.HashDataAsync(output, ct);
                hash = Convert.ToHexString(digest).ToLowerInvariant();
            }
            finally
            {
                await ((IAsyncDisposable)output).DisposeAsync();
            }
            // The old copy is deleted only after the new bytes are fully downloaded and checked,
            // so a failed download leaves it in place.
            if (exists)
            {
                _drive.Delete(file.Path);
            }
            output = File.OpenRead(temp);
            DriveReceiveResult storedResult;
            try
            {
                // Always a full write from offset 0 of the verified length.
                storedResult = await _drive.ReceiveAsync(file.Path, hash, 0L, length, output, ct);
            }
            finally
            {
                await ((IAsyncDisposable)output).DisposeAsync();
            }
            ReceiveStatus storedStatus = storedResult.Status;
            if (storedStatus != ReceiveStatus.Complete)
            {
                // Only NoSpace maps to a result that stops the run; any other status is a plain
                // failure.
                return (storedStatus == ReceiveStatus.NoSpace) ? DriveOutcome.NoSpace : DriveOutcome.Failed;
            }
            try
            {
                // Matching the peer's modification time lets DriveCurrent treat the file as
                // current next run. If setting it fails, the file is kept but will look out of
                // date.
                string here = _drive.Resolve(file.Path);
                DateTimeOffset when = DateTimeOffset.FromUnixTimeSeconds(file.ModifiedUnix);
                File.SetLastWriteTimeUtc(here, when.UtcDateTime);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is DriveException)
            {
            }
            // Mirrors the photo bookkeeping: from-peer paths are Bin candidates later, and pulled
            // paths become tombstones if removed here.
            if (follow)
            {
                _state.AddDriveFromPeer(file.Path);
            }
            else
            {
                _state.AddDrivePulled(file.Path);
            }
            return DriveOutcome.Copied;
        }
        finally
        {
            // Also runs when the temp file was never created; an IOException during cleanup is
            // ignored.
            try
            {
                File.Delete(temp);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>The result of one attempt to copy a Drive file.</summary>
    private enum DriveOutcome
    {
        Copied,
        /// <summary>
        /// The existing file is left unchanged in a plain pull.
        /// </summary>
        Skipped,
        Failed,
        NoSpace
    }
}
