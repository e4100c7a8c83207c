using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;

namespace FileSyncClient.Services;

/// <summary>
/// The chat routes. Every route checks that the caller is a paired device. A chat file is
/// served through its encrypted-file reader.
/// </summary>
public static class ChatRoutes
{
   // A phone may not send a file that would leave less than this free on the PC's drive.
   private const long ReserveBytes = 500L * 1024 * 1024;
   private sealed record SendRequest(
      [property: JsonPropertyName("convo")] string Convo,
      [property: JsonPropertyName("client_id")] string ClientId,
      [property: JsonPropertyName("body")] string Body,
      [property: JsonPropertyName("reply_to")] long? ReplyTo = null);
   private sealed record DeleteRequest([property: JsonPropertyName("msg_id")] long MsgId);
   private sealed record SeenRequest(
      [property: JsonPropertyName("convo")] string Convo,
      [property: JsonPropertyName("up_to")] long UpTo);
   private sealed record ReactRequest(
      [property: JsonPropertyName("msg_id")] long MsgId,
      [property: JsonPropertyName("emoji")] string Emoji);

   /// <summary>Uploads, one at a time, per content hash.</summary>
   private static readonly ConcurrentDictionary<string, SemaphoreSlim> UploadLocks = new();

   private static readonly FileExtensionContentTypeProvider ContentTypes = new();

   /// <summary>
   /// Extensions match regardless of case, so ".JPG" counts as an image.
   /// </summary>
   private static readonly HashSet<string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
      { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".bmp" };

   private static readonly HashSet<string> VideoTypes = new(StringComparer.OrdinalIgnoreCase)
      { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".3gp" };

   private static IResult Json(object value, int status = 200)
      => Results.Text(JsonSerializer.Serialize(value, ChatService.Json), "application/json",
         System.Text.Encoding.UTF8, status);

   private static IResult Fail(int status, string message) => Json(new { error = message }, status);

   /// <summary>
   /// ctx.Items["device"] must hold a long, otherwise the cast throws.
   /// </summary>
   private static PhoneInfo Phone(HttpContext ctx) => TrustedPhones.Info((long)ctx.Items["device"]!);

   private static ChatPerson? Me(HttpContext ctx)
      => Phone(ctx) is { } p ? new ChatPerson(p.UserId, p.Owner) : null;

   public static void Map(WebApplication app, ChatService chat, EncryptionManager encryption)
   {
      // Everyone except the caller, each with their current online state.
      app.MapGet("/v1/chat/people", (HttpContext ctx) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         return Json(new
         {
            people = chat.Store.People()
               .Where(p => p.UserId != me.UserId)
               .Select(p => new { user_id = p.UserId, name = p.Name, online = chat.IsOnline(p.UserId) }),
         });
      });

