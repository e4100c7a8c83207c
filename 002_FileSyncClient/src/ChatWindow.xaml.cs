using System.Globalization;
using FileSyncClient.Services;
using FileSyncClient.Services.Plan;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;

namespace FileSyncClient;

/// <summary>
/// The family chat: a conversation list on the left and the selected conversation on the right.
/// Nothing here knows how messages travel - it asks <see cref="ChatService"/> and redraws when
/// something changed, wherever it came from.
/// </summary>
public sealed partial class ChatWindow : Window
{
    private readonly ChatService _chat;
    private readonly long _me;
    private readonly string _myName;
    private readonly ChatService.Subscription _online;
    private readonly EncryptionManager _encryption;
    private List<ChatConversation> _conversations = new();
    private string? _convo;
    private bool _refreshing;
    private bool _refreshQueued;
    private bool _active = true;                   // marked read only while the window is in use
    private readonly Func<bool> _mayWrite;

    public ChatWindow(ChatService chat, long myId, string myName, EncryptionManager encryption,
                      Func<bool>? mayWrite = null)
    {
        _mayWrite = mayWrite ?? (() => true);      // Chat is a Pro feature: on Free it opens read-only.
        InitializeComponent();
        AppTheme.Register(this);
        // The colours of the message bubbles are resources, and resources are decided when the
        // element is created, so changing the theme afterwards needs the conversation redrawn.
        if (Content is FrameworkElement theShell)
        {
            theShell.ActualThemeChanged += (_, _) => { if (_convo != null) ShowMessages(); };
        }
        _encryption = encryption;
        _chat = chat;
        _me = myId;
        _myName = myName;
        Title = "WELVALIO-FileSync Chat - " + myName;
        AppWindow.Resize(new SizeInt32(1000, 700));

        _online = chat.Subscribe(myId);
        // Hears the server only to mark who is online; anything else that happened is in the store.
        _ = Task.Run(async () =>
        {
            try { await foreach (var _ in _online.Reader.ReadAllAsync()) { } }
            catch (Exception) { }
        });
        chat.Activity += OnActivity;
        Activated += (_, a) =>
        {
            // Any activation state other than Deactivated counts as in use, including activation
            // by code.
            _active = a.WindowActivationState != WindowActivationState.Deactivated;
            if (_active) MarkSeen();
        };
        Closed += (_, _) =>
        {
            chat.Activity -= OnActivity;
            _online.Dispose();
        };

        Refresh();
    }

    private static string TwoDigits(int n) => n.ToString("00");

    // ---------- formatting ----------
    internal static string ShortTime(string isoUtc, bool withDay = false)
    {
        // RoundtripKind keeps a trailing "Z" as UTC. An unparseable value shows as an empty
        // string.
        if (!DateTime.TryParse(isoUtc, null,
                DateTimeStyles.RoundtripKind, out var utc)) return "";
        var when = utc.ToLocalTime();
        var time = TwoDigits(when.Hour) + ":" + TwoDigits(when.Minute);
        // Days are counted between local calendar dates. The same day gives "HH:mm", one day back
        // gives "Yesterday", and anything else gives "d MMM", such as "3 Mar".
        var days = (DateTime.Today - when.Date).Days;
        if (days == 0) return time;
        if (withDay) return $"{when:d MMM} {time}";
        return days == 1 ? "Yesterday" : $"{when:d MMM}";
    }

