using FileSyncClient.Services;

namespace FileSyncClient;

/// <summary>
/// What the chat window, the conversation list and the new-conversation picker show. Everything is
/// computed here from the store, so the views stay trivial and a background refresh can rebuild them.
/// </summary>
public sealed record ConversationVm
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";        // "direct" or "group"
    public string Title { get; init; } = "";
    public string Initial { get; init; } = "?";
    public string Preview { get; init; } = "";
    public string Date { get; init; } = "";
    public int Unread { get; init; }
    public bool HasUnread => Unread > 0;
    public long? UserId { get; init; }

    public ConversationVm(ChatConversation c, long me)
    {
        Id = c.Id;
        Kind = c.Type;
        Title = c.Title;
        // A blank title gives "?". Otherwise the first character is upper-cased with invariant
        // rules, so the result does not depend on the user's culture.
        Initial = string.IsNullOrWhiteSpace(Title) ? "?" : Title[..1].ToUpperInvariant();
        UserId = c.UserId;
        // Group previews carry the sender's name, and direct previews do not.
        Preview = c.Last == null ? "No messages yet" : ChatWindow.PreviewOf(c.Last, me, c.Type == "group");
        Date = c.Last == null ? "" : ChatWindow.ShortTime(c.Last.SentAt);
    }
}

/// <summary>
/// One message, prepared for display: who sent it, when, and what to show. Images are decoded once,
/// here, rather than every time the list scrolls.
/// </summary>
public sealed record MessageVm
{
    public long Id { get; init; }
    public string Initial { get; init; } = "?";
    public string Who { get; init; } = "";          // sender name, for group chat
    public bool ShowWho { get; init; }
    public string Body { get; init; } = "";
    public string Time { get; init; } = "";
    public bool Mine { get; init; }
    public bool HasText { get; init; }
    public bool Deleted { get; init; }
    public ChatMessage Message { get; init; } = null!;
    public Microsoft.UI.Xaml.Media.Brush? Bubble { get; init; }

    // One file per message: an image, a video or anything else a file is.
    public bool HasFile { get; init; }
    public bool HasImage { get; init; }
    public bool HasVideo { get; init; }
    public bool HasGenericFile { get; init; }
    public string FileName { get; init; } = "";
    public string Size { get; init; } = "";
    public Microsoft.UI.Xaml.Media.ImageSource? Image { get; init; }

    public MessageVm(ChatMessage m, long me, bool group, bool dark = false, string? file = null)
    {
        Message = m;
        Id = m.Id;
        Mine = m.SenderUser == me;
        Who = m.SenderName;
        Initial = string.IsNullOrWhiteSpace(m.SenderName) ? "?" : m.SenderName[..1].ToUpperInvariant();
        ShowWho = group && !Mine;
        Body = m.Body ?? "";
        HasText = !string.IsNullOrEmpty(Body);
        Deleted = m.Deleted;
        Time = ChatWindow.ShortTime(m.SentAt);
        var theme = dark ? Microsoft.UI.Xaml.ElementTheme.Dark : Microsoft.UI.Xaml.ElementTheme.Light;

        // A message counts as a file only if it has a file path and one of the three file kinds.
        // Anything else is treated as text, and a click on it is ignored.
        if (m is { FileName: not null } && (m.Kind is "file" or "image" or "video"))
        {
            HasFile = true;
            FileName = m.FileName ?? "File";
            // A missing size shows as "0 B".
            Size = ChatWindow.Size(m.FileSize ?? 0);
            // One or the other, never both: an image preview and a generic file icon would let the
            // same file appear twice over.
            HasImage = m.Kind == "image";
            HasVideo = m.Kind == "video";
            HasGenericFile = !HasImage && !HasVideo;
            if (HasImage && file != null)
                try { Image = FileSyncClient.UI.DriveIconCache.Decode(file, 360); }   // undecodable: placeholder
                catch (Exception ex) { AppLog.Warn("WINDOWS", $"Chat image would not load: {ex.Message}"); Image = null; }
        }
        else
        {
            FileName = "File";
            Size = "";
        }

        // The brush is looked up once, when the message is built, so a theme change needs new view
        // models. The window rebuilds them when the theme changes.
        Bubble = Microsoft.UI.Xaml.Application.Current.Resources[Mine ? "ChatMeBrush" : "ChatThemBrush"]
                     as Microsoft.UI.Xaml.Media.Brush;
    }
}
