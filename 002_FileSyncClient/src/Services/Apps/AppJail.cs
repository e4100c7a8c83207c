using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FileSyncClient.Services.Apps;

/// <summary>
/// Path confinement for the app channel.
///
/// The append-prefix collision (<c>00-TestData9</c>) applies here too: a server
/// checking <c>abs.StartsWith(home)</c> gives every service's files away with
/// their name. This adds an explicit containment check for the per-service home
/// and refuses reparse points, so a service cannot be pointed into another tree
/// through a link that was planted or inherited.
/// </summary>
public static class AppJail
{
    /// <summary>The most any caller may send, and a ceiling on how long a hostile path can be
    /// before anything looks at it.</summary>
    const int MaxPathLength = 240;
    /// <summary>
    /// Counted after empty segments are dropped.
    /// </summary>
    const int MaxSegments = 32;

    /// <summary>Resolve a service-supplied path to a file rooted in the service's folder under
    /// <c>Apps/</c> of the user's drive, refusing anything that escapes it.</summary>
    /// <param name="virtualPath">A path relative to the service's folder, '/'-separated.
    /// Backslashes, colons and control characters are refused, and so is a name with
    /// whitespace at either end; nothing is trimmed.
    ///
    /// An empty path is accepted and names the service's own folder, which is what listing
    /// that folder needs.</param>
    /// <returns>The drive-relative path <c>Apps/&lt;folder&gt;/…</c>, with each name cleaned,
    /// already verified to stay inside the service's folder.</returns>
    public static string Rel(DriveStore drive, AppGrant grant, string virtualPath)
    {
        var given = virtualPath ?? "";
        if (given.Length > MaxPathLength)
            throw new DriveException("That path is too long.", 400);

        // Checked on the raw string, before any splitting or cleaning.
        foreach (var ch in given)
            if (ch == '\\' || ch == ':' || char.IsControl(ch))
                throw new DriveException("That path is not allowed.", 400);

        // "a//b/" gives ["a", "b"]. An empty path gives no names and resolves to the service's
        // folder.
        var parts = given.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > MaxSegments)
            throw new DriveException("That path is too deep.", 400);

        // No whitespace at either end of any name; each name is then cleaned as the drive
        // cleans names.
        var names = parts.Select(p =>
        {
            if (p != p.Trim()) throw new DriveException("A name cannot start or end with a space.", 400);
            return DriveStore.CleanName(p);
        }).ToArray();

        // Folder comes from the stored grant. One that could leave Apps/ is refused before
        // anything is resolved.
        if (grant.Folder.Contains('/') || grant.Folder.Contains('\\') || grant.Folder.Contains(".."))
            throw new DriveException("Unknown service.", 403);

        var home = string.Join('/', new[] { "Apps", grant.Folder }.Concat(names));
        var abs = drive.Resolve(home);

        // Containment is against the service's own folder, not a string prefix:
        // 00-TestData9 only says it begins with 00-TestData.
        var owner = drive.Resolve("Apps/" + grant.Folder);
        // Passes only the folder itself or a path under it plus a separator. For example,
        // …\Apps\A-1234abcd9\x fails against …\Apps\A-1234abcd.
        if (abs != owner && !abs.StartsWith(owner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new DriveException("That path is outside your folder.", 403);

        // Refuse any existing path component that is itself a link. Checking only
        // the deepest one would miss a link partway along, so walk the portions
        // that exist. Components that do not exist yet are fine: creating through
        // a link requires the link itself to already be there.
        var chain = new List<string> { drive.Resolve("Apps"), owner };
        var walk = owner;
        foreach (var p in names) chain.Add(walk = Path.Combine(walk, p));

        foreach (var candidate in chain)
        {
            FileAttributes attrs;
            try { attrs = File.GetAttributes(candidate); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { break; }
            if (attrs.HasFlag(FileAttributes.ReparsePoint))
                throw new DriveException("That path is not allowed.", 403);
        }

        return home;
    }

    /// <summary>The service's folder, created on first use.</summary>
    public static string Home(DriveStore drive, AppGrant grant)
    {
        // Rel with an empty path runs the same folder and link checks before the folder is
        // created.
        var rel = Rel(drive, grant, "");
        var abs = drive.Resolve(rel);
        Directory.CreateDirectory(abs);
        return abs;
    }

    /// <summary>
    /// Bytes the service's folder takes up, for checking against the grant's quota.
    /// </summary>
    public static long Used(DriveStore drive, AppGrant grant)
    {
        var root = drive.Resolve(Rel(drive, grant, ""));
        // A service whose folder was never created has used 0 bytes.
        if (!Directory.Exists(root)) return 0;
        long total = 0;
        try
        {
            foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
                total += f.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A racing delete or an unreadable entry abandons the measure rather than
            // the caller: this is advisory on a quota check that is itself best-effort.
        }
        // After an error this is the sum counted so far, not the full size.
        return total;
    }
}
