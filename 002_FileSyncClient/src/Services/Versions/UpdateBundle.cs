namespace FileSyncClient.Services.Versions;

/// <summary>
/// The installer "Update all" sends to each duplicate server: a copy of it kept apart under its
/// version, so the file that is hashed is the file every server receives, even if the one picked
/// is replaced while the servers are updated one after another.
/// </summary>
public static class UpdateBundle
{
    public static string Build(string installer, string version)
    {
        var dir = Path.Combine(Path.GetTempPath(), "FileSync", "update-bundle");
        Directory.CreateDirectory(dir);
        var bundle = Path.Combine(dir, $"FileSync-Setup-{version}.exe");
        File.Copy(installer, bundle, overwrite: true);
        return bundle;
    }
}