    internal static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1048576 => $"{bytes / 1024.0:0} KB",
        < 1073741824 => $"{bytes / 1048576.0:0.#} MB",
        _ => $"{bytes / 1073741824.0:0.#} GB"
    };

    /// <summary>The one-line preview shown in the conversation list and in notifications.</summary>
    internal static string PreviewOf(ChatMessage m, long me, bool group)
    {
        if (m.Deleted) return m.SenderUser == me ? "You deleted a message" : "This message was deleted";
        var what = m.Kind switch
        {
            "image" => string.IsNullOrEmpty(m.Body) ? "Photo" : "Photo: " + m.Body,
            "video" => string.IsNullOrEmpty(m.Body) ? "Video" : "Video: " + m.Body,
            "file" => m.FileName ?? "File",
            _ => m.Body ?? ""
        };
        if (m.SenderUser == me) return "You: " + what;
        return group ? m.SenderName + ": " + what : what;
    }

    private bool Dark => Content is FrameworkElement theShell
        ? AppTheme.IsDark(theShell)
        : Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark;

    // ---------- refresh ----------
    private void OnActivity() => DispatcherQueue.TryEnqueue(() =>
    {
        // OnActivity may be raised off the UI thread; this first hop puts the flag on the UI
        // thread, so it needs no lock. The refresh itself is queued at Low priority so that other
        // activity already waiting runs first and finds the flag set, leaving one Refresh for the
        // whole burst.
        if (_refreshQueued) return;                // a burst of activity redraws only once
        _refreshQueued = true;
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => { _refreshQueued = false; Refresh(); });
    });

    private void Refresh()
    {
        _conversations = _chat.Store.Conversations(_me);
        // The first listed conversation is opened when none has been chosen.
        if (_convo == null && _conversations.Count > 0) _convo = _conversations[0].Id;

        // Replacing ItemsSource and setting SelectedIndex raise SelectionChanged; the flag stops
        // the handler from drawing the conversation a second time before ShowMessages runs below.
        _refreshing = true;
        ConversationList.ItemsSource = _conversations.Select(c => new ConversationVm(c, _me)).ToList();
        var index = _conversations.FindIndex(c => c.Id == _convo);
        if (index >= 0) ConversationList.SelectedIndex = index;
        _refreshing = false;

        if (_convo == null)
        {
            ChatTitle.Text = "No chats yet";
            ChatSubtitle.Text = "";
            MessageList.ItemsSource = null;
            EmptyText.Text = "Nobody else is connected to this PC yet. Ask a family member to sign in with their own account and scan the QR code shown in WELVALIO-FileSync.";
            return;
        }
        ShowMessages();
    }

    private void ShowMessages()
    {
        var convo = _conversations.FirstOrDefault(c => c.Id == _convo);
        if (convo == null) return;

        var group = convo.Type == "group";
        ChatTitle.Text = convo.Title;
        ChatSubtitle.Text = group
            ? string.Join(", ", _chat.Store.People().Select(p => p.UserId == _me ? "You" : p.Name))
            : (convo.UserId is long other && _chat.IsOnline(other) ? "online" : "offline");

        // Newest page; everything is read back from the store, so the list cannot drift from it.
        var messages = _chat.Store.Messages(_convo!, _me, limit: 200);
        _chat.Fetched(_me, messages);
        MessageList.ItemsSource = messages.Select(m => new MessageVm(m, _me, group, Dark, ImageFile(m))).ToList();
        EmptyText.Text = messages.Count == 0 ? "No messages yet. Say hello!" : "";
        if (messages.Count > 0) MessageList.ScrollIntoView(MessageList.Items[MessageList.Items.Count - 1]);
        MarkSeen();
    }

    /// <summary>Only the window on screen is being read, so it is the one that clears the unread mark.</summary>
    private void MarkSeen()
    {
        // When nothing is unread, no Seen call is made. Otherwise everything up to the newest
        // message is marked.
        if (_convo == null || !_active || _chat.Store.UnreadIn(_convo, _me) == 0) return;
        var newest = _chat.Store.Messages(_convo, _me, limit: 1).FirstOrDefault();
        if (newest != null) _chat.Seen(_me, _convo, newest.Id);
    }

    private void ConversationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || ConversationList.SelectedItem is not ConversationVm picked) return;
        _convo = picked.Id;
        ShowMessages();
    }

    // ---------- sending ----------
    private async Task<bool> MayWriteAsync()
    {
        if (_mayWrite()) return true;
        var read = new TextBlock { Text = PlanGate.Message("chat"), TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog { RequestedTheme = AppTheme.Dialog, XamlRoot = Content.XamlRoot,
                                         Title = "Chat is read-only on your plan", Content = read, CloseButtonText = "OK" };
        await dialog.ShowAsync();
        return false;
    }

    private async void Send()
    {
        // The text is read before the await, so what is sent is what was in the box when Send was
        // pressed. It is sent as typed, with no trimming.
        var text = InputBox.Text;
        if (_convo == null || string.IsNullOrWhiteSpace(text)) return;
        if (!await MayWriteAsync()) return;
        // The box is cleared only after the plan check, so text typed on a read-only plan is kept.
        InputBox.Text = "";
        _chat.SendText(_me, _myName, _convo, Guid.NewGuid().ToString("N"), text);
    }

    private void Send_Click(object sender, RoutedEventArgs e) => Send();

    // Enter sends; shift+enter starts a new line.
    private void InputBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down)) return;
        // Handled keeps the TextBox, which accepts Return, from also inserting a line break.
        e.Handled = true;
        Send();
    }

    private async void Attach_Click(object sender, RoutedEventArgs e)
    {
        if (_convo == null) return;
        if (!await MayWriteAsync()) return;
        // One file at a time.
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { "*" } };
        // A desktop WinUI picker must be tied to a window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;

        try
        {
            // Stored in the sender's own folder inside the chat folder.
            var folder = Path.Combine(_chat.ChatFolder, AppSettings.SafeFolderName(_myName));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, file.Name);
            var n = 2;
            while (File.Exists(path))
            {
                // A name already taken gets a counter, for example "photo.jpg", then "photo
                // (2).jpg", then "photo (3).jpg".
                path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(file.Name)} ({n}){Path.GetExtension(file.Name)}");
                n++;
            }
            File.Copy(file.Path, path);
            // Scrambled the same way every chat file is, so a stolen disk gives nothing up.
            if (_encryption.KeyForNewChatFile(_me) is (var key, var version))
                EncryptedFile.EncryptInPlace(path, key, version);
            _chat.SendAttachment(_me, _myName, _convo, Guid.NewGuid().ToString("N"),
                ChatService.KindFor(file.Name), null, Path.GetFileName(path), new FileInfo(path).Length,
                Path.GetRelativePath(_chat.ChatFolder, path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            EmptyText.Text = "Could not send the file: " + ex.Message;
        }
    }

    // The picture behind an image message, as a path the preview can read: a decrypted temporary
    // copy when the file in the chat folder is encrypted, made once per message.
    private readonly Dictionary<long, string> _imageFiles = new();
    private string? ImageFile(ChatMessage m)
    {
        if (m.Kind != "image" || _chat.Store.Attachment(m.Id, _me) is not { } info) return null;
        if (_imageFiles.TryGetValue(m.Id, out var known)) return known;
        var path = Path.Combine(_chat.ChatFolder, info.Path);
        try { return _imageFiles[m.Id] = FileCrypto.IsEncrypted(path) ? EncryptedFile.DecryptToTemp(path, _encryption.Resolver) : path; }
        catch (Exception) { return null; }
    }

    private void MessageList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not MessageVm m || !m.HasFile) return;
        var info = _chat.Store.Attachment(m.Id, _me);
        if (info == null) return;
        // Nothing the server sends may open a path outside the chat folder.
        var root = Path.GetFullPath(_chat.ChatFolder).TrimEnd('\\') + '\\';
        var path = Path.GetFullPath(Path.Combine(root, info.Value.Item1));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return;
        try
        {
            // Only a decrypted temporary copy is handed to the shell; the file in the chat folder
            // stays encrypted.
            if (FileCrypto.IsEncrypted(path)) path = EncryptedFile.DecryptToTemp(path, _encryption.Resolver);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception) { }
    }
}
