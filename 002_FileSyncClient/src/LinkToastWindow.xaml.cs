using System;
using System.Diagnostics;
using FileSyncClient.Services;
using FileSyncClient.Services.FromPhone;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;

namespace FileSyncClient;

/// <summary>
/// A link, some text or a file from the phone arrived. A small card just above
/// the corner, shown for 25 seconds, with Open and No.
///
/// It asks instead of opening, on purpose: nothing is opened without the user's intent.
/// </summary>
public sealed partial class LinkToastWindow : Window
{
    private static LinkToastWindow? _current;

    private static readonly TimeSpan Visible = TimeSpan.FromSeconds(25);
    private const int Width = 420, Height = 214, Margin = 16;

    private readonly FromPhoneItem _item;
    private FromPhoneItem? _second;
    private readonly Action _seeAll;
    private readonly Action<FromPhoneItem> _openFile;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;

    public static void ShowFor(FromPhoneItem item, Action seeAll, Action<FromPhoneItem> openFile)
    {
        // Only one card exists at a time. A fitting item joins the current card; anything else
        // closes it and opens a new one.
        if (_current is { } current && current.TryMerge(item)) return;
        _current?.Dismiss();
        _current = new LinkToastWindow(item, seeAll, openFile);
    }

    public static void CloseCurrent() => _current?.Dismiss();

    private readonly DateTime _shownAt = DateTime.UtcNow;

    private LinkToastWindow(FromPhoneItem item, Action seeAll, Action<FromPhoneItem> openFile)
    {
        _item = item;
        _seeAll = seeAll;
        _openFile = openFile;
        InitializeComponent();
        AppTheme.Register(this);
        Title = "DRL-FileSync";

        // The icon comes from AppTheme.IconPath when that file exists.
        try
        {
            if (System.IO.File.Exists(AppTheme.IconPath))
                AppIcon.Source = new BitmapImage(new Uri(AppTheme.IconPath));
        }
        catch (Exception) { }

        FromText.Text = "From " + item.From;
        LinkText.Text = item.Kind == "file" ? item.Label : item.Text ?? "";
        HeaderText.Text = item.Kind switch
        {
            "file" => "File from your phone",
            "text" => "Text from your phone",
            _ => "Open this link on your PC?",
        };
        if (item.Kind == "file")
        {
            CopyButton.Visibility = Visibility.Collapsed;
            OpenButton.Content = "Show in folder";
        }
        // Text has nothing to open; Copy is the useful action.
        if (item.Kind == "text")
            OpenButton.Visibility = Visibility.Collapsed;
        if (!string.IsNullOrWhiteSpace(item.Title))
        {
            TitleText.Text = item.Title;
            TitleText.Visibility = Visibility.Visible;
        }

        // The card closes itself once Visible has passed; ToastChrome places it.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = Visible;
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => Dismiss();
        _timer.Start();
        Closed += (_, _) =>
        {
            _timer.Stop();
            // Guarded so that an older card closing late cannot clear a newer card from _current.
            if (ReferenceEquals(_current, this)) _current = null;
        };

        ToastChrome.Show(this, Root, Width, Height, Margin);
    }

    /// The file half of the pair, wherever it landed in the pair.
    private FromPhoneItem? FileItem => _item.Kind == "file" ? _item : _second?.Kind == "file" ? _second : null;

    private FromPhoneItem? LinkItem => _item.Kind == "link" ? _item : _second?.Kind == "link" ? _second : null;

    private static string WhatIs(string? name)
    {
        switch (System.IO.Path.GetExtension(name ?? "").ToLowerInvariant())
        {
            // The extension is matched case-insensitively, so "IMG.HEIC" gives "photo". A null
            // name or one with no extension gives "file".
            case ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp"
              or ".heic" or ".heif" or ".avif": return "photo";
            case ".mp4" or ".mov" or ".3gp" or ".mkv" or ".webm" or ".avi": return "video";
            default: return "file";
        }
    }

    /// True when this toast takes the other item into one card: same sender,
    /// within six seconds of the first.
    private bool TryMerge(FromPhoneItem other)
    {
        // A card takes at most one extra item, from the same sender and user, within 6 seconds of
        // _shownAt. The window is counted from when the card opened, not from the last merge.
        if (_second != null || other.From != _item.From || other.UserId != _item.UserId
            || DateTime.UtcNow - _shownAt > TimeSpan.FromSeconds(6))
            return false;
        // A file and a link sent together are one share. Two of the same are not,
        // and stay two toasts.
        if (!(_item.Kind == "file" && other.Kind == "link")
            && !(_item.Kind == "link" && other.Kind == "file"))
            return false;

        _second = other;
        // Both are non-null here, because the pair is exactly one file and one link.
        var f = FileItem!;
        var l = LinkItem!;
        var what = WhatIs(f.Name);
        HeaderText.Text = $"A {what} and a link from your phone";
        TitleText.Text = f.Label;
        TitleText.Visibility = Visibility.Visible;
        LinkText.Text = l.Text ?? "";
        OpenButton.Content = "Show in folder";
        OpenLinkButton.Visibility = Visibility.Visible;
        CopyButton.Visibility = Visibility.Collapsed;
        // Restarts the countdown so the merged card gets a fresh interval. It uses whatever
        // Interval is set, which is 8 seconds once the pointer has left.
        _timer.Stop();
        _timer.Start();
        return true;
    }

    private void Dismiss()
    {
        _timer.Stop();
        if (ReferenceEquals(_current, this)) _current = null;
        // Dismiss can run more than once, for example from a timer tick and a click, so an
        // exception from Close is ignored.
        try { Close(); } catch (Exception) { }
    }

    private void Root_PointerEntered(object sender, PointerRoutedEventArgs e) => _timer.Stop();

    private void Root_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // After hovering, the card stays only 8 more seconds instead of the full 25.
        _timer.Interval = TimeSpan.FromSeconds(8);
        _timer.Start();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Open shows the file whenever there is one, whether alone or paired. Otherwise it treats
        // the first item's text as a link. Open is hidden for text items.
        if (FileItem is { } fi) _openFile(fi);
        else OpenWebLink(_item.Text);
        Dismiss();
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        OpenWebLink(LinkItem?.Text);
        Dismiss();
    }

    /// Only the schemes FromPhoneRoutes judged safe. ShellExecute will launch
    /// file:// and smb:// paths, and a sender decides what arrives.
    public static void OpenWebLink(string? text)
    {
        if (!FromPhoneRoutes.IsWebLink(text)) return;
        try
        {
            Process.Start(new ProcessStartInfo(text!) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn("fromphone", "Could not open a link: " + ex.Message);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var p = new DataPackage();
        // In a pair, this copies the link. For a text item, it copies the text.
        p.SetText(LinkItem?.Text ?? _item.Text ?? "");
        Clipboard.SetContent(p);
        Dismiss();
    }

    private void No_Click(object sender, RoutedEventArgs e) => Dismiss();

    private void SeeAll_Click(object sender, RoutedEventArgs e)
    {
        _seeAll();
        Dismiss();
    }
}
