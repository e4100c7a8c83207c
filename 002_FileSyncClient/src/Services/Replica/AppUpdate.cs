/*
 * Keeps the running client current by staging a newer installer and starting Setup silently
 * against the folder Setup registered. Installers arrive three ways: found by climbing from the
 * run folder into a checkout's build outputs, downloaded from the site's release endpoint, or
 * pushed by the main PC through ReceiveAsync. Both InstallHere and ReceiveAsync hand Setup the
 * registered folder through Launcher, and ReceiveAsync refuses unless CannotUpdate finds this
 * process running from exactly that folder. The providers are settable static delegates shared by
 * every caller, so replacing one changes the version, folder or staging decisions everywhere at
 * once.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Windows.ApplicationModel;
using static System.Convert;
using static System.AppContext;

namespace FileSyncClient.Services.Replica;

/// <summary>
/// How this program updates itself. The program lives in whatever folder Setup
/// was pointed at, and Setup records that folder in the registry. An installer
/// is only run against that folder, and only when it carries a newer version
/// than the one that is running.
/// </summary>
public static class AppUpdate
{
    /// <summary>
    /// Read under HKCU only; RegisteredDir takes its InstallLocation value.
    /// </summary>
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FileSync";

    /// The version of the files this instance is made of.
    public static Version Current => CurrentProvider();

    public static Func<Version> CurrentProvider { get; set; } = () =>
        VersionOf(Environment.ProcessPath) ?? new Version(0, 0);

    /// The folder Setup installed into, or null when there is none.
    public static Func<string?> InstalledDirProvider { get; set; } = RegisteredDir;

    /// Where a received installer waits for Setup to start.
    public static Func<string> StagingFolder { get; set; } = () =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileSync", "update");

    /// A PE file records its own version in its resources.
    public static Version? VersionOf(string file)
    {
        try
        {
            // An empty path or a missing file gives null instead of an exception.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            var v = FileVersionInfo.GetVersionInfo(file);
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? RegisteredDir()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            var dir = key?.GetValue("InstallLocation") as string;
            // The folder counts only while FileSyncClient.exe is still in it, so an uninstall
            // entry left behind after the files were deleted yields null.
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "FileSyncClient.exe"))
                ? dir : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// Why this instance cannot take an update, or null when it can.
    public static string? CannotUpdate()
    {
        // Packaged instances are refused before the registry is read at all.
        if (PackageIdentity.IsPackaged)
            return "It is the Microsoft Store version, which Windows updates by itself.";

        var installedAt = InstalledDirProvider();
        if (installedAt is null) return "It was not installed with FileSync Setup.";

        // Both sides are made absolute and stripped of a trailing backslash, and case is ignored,
        // so C:\Apps\FileSync\ and c:\apps\filesync compare as the same folder.
        var here = Path.GetFullPath(BaseDirectory).TrimEnd('\\');
        if (!string.Equals(Path.GetFullPath(installedAt).TrimEnd('\\'), here,
            StringComparison.OrdinalIgnoreCase))
            return "The program running is not the one Setup installed.";

        return null;
    }

    public static AppUpdateInfo Info()
    {
        var reason = CannotUpdate();
        // The reason is empty rather than null when an update is allowed, so the JSON always
        // carries a string.
        return new AppUpdateInfo(Current.ToString(), reason is null, reason ?? "");
    }

    /// <summary>
    /// The newest installer the build machine left where a checkout would have
    /// it, found by climbing out of the folder this instance runs from, at most
    /// ten levels up. The first folder that holds any installer wins.
    /// </summary>
    public static string? FindInstaller()
    {
        var dir = new DirectoryInfo(BaseDirectory);
        // Starts with the run folder itself at up = 0 and stops at the drive root or after ten
        // folders.
        for (var up = 0; dir is not null && up < 10; up++, dir = dir.Parent)
        {
            string? best = null;
            Version? bestVersion = null;
            foreach (var file in Candidates(dir.FullName))
            {
                var v = VersionOf(file);
                if (v is null) continue;
                // Strictly greater, so on a tie release-builds/ is preferred
                // over the other copies.
                if (bestVersion is null || v > bestVersion) { best = file; bestVersion = v; }
            }
            // A nearer folder wins even when a farther one holds a newer installer.
            if (best is not null) return best;
        }
        return null;
    }

    private static IEnumerable<string> Candidates(string root)
    {
        // Yields in preference order, release-builds first, then dist, then the folder itself; the
        // strict comparison in FindInstaller relies on this order to break ties.
        var releases = Path.Combine(root, "release-builds");
        if (Directory.Exists(releases))
            foreach (var f in Directory.EnumerateFiles(releases, "*FileSync-Setup*.exe"))
                yield return f;

        var dist = Path.Combine(root, "dist", "FileSync-Setup.exe");
        if (File.Exists(dist)) yield return dist;

        var compat = Path.Combine(root, "FileSync-Setup.exe");
        if (File.Exists(compat)) yield return compat;
    }

    /// The newest version the site offers, or null when it offers none or
    /// cannot be reached.
    public static async Task<Version?> LatestOnSiteAsync(string apiBaseUrl, CancellationToken ct)
    {
        // Cancellation is caught along with network and parse failures, so a cancelled check
        // returns null just like an unreachable site.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var doc = JsonDocument.Parse(
                await http.GetStringAsync(apiBaseUrl.TrimEnd('/') + "/api/release_latest.php?platform=windows", ct));
            var root = doc.RootElement;
            // A missing or false "available" means nothing is offered; a non-boolean value throws
            // InvalidOperationException, which the catch turns into null.
            if (!root.TryGetProperty("available", out var avail) || !avail.GetBoolean()) return null;
            // A missing "version" throws KeyNotFoundException and an unparsable one gives null,
            // both ending as null.
            return Version.TryParse(root.GetProperty("version").GetString(), out var v) ? v : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                        or OperationCanceledException or JsonException
                                        or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the installer the site offers (release_latest.php names it in "url", beside its
    /// "version") into the staging folder, reporting whole percents. Null when the site offers
    /// none or it cannot be had.
    /// </summary>
    public static async Task<(string Path, Version Version)?> FetchLatestAsync(string apiBaseUrl, Action<int> progress)
    {
        var release = apiBaseUrl.TrimEnd('/') + "/api/release_latest.php?platform=windows";
        string? part = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            Version? version;
            string? url;
            // The JSON document is disposed before the download starts; only version and url
            // outlive it.
            using (var doc = JsonDocument.Parse(await http.GetStringAsync(release)))
            {
                var root = doc.RootElement;
                if (!root.TryGetProperty("available", out var avail) || !avail.GetBoolean()) return null;
                if (!Version.TryParse(root.GetProperty("version").GetString(), out version)) return null;
                url = root.GetProperty("url").GetString();
            }
            if (string.IsNullOrEmpty(url)) return null;

            var dir = StagingFolder();
            Directory.CreateDirectory(dir);
            // Named by the site's version, so "2.4" is saved as FileSync-Setup-2.4.exe and
            // fetching the same version again replaces it.
            var file = Path.Combine(dir, $"FileSync-Setup-{version}.exe");
            // The download is written under .part and renamed only after the last byte, so the
            // final name never points at a cut-off file.
            part = file + ".part";
            // A "url" without a host is taken on the site's own address.
            using (var response = await http.GetAsync(new Uri(new Uri(release), url), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the total is 0 and every report is 0.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(part);
                var buffer = new byte[81920];
                long done = 0;
                var shown = -1;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Computed in long to avoid overflow: 30,000,000 of 120,000,000 bytes gives
                    // 25, and a report goes out only when the whole percent changes, so at most
                    // 101 calls.
                    var percent = total > 0 ? (int)(done * 100 / total) : 0;
                    if (percent != shown) { shown = percent; progress?.Invoke(percent); }
                }
            }
            File.Move(part, file, overwrite: true);
            return (file, version!);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                        or OperationCanceledException or JsonException or UriFormatException
                                        or KeyNotFoundException or InvalidOperationException)
        {
            AppLog.Warn("update", "Could not fetch the newest version from the website: " + ex.Message);
            // The half-written file is removed on any caught failure; part stays null when the
            // failure came before the staging path was chosen.
            if (part is not null) TryDelete(part);
            return null;
        }
    }

    public static string HashOf(string file)
    {
        using var stream = File.OpenRead(file);
        // Lowercase hex SHA-256, 64 characters, the same form ReceiveAsync computes for a pushed
        // file.
        return ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Whether a file is what the build machine's release script produces: a PE
    /// program (it begins "MZ") of at least a megabyte that carries the
    /// installer's own marker.
    /// </summary>
    public static bool LooksLikeInstaller(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            // Rejects anything under 1,000,000 bytes or not starting with the bytes 0x4D 0x5A.
            if (stream.Length < 1_000_000 || stream.ReadByte() != 0x4D || stream.ReadByte() != 0x5A)
                return false;
            var marker = "FSINSTL1"u8;
            var buffer = new byte[64 * 1024];
            var carried = 0;
            // Rewinds because the two header bytes were already consumed.
            stream.Position = 0;
            int read;
            // Carried-over bytes sit at the start of the buffer and each read fills in after them.
            while ((read = stream.Read(buffer, carried, buffer.Length - carried)) > 0)
            {
                var block = buffer.AsSpan(0, carried + read);
                if (block.IndexOf(marker) >= 0) return true;
                // Keep what a marker could straddle the boundary with.
                carried = Math.Min(marker.Length - 1, block.Length);
                block.Slice(block.Length - carried).CopyTo(buffer);
            }
            return false;
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Accepts an installer sent by the main PC and stages it for Setup. The
    /// declared hash vouches that the file arrived intact, never for what the
    /// file is: it must also look like an installer and be newer than what runs.
    /// </summary>
    public static async Task<(int status, string message)> ReceiveAsync(
        Stream body, string declaredHash, CancellationToken ct)
    {
        // Refused with 409 before a single byte of the body is read.
        var blocked = CannotUpdate();
        if (blocked is not null)
            return (409, "This PC cannot be updated this way. " + blocked);

        var dir = StagingFolder();
        Directory.CreateDirectory(dir);
        // One fixed name, so each accepted push replaces the one staged before it.
        var file = Path.Combine(dir, "FileSync-Setup.exe");
        var temp = file + ".part";

        string actual;
        // The hash is computed while the body is written, so the stream is read only once.
        using (var sha = System.Security.Cryptography.SHA256.Create())
        await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
        await using (var hashing = new System.Security.Cryptography.CryptoStream(output, sha, System.Security.Cryptography.CryptoStreamMode.Write))
        {
            await body.CopyToAsync(hashing, 65536, ct);
            // The final block must be flushed before sha.Hash holds the finished digest.
            await hashing.FlushFinalBlockAsync(ct);
            actual = ToHexString(sha.Hash!).ToLowerInvariant();
        }

        // Case is ignored, so an uppercase declared hash still matches.
        if (!string.Equals(actual, declaredHash, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(temp);
            return (400, "The file arrived damaged. Try again.");
        }
        if (!LooksLikeInstaller(temp))
        {
            TryDelete(temp);
            return (400, "That file is not a FileSync installer.");
        }
        var version = VersionOf(temp);
        // An equal or unreadable version is answered as already current with 200, not as an error.
        if (version is null || version <= Current)
        {
            TryDelete(temp);
            return (200, $"Already up to date ({Current}).");
        }

        File.Move(temp, file, overwrite: true);
        // CannotUpdate has just required this folder to exist, which the null-forgiving use below
        // relies on.
        var installedAt = InstalledDirProvider();
        AppLog.Info("update", $"Update from the main PC received: {Current} -> {version}. Setup starts now.");
        // After the response has gone, because starting Setup closes this very
        // process and nobody is left to read it.
        _ = Task.Run(async () =>
        {
            // The 1.5 second wait leaves time for the 202 response to reach the main PC.
            await Task.Delay(1500);
            try { Launcher(file, installedAt!); }
            catch (Exception ex) { AppLog.Error("update", "Could not start Setup", ex); }
        });
        return (202, $"Updating to {version}. FileSync restarts by itself.");
    }

    /// <summary>
    /// Takes the installer path and the target folder and reports whether a process started;
    /// replaceable so the launch can be swapped out.
    /// </summary>
    public static Func<string, string, bool> Launcher { get; set; } = StartSetup;

    private static bool StartSetup(string setup, string dir)
    {
        var info = new ProcessStartInfo(setup)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(setup)!,
        };
        // The switches are added in this order, with the registered folder carried by the /D=
        // argument.
        info.ArgumentList.Add("/S");
        info.ArgumentList.Add("/D=" + dir);
        // The process handle is released at once; Setup keeps running and the result says only
        // that it started.
        using var process = Process.Start(info);
        return process is not null;
    }

    /// Start Setup pointed at this machine's own install folder, which makes it
    /// an update rather than a second copy.
    public static bool InstallHere(string setup)
    {
        var dir = InstalledDirProvider();
        // With no registered folder nothing is launched and false is returned.
        if (dir is null) return false;
        try { return Launcher(setup, dir); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            AppLog.Error("update", "Could not start Setup", ex);
            return false;
        }
    }

    private static void TryDelete(string file)
    {
        // Only IOException is swallowed; any other exception from the delete reaches the caller.
        try { File.Delete(file); } catch (IOException) { }
    }
}

/// <summary>
/// The shape Info returns, serialized with snake_case names.
/// </summary>
public sealed record AppUpdateInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("can_update")] bool CanUpdate,
    [property: JsonPropertyName("reason")] string Reason);
