using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FileSyncClient.Services;

/// <summary>
/// The PC's side of one visitor's conversation on a share link's own WebSocket.
/// Every message is one <c>[byte type][i32 id][payload]</c> frame. The id is the visitor's, so
/// they can ask several things at once and say which one "cancel" is about.
///
/// Nothing but a hello is answered until a hello passes <see cref="ShareStore"/>. After that,
/// requests are handled in parallel, so a picture does not wait behind a download. Every outgoing
/// frame goes through <see cref="SendFrameAsync"/>, which is the one place the data gauges count.
/// </summary>
public sealed partial class ShareSession
{
    /// <summary>Bytes per body frame, at the most.</summary>
    public const int ChunkSize = 15 * 1024;

    // Frame types, part of the share protocol.
    private const byte Req      = 1; // [id][json]
    private const byte ResJson  = 2; // [id][json]
    private const byte ResBody  = 3; // [id][bytes]
    private const byte ResEnd   = 4; // [id][json summary]
    private const byte ResErr   = 5; // [id][json]
    private const byte ResQueue = 6; // [id][json place in line]

    private readonly Func<byte[], CancellationToken, Task> _send;
    private readonly ShareStore _shares;
    private readonly IShareMedia _media;
    private readonly CancellationTokenSource _closed = new();

    private ShareRecord? _record; // bound by a successful hello

    // Hellos tried on this connection.
    private int _helloTries;

    // The drive of a link that has its own root folder. It is built on first use and rebuilt when
    // the root changes.
    private DriveStore? _localDrive;
    private string?     _localRoot;

    // What is being answered right now, canceled when the visitor says otherwise about it or goes away.
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _inflight = new();

    // Limits how many visitors are served at once. The rest wait in its queue and are told their place.
    private readonly ShareGate _gate;

    // How many requests this visitor has in the air at once. Past it the next one is refused outright,
    // so a visitor cannot park a queue slot behind a thousand arrivals.
    private int _busy;
    private const int MaxBusy = 6;

    // The folder listing this visitor was last given. Item indexes and the "v" version refer to it.
    private volatile Snapshot _snap = new(new List<ShareItem>(), "");

    /// <summary>
    /// Items and Version live in one object, so replacing the snapshot swaps both together and no
    /// reader sees a listing paired with another listing's version.
    /// </summary>
    private sealed record Snapshot(List<ShareItem> Items, string Version);

    // The most one range request is answered with. The player asks again for the rest.
    public const long MaxRangeBytes = 8L * 1024 * 1024;

    public event Action? HangUp;

    public ShareRecord? Link => _record;

    /// <summary>
    /// A session given no gate gets a new one that no other session shares.
    /// </summary>
    public ShareSession(Func<byte[], CancellationToken, Task> send, ShareStore shares, IShareMedia media, ShareGate? gate = null)
    {
        _send   = send;
        _shares = shares;
        _media  = media;
        _gate   = gate ?? new ShareGate();
    }

    /// <summary>
    /// Cancelling _closed also cancels every request's linked token and stops OnMessage from taking
    /// new frames.
    /// </summary>
    public void Close() => _closed.Cancel();

