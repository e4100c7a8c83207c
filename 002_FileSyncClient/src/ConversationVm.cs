/*
 * View models that turn chat service records into display strings, brushes and visibilities for
 * conversation rows and message bubbles. Both compare sender ids against the current user's id;
 * previews, times and sizes are formatted by static helpers on ChatWindow.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace FileSyncClient;

/// <summary>One row in the conversation list.</summary>
public sealed class ConversationVm
{
    public string Id { get; }
    public string Title { get; }
    public string Initial { get; }
    public string Preview { get; }
    public string Time { get; }
    public string Unread { get; }
    public Visibility UnreadVisibility { get; }
    public ConversationVm(Services.ChatConversation c, long me)
    {
        Id = c.Id; Title = c.Title;
        // Group chats always show "F"; otherwise the title's first character uppercased, or "?"
        // for an empty title.
        Initial = c.Type == "group" ? "F"
            : c.Title.Length > 0 ? c.Title.Substring(0, 1).ToUpperInvariant() : "?";
                Preview = c.Last == null ? "No messages yet" : ChatWindow.PreviewOf(c.Last, me, c.Type == "group");
        // With no last message the time is empty rather than a placeholder.
        Time = c.Last == null ? "" : ChatWindow.ShortTime(c.Last.SentAt, false);
        Unread = c.Unread.ToString();
                UnreadVisibility = c.Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>One bubble. <see cref="Align"/> drives which side of the panel,
/// <see cref="BubbleBrush"/> + <see cref="TextBrush"/> drive both contrast
/// and theming, the visibility fields hide rows we don't need (no file,
/// no text, no sender line in a 1:1 chat).</summary>
public sealed class MessageVm
{
    public long Id { get; }
    public string Sender { get; }
    public string Text { get; }
    public bool HasFile { get; }
    public string FileLine { get; }
    public string Footer { get; }
    public HorizontalAlignment Align { get; }
    public Brush BubbleBrush { get; }
    public Brush TextBrush { get; }
    public Visibility SenderVisibility { get; }
    public Visibility TextVisibility { get; }
    public Visibility FileVisibility { get; }
    /// <summary>
    /// group shows sender names on others' bubbles; dark raises the grey bubble alpha and switches
    /// its text to white.
    /// </summary>
    public MessageVm(Services.ChatMessage m, long me, bool group, bool dark)
    {
        bool mine = m.SenderUser == me;
        Id = m.Id;
        // Any kind other than "text" counts as a file, unless the message is deleted.
        HasFile = m.Kind != "text" && !m.Deleted;
        Sender = m.SenderName;
        Text = m.Deleted ? "This message was deleted." : (m.Body ?? "");
        // A reply quote goes on its own line above the body, even above the deleted notice.
        if (m.ReplyText != null) Text = "↩ " + m.ReplyName + ": " + m.ReplyText + Environment.NewLine + Text;
        // For kind "video" and name clip.mp4 this gives "Video: clip.mp4  (size)  - click to
        // open"; a null FileSize is shown as size 0.
        FileLine = !HasFile ? "" : $"{(m.Kind == "image" ? "Photo" : m.Kind == "video" ? "Video" : "File")}: {m.FileName}"
            + $"  ({ChatWindow.Size(m.FileSize ?? 0)})"
                    + "  - click to open";
        // Only own messages get ticks; any status other than seen or delivered shows one tick.
        string ticks = !mine ? "" : m.Status == "seen" ? "  ✓✓ seen" : m.Status == "delivered" ? "  ✓✓" : "  ✓";
        // Reactions are grouped by emoji, with a count only above one: two 👍 and one ❤ give "👍2
        // ❤".
        string reacts = m.Reactions != null && m.Reactions.Count > 0
            ? "   " + string.Join(" ", m.Reactions.GroupBy(x => x.Emoji).Select(g => g.Count() > 1 ? g.Key + g.Count() : g.Key))
            : "";
        Footer = ChatWindow.ShortTime(m.SentAt, true) + ticks + reacts;
        Align = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        BubbleBrush = mine
            ? new SolidColorBrush(ColorHelper.FromArgb(255, 0x00, 0x67, 0xC0))
            : new SolidColorBrush(ColorHelper.FromArgb((byte)(dark ? 70 : 40), 0x80, 0x80, 0x80));
        TextBrush = new SolidColorBrush(mine || dark ? Colors.White : Colors.Black);
        SenderVisibility = group && !mine ? Visibility.Visible : Visibility.Collapsed;
        // Text is never empty for deleted messages or replies, so those always show the text row.
        TextVisibility = Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FileVisibility = HasFile ? Visibility.Visible : Visibility.Collapsed;
    }
}
