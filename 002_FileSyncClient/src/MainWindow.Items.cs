using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using FileSyncClient.Services;
using FileSyncClient.Services.Plan;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    ///After five minutes with no interaction the session is asked to lock.
    static readonly TimeSpan IdleLockAfter = TimeSpan.FromMinutes(5);
    static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DotGreen = new(Windows.UI.Color.FromArgb(255, 46, 160, 67));
    /// <summary>
    /// Alpha 0x6E is 110 of 255, about 43 % opacity, so what lies beneath shows through.
    /// </summary>
    static readonly Microsoft.UI.Xaml.Media.SolidColorBrush Yellow = new(Windows.UI.Color.FromArgb(0x6E, 255, 196, 0));
    static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DotGrey = new(Windows.UI.Color.FromArgb(255, 140, 140, 140));
    ///Re-check for a new release roughly once an hour while the app stays open.
    static readonly TimeSpan UpdateCheckEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// Cleans the folder the picker returned. Returns: the clean path; whether it
    /// is empty; whether it already looks like a synced folder (contains a
    /// Photos\.filesync folder, or is itself named FileSync); and the folder actually
    /// meant to be chosen —the path itself when it is one of the two cases above,
    /// otherwise the FileSync folder that will be created inside it.
    /// </summary>
    internal static (string Clean, bool Empty, bool Looks, string Target)
        NormalizeDataFolder(string path)
    {
        // Trimming the trailing backslash lets Path.GetFileName return the last folder name. With
        // the backslash left on, it returns an empty string and the FileSync name check never
        // matches.
        var clean = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Throws when the folder does not exist, so the path must already exist. Any() stops at
        // the first entry instead of listing the whole folder.
        var empty = !Directory.EnumerateFileSystemEntries(clean).Any();
        var looks = string.Equals(Path.GetFileName(clean), "FileSync", StringComparison.OrdinalIgnoreCase)
            || Directory.Exists(Path.Combine(clean, "Photos", ".filesync"));
        // Example: a non-empty "D:\Pics" without the marker folder gives "D:\Pics\FileSync". An
        // empty "D:\Pics" is used as it is.
        return (clean, empty, looks, empty || looks ? clean : Path.Combine(clean, "FileSync"));
    }

    /// <summary>Size of a file in bytes, or 0 when it is missing or unreadable —the
    /// copy copies whatever is there, so a file that vanished mid-copy counts as empty.</summary>
    internal static long FileSize(string? path)
    {
        // The file can vanish between File.Exists and reading Length. The resulting
        // FileNotFoundException is an IOException, so it also yields 0.
        try { return path != null && File.Exists(path) ? new FileInfo(path).Length : 0; } catch (IOException) { return 0; }
    }

    /// <summary>Whether the plan covers the chat.</summary>
    private bool ChatPlanAllows() => _plan.Allows("chat", null);

    /// <summary>Drops the reference once the chat window closes.</summary>
    private void OnChatWindowClosed(object _, WindowEventArgs __) => _chatWindow = null;

    sealed record ProfileTile(Profile Profile, string Initial, string Name, string Subtitle);

    /// <summary>A user of the server.</summary>
    sealed record ProfileRow(long UserId, string Name, string Email);

    /// <summary>Adds one entry to a menu, tagged with the menu's key.</summary>
    private static void AddBackupMenuEntry(string text, RoutedEventHandler click, ref (MenuFlyout menu, string key) target)
    {
        // The key rides in Tag so a click handler can read it back from the sender.
        var item = new MenuFlyoutItem { Text = text, Tag = target.key };
        item.Click += click;
        target.menu.Items.Add(item);
    }

    public sealed class CopyItem
    {
        public string Name { get; init; } = "";
        public long Id { get; init; }
        public Brush DotBrush { get; init; } = DotGrey;
        public string StatusText { get; init; } = "";
        public string DiskText { get; init; } = "";
        public Visibility DiskVisibility { get; init; } = Visibility.Collapsed;
        /// <summary>True when this computer's backup drive is nearly full.</summary>
        public bool DiskError => DiskPercent >= 90;
        /// <summary>
        /// Percent on a 0–100 scale. DiskError turns on at 90, so 90.0 already counts as nearly
        /// full.
        /// </summary>
        public double DiskPercent { get; init; }
        ///Bar is shown while a copy is running, the last-copied line while idle.
        public double Percent { get; init; }
        /// <summary>Heading over the progress block: "Copying" while a copy runs,
        /// "Up to date" once the folder is fully copied.</summary>
        public string Heading => Percent >= 100 ? "Up to date" : "Copying";
        public bool Copying { get; init; }
        /// <summary>
        /// These two are exact opposites, so either the progress bar or the last-copied line is
        /// shown, never both.
        /// </summary>
        public Visibility ProgressVisibility => Copying ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LastVisibility => Copying ? Visibility.Collapsed : Visibility.Visible;
        public string PercentText { get; init; } = "";
        public string Caption { get; init; } = "";
        public string LastText { get; init; } = "";
        public string VersionText { get; init; } = "";
        public Brush VersionBackground { get; init; } = new SolidColorBrush(Colors.Transparent);
        public Thickness VersionPadding { get; init; } = new(0);
        public double VersionOpacity { get; init; } = 0.7;
    }

    public sealed class StrayPairingItem
    {
        public string Text { get; init; } = "";
        public long PhoneId { get; init; }
        public long PcId { get; init; }
    }

    public sealed class AccountPcItem
    {
        public string Name { get; init; } = "";
        public long Id { get; init; }
        public Brush DotBrush { get; init; } = DotGrey;
        public string StatusText { get; init; } = "";
        public string RoleText { get; init; } = "";
    }

    sealed record PhoneCard(
        long Id, string Name, string UserName, bool IsConnected,
        string BackupText, bool BackupStale, string? Route = null,
        bool CanRename = false, bool IsOnline = false)
    {
        static readonly Microsoft.UI.Xaml.Media.SolidColorBrush Green = new(Windows.UI.Color.FromArgb(255, 46, 160, 67));
        static readonly Microsoft.UI.Xaml.Media.SolidColorBrush Amber = new(Windows.UI.Color.FromArgb(255, 214, 120, 0));
        static readonly Microsoft.UI.Xaml.Media.SolidColorBrush Grey = new(Windows.UI.Color.FromArgb(255, 140, 140, 140));
        static readonly Microsoft.UI.Xaml.Media.SolidColorBrush Faint = new(Windows.UI.Color.FromArgb(255, 140, 140, 140));

        public Visibility RenameVisibility => CanRename ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Amber only for a stale backup; otherwise the muted grey.
        /// </summary>
        public Brush BackupBrush => BackupStale ? Amber : Faint;
        /// <summary>
        /// A connection outranks being online. With a route it reads like "Connected · Internet"; a
        /// null route adds nothing.
        /// </summary>
        public string StatusText => IsConnected
            ? "Connected" + (Route is null ? "" : " · " + Route)
            : IsOnline ? "Online" : "Not connected";
        /// <summary>Route glyph: globe for an internet connection, Wi-Fi otherwise.</summary>
        public string RouteGlyph => Route == "Internet" ? "\uE774" : "\uE701";
        /// <summary>
        /// Shown only when the status text also carries the route, so the icon never appears
        /// without its label.
        /// </summary>
        public Visibility RouteVisibility => IsConnected && Route != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A phone that is online but not connected still gets the green dot; only the status text
        /// tells the two apart.
        /// </summary>
        public Brush DotBrush => (IsConnected || IsOnline) ? Green : Grey;
        public Brush StatusBrush => (IsConnected || IsOnline) ? Green : Grey;
    }

    sealed record OwnerCard(string Owner, string Label);

    public partial record FolderItem(string Folder, string Info, string Kind)
    {
        /// <summary>Stable identity across refreshes, so an open folder's
        /// file listing survives the background re-render instead of closing and
        /// reloading.</summary>
        public string Key => Kind + "|" + Folder;
    }
}
