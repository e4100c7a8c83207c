using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace FileSyncClient.Services;

/// <summary>
/// Small JPEG versions of photos, made once and kept in the object's folder. The list
/// asks for them as it scrolls and caches this per file. With a thousand pictures this
/// is the difference between a list that scrolls and one that waits for a thousand
/// decodes before it shows anything.
/// </summary>
public sealed class Thumbnails
{
    private readonly PhotoStore _store;
    private readonly string _dir;
    /// <summary>
    /// One task per destination file, so concurrent requests for the same hash and size await the
    /// same work instead of each decoding the photo.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<string?>> _running = new();

    public Thumbnails(PhotoStore store)
    {
        _store = store;
        _dir = Path.Combine(store.MetaDir, "thumbs");
        Directory.CreateDirectory(_dir);
        DropCroppedPictures(_dir);
    }

    // Pictures used to be cropped to a square. A picture now keeps the shape of the photo,
    // so the small copies already on disk with the old crop are removed once per folder;
    // a marker file records that it was done.
    private static readonly HashSet<string> _checkedDirs = new(StringComparer.OrdinalIgnoreCase);

    private static void DropCroppedPictures(string dir)
    {
        lock (_checkedDirs)
        {
            // The set is static: only the first instance for a folder in this process scans it,
            // and later ones return here without looking at the marker.
            if (!_checkedDirs.Add(dir)) return;

            string marker = Path.Combine(dir, ".shape-v2");
            if (File.Exists(marker)) return;
            try
            {
                int removed = 0;
                // AllDirectories also reaches the drive subfolder, so cached Drive pictures are
                // removed along with the photo ones.
                foreach (var file in Directory.EnumerateFiles(dir, "*.jpg", SearchOption.AllDirectories))
                {
                    try { File.Delete(file); removed++; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* in use right now, tidied next time */ }
                }
                File.WriteAllText(marker, "pictures keep the shape of the photo");
                if (removed > 0)
                    AppLog.Info("thumbs", $"{removed} small picture(s) made with the old cropped shape were removed; they are made again when asked for");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* no marker, tried again next launch */ }
        }
    }

    public Task<string?> GetAsync(string hash, int size, CancellationToken cancel)
    {
        // Rounded up so nearby requests share one file.
        size = Math.Clamp((size + 127) / 128 * 128, 128, 1024);
        // With size 200 the name ends in _256; 0 gives _128 and 1100 gives _1024, so a hash has at
        // most eight sizes on disk.
        string file = Path.Combine(_dir, $"{hash}_{size}.jpg");
        // A file already on disk may have been written before its photo was encrypted, so it is
        // encrypted on the way out if needed.
        if (File.Exists(file)) { SecureIfNeeded(file, hash); return Task.FromResult<string?>(file); }

        Task<string?> task = _running.GetOrAdd(file, _ => Task.Run(() => MakeFileAsync(hash, size, file)));
        // Once the work is done the entry leaves the map; the file on disk answers after that.
        _ = task.ContinueWith(_ => _running.TryRemove(file, out _), TaskScheduler.Default);
        // Cancelling ends only this caller's wait; the shared task keeps running for the others
        // and still writes the file.
        return task.WaitAsync(cancel);
    }

    // Everyone asking for the same picture at once gets one write between them.
    private async Task<string?> MakeFileAsync(string hash, int size, string file)
    {
        // The gate is static, so the limit of three holds across all instances and is shared with
        // Drive requests.
        await _gate.WaitAsync();
        try
        {
            if (File.Exists(file)) return file;   // somebody else finished while we waited
            string? source = _store.PathOf(hash);
            // A hash the store does not know yields null, and nothing is written.
            if (source == null) return null;

            // An encrypted photo can not be decoded until it is decrypted, so it is decrypted to a temporary
            // file first and that is what the image readers get. The small picture goes to a temporary file and is
            // encrypted there, not into the destination: the destination is checked with File.Exists(), so it must
            // not show up before it is complete.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string? plain = null;
            try
            {
                byte[]? bytes;
                if (IsEncrypted(source))
                {
                    // GUID file name next to the cache, so two decodes never share one.
                    plain = Path.Combine(_dir, "tmp-" + Guid.NewGuid().ToString("N") + Path.GetExtension(source));
                    bytes = await FromDecryptedAsync(hash, plain, size);
                }
                else
                    bytes = await MakeAsync(source, size);
                // A failed decode leaves nothing at the destination, so the next request tries
                // again.
                if (bytes == null) return null;

                await File.WriteAllBytesAsync(temp, bytes);
                if (IsEncrypted(source)) Encrypt(temp, hash);
                // overwrite covers a file that appeared after the check at the top.
                File.Move(temp, file, overwrite: true);
                return file;
            }
            finally
            {
                // The decrypted copy is removed on success and failure alike, so plain bytes of an
                // encrypted photo do not stay in the cache folder.
                if (plain != null) TryDelete(plain);
                // After a successful move the temporary file is gone and this delete does nothing.
                TryDelete(temp);
            }
        }
        catch (Exception e)
        {
            AppLog.Warn("thumbs", $"No thumbnail for {hash[..8]}: {e}");
            return null;
        }
        finally { _gate.Release(); }
    }

