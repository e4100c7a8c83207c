// Temporary, replaced at merge: issue 4's helper writes PhotoStore and TrustedPhones.
// Only the members issue 3's files (EncryptionManager, LibraryService) call.
namespace FileSyncClient.Services;

public sealed class PhotoStore
{
    public int CountToConvert(IEnumerable<string> folders, bool encrypt) => throw new NotImplementedException();
    public (int, int) ConvertFiles(IEnumerable<string> folders, byte[] key, long userId, bool encrypt, Action<int, int> progress) => throw new NotImplementedException();
    public DateTime IndexChangedUtc() => throw new NotImplementedException();
    public (List<LibraryRow>, List<string>, List<string>) ExportUnder(string root) => throw new NotImplementedException();
    public int PhotoCount() => throw new NotImplementedException();
    public int ImportFrom(string folder, List<LibraryRow> photos, List<string> folderEnc, List<string> locked) => throw new NotImplementedException();
    public void AddPhotoFolder(string folder, bool main) => throw new NotImplementedException();
    // OcrScanner (which holds OcrPhoto, used by OcrStore):
    public event Action? PhotoStored;
    public (long Done, long Total) CountPhotosForScan(long cursor) => throw new NotImplementedException();
    public List<GalleryRow> ListPhotosForScan(long cursor, int count) => throw new NotImplementedException();
    public Stream? OpenRead(string hash) => throw new NotImplementedException();
    public HashSet<string> ExistingHashes(IEnumerable<string> hashes, bool underIncoming) => throw new NotImplementedException();
}

public sealed record TempTrustedPerson(long UserId, string Name);

// FromPhoneRoutes (which holds FromPhoneItem, used by FromPhoneStore):
public sealed record PhoneInfo(long UserId, string Owner, string Device);

public static class TrustedPhones
{
    public static PhoneInfo? Info(long deviceId) => null;
    public static long? UserOfFolder(string ownerFolder) => null;
    public static List<string> FoldersOfUser(long userId) => new();
    public static List<TempTrustedPerson> People() => new();
}