    // One binary frame's worth. Hands it to its conversation's own task so a visitor's next question
    // is not held behind the previous one's answer.
    public void OnMessage(byte[] data)
    {
        NetStats.ShareReceived(data.Length);
        // Bytes are counted before any check, so dropped frames count too. A frame needs at least
        // the type byte and the four id bytes. Frames after Close are ignored.
        if (data.Length < 5 || data[0] != Req || _closed.IsCancellationRequested) return;
        var id   = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1, 4));
        // The task gets its own copy of the payload, separate from the caller's array.
        var body = data.AsMemory(5).ToArray();
        _ = Task.Run(() => HandleAsync(id, body));
    }

    private async Task HandleAsync(int id, byte[] body)
    {
        // The visitor's own token, linked to ours: stopping a request cancels its reading from the
        // disk and its waiting at the queue, which is all "stop" can reach here.
        using var mine = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        // A reused id replaces the earlier entry, so "cancel" for that id reaches the newest
        // request.
        _inflight[id] = mine;
        try
        {
            JsonElement request;
            try
            {
                // Clone lets the element outlive the parsed document.
                request = JsonDocument.Parse(body).RootElement.Clone();
            }
            catch (JsonException)
            {
                await ErrAsync(id, "bad_request", "Not understood.", _closed.Token);
                return;
            }

            if (request.ValueKind != JsonValueKind.Object)
            {
                await ErrAsync(id, "bad_request", "Not understood.", _closed.Token);
                return;
            }

            // A missing or non-string op is null. It is refused as "Say hello first" before a
            // hello and as an unknown request after one.
            var op = Text(request, "op");

            if (op == "hello")
            {
                await HelloAsync(id, request, _closed.Token);
                return;
            }

            if (_record == null)
            {
                await ErrAsync(id, "denied", "Say hello first.", _closed.Token);
                return;
            }

            // A visitor can still say which of their questions to stop.
            if (op == "cancel")
            {
                // A cancel gets no answer frame. An unknown or finished target is ignored.
                if (Number(request, "target") is { } target && _inflight.TryGetValue(target, out var theirs))
                    theirs.Cancel();
                return;
            }

            var token = mine.Token;
            // The link is read fresh on every request, so a link that expires or is removed after
            // the hello stops being served at once.
            var nowLink = _shares.Get(_record.Id);
            if (nowLink == null)
            {
                await ErrAsync(id, "gone", "This link has expired or was removed.", token);
                // The error is sent before hanging up, so the page learns why.
                HangUp?.Invoke();
                return;
            }

            // A ceiling on how many requests one visitor keeps in the air stops one visitor's
            // questions from becoming the whole PC's work.
            if (Interlocked.Increment(ref _busy) > MaxBusy)
            {
                Interlocked.Decrement(ref _busy);
                await ErrAsync(id, "busy", "Too many requests at once.", token);
                return;
            }
            try
            {
            // A request about a folder listing that has changed since the visitor last looked is
            // refused, so an index never points at the wrong file.
            if (nowLink.IsFolder && op is "thumb" or "photo" or "download" or "video" or "video_range")
            {
                var folderVersion = Text(request, "v");
                // A request without "v" skips the check.
                if (folderVersion != null && folderVersion != _snap.Version)
                {
                    await ErrAsync(id, "stale", "The folder changed. Refreshing.", token);
                    return;
                }
            }

            switch (op)
            {
                case "flist":
                case "fver":
                    if (!nowLink.IsFolder) { await ErrAsync(id, "bad_request", "Unknown request.", token); break; }
                    var fdrv = DriveFor(nowLink);
                    if (fdrv == null) { await ErrAsync(id, "not_found", "The owner moved or deleted this folder.", token); break; }
                    await FolderListAsync(id, nowLink, fdrv, op == "fver", token);
                    break;
                case "list":
                    await JsonAsync(id, new
                    {
                        items = nowLink.Items.Select((it, i) => new { i, name = it.Name, taken = it.Taken, type = it.Type, size = it.Size, pending = !Available(nowLink, it) })
                    }, token);
                    break;
                case "thumb":
                    await SendFileAsync(id, nowLink, request, original: false, token);
                    break;
                case "video":
                    await SendFileAsync(id, nowLink, request, original: true, token);
                    break;
                case "video_range":
                    await SendRangeAsync(id, nowLink, request, token);
                    break;
                case "dlist":
                case "dfile":
                case "dzip":
                    if (!nowLink.IsFolder) { await ErrAsync(id, "bad_request", "Unknown request.", token); break; }
                    var ddrv = DriveFor(nowLink);
                    if (ddrv == null) { await ErrAsync(id, "not_found", "The owner moved or deleted this folder.", token); break; }
                    await FolderOpAsync(id, nowLink, ddrv, op, request, token);
                    break;
                case "photo":
                case "download":
                    if (op == "download" && !nowLink.AllowDownload)
                    {
                        await ErrAsync(id, "no_download", "The owner turned downloads off for this link.", token);
                        break;
                    }
                    await SendFileAsync(id, nowLink, request, original: op == "download", token);
                    break;
                default:
                    await ErrAsync(id, "bad_request", "Unknown request.", token);
                    break;
            }
            }
            finally { Interlocked.Decrement(ref _busy); }
        }
        catch (OperationCanceledException) { /* the visitor left, or said stop */ }
        catch (IOException) { }
        catch (Exception ex)
        {
            AppLog.Warn("share", $"A share request failed: {ex.Message}");
            // No token is passed, so the report is still tried, and any failure to send it is
            // dropped.
            try { await ErrAsync(id, "failed", "The PC could not do that.", CancellationToken.None); } catch { }
        }
        finally { _inflight.TryRemove(id, out _); }
    }

    private async Task HelloAsync(int id, JsonElement request, CancellationToken ct)
    {
        // The counter is read before it rises, so five hellos are tried and the sixth and later
        // ones hang up.
        if (_helloTries++ >= 5)
        {
            await ErrAsync(id, "denied", "Too many tries.", ct);
            HangUp?.Invoke();
            return;
        }

        var shareId    = Text(request, "share_id") ?? "";
        var token      = Text(request, "token") ?? "";
        var passcode   = Text(request, "passcode");
        var result     = _shares.Authenticate(shareId, token, passcode, out var link);
        switch (result)
        {
            case ShareAccess.Granted:
                // The link is bound before the answer is sent. A later successful hello on the
                // same connection rebinds it.
                _record = link!;
                _shares.RecordView(link!.Id);
                await JsonAsync(id, new
                {
                    ok             = true,
                    count          = link.Items.Count,
                    kind           = link.Kind,
                    folder         = link.FolderName,
                    allow_download = link.AllowDownload,
                    // When the owner said this link would stop, so the page can keep its own clock
                    // against it.
                    expires        = link.ExpiresUtc.ToString("o"),
                }, ct);
                break;

            case ShareAccess.Gone:
                // The address is no use now. Say so plainly, once, before the page is put down.
                await ErrAsync(id, "gone", "This link has expired or was removed.", ct);
                HangUp?.Invoke();
                break;

            case ShareAccess.PasscodeNeeded:
                await ErrAsync(id, "passcode", "This link needs a passcode.", ct);
                break;

            case ShareAccess.WrongPasscode:
                await ErrAsync(id, "wrong_passcode", "That passcode is not right.", ct);
                break;

            case ShareAccess.TooManyTries:
                await ErrAsync(id, "locked", "Too many wrong tries. Try again in a few minutes.", ct);
                HangUp?.Invoke();
                break;

            default:
                // Not this address, not readable, not wanted. One answer for all three, so a guessing
                // program cannot tell one wrong thing from another.
                await ErrAsync(id, "denied", "This address is not complete or not right.", ct);
                break;
        }
    }

    // What this visitor may be shown and sent from. A single file's own link has it from its own
    // list; a folder's link has the listing this visitor was last given.
    private List<ShareItem> ItemsOf(ShareRecord link)
        => link.IsFolder ? _snap.Items : link.Items;

    // What this link's drive is: the owner's, or one rooted at the link's own folder. It is none
    // when that folder is gone.
    private DriveStore? DriveFor(ShareRecord link)
    {
        // A link without a root of its own uses the owner's drive.
        var root = link?.RootPath;
        if (root == null) return _media.Drive;
        if (!Directory.Exists(root)) return null;
        // The drive is rebuilt only when the root string differs, and the closure keeps the root
        // it was built with.
        if (_localDrive == null || _localRoot != root)
        {
            _localRoot  = root;
            _localDrive = new DriveStore(() => root);
        }
        return _localDrive;
    }

    // Whether one item's bytes are here for a visitor to read. A drive link's files are there the
    // moment they are set down.
    private bool Available(ShareRecord link, ShareItem item)
        => item.DrivePath != null || _media.IsAvailable(item.Hash, link.UserId);

    // A folder link's listing, file and zip requests. A path that cannot be resolved says only that
    // it is not there.
    private async Task FolderOpAsync(int id, ShareRecord link, DriveStore drive, string op, JsonElement request, CancellationToken ct)
    {
        // Backslashes become slashes and outer slashes go, so "\a\b\" becomes "a/b". An empty path
        // means the link's own folder.
        var sub = (Text(request, "path") ?? "").Replace('\\', '/').Trim('/');
        var rel = sub.Length == 0 ? link.FolderPath : DriveStore.Join(link.FolderPath, sub);

        // A path that leads through a link inside this folder is a different folder's doing, not a
        // name someone typed: the visitor is only shown what lies inside what they were given.
        if (link.RootPath != null && CrossesReparsePoint(link.RootPath, sub))
        {
            await ErrAsync(id, "not_found", "That is not there any more.", ct);
            return;
        }

        try
        {
            // A link pointed at one file's path is that file's own link: a visitor asks for what
            // the link leads to.
            if (File.Exists(drive.Resolve(link.FolderPath)))
            {
                var only = Path.GetFileName(drive.Resolve(link.FolderPath));
                if (op == "dlist")
                {
                    if (sub.Length != 0) { await ErrAsync(id, "not_found", "That is not there any more.", ct); return; }
                    var info = new FileInfo(drive.Resolve(link.FolderPath));
                    await JsonAsync(id, new
                    {
                        path    = "",
                        entries = new[] { new { name = only, is_dir = false, size = info.Length, modified = DriveStore.Iso(info.LastWriteTimeUtc) } },
                    }, ct);
                    return;
                }
                // A file link takes dfile with an empty path or with the file's own name, and
                // nothing else.
                if (op != "dfile" || (sub.Length != 0 && sub != only)) { await ErrAsync(id, "bad_request", "Unknown request.", ct); return; }
                // A null slot means the line is full and is answered as busy_line. Each change of
                // place is sent as a queue frame without holding this request up.
                using var onlySlot = await _gate.EnterAsync(place => _ = SafeQueueAsync(id, place, ct), ct, this);
                if (onlySlot == null) { await ErrAsync(id, "busy_line", "Too many people are waiting for this PC right now. Try again in a few minutes.", ct); return; }
                await using var onlySource = _media.OpenDrive(drive.Resolve(link.FolderPath));
                // A stream that cannot seek is reported with size 0, which the feed shows with no
                // size.
                var visitOnly = Visit(link, only, onlySource.CanSeek ? onlySource.Length : 0);
                await StreamOutAsync(id, onlySource, MimeOf(only), only, ct, HeadLimit(request));
                ActivityFeed.Finish(visitOnly, "done");
                return;
            }

            if (op == "dlist")
            {
                // A listing is answered without waiting at the gate, while file and zip reads
                // below do wait.
                var entries = drive.List(rel);
                await JsonAsync(id, new
                {
                    path    = sub,
                    entries = entries.Select(e => new { name = e.Name, is_dir = e.IsDir, size = e.Size, modified = DriveStore.Iso(e.ModifiedUtc) }),
                }, ct);
                return;
            }

            using var driveSlot = await _gate.EnterAsync(place => _ = SafeQueueAsync(id, place, ct), ct, this);
            if (driveSlot == null) { await ErrAsync(id, "busy_line", "Too many people are waiting for this PC right now. Try again in a few minutes.", ct); return; }

            if (op == "dfile")
            {
                var full = drive.Resolve(rel);
                // An empty path names the folder itself, which is never a file.
                if (sub.Length == 0 || !File.Exists(full))
                {
                    await ErrAsync(id, "not_found", "That file is not there any more.", ct);
                    return;
                }

                var name = Path.GetFileName(full);
                await using var source = _media.OpenDrive(full);
                var visit = Visit(link, name, source.CanSeek ? source.Length : 0);
                await StreamOutAsync(id, source, MimeOf(name), name, ct, HeadLimit(request));
                ActivityFeed.Finish(visit, "done");
                return;
            }

            if (!Directory.Exists(drive.Resolve(rel)))
            {
                await ErrAsync(id, "not_found", "That folder is not there any more.", ct);
                return;
            }

            // The zip is named after the folder: the link's own one when no path was asked for,
            // else the last part of the path. A link with a root of its own zips under that root;
            // every other link zips through the owner's drive.
            var zipName = (sub.Length == 0 ? link.FolderName : sub[(sub.LastIndexOf('/') + 1)..]) ?? "Folder";
            // The token given to Task.Run only stops the work from starting. Once the zip is being
            // built, it runs to the end.
            var zip = link.RootPath != null
                ? await Task.Run(() => drive.ZipFolderToTemp(drive.Resolve(rel), zipName, full => _media.OpenDrive(full)), ct)
                : await Task.Run(() => drive.ZipToTemp([rel], full => _media.OpenDrive(full)), ct);
            // DeleteOnClose removes the temporary zip when this stream is disposed, whether the
            // send finished or failed.
            await using var zipStream = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                FileOptions.DeleteOnClose | FileOptions.SequentialScan); // a visitor's own copy of the zip evaporates when they are through
            var visitZip = Visit(link, zipName + ".zip", zipStream.Length);
            await StreamOutAsync(id, zipStream, "application/zip", zipName + ".zip", ct);
            ActivityFeed.Finish(visitZip, "done");
        }
        catch (DriveException ex) when (ex.Status == 404) { await ErrAsync(id, "not_found", "That is not there any more.", ct); }
        catch (DriveException)                            { await ErrAsync(id, "failed", "The PC could not do that.", ct); }
        catch (System.Security.Cryptography.CryptographicException) { await ErrAsync(id, "locked", "The owner's files are locked right now. Ask them to open WELVALIO-FileSync on their phone.", ct); }
    }

    // Whether any step of the asked path below the link's root is a reparse point, which leads
    // somewhere else.
    private static bool CrossesReparsePoint(string root, string sub)
    {
        var at = root;
        foreach (var part in sub.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            at = Path.Combine(at, part);
            // The walk stops at the first step it cannot read, and that counts as not crossing.
            try { if (File.GetAttributes(at).HasFlag(FileAttributes.ReparsePoint)) return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                { return false; } // unreadable: the lookup itself will not find it either
        }
        return false;
    }

    // A request's "max" caps how much of a file is sent, never past this.
    public const int MaxHeadBytes = 512 * 1024;
    /// <summary>
    /// For example, "max" 100 gives 100 and 2000000 gives 524288. Zero, negative, non-integer or
    /// missing gives 0, which StreamOutAsync reads as no limit.
    /// </summary>
    private static long HeadLimit(JsonElement request) => Number(request, "max") is > 0 and var len ? Math.Min(len, MaxHeadBytes) : 0;

    // A drive's own file (or zip) as body frames, then an end frame with its mime, name and size.
    // It stops at the limit when one is given.
    private async Task StreamOutAsync(int id, Stream source, string mime, string name, CancellationToken ct, long limit = 0)
    {
        long total = 0;
        var buffer = new byte[ChunkSize];
        while (limit == 0 || total < limit)
        {
            // Each read asks for no more than what is left under the limit, so the cast to int
            // cannot overflow. With a limit of 20000 the reads ask for 15360 and then 4640.
            var read = await source.ReadAsync(buffer.AsMemory(0, limit == 0 ? buffer.Length : (int)Math.Min(buffer.Length, limit - total)), ct);
            if (read == 0) break;
            await SendFrameAsync(ResBody, id, buffer.AsMemory(0, read), ct);
            total += read;
        }
        // The size is the bytes actually sent, which under a limit can be less than the file.
        await JsonFrameAsync(ResEnd, id, new { mime, name, size = total }, ct);
    }

    // One byte range of one video, so a visitor's player can read it where it is and a film bigger
    // than one answer can still be played. The offsets are checked against the file, not against
    // what the visitor says. A range is capped, and a request outside the file is refused.
    private async Task SendRangeAsync(int id, ShareRecord link, JsonElement request, CancellationToken ct)
    {
        // The index must be a 32-bit integer inside the listing and point at a video.
        if (Number(request, "i") is not { } index || index < 0 || index >= ItemsOf(link).Count || ItemsOf(link)[index].Type != "video")
        {
            await ErrAsync(id, "not_found", "No such video in this link.", ct);
            return;
        }

        var item = ItemsOf(link)[index];
        if (!Available(link, item))
        {
            await ErrAsync(id, "pending", "This one is still being sent from the phone to the PC. It shows up here when it has arrived.", ct);
            return;
        }
        using var slot = await _gate.EnterAsync(place => _ = SafeQueueAsync(id, place, ct), ct, this);
        if (slot == null) { await ErrAsync(id, "busy_line", "Too many people are waiting for this PC right now. Try again in a few minutes.", ct); return; }
        try
        {
            Visit(link, item.Name, item.Size);
            await using var source = OpenOriginal(item);
            if (source == null) { await ErrAsync(id, "not_found", "That video is not available.", ct); return; }
            // A range needs a seekable stream to start at the asked offset.
            if (!source.CanSeek) { await ErrAsync(id, "failed", "The PC could not read that part of the video.", ct); return; }

            var total = source.Length;
            var start = Long(request, "start") ?? 0;
            var end   = Long(request, "end")   ?? total - 1;
            // A missing start is 0 and a missing end is the last byte. Only start is tested
            // against the file here, because end is clamped below.
            if (start < 0 || start >= total)
            {
                await ErrAsync(id, "range", "That part is outside the video.", ct);
                return;
            }
            // The range is clamped to the file's last byte and to MaxRangeBytes. For example, a 20
            // MiB file asked from 0 with no end is answered with bytes 0 to 8388607, and the
            // player asks again from 8388608.
            end = Math.Min(Math.Min(end, total - 1), start + MaxRangeBytes - 1);
            // This happens only when the asked end lies before start.
            if (end < start)
            {
                await ErrAsync(id, "range", "That part is outside the video.", ct);
                return;
            }

            var mime = MimeOf(item.Name);

            // The owner may have asked for locations to be stripped. Then the spans of the film's
            // header that hold the location are blanked in whatever part of them a range covers.
            List<Mp4Privacy.Patch>? hide = null;
            // The scan for location spans reads the header, so the read position is set to start
            // only after it. The spans are file offsets, which is why Apply is given the absolute
            // position of each chunk.
            if (link.StripLocation && mime is "video/mp4" or "video/quicktime" or "video/3gpp") hide = Mp4Privacy.LocationPatches(source);
            // An empty span list becomes null, so chunks are sent without calling Apply.
            if (hide is { Count: 0 }) hide = null;

            source.Position = start;
            var buffer = new byte[ChunkSize];
            var position = start;
            while (position <= end)
            {
                // want is at most ChunkSize, so the cast is in range.
                var want = (int)Math.Min(buffer.Length, end - position + 1);
                var read = await source.ReadAsync(buffer.AsMemory(0, want), ct);
                if (read == 0) break; // the file ended early

                if (hide != null) Mp4Privacy.Apply(hide, position, buffer, read);
                await SendFrameAsync(ResBody, id, buffer.AsMemory(0, read), ct);
                position += read;
            }
            await JsonFrameAsync(ResEnd, id, new
            {
                mime,
                name = item.Name,
                size = total,
                start,
                end  = position - 1,
            }, ct);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            await ErrAsync(id, "locked", "The owner's photos are locked right now. Ask them to open WELVALIO-FileSync on their phone.", ct);
        }
    }

    // A preview of a folder link's file is made from that file on its drive; any other link's
    // preview is the one the media store keeps for the photo itself.
    private Task<Stream?> OpenPreviewAsync(ShareItem item, int size, CancellationToken ct)
    {
        if (item.DrivePath == null) return _media.OpenPreviewAsync(item.Hash, size, ct);
        var full = DriveFile(item);
        return full == null ? Task.FromResult<Stream?>(null) : _media.OpenDrivePreviewAsync(full, size, ct);
    }

    // A folder link's file's full path on its drive, or none when the file is gone.
    private string? DriveFile(ShareItem item)
    {
        if (item.DrivePath == null) return null;
        var drv = DriveFor(_record!);
        if (drv == null) return null;
        try
        {
            var full = drv.Resolve(item.DrivePath);
            return File.Exists(full) ? full : null;
        }
        catch (DriveException) { return null; } // the mark points outside the drive
    }

    // A folder link's file, read from its drive. Any other item is the original the index holds.
    private Stream? OpenOriginal(ShareItem item)
    {
        if (item.DrivePath == null) return _media.OpenOriginal(item.Hash);
        var full = DriveFile(item);
        return full == null ? null : _media.OpenDrive(full);
    }

    // Reports a visitor's open of a file to the owner's activity feed, with its name and size.
    // It returns the feed key that marks the open as finished.
    private string Visit(ShareRecord link, string name, long size)
    {
        // One key per visitor and file, so opening the same file again replaces its line.
        var key = $"share:{link.Id}:{RuntimeHelpers.GetHashCode(this)}:{name}";
        // For example, 2621440 bytes shows as "2.5 MB", 500 bytes as "1 KB", and 0 as nothing.
        var t   = size >= 1048576 ? $"{size / 1048576.0:0.#} MB" : size > 0 ? $"{Math.Max(1L, size / 1024)} KB" : "";
        // Only the first six characters of the link id are shown, or the whole id when it is
        // shorter.
        ActivityFeed.Report(key, "A visitor of link " + link.Id[..Math.Min(6, link.Id.Length)], "Receiving " + name + " from this PC", t, TimeSpan.FromSeconds(20), "done");
        return key;
    }

    private async Task SendFileAsync(int id, ShareRecord link, JsonElement request, bool original, CancellationToken ct)
    {
        var items = ItemsOf(link);
        if (Number(request, "i") is not { } index || index < 0 || index >= items.Count)
        {
            await ErrAsync(id, "not_found", "No such item in this link.", ct);
            return;
        }

        var item = items[index];
        var op   = Text(request, "op");

        // A big drive file that is not a video is not opened as a thumb or a photo. It can still be
        // downloaded.
        if (item.DrivePath != null && item.Type != "video" && item.Size > 250L * 1024 * 1024 && op is "thumb" or "photo")
        {
            await ErrAsync(id, "too_big", "This file is too big to open here. Download it instead.", ct);
            return;
        }

        if (!Available(link, item))
        {
            await ErrAsync(id, "pending", "This one is still being sent from the phone to the PC. It shows up here when it has arrived.", ct);
            return;
        }

        // A thumb is small and does not wait in line. Everything else reads a whole file and waits
        // its turn at the gate with the other visitors.
        ShareGate.Slot? slot;
        // Thumbs skip the gate, so previews keep arriving while the line is long.
        if (op != "thumb")
        {
            slot = await _gate.EnterAsync(place => _ = SafeQueueAsync(id, place, ct), ct, this);
            if (slot == null) { await ErrAsync(id, "busy_line", "Too many people are waiting for this PC right now. Try again in a few minutes.", ct); return; }
        }
        else
            slot = null;

        // A thumb's slot is null, and a using on null does nothing.
        using var gate = slot;
        try
        {
            // Thumbs are not reported to the activity feed.
            var visit = op == "thumb" ? null : Visit(link, item.Name, item.Size);
            // The name the file is sent under. A thumb is sent as a .jpg of the same name.
            var name  = item.Name;
            string mime;

            Stream? opened;
            if (op == "thumb")
            {
                // The size is clamped to 128–1024 and defaults to 256. For example, 64 becomes 128
                // and 2000 becomes 1024.
                opened = await OpenPreviewAsync(item, Number(request, "size") is { } s ? Math.Clamp(s, 128, 1024) : 256, ct);
                mime = "image/jpeg";
                name = Path.GetFileNameWithoutExtension(item.Name) + ".jpg";
            }
            else
            {
                opened = OpenOriginal(item);
                mime = MimeOf(item.Name);
            }
            await using var source = opened;

            if (source == null)
            {
                await ErrAsync(id, "not_found", "That photo is not available.", ct);
                return;
            }

            Stream toSend = source;

            // The owner may have asked for locations to be stripped. Then a video's location spans
            // are blanked as they are sent, and a JPEG is sent as a cleaned copy.
            MemoryStream? cleaned = null;
            List<Mp4Privacy.Patch>? hide = null;
            // The location scan needs a seekable stream. A video that cannot seek is sent without
            // blanking.
            if (original && link.StripLocation && mime is "video/mp4" or "video/quicktime" or "video/3gpp" && source.CanSeek)
            {
                hide = Mp4Privacy.LocationPatches(source);
                if (hide.Count == 0) hide = null;
            }

            if (original && link.StripLocation && mime == "image/jpeg")
            {
                cleaned = new MemoryStream();
                if (JpegPrivacy.TryWriteClean(source, cleaned))
                {
                    cleaned.Position = 0;
                    toSend = cleaned;
                }
                else
                {
                    // A failed cleaning attempt has already read part of the source, so it is
                    // rewound before the original is sent.
                    source.Position = 0;
                    cleaned.Dispose();
                    cleaned = null; // a picture that cannot be cleaned is sent as it is
                }
            }

            try
            {
                long total = 0;
                var buffer = new byte[ChunkSize];
                while (true)
                {
                    var read = await toSend.ReadAsync(buffer, ct);
                    if (read == 0) break;
                    // The stream is read from its start, so total is the file offset of the chunk,
                    // which is what Apply matches the spans against.
                    if (hide != null) Mp4Privacy.Apply(hide, total, buffer, read);
                    await SendFrameAsync(ResBody, id, buffer.AsMemory(0, read), ct);
                    total += read;
                }

                await JsonFrameAsync(ResEnd, id, new { mime, name, size = total }, ct);
                if (visit != null) ActivityFeed.Finish(visit, "done");
            }
            finally { cleaned?.Dispose(); }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            await ErrAsync(id, "locked", "The owner's photos are locked right now. Ask them to open WELVALIO-FileSync on their phone.", ct);
        }
    }

    // Tell the visitor how many are ahead of them. Best effort: a visitor whose connection has gone
    // is somebody else's problem, not this file's business.
    private async Task SafeQueueAsync(int id, int place, CancellationToken ct)
    {
        // Only IO and cancellation failures are swallowed here. Anything else ends the discarded
        // task.
        try { await JsonFrameAsync(ResQueue, id, new { place }, ct); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
    }

    private static string? Text(JsonElement request, string name)
        => request.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Values outside 64 bits, or with a fraction, give null.
    /// </summary>
    private static long? Long(JsonElement request, string name)
        => request.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v) ? v : null;

    /// <summary>
    /// Values outside 32 bits, or with a fraction such as 1.5, give null.
    /// </summary>
    private static int? Number(JsonElement request, string name)
        => request.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : null;

    /// <summary>
    /// The extension is matched case-insensitively, and anything unknown is sent as
    /// application/octet-stream.
    /// </summary>
    private static string MimeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png"            => "image/png",
        ".gif"            => "image/gif",
        ".webp"           => "image/webp",
        ".bmp"            => "image/bmp",
        ".heic" or ".heif" => "image/heic",
        ".mp4" or ".m4v"  => "video/mp4",
        ".mov"            => "video/quicktime",
        ".3gp" or ".3g2"  => "video/3gpp",
        ".webm"           => "video/webm",
        ".mkv"            => "video/x-matroska",
        ".avi"            => "video/x-msvideo",
        _                 => "application/octet-stream",
    };

    // Every frame that leaves for a visitor's page goes through here, the one place its bytes are
    // counted.
    private Task SendFrameAsync(byte type, int id, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Frame layout is the type byte, the id as four big-endian bytes, then the payload.
        var frame = new byte[5 + payload.Length];
        frame[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1, 4), id);
        payload.CopyTo(frame.AsMemory(5));
        // Bytes are counted before the send, so a send that fails is still counted.
        NetStats.ShareSent(frame.Length);
        return _send(frame, ct);
    }

    private Task JsonFrameAsync(byte type, int id, object value, CancellationToken ct)
        => SendFrameAsync(type, id, JsonSerializer.SerializeToUtf8Bytes(value), ct);

    private Task JsonAsync(int id, object value, CancellationToken ct) => JsonFrameAsync(ResJson, id, value, ct);

    private Task ErrAsync(int id, string code, string message, CancellationToken ct)
        => JsonFrameAsync(ResErr, id, new { code, error = message }, ct);
}
