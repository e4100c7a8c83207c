using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using FileSyncClient.Services;
using Windows.ApplicationModel.DataTransfer;

namespace FileSyncClient;

/// <summary>Makes a link to a folder on this PC: this PC itself is the server, the link carries a key.</summary>
public sealed partial class ShareFolderWindow : Window
{
    private readonly string _folder;
    private readonly ShareStore _shares;
    private readonly long _user;
    private readonly Func<string> _serverUrl;
    private readonly Func<object, Task<JsonElement>> _shareApi;
    /// <summary>Shows the list of links.</summary>
    private readonly Action _showLinks;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    public string Folder => _folder;

    private string _address = "";

    public ShareFolderWindow(string folder, ShareStore shares, long user,
        Func<string> serverUrl, Func<object, Task<JsonElement>> shareApi, Action showLinks)
    {
        _folder = folder;
        _shares = shares;
        _user = user;
        _serverUrl = serverUrl;
        _shareApi = shareApi;
        _showLinks = showLinks;
        InitializeComponent();
        AppTheme.Register(this);
        Title = "Share link";
        HeadText.Text = "Share “" + NameOf(folder) + "” as a link";
        PathText.Text = folder;
        // AppWindow.Resize takes physical pixels, so 560×640 is scaled by DPI: 144 dpi gives 1.5
        // and 840×960. The scale never drops below 1, so a DPI of 0 still gives 560×640.
        var scale = System.Math.Max(1, GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0);
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(560 * scale), (int)(640 * scale)));
    }

    /// <summary>The last line of the folder's path: what a person recognises when they see it again later.</summary>
    public static string NameOf(string folder)
    {
        // Without the trim, a path ending in a separator would have an empty name: "D:\Photos\"
        // gives "Photos", and "C:\" gives "C:".
        var trimmed = folder.TrimEnd('\\', '/');
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;       // a whole drive has no name of its own
    }

    /// <summary>
    /// Null when <paramref name="folder"/> is shareable, otherwise the sentence to show instead. Sharing a
    /// drive's root would publish the whole drive, which is almost never what somebody meant to do.
    /// </summary>
    public static string? Refusal(string folder)
    {
        try
        {
            var full = Path.GetFullPath(folder);
            if (!Directory.Exists(full)) return "That folder does not exist any more.";
            var root = Path.GetPathRoot(full);
            // A path is refused when it equals its own root once the trailing backslash is
            // dropped, ignoring case.
            if (string.Equals(full.TrimEnd('\\'), root?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return "Choose a folder, not a whole drive.";
            return null;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "That is not a folder this PC can share.";
        }
    }

    private void Say(string text) { Note.Message = text; Note.IsOpen = true; }

    private async void Make_Click(object sender, RoutedEventArgs e)
    {
        Note.IsOpen = false;
        // This is checked again on click, because the folder can be removed while the window is
        // open.
        if (Refusal(_folder) is { } refused) { Say(refused); return; }
        // Refusal has already ruled out a root, so this trim never leaves a bare "C:".
        var folder = Path.GetFullPath(_folder).TrimEnd('\\');
        // Each item's Tag holds its length in minutes: 1440 is one day.
        var minutes = int.Parse((string)((ComboBoxItem)TimeBox.SelectedItem).Tag!);
        // An empty box means no passcode at all.
        var pass = string.IsNullOrEmpty(PassBox.Password) ? null : PassBox.Password;

        // The button stays disabled while the link is made and registered, so a second click
        // cannot make a second link.
        MakeButton.IsEnabled = false;
        MakeButton.Content = "Making the link…";
        ShareRecord record;
        string token;
        try
        {
            (record, token) = _shares.CreateFolder(_user, "", NameOf(folder), TimeSpan.FromMinutes(minutes),
                pass, 0, "this PC", StripBox.IsChecked == true, folder);
        }
        catch (Exception ex)
        {
            AppLog.Warn("share", "Could not make a link to a folder: " + ex.Message);
            Say("Could not make the link.");
            MakeButton.IsEnabled = true; MakeButton.Content = "Make the link";
            return;
        }

        // Telling the website about it is what makes the address answer. If this PC cannot reach the website
        // right now the link is taken straight back down rather than handed out. An answer whose `ok` field
        // is false counts as a refusal too.
        try
        {
            // The website gets the same minutes that set the local expiry.
            var response = await _shareApi(new { action = "register", share_id = record.Id, minutes });
            // Only an explicit false refuses; an answer without `ok` counts as accepted. Throwing
            // sends the refusal to the catch below, which revokes the link.
            if (response.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) throw new InvalidOperationException("refused");
        }
        catch (Exception ex)
        {
            _shares.Revoke(record.Id, _user);
            AppLog.Warn("share", "Could not register a folder link with the website: " + ex.Message);
            Say("This PC could not reach the website to set the link up. Check its internet connection, then try again.");
            MakeButton.IsEnabled = true; MakeButton.Content = "Make the link";
            return;
        }
        // Only the first eight characters of the id go to the log.
        AppLog.Info("share", $"Share link {record.Id[..8]} made for the PC folder \"{record.FolderName}\", valid until {record.ExpiresUtc:u}");

        // The token sits after '#', in the fragment, which browsers do not send in the request, so
        // only the id reaches s.php. Trimming '/' avoids "//s.php".
        _address = $"{_serverUrl().TrimEnd('/')}/s.php?c={record.Id}#{token}";
        LinkBox.Text = _address;
        // "d MMM" prints a date like "5 Mar"; "t" is the local short time.
        DoneText.Text = $"Ready. It works until {record.ExpiresUtc.ToLocalTime():d MMM}, {record.ExpiresUtc.ToLocalTime():t}" +
                        (pass != null ? ", and asks for the passcode" : "") +
                        ". Send this address to anyone you like; keep this PC on while they use it.";
        OptionsPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Visible;
        Copy_Click(sender, e);     // a link nobody can paste anywhere is as good as no link: copy it straight away
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var d = new DataPackage(); d.SetText(_address);
        // If this fails, "Copied." stays hidden and the address stays in the box to copy by hand.
        try { Clipboard.SetContent(d); CopiedText.Visibility = Visibility.Visible; }
        catch (Exception ex) { AppLog.Warn("share", "Could not copy the link: " + ex.Message); }
    }

    private void Links_Click(object sender, RoutedEventArgs e)
    {
        _showLinks();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