    // The file types a Drive thumbnail is made for.
    private static readonly HashSet<string> DriveThumbTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".bmp",
        ".mp4", ".mov", ".mkv", ".avi", ".webm", ".3gp",
    };

    public static bool CanThumbnailDriveFile(string path) => DriveThumbTypes.Contains(Path.GetExtension(path));

    /// <summary>Whether the name ends in one of the video extensions.</summary>
    public static bool IsVideoName(string name) => Path.GetExtension(name).ToLowerInvariant()
        is ".mp4" or ".mov" or ".mkv" or ".avi" or ".webm" or ".3gp";

    /// <summary>JPEG bytes for one file in a Drive folder, or null when there isn't one.</summary>
    /// <remarks>
    /// Only plain files are cached, keyed by path, length and last write time. An encrypted file is decrypted to
    /// a temporary file for every request.
    /// </remarks>
    public async Task<byte[]?> ForDriveFileAsync(string fullPath, Func<long?, byte[]?> keyForOwner, int size, CancellationToken cancel)
    {
        // Same rounding as GetAsync: 200 becomes 256, and the result is always between 128 and
        // 1024.
        size = Math.Clamp((size + 127) / 128 * 128, 128, 1024);
        var info = new FileInfo(fullPath);
        if (!info.Exists || !CanThumbnailDriveFile(fullPath)) return null;

        bool encrypted = IsEncrypted(fullPath);
        // A plain file gets a cached small picture; an encrypted one is made again each time.
        string? cacheFile = null;
        if (!encrypted)
        {
            string dir = Path.Combine(_dir, "drive");
            Directory.CreateDirectory(dir);
            // Length and write time are part of the key, so an edited file gets a new name and its
            // old entry is never read again; the path is lower-cased because Windows names ignore
            // case.
            string key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                $"{fullPath.ToLowerInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"))).ToLowerInvariant();
            cacheFile = Path.Combine(dir, $"{key}_{size}.jpg");
            // A cache hit returns before the gate, so reads are not held to three at a time.
            if (File.Exists(cacheFile)) return await File.ReadAllBytesAsync(cacheFile, cancel);
        }

        // Outside the try: if this wait is cancelled the gate was never taken and the finally must
        // not release it.
        await _gate.WaitAsync(cancel);
        string? plain = null;
        try
        {
            string source = fullPath;
            if (encrypted)
            {
                plain = Path.Combine(_dir, "tmp-" + Guid.NewGuid().ToString("N") + Path.GetExtension(fullPath));
                using var input = EncryptedFile.Open(fullPath, keyForOwner);
                using (var output = File.Create(plain)) await input.CopyToAsync(output, cancel);
                source = plain;
            }
            byte[]? bytes = await MakeAsync(source, size);
            if (bytes != null && cacheFile != null)
            {
                // Written under a temporary name first, so the cache name only ever holds a complete picture.
                string temp = cacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllBytesAsync(temp, bytes, cancel);
                    try { File.Move(temp, cacheFile, overwrite: true); }
                    catch (IOException) { /* another request put the same picture there first */ }
                }
                finally { TryDelete(temp); }
            }
            return bytes;
        }
        // Drive can go away while the tile is being filled.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Cancellation is not among the caught types and reaches the caller.
            AppLog.Info("thumbs", $"No Drive thumbnail for {Path.GetFileName(fullPath)}: {e.Message}");
            return null;
        }
        finally { if (plain != null) TryDelete(plain); _gate.Release(); }
    }

    // At most three small pictures are made at once.
    private static readonly System.Threading.SemaphoreSlim _gate = new(3);

    public Stream OpenRead(string file) => EncryptedFile.Open(file, owner => _store.Keys?.KeyForUser(owner));

    private void Encrypt(string path, string hash)
    {
        string owner = _store.OwnerOf(hash);
        byte[]? key = _store.Keys?.KeyForOwner(owner);
        if (key == null) return;          // no key: leave the plain thumbnail
        EncryptedFile.EncryptInPlace(path, key, _store.Keys!.UserIdForOwner(owner) ?? 0);
    }

    /// <summary>Encrypts a plain small picture whose photo is stored encrypted.</summary>
    private void SecureIfNeeded(string file, string hash)
    {
        try
        {
            // Already encrypted: nothing to do, so repeated opens cost one four-byte read.
            if (IsEncrypted(file)) return;
            string? original = _store.PathOf(hash);
            if (original == null || !IsEncrypted(original)) return;   // the original is plain too
            Encrypt(file, hash);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { /* left plain, tried again next open */ }
    }

    /// <summary>
    /// Encrypts every small picture that is still plain while its photo is encrypted, and returns how many were.
    /// </summary>
    public int SecureAll()
    {
        int secured = 0;
        try
        {
            foreach (string file in Directory.EnumerateFiles(_dir, "*_*.jpg"))
            {
                string name = Path.GetFileName(file);
                // The pattern requires an underscore; the part before the first one is the hash.
                string hash = name[..name.IndexOf('_')];
                // Only the top folder is listed, so Drive pictures in the subfolder are not
                // touched; names whose prefix is not a hash are skipped.
                if (!PhotoStore.IsHash(hash) || IsEncrypted(file)) continue;
                SecureIfNeeded(file, hash);
                // Counted only when the file really is encrypted now; without a key it stays plain
                // and is not counted.
                if (IsEncrypted(file)) secured++;
            }
        }
        catch (IOException) { /* folder momentarily busy; tried again later */ }
        if (secured > 0) AppLog.Info("thumbs", $"{secured} picture(s) of encrypted photos are now stored encrypted");
        return secured;
    }

    public void Remove(string hash)
    {
        try
        {
            // The underscore keeps this hash from matching a longer one that begins with it.
            foreach (var f in Directory.EnumerateFiles(_dir, hash + "_*.jpg")) TryDelete(f);
        }
        catch (IOException) { }
    }

    private static bool IsEncrypted(string path)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the check run while another thread writes or
            // deletes the file.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> head = stackalloc byte[4];
            // A file shorter than four bytes counts as plain, and so does a missing one, since
            // FileNotFoundException is an IOException.
            return fs.Read(head) == 4 && head.SequenceEqual("FSE1"u8);
        }
        catch (IOException) { return false; }
    }

    /// <summary>An encrypted photo, decrypted to a temporary file so the image readers can take one.</summary>
    private async Task<byte[]?> FromDecryptedAsync(string hash, string plainPath, int size)
    {
        using (var input = _store.OpenRead(hash))
        {
            if (input == null) return null;
            using (var output = File.Create(plainPath)) await input.CopyToAsync(output);
        }
        return await MakeAsync(plainPath, size);
    }

    internal static async Task<byte[]?> MakeAsync(string path, int size)
    {
        try
        {
            StorageFile sf = await StorageFile.GetFileFromPathAsync(path);
            // Windows first: every format it knows and the rotation flag the phone
            // wrote, read once and baked into the pixels.
            using StorageItemThumbnail? t = await sf.GetThumbnailAsync(ThumbnailMode.SingleItem, (uint)size, ThumbnailOptions.UseCurrentScale);
            // Only an image thumbnail is used; an icon or an empty result falls through to the
            // decode below.
            if (t != null && t.Size > 0 && t.Type == ThumbnailType.Image)
            {
                using var stream = t.AsStreamForRead();
                using var image = System.Drawing.Image.FromStream(stream);
                // Jpeg scales again, so both paths follow the same size rule.
                return Jpeg(image, size);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.Info("thumbs", $"Windows could not thumbnail {Path.GetFileName(path)} ({e.Message}); trying the plain way");
        }

        // And if Windows cannot make the thumbnail, decode it here.
        try
        {
            // FromFile holds the file open until disposed; the using ends before the caller
            // deletes a temporary copy.
            using var image = System.Drawing.Image.FromFile(path);
            Rotate(image);
            return Jpeg(image, size);
        }
        catch (Exception) { return null; }
    }

    // EXIF orientation, so the small copy is the right way up like the preview.
    private static void Rotate(System.Drawing.Image picture)
    {
        if (!picture.PropertyIdList.Contains(0x112)) return;
        var property = picture.GetPropertyItem(0x112);
        // Only 3, 6 and 8 are handled; mirrored orientations leave the picture as it is.
        RotateFlipType flip = property?.Value?[0] switch
        {
            3 => RotateFlipType.Rotate180FlipNone,
            6 => RotateFlipType.Rotate90FlipNone,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        if (flip != RotateFlipType.RotateNoneFlipNone) picture.RotateFlip(flip);
    }

    // The picture keeps its own shape; its longer side is scaled down to at most size.
    private static byte[]? Jpeg(System.Drawing.Image picture, int size)
    {
        // A 4000×3000 photo at 256 gives ratio 0.064 and 256×192; a picture smaller than size is
        // never enlarged.
        double ratio = Math.Min(1.0, (double)size / Math.Max(picture.Width, picture.Height));
        // At least 1 so a very thin picture still gives a valid bitmap.
        int w = Math.Max(1, (int)(picture.Width * ratio)), h = Math.Max(1, (int)(picture.Height * ratio));

        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            // Black fills transparent areas, since JPEG has no alpha channel.
            g.Clear(System.Drawing.Color.Black);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(picture, 0, 0, w, h);
        }
        ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
        using var args = new EncoderParameters(1);
        args.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 78L);
        using var stream = new MemoryStream();
        bmp.Save(stream, codec, args);
        return stream.ToArray();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
