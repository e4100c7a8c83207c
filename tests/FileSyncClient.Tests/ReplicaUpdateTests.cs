using System.Security.Cryptography;
using FileSyncClient.Services.Replica;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// The fetch of the newest installer from the website (its stand-in, stubs/Website), which
/// "Update all" pushes to the copies (that push is in ReplicaPullTests, on the copy's LocalServer).
/// </summary>
[Collection("Network")]
public class ReplicaUpdateTests
{
    [Fact]
    public async Task FetchLatest_downloads_the_release_the_website_names_and_gives_null_without_one()
    {
        var root = Path.Combine(Path.GetTempPath(), "replica-fetch-" + Guid.NewGuid().ToString("N"));
        AppUpdate.StagingFolder = () => Path.Combine(root, "staging");
        await using var site = await Site.StartAsync();
        var url = site.Url;

        Assert.Null(await AppUpdate.FetchLatestAsync(url, _ => { }));

        var bytes = RandomNumberGenerator.GetBytes(300_000);
        await site.Control("publish_release", new { version = "1.2.3.4", bytes_b64 = Convert.ToBase64String(bytes) });
        var shown = -1;
        var latest = await AppUpdate.FetchLatestAsync(url, p => shown = p);
        Assert.NotNull(latest);
        Assert.Equal(new Version(1, 2, 3, 4), latest.Value.Version);
        Assert.Equal(bytes, File.ReadAllBytes(latest.Value.Path));
        Assert.Equal(100, shown);
    }
}
