using FileSyncClient.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FileSyncClient.Services.FromPhone;

/// <summary>What the phone is allowed to send the PC - text, web links, and files it already has on the Drive.
/// 
/// A web link is kept as a link; a file the phone has already saved on the Drive is sent as its path.
/// One request per item.</summary>
public static class FromPhoneRoutes
{
    public const string Folder = "From Phone";
    const int MaxText = 100_000;
    const int MaxLink = 4096;

    static IResult Fail(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);

    public static bool IsWebLink(string? text) =>
        text is { Length: > 0 and <= MaxLink }
        && Uri.TryCreate(text, UriKind.Absolute, out var u)
        && (u.Scheme == "http" || u.Scheme == "https");

    public static void Map(WebApplication app, FromPhoneStore store, DriveStore drive)
    {
        app.MapPost("/v1/from-phone", async (HttpContext ctx) =>
        {
            Body? body;
            try { body = await ctx.Request.ReadFromJsonAsync<Body>(); }
            catch (System.Text.Json.JsonException) { return Fail("Bad JSON."); }
            AppLog.Info("fromphone", $"request: kind={body?.Kind} clientId={body?.ClientId} device={ctx.Items["device"]}");
            if (body is null || string.IsNullOrWhiteSpace(body.ClientId) || body.ClientId.Length > 100)
                return Fail("client_id is required.");
            // Unboxing needs the item to be a boxed long.
            long deviceId = (long)ctx.Items["device"]!;
            var info = TrustedPhones.Info(deviceId);
            if (info is null) return Fail("Unknown phone.");

            string kind = body.Kind ?? "";
            string? text = body.Text?.Trim();
            string? title = body.Title?.Trim();
            // An over-long title is cut to 300 characters, not refused.
            if (title is { Length: > 300 }) title = title[..300];
            string? path = null; string? name = null; long size = 0;
            switch (kind)
            {
                case "link":
                    break;          // validated below
                case "text":
                    break;
                case "file":
                    {
                        // Already on the PC, sent from the Drive the phone can reach. The path is the phone's view of the Drive.
                        try
                        {
                            // Backslashes and outer slashes are normalised, so "/From Phone/a.jpg"
                            // and "From Phone\a.jpg" both match. A bare "From Phone" does not.
                            string p = (body.Path ?? "").Replace('\\', '/').Trim('/');
                            if (!p.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase))
                                return Fail("That file is not in the From Phone folder.", 400);
                            p = drive.Scope.Physical(info.UserId, info.Owner, p);
                            string real = drive.Resolve(p);
                            if (!File.Exists(real)) return Fail("That file is not on the PC.", 404);
                            path = p;
                            name = Path.GetFileName(real);
                            // The size reported is the readable length, not the length of the file
                            // on disk.
                            size = EncryptedFile.ReadableLength(real, new FileInfo(real).Length);
                        }
                        catch (DriveException ex) { return Fail(ex.Message, ex.Status); }
                        text = null;    // a file carries its name, not a URL
                        break;
                    }
                default:
                    return Fail("kind must be link, text or file.", 400);
            }
            if (kind != "file")
            {
                // Text was trimmed above, so whitespace alone counts as nothing to send.
                if (string.IsNullOrEmpty(text) || text.Length > MaxText)
                    return Fail("Nothing to send, or it is too long.");
                // A link that is not an absolute http or https address under 4096 characters is
                // kept as text rather than refused.
                if (kind == "link" && !IsWebLink(text)) kind = "text";   // anything that is not a web address is just text
            }

            try
            {
                string deviceName = string.IsNullOrWhiteSpace(info.Device) ? "your phone" : info.Device;
                var item = store.Add(deviceId, body.ClientId, info.UserId, deviceName, kind, text, title, path, name, size);
                AppLog.Info("fromphone", $"stored: id={item.Id} kind={kind}");
                return Results.Json(new { id = item.Id });
            }
            catch (StoreLockedException) { AppLog.Warn("fromphone", "store locked"); return Fail("The PC is locked until your phone provides the key.", 423); }
        });
    }

    /// <summary>
    /// Name and Size are read from the request but not used; a file's name and size come from the
    /// file on the PC.
    /// </summary>
    sealed record Body(
        [property: System.Text.Json.Serialization.JsonPropertyName("client_id")] string ClientId,
        [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Kind,
        [property: System.Text.Json.Serialization.JsonPropertyName("text")] string? Text,
        [property: System.Text.Json.Serialization.JsonPropertyName("title")] string? Title,
        [property: System.Text.Json.Serialization.JsonPropertyName("path")] string? Path,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("size")] long Size);
}

/// <summary>One thing the phone sent, kept as what it was.
/// 
/// Kinds: "link" (a web address), "text" (anything else the phone sends), "file" (already on the PC; see <see cref="Path"/>).</summary>
public sealed record FromPhoneItem(long Id, string Kind, string? Text, string? Title, string? Path, string? Name, long Size, string From, DateTime ReceivedUtc, long UserId)
{
    /// <summary>
    /// Text labels replace newlines with spaces and are cut to 80 characters plus an ellipsis.
    /// </summary>
    public string Label => Kind switch
    {
        "file" => Name ?? "File",
        "link" => (Title is { Length: > 0 } ? Title : Host),
        _ => ((Text ?? "").Replace('\n', ' ').Trim() is { Length: > 80 } t ? t[..80] + "…" : (Text ?? "").Replace('\n', ' ').Trim()),
    };

    public string Host => Uri.TryCreate(Text, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : (Text ?? "");

    /// <summary>Photo, video or file, judged by the file name's extension; empty for anything that is not a file.</summary>
    public string MediaKind => Kind == "file"
        ? System.IO.Path.GetExtension(Name ?? "").ToLowerInvariant() switch
          {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" or ".heic" or ".heif" or ".avif" => "photo",
            ".mp4" or ".mov" or ".mkv" or ".3gp" or ".avi" or ".webm" => "video",
            _ => "file",
          }
        : "";
}