      app.MapGet("/v1/chat/conversations", (HttpContext ctx) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         return Json(new
         {
            me = new { user_id = me.UserId, name = me.Name },
            conversations = chat.Store.Conversations(me.UserId).Select(c => new
            {
               id = c.Id,
               type = c.Type,
               title = c.Title,
               user_id = c.UserId,
               unread = c.Unread,
               last = c.Last,
               online = c.UserId is { } uid && chat.IsOnline(uid),
            }),
         });
      });

      app.MapGet("/v1/chat/messages", (HttpContext ctx, string convo, long? before, int? limit) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         // A chat the caller is not in gets the same 404 as one that does not exist.
         if (convo is null || !chat.Store.Participants(convo).Contains(me.UserId))
            return Fail(404, "No such chat.");
         // The page size is 50 when the phone gives no limit.
         var messages = chat.Store.Messages(convo, me.UserId, before, limit ?? 50);
         // Loading a page of history is seeing it.
         chat.Fetched(me.UserId, messages);
         return Json(new { messages });
      });

      app.MapGet("/v1/chat/sync", (HttpContext ctx, long? after) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         // Starting after 0 means from the beginning, at most 1000 messages per call.
         var messages = chat.Store.MessagesAfter(me.UserId, after ?? 0, 1000);
         chat.Fetched(me.UserId, messages);
         return Json(new { messages, unread = chat.Store.UnreadTotal(me.UserId) });
      });

      app.MapPost("/v1/chat/send", async (HttpContext ctx) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         SendRequest? req;
         try
         { req = await ctx.Request.ReadFromJsonAsync<SendRequest>(); }
         catch (JsonException) { return Fail(400, "Bad JSON."); }
         // req is null when the body is the JSON literal null.
         if (req?.Convo is null || string.IsNullOrWhiteSpace(req.ClientId)
                                || string.IsNullOrWhiteSpace(req.Body))
            return Fail(400, "convo, client_id and body are required.");
         var sent = chat.SendText(me.UserId, me.Name, req.Convo, req.ClientId, req.Body, req.ReplyTo);
         return sent is null ? Fail(403, "You cannot post in that chat.") : Json(sent, 201);
      });

      app.MapPost("/v1/chat/seen", async (HttpContext ctx) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         SeenRequest? req;
         try
         { req = await ctx.Request.ReadFromJsonAsync<SeenRequest>(); }
         catch (JsonException) { return Fail(400, "Bad JSON."); }
         if (req?.Convo is null || !chat.Store.Participants(req.Convo).Contains(me.UserId))
            return Fail(404, "No such chat.");
         chat.Seen(me.UserId, req.Convo, req.UpTo);
         return Json(new { status = "ok", unread = chat.Store.UnreadTotal(me.UserId) });
      });

      app.MapPost("/v1/chat/delete", async (HttpContext ctx) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         DeleteRequest? req;
         try
         { req = await ctx.Request.ReadFromJsonAsync<DeleteRequest>(); }
         catch (JsonException) { return Fail(400, "Bad JSON."); }
         // An object without msg_id still reads, with MsgId 0. Only a null body ends here.
         if (req is null) return Fail(400, "msg_id is required.");
         return chat.Delete(me.UserId, req.MsgId)
            ? Json(new { status = "ok" })
            : Fail(404, "That message is not yours or no longer exists.");
      });

      app.MapPost("/v1/chat/react", async (HttpContext ctx) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         ReactRequest? req;
         try
         { req = await ctx.Request.ReadFromJsonAsync<ReactRequest>(); }
         catch (JsonException) { return Fail(400, "Bad JSON."); }
         if (req is null) return Fail(400, "msg_id is required.");
         return chat.React(me.UserId, req.MsgId, req.Emoji)
            ? Json(new { status = "ok" })
            : Fail(404, "No such message.");
      });

      app.MapGet("/v1/chat/search", (HttpContext ctx, string q, string? convo) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         if (convo is not null && !chat.Store.Participants(convo).Contains(me.UserId))
            return Fail(404, "No such chat.");
         return Json(new { messages = chat.Store.Search(me.UserId, q ?? "", convo, 50) });
      });

      app.MapGet("/v1/chat/receipts", (HttpContext ctx, long? msg_id) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         // With no msg_id, the reply is the same 404 as for an unknown message.
         var who = msg_id is { } id ? chat.Store.Receipts(id, me.UserId) : null;
         return who is null ? Fail(404, "No such message.") : Json(new { receipts = who });
      });

      // How much of a file has already arrived, so the phone can resume an upload.
      app.MapMethods("/v1/chat/upload/{hash}", new[] { "HEAD" }, (HttpContext ctx, string hash) =>
      {
         // The hash is checked before it becomes part of a path. With no part file the phone is
         // told 0.
         if (Phone(ctx) is null || !PhotoStore.IsHash(hash)) return Results.BadRequest();
         var partial = PartPath(chat.ChatFolder, hash);
         ctx.Response.Headers["X-Received"] =
            (File.Exists(partial) ? new FileInfo(partial).Length : 0L).ToString();
         return Results.Ok();
      });

      app.MapPut("/v1/chat/upload", async (HttpContext ctx, string? convo, string? name, string? client_id,
         string? caption, long? reply_to) =>
      {
         var phone = Phone(ctx);
         if (phone is null) return Fail(403, "This device is not paired.");
         if (convo is null || !chat.Store.Participants(convo).Contains(phone.UserId))
            return Fail(404, "No such chat.");
         if (string.IsNullOrWhiteSpace(client_id) || client_id.Length > 64)
            return Fail(400, "client_id is required.");
         // Lowercased, because the hash computed in ReceiveAsync and the part-file name are both
         // lowercase hex.
         string hash = ctx.Request.Headers["X-Content-Sha256"].ToString().ToLowerInvariant();
         if (!PhotoStore.IsHash(hash)) return Fail(400, "X-Content-Sha256 is required.");
         if (!long.TryParse(ctx.Request.Headers["X-Total-Size"].ToString(), out long total) || total <= 0)
            return Fail(400, "X-Total-Size is required.");
         // A missing or unreadable X-Offset becomes 0, the start of the file.
         long.TryParse(ctx.Request.Headers["X-Offset"].ToString(), out long offset);
         string fileNameClean = CleanName(name!);

         var outcome = await ReceiveAsync(chat.ChatFolder, phone.Person, fileNameClean, hash, offset, total,
            ctx.Request.Body, ctx.RequestAborted,
            // Encrypt before the file becomes addressable.
            part =>
            {
               // When no key comes back, the file is stored unencrypted.
               if (encryption.KeyForNewChatFile(phone.UserId) is (var key, var lockedKeyId))
                  EncryptedFile.EncryptInPlace(part, key, lockedKeyId);
            });
         string status = outcome.Status;
         long received = outcome.Received;
         string? relative = outcome.Relative;
         ctx.Response.Headers["X-Received"] = received.ToString();

         // "stored" is the only outcome that goes past this switch.
         switch (status)
         {
            case "partial":
               return Json(new { status = "partial", received }, 202);
            case "offset":
               return Json(new { error = "Wrong offset.", received }, 409);
            case "nospace":
               return Fail(507, "Not enough free space on the PC.");
            case "hash":
               return Fail(422, "Hash mismatch. Upload again from the start.");
         }

         // Pictures and videos are shown as such; anything else is a plain file.
         string kind = ImageTypes.Contains(Path.GetExtension(relative!)) ? "image"
                     : VideoTypes.Contains(Path.GetExtension(relative!)) ? "video"
                     : "file";
         // This is the name on disk, which may be numbered, such as "photo (2).jpg".
         string fileName = Path.GetFileName(relative!);
         var sent = chat.SendAttachment(phone.UserId, phone.Owner, convo, client_id, kind,
            caption, fileName, total, relative!, reply_to);
         return sent is null ? Fail(403, "You cannot post in that chat.") : Json(sent, 201);
      });

      app.MapGet("/v1/chat/file/{id:long}", (HttpContext ctx, long id, string? thumb) =>
      {
         var me = Me(ctx);
         if (me is null) return Fail(403, "This device is not paired.");
         var file = chat.Store.Attachment(id, me.UserId);
         if (file is null) return Fail(404, "File not found.");

         string root = Path.GetFullPath(chat.ChatFolder);
         string path = Path.GetFullPath(Path.Combine(root, file.Value.Path));
         // The stored value was written by this server, but a query that misbehaves must
         // never turn into serving something outside the folder.
         if (!path.StartsWith(root.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)
             || !File.Exists(path))
            return Fail(404, "File not found.");

         try
         {
            // A caching thumbnail of an image, made once and reused. Never of anything else.
            if (thumb == "1" && ImageTypes.Contains(Path.GetExtension(path)))
            {
               // Thumbnails are cached by attachment id in a dot folder. A cleaned name never
               // starts with a dot, so it cannot collide with this folder.
               string cached = Path.Combine(root, ".thumbs", id + ".jpg");
               // If no thumbnail can be made, the full file is served instead.
               if (File.Exists(cached) || TryMakeThumbnail(path, cached, 640, encryption))
                  return Results.File(EncryptedFile.Open(cached, encryption.Resolver),
                     "image/jpeg");
            }
            ContentTypes.TryGetContentType(path, out string? type);
            string contentType = type ?? "application/octet-stream";
            string? fileName = file.Value.FileName;
            return Results.File(EncryptedFile.Open(path, encryption.Resolver), contentType,
               fileName, enableRangeProcessing: true);
         }
         catch (CryptographicException)
         {
            // Opening a file whose key is not on the PC throws a CryptographicException. This
            // includes a cached thumbnail.
            return Fail(503, "This file is encrypted and its key is not on the PC yet. Try again in a minute.");
         }
      });

      // ---- Live updates --------------------------------------------------------

      // Server-Sent Events. Each frame from the subscription is written as it arrives,
      // with a ping in between when nothing is said.
      app.MapGet("/v1/chat/stream", async ctx =>
      {
         var me = Me(ctx);
         if (me is null)
         { ctx.Response.StatusCode = 403; return; }

         // SSE is the one response that legitimately stays open, and Kestrel's minimum-
         // data-rate check would otherwise drop it when it is quiet. Opt this response out
         // and rely on the heartbeat below instead.
         ctx.Features.Get<IHttpMinResponseDataRateFeature>()!.MinDataRate = null;

         ctx.Response.Headers.ContentType = "text/event-stream";
         ctx.Response.Headers.CacheControl = "no-cache";

         var ct = ctx.RequestAborted;
         var subscription = chat.Subscribe(me.UserId);
         try
         {
            // A first frame, so the response headers go out at once and the phone knows the
            // stream is live before anything is said in a chat.
            await ctx.Response.WriteAsync($"event: hello\ndata: {{\"unread\":{chat.Store.UnreadTotal(me.UserId)}}}\n\n", ct);
            await ctx.Response.Body.FlushAsync(ct);

            // One tick every 20 seconds while nothing is said.
            using var ping = new PeriodicTimer(TimeSpan.FromSeconds(20));
            var pingTask = ping.WaitForNextTickAsync(ct).AsTask();
            var readTask = subscription.Reader.WaitToReadAsync(ct).AsTask();

            while (!ct.IsCancellationRequested)
            {
               // Only the task that finished is replaced. The other keeps waiting, so no tick and
               // no queued frame is lost or waited on twice.
               var finished = await Task.WhenAny(pingTask, readTask);

               if (finished == readTask)
               {
                  // False means the subscription's queue was completed, so the stream ends.
                  if (!await readTask) break; // the queue was closed
                  // Every queued frame is written before waiting again. Frames are already SSE
                  // text and are written as they are.
                  while (subscription.Reader.TryRead(out var frame))
                     await ctx.Response.WriteAsync(frame, ct);
                  readTask = subscription.Reader.WaitToReadAsync(ct).AsTask();
               }
               else
               {
                  // False means the timer was disposed or stopped, so the loop ends.
                  if (!await pingTask) break;
                  // The open stream counts as the phone being active.
                  if (Phone(ctx) is not null && ctx.Items["device"] is long device)
                     PhoneActivity.Seen(device, ctx.Connection.RemoteIpAddress is { } ip && System.Net.IPAddress.IsLoopback(ip), false);
                  // SSE comment line - keeps a NAT or proxy from closing the connection.
                  await ctx.Response.WriteAsync(": ping\n\n", ct);
                  pingTask = ping.WaitForNextTickAsync(ct).AsTask();
               }
               // A flush after every batch or ping puts each frame on the wire now rather than
               // when a buffer fills.
               await ctx.Response.Body.FlushAsync(ct);
            }
         }
         catch (OperationCanceledException)
         { }
         finally
         {
            // Runs on every exit, including a phone that disconnects, so the subscription never
            // outlives the stream.
            subscription?.Dispose();
         }
      });
   }

   // ---- Upload receiving --------------------------------------------------------

   private static string PartPath(string chatFolder, string hash)
      => Path.Combine(chatFolder, ".parts", hash + ".part");

   private static string CleanName(string name)
   {
      // No path, no separators, nothing that is not legal in a file name. No leading dot
      // either, so a sent file never looks like the chat folder's own bookkeeping.
      string clean = new(Path.GetFileName(name ?? "")
         .Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
      clean = clean.Trim();
      // For example, "" becomes "file" and ".env" becomes "file.env".
      if (clean == "" || clean.StartsWith('.')) clean = "file" + clean;
      // A name over 150 characters is cut at 150, and the cut can drop its extension.
      return clean.Length > 150 ? clean[..150] : clean;
   }

   private static string UniqueFile(string folder, string name)
   {
      string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
      string target = Path.Combine(folder, name);
      // For example, if "photo.jpg" is taken, "photo (2).jpg" is tried next, then "photo (3).jpg",
      // and so on.
      for (int i = 2; File.Exists(target); i++) target = Path.Combine(folder, $"{stem} ({i}){ext}");
      return target;
   }

   /// <summary>Room left on the drive the chat folder is on, or -1 if it cannot be asked.</summary>
   private static long FreeBytes(string folder)
   {
      // When the free space cannot be read, -1 makes the space check refuse the upload rather than
      // allow it.
      try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
      catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
      { return -1; }
   }

   /// <summary>
   /// Appends at the given offset and, when the file is complete, checks the SHA-256.
   /// </summary>
   private static async Task<(string Status, long Received, string? Relative)> ReceiveAsync(
      string chatFolder, string person, string fileName,
      string hash, long offset, long total, Stream body, CancellationToken ct,
      Action<string>? beforeStoring = null)
   {
      // One gate per content hash, so two uploads of the same bytes never append to the same part
      // file at once. The wait sits before the try, so a wait cancelled before it gets the gate
      // never releases it.
      var gate = UploadLocks.GetOrAdd(hash, _ => new SemaphoreSlim(1, 1));
      await gate.WaitAsync(ct);
      try
      {
         Directory.CreateDirectory(Path.Combine(chatFolder, ".parts"));
         string part = PartPath(chatFolder, hash);
         // A missing part file counts as 0 bytes, so a new upload must start at offset 0. Worked
         // example for the space check: total 1 GiB with 200 MiB received needs about 824 MiB plus
         // the 500 MiB reserve free.
         long have = File.Exists(part) ? new FileInfo(part).Length : 0;

         // Bytes are only ever appended at the end. A wrong offset is refused rather than
         // patched; the phone resumes from what the PC reports.
         if (offset != have) return ("offset", have, null);

         // What is still to come plus a reserve, so a phone cannot fill the drive.
         if (total - have + ReserveBytes > FreeBytes(chatFolder)) return ("nospace", have, null);

         try
         {
            // Append mode means bytes only ever go at the end. FileShare.None also keeps any other
            // writer out while the body is copied.
            await using (var file = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None, 81920, true))
               await body.CopyToAsync(file, ct);
         }
         catch (OperationCanceledException) { /* what arrived is kept */ }
         catch (IOException)                { /* the connection was lost mid-upload */ }

         // The length is read again because a cancelled or broken copy keeps what arrived. For
         // example, with a total of 10,000,000 and 4,000,000 on disk, the reply is "partial" with
         // 4,000,000, and the phone resumes with X-Offset 4000000.
         have = File.Exists(part) ? new FileInfo(part).Length : 0;
         // A part longer than the total passes here and is then deleted below, because its size
         // does not match.
         if (have < total) return ("partial", have, null);

         string actual;
         // The hash covers the plain bytes, before the file is encrypted, so it matches what the
         // phone hashed.
         await using (var file = File.OpenRead(part))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant();

         // A size that matches with the wrong hash was never this file, so it is thrown away
         // rather than kept to be asked about again.
         if (have != total || actual != hash)
         {
            File.Delete(part);
            // Received is reported as 0, so the phone starts again at offset 0.
            return ("hash", 0, null);
         }

         string folder = Path.Combine(chatFolder, person);
         Directory.CreateDirectory(folder);

         // Encrypted while it is still a part file, before it is moved into the person's folder.
         beforeStoring?.Invoke(part);

         // Number the name if it is taken, and move it.
         string target = UniqueFile(folder, fileName);
         // The move happens only after encryption, so a stored file never appears under its final
         // name in plain form.
         File.Move(part, target);
         // The stored value is relative to the chat folder and starts with the person's folder.
         // The file route combines it with the chat folder again.
         return ("stored", total, Path.GetRelativePath(chatFolder, target));
      }
      finally { gate.Release(); }
   }

   // ---- Thumbnails --------------------------------------------------------------

   /// <summary>
   /// A small JPEG for a card: at most <paramref name="longestSide"/> px on its longest side,
   /// EXIF rotation applied, encrypted only when the source is.
   /// </summary>
   private static bool TryMakeThumbnail(string source, string destination, int longestSide,
      EncryptionManager encryption)
   {
      // This reads the decrypted bytes, so the source file is never loaded by name here.
      try
      {
         using Stream decrypted = EncryptedFile.Open(source, encryption.Resolver);
         // A copy in memory gives Image.FromStream a seekable stream that stays open for as long
         // as the image is used.
         var buffered = new MemoryStream();
         decrypted.CopyTo(buffered);
         buffered.Position = 0;

         // Whether the source is encrypted, and under which key.
         var info = FileCrypto.ReadInfo(source);

         using (var image = System.Drawing.Image.FromStream(buffered))
         {
            // Rotate to the way the phone held the camera.
            if (image.PropertyIdList.Contains(0x0112))
               switch (image.GetPropertyItem(0x0112)!.Value![0])
               {
                  // Only orientation values 3, 6 and 8 turn the image. Any other value leaves it
                  // as stored.
                  case 3: image.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone); break;
                  case 6: image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);  break;
                  case 8: image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone); break;
               }

            // The image is never enlarged. For example, 4000×3000 at 640 gives a scale of 0.16 and
            // a 640×480 thumbnail.
            double scale = Math.Min(1.0, (double)longestSide / Math.Max(image.Width, image.Height));
            int width = Math.Max(1, (int)(image.Width * scale)),
                height = Math.Max(1, (int)(image.Height * scale));
            using var small = new System.Drawing.Bitmap(width, height);

            // Flipping has already happened, so the canvas might now be a different shape
            // from the source, which is why this reads the rotated image and not a new load.
            using (var graphics = System.Drawing.Graphics.FromImage(small))
            {
               graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
               graphics.DrawImage(image, 0, 0, width, height);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The thumbnail is saved in plain form first and encrypted in place afterwards when
            // the source has a key.
            small.Save(destination, System.Drawing.Imaging.ImageFormat.Jpeg);

            // Encrypted only when the source is, so a thumbnail never reveals more than the
            // file it came from.
            if (info is (_, var owner))
               if (encryption.KeyForUser(owner) is { } key)
                  EncryptedFile.EncryptInPlace(destination, key, owner.GetValueOrDefault());
            return true;
         }
      }
      catch (Exception) { return false; }
   }
}
