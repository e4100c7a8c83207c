/*
 * Holds the main window's dialogs and its two file-import entry points. The dialogs ask whether a
 * tray click sends the clipboard, confirm Offline Mode changes, ask generic yes/cancel questions
 * and show backup-drive warnings. Each dialog is tied to the window through Content.XamlRoot and
 * takes its look from AppTheme.Dialog. Files dropped on the window and files chosen in the picker
 * both end up as a list of paths passed to ImportToDriveAsync.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using FileSyncClient.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Offers the clipboard quick-send on the tray icon. Yes makes a click on
    /// the icon send the clipboard to the phone; No keeps it opening the window.
    /// </summary>
    async Task MaybeOfferTrayClickAsync()
    {
        // Any exception while building or showing the question is only logged, and the tray-click
        // setting keeps whatever value it had.
        try
        {
            var dialog = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Send your clipboard to your phone?",
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Copy some text, a link, a picture or files, then click the WELVALIO-FileSync icon near the clock: it goes straight to your phone. If you say no, a click on the icon opens WELVALIO-FileSync instead. You can change this any time in Settings.",
                },
                PrimaryButtonText = "Yes, use it",
                CloseButtonText = "No",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Only the primary button stores true; No, Escape or any other close stores false, so
            // a shown question always writes the setting.
            _settings.TrayClickSendsClipboard =
                await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        catch (Exception ex)
        {
            Services.AppLog.Info("setup", "Tray question not shown: " + ex.Message);
        }
    }

    /// <summary>Turns Offline Mode on or off after asking for confirmation.</summary>
    async Task ChangeOfflineModeAsync(bool on)
    {
        // The current state counts as on when any item is offline, so asking for the state it
        // already has skips the dialog and only refreshes the badge.
        if (on == _encryption.AnyOffline())
        {
            UpdateOfflineBadge();
            return;
        }
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = on ? "Turn on Offline Mode?" : "Turn off Offline Mode?",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = on
                    ? "WELVALIO-FileSync will stop using the internet, on this PC and on your phones. They work together over your Wi-Fi only, even after this PC restarts. If your files are encrypted, this PC will keep the key on its disk, protected by its security chip (where it has one) and your Windows account, so anyone who can sign in to this Windows account could open your files. Signing in, new phones, share links and plan changes wait until you turn it off."
                    : "WELVALIO-FileSync will use the internet again. Your phones follow the next time they connect to this PC over the Wi-Fi, and this PC goes back to keeping your encryption key in memory only.",
            },
            PrimaryButtonText = on ? "Turn on" : "Turn off",
            CloseButtonText = "Cancel",
        };
        // A cancel leaves Offline Mode unchanged, and the badge is still refreshed before
        // returning.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            UpdateOfflineBadge();
            return;
        }
        // A null result means the change was applied; any other value is the message shown in the
        // failure dialog.
        var error = _encryption.SetOfflineAll(on);
        if (error is not null)
        {
            var failed = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Offline Mode did not change",
                Content = new TextBlock
                {
                    Text = error,
                    TextWrapping = TextWrapping.Wrap,
                },
                CloseButtonText = "OK",
            };
            await failed.ShowAsync();
        }
        // The badge is refreshed whether the change succeeded or failed.
        UpdateOfflineBadge();
        // After a request to turn Offline Mode off, a sync starts at once, even when SetOfflineAll
        // returned an error.
        if (!on)
            EncryptionSyncNow();
    }

    /// <summary>Asks a yes/cancel question; Cancel is the default button.</summary>
    async Task<bool> ConfirmAsync(string title, string text, string yes)
    {
        // Cancel is the default button, so pressing Enter declines; the method returns true only
        // when the primary button is chosen.
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = yes,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Warns when a backup drive is missing or is the drive it backs up.</summary>
    async void DriveWarningBadge_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // A missing drive takes precedence, and the same-drive check runs only when no drive is
        // missing; the title follows whichever warning was found.
        var missing = MissingDriveWarning();
        var text = missing
                   ?? _settings.BackupSameDriveWarning();
        // When neither check returns text, a tap does nothing.
        if (text is null) return;
        var warnBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            // #f5a623.
            Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xF5, 0xA6, 0x23));
        var dialog = new ContentDialog()
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = new TextBlock
            {
                Text = missing is not null
                    ? "A drive is not connected"
                    : "Backup on the same drive",
                Foreground = warnBrush,
            },
            Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = warnBrush,
            },
            CloseButtonText = "OK",
        };
        await dialog.ShowAsync();
    }

    async void FileDrop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        // The deferral keeps the drop open while the items are read and imported, and the finally
        // block completes it even if reading or importing throws.
        var deferral = e.GetDeferral();
        try
        {
            // Only dropped files and folders are handled; text, links and other formats are
            // ignored.
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Items with an empty path are dropped, so three items with one empty path import
                // two paths, and all-empty input imports nothing.
                var paths = items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
                if (paths.Count > 0)
                    await ImportToDriveAsync(paths);
            }
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>Pick files off the PC, import them into the shared drive.</summary>
    async void FileImportClick(object sender, object e)
    {
        // Nothing to pick while the drive cannot be written to.
        if (DriveWritable())
        {
            // The picker starts in the Documents library and allows several files to be chosen at
            // once.
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            };
            // The "*" filter lets every file type be chosen, since FileOpenPicker needs at least
            // one entry in its filter.
            picker.FileTypeFilter.Add("*");
            // A desktop window must give its handle to the picker before the picker can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var picked = await picker.PickMultipleFilesAsync();
            // A cancelled picker returns nothing to import, so the pattern skips both a null
            // result and an empty list.
            if (picked is { Count: > 0 })
                await ImportToDriveAsync(picked.Select(f => f.Path).ToList());
        }
    }
}
