using System.IO;

namespace FileSyncClient.Services.ToPhone;

// Send to phone: checks there is room on the staging drive, stages the file
// where the phone's wait can reach it, then queues an item for the phone,
// removing the staged folder again if anything fails on the way.
public sealed class ToPhoneSender
{
    /// <summary>
    /// 100,000 characters.
    /// </summary>
    public const int MaxTextLength = 100 * 1000;

    // 512 MB kept spare on top of the file being staged, so the copy is
    // never what fills the drive.
    private const long SpareBytes = 512L << 20;

    private ToPhoneStore store;
    private EncryptionManager encryption;
    private string senderName;

    public ToPhoneSender(ToPhoneStore store, EncryptionManager encryption, string senderName)
    {
        this.store = store;
        this.encryption = encryption;
        this.senderName = senderName;
    }

    // How many bytes are free on the drive that holds the folder: null when
    // the drive cannot be asked, which skips the check rather than failing it.
    private static long? FreeSpace(string folder)
    {
        try
        {
            // The path is made full first, so a relative staging root still yields a drive root.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The copy, one megabyte at a time, CreateNew the whole way: an existing
    // file at the destination is reported rather than overwritten.
    private static void CopyWithProgress(string from, string to, Action<long>? copied)
    {
        // Sharing write and delete lets a file that another program still has open be copied
        // without a sharing violation.
        using var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
        using var output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan);

        var buffer = new byte[1024 * 1024];
        long done = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
            done += read;
            // The callback gets the running total, not the chunk. A 2.5 MB file reports 1048576,
            // 2097152, then 2621440.
            copied?.Invoke(done);
        }
    }

    /// <summary>
    /// Under 1 GB, whole megabytes are shown: 536870912 shows as "512 MB". Above that, one decimal
    /// is shown: 1610612736 shows as "1.5 GB".
    /// </summary>
    private static string Gb(long bytes) => bytes < 1L << 30
        ? $"{bytes / (double)(1L << 20):0} MB"
        : $"{bytes / (double)(1L << 30):0.#} GB";

    // Send text, a word or a whole phrase: nothing is staged and there is no
    // transfer bill, so this is the queue write alone.
    public long SendText(PhoneChoice phone, string text, string? title = null)
    {
        // Trimmed first, so surrounding spaces cannot stop the www check or make a link look like
        // text.
        text = text.Trim();

        // A bare web address gets its scheme, so it is sent as a link: the
        // same check FromPhoneRoutes.IsWebLink makes.
        var sent = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase) && !text.Contains(' ')
            ? "https://" + text
            : text;
        var kind = FromPhone.FromPhoneRoutes.IsWebLink(sent) ? "link" : "text";

        // Text keeps its trimmed form without any added scheme. A title is kept only for links.
        return store.Add(phone.Id, phone.Name, senderName, kind, kind == "link" ? sent : text, kind == "link" && !string.IsNullOrWhiteSpace(title) ? title.Trim() : null, null, 0, null).Id;
    }

    // null when the file was sent, otherwise why this one was not. The item
    // is queued only after the staged copy is complete, so the phone is never
    // handed a file whose bytes are not all there yet.
    //
    // Each send gets its own folder under the staging root, named with a
    // GUID, and the queue's path points inside it, so a copy interrupted
    // partway through only ever leaves its own folder behind.
    //
    // `sendAs` is the name the phone sees for this file.
    public string? Stage(string path, PhoneChoice phone, string? sendAs = null, Action<long>? copied = null, Action? securing = null)
    {
        var name = sendAs ?? Path.GetFileName(path);
        string? progressKey = null;
        string? createdFolder = null;

        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return name + ": the file is no longer there.";
            }

            // A staged file is a copy kept until the phone takes it: it needs
            // the drive's own room, with a little kept spare. A drive that
            // cannot be asked at all skips the check.
            var free = FreeSpace(store.StagingRoot);
            // A 2 GB file needs 2.5 GB free.
            if (free != null && file.Length + SpareBytes > free)
            {
                return $"{name}: this PC needs {Gb(file.Length + SpareBytes)} free on the drive FileSync keeps waiting files on, and it has {Gb(free.Value)}.";
            }

            // The cleaned name is both the name on disk and the name queued for the phone.
            var safeName = DriveStore.CleanName(name);

            // A thumbnail made from the original file; null when none can be
            // made.
            var thumb = ThumbMaker.Make(path, 192);
            var id = Guid.NewGuid();
            var relative = Path.Combine(id.ToString("N"), safeName);
            var dest = Path.Combine(store.StagingRoot, relative);
            // createdFolder is set before anything is written, so the catch below can remove
            // whatever this send left.
            Directory.CreateDirectory(createdFolder = Path.GetDirectoryName(dest)!);

            // The key is set only after the folder exists. From here on, the finally always ends
            // the transfer.
            progressKey = TransferProgress.Begin(TransferKind.Preparing, name, phone.Name, phone.UserId, file.Length, 0, null, 0);

            // The copy reports each chunk, so the transfer shows a live rate.
            CopyWithProgress(path, dest, bytes =>
            {
                copied?.Invoke(bytes);
                TransferProgress.Report(progressKey, bytes);
            });

            if (thumb != null)
            {
                File.WriteAllBytes(Path.Combine(createdFolder!, "thumb.img"), thumb);
            }

            // Protected before it is visible: nothing reads this folder until
            // the queue write below commits.
            if (encryption.IsEnabledFor(phone.UserId))
            {
                TransferProgress.SetStage(progressKey, "Encrypting");
                securing?.Invoke();
                var key = encryption.KeyForUser(phone.UserId);
                if (key == null)
                {
                    // This return is inside the try, so the finally still ends the transfer.
                    Directory.Delete(Path.GetDirectoryName(dest)!, recursive: true);
                    return name + ": your files are encrypted and this PC is locked. Open WELVALIO-FileSync on your phone first.";
                }
                EncryptedFile.EncryptInPlace(dest, key, phone.UserId);
                if (thumb != null)
                {
                    // The picture is encrypted with the same key as the file, which is why the
                    // thumb route opens it the same way.
                    EncryptedFile.EncryptInPlace(Path.Combine(createdFolder!, "thumb.img"), key, phone.UserId);
                }
            }

            store.Add(phone.Id, phone.Name, senderName, "file", null, null, safeName, file.Length, relative);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // This send's own folder holds the only copy, so deleting the
            // whole folder takes exactly that copy and nothing else.
            try
            {
                if (createdFolder != null && Directory.Exists(createdFolder))
                {
                    Directory.Delete(createdFolder, recursive: true);
                }
            }
            catch (Exception) { }

            return name + ": " + ex.Message;
        }
        finally
        {
            // Closed either way: a copy that failed has no business still
            // looking like a transfer that might just be about to move.
            if (progressKey != null)
            {
                TransferProgress.End(progressKey);
            }
        }

        return null;
    }
}
