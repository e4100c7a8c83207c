/*
 * Holds the small pieces behind the shared-links screen: a phone-choice record, a two-node diagram
 * control, a row view model built from a ShareRecord, and the window that lists one user's shared
 * links. The window builds rows from ShareStore and PhotoStore on opening and then every four
 * seconds on a dispatcher timer, which is stopped when the window closes. Copy builds a link from
 * the server URL, the share id and the revealed token. Remove asks first, revokes in the store,
 * then calls the revoke callback and logs any failure.
 */
using FileSyncClient.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace FileSyncClient;

public sealed record PhoneChoice(long Id, string Name, string Owner, long UserId, bool Connected, string Route, bool Online, bool Listening);

public sealed partial class SetupDiagram : UserControl
{
    public SetupDiagram()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Dims one of the two nodes so that the other one stands out: the backup node when
    /// <paramref name="backup"/> is set, the working node otherwise.
    /// </summary>
    public void Emphasize(bool backup)
    {
        WorkingNode.Opacity = backup ? 0.55 : 1;
        BackupNode.Opacity = backup ? 1.0 : 0.55;
    }
}

public sealed class SharedLinkVm
{
    public string Id { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Waiting { get; }
    public Visibility WaitingVisibility { get; }

    /// <summary>
    /// Links from before DRL-FileSync kept a copy of their address have nothing to copy, so the
    /// button is disabled on them rather than silently putting a half-empty link on the clipboard.
    /// </summary>
    public bool CanCopy { get; }

    /// <summary>
    /// Prefers the device name that TrustedPhones reports for the creating device, falling back to
    /// the stored creator name when the lookup or its Device is null.
    /// </summary>
    private static string CreatedOn(ShareRecord r) => TrustedPhones.Info(r.CreatedByDevice)?.Device ?? r.CreatedByName;

    public SharedLinkVm(ShareRecord r, int waiting, bool canCopy)
    {
        Id = r.Id;
        CanCopy = canCopy;

        // Converts the UTC time to local time, then shows day and short month followed by the
        // culture's short time, such as "3 Mar, 14:05".
        string When(DateTime utc) => utc.ToLocalTime().ToString("d MMM") + ", " + utc.ToLocalTime().ToString("t");

        // A folder shows its name, marked "on this PC" only when RootPath is set; any other share
        // counts its items, so 1 gives "Link to 1 item" and 3 gives "Link to 3 items".
        string what = r.IsFolder
            ? "Folder “" + r.FolderName + "”" + (r.RootPath != null ? "  ·  on this PC" : "")
            : $"Link to {r.Items.Count} item{(r.Items.Count == 1 ? "" : "s")}";

        Title = what + (r.HasPasscode ? "  ·  passcode" : "");

        string views = r.Views == 1 ? "opened once" : $"opened {r.Views} times";
        // When CreatedOn returns null or an empty string, the " on …" part is left out and the
        // text reads "Made" followed by the time.
        Detail = $"Made{(string.IsNullOrEmpty(CreatedOn(r)) ? "" : " on " + CreatedOn(r))} {When(r.CreatedUtc)}"
               + $"  ·  works until {When(r.ExpiresUtc)}  ·  {views}"
               + (r.AllowDownload ? "  ·  downloads allowed" : "")
               + (canCopy ? "" : "  ·  made before DRL-FileSync kept the address, so it cannot be copied here");

        // One file gives "1 file is still being sent…" and two give "2 files are…"; zero leaves
        // the text empty and the row collapsed.
        Waiting = waiting > 0 ? $"{waiting} file{(waiting == 1 ? " is" : "s are")} still being sent from the phone" : "";
        WaitingVisibility = waiting > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

public sealed partial class SharedLinksWindow : Microsoft.UI.Xaml.Window
{
    private readonly ShareStore _shares;
    private readonly PhotoStore _photos;
    private readonly long _user;
    private readonly Func<string> _serverUrl;
    private readonly Func<string, Task> _revoke;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _live;
    /// <summary>
    /// Starts null, so the first Reload always sets ItemsSource.
    /// </summary>
    private string _signature;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    public SharedLinksWindow(ShareStore shares, PhotoStore photos, long user, string who,
        Func<string> serverUrl, Func<string, Task> revoke)
    {
        _shares = shares;
        _photos = photos;
        _user = user;
        _serverUrl = serverUrl;
        _revoke = revoke;

        InitializeComponent();
        AppTheme.Register(this);

        Title = "Shared Links";
        WhoText.Text = $"The links made from {who}'s phones, with how often each was opened. Only {who} sees these.";

        // Scales 760x620 by the window DPI over 96 and never goes below 1; at 144 DPI the scale is
        // 1.5, giving 1140x930.
        double scale = Math.Max(1.0, GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0);
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(760 * scale), (int)(620 * scale)));

        Reload();

        _live = DispatcherQueue.CreateTimer();
        _live.Interval = TimeSpan.FromSeconds(4);
        _live.Tick += (_, _) => Reload();
        _live.Start();
        Closed += (_, _) => _live.Stop();
    }

    private void Reload()
    {
        var rows = _shares.ListFor(_user)
            .Select(r => new SharedLinkVm(r,
                // On this machine a file already counts as arrived: it lives here, not in the cloud.
                r.Items.Count(i => !ShareRoutes.OnPc(_photos, i.Hash, _user)),
                _shares.RevealToken(r) != null))
            .ToList();

        // Joins each row's id, detail and waiting text, so an unchanged list is not reassigned on
        // every tick.
        var signature = string.Join("|", rows.Select(r => r.Id + r.Detail + r.Waiting));
        if (signature != _signature)
        {
            _signature = signature;
            LinkList.ItemsSource = rows;
        }
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Say(InfoBarSeverity severity, string text)
    {
        Note.Severity = severity;
        Note.Message = text;
        Note.IsOpen = true;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.FrameworkElement { Tag: string id }) return;

        // Reads the store again rather than the row, so a link removed since the last reload gets
        // the warning.
        var row = _shares.ListFor(_user).FirstOrDefault(r => r.Id == id);
        var token = row == null ? null : _shares.RevealToken(row);
        if (token == null)
        {
            Say(InfoBarSeverity.Warning, "This link's address was not kept, so it cannot be copied here.");
            return;
        }

        // Trims trailing slashes so the path has no double slash, and puts the token after '#'.
        var link = $"{_serverUrl().TrimEnd('/')}/s.php?c={id}#{token}";
        var data = new DataPackage();
        data.SetText(link);
        Clipboard.SetContent(data);
        Say(InfoBarSeverity.Success, "Link copied.");
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.FrameworkElement { Tag: string id }) return;

        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            Title = "Remove this link?",
            Content = "People who have it will no longer be able to open it. Your photos are not touched.",
            PrimaryButtonText = "Remove",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        // Any result other than Remove, including closing the dialog, keeps the link; Keep is the
        // default button.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The website is called only when the local revoke succeeds. A failed call is only logged,
        // and the list is reloaded after any confirmed removal.
        if (_shares.Revoke(id, _user))
        {
            try { await _revoke(id); }
            catch (Exception ex)
            {
                FileSyncClient.Services.AppLog.Warn("share", "The website was not told a link was removed (it stops working here at once anyway): " + ex.Message);
            }
        }
        Reload();
    }
}
