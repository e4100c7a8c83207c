/*
 * Runs the main window's hotspot invitation and folder and text prompts, all with ContentDialogs.
 * StartHotspotAsync switches the hotspot on through the owner's hotspot service, then fills in the
 * invitation's progress, status, QR and name controls. AddHomeFolder_Click gets a folder from
 * PickCheckedFolderAsync and compares it with every configured folder before saving it to the
 * settings. AskForFolderPathAsync checks a typed path while its dialog is still open, and
 * AskTextAsync asks for one line of text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using FileSyncClient.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using Windows.Storage.Streams;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    private sealed partial class HotspotInvitation
    {
        // Starts this PC's hotspot, then shows its name, password and a
        // QR code, and begins watching for the phone to join.
        internal async Task StartHotspotAsync()
        {
            var (details, error) = await owner._hotspot.StartAsync();
            progress.IsActive = false;
            progress.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            // With no details, the error text (or a fallback) is shown, and clearing
            // PrimaryButtonText hides that dialog button, so only the close button is left.
            if (details == null)
            {
                status.Text = error ?? "The hotspot could not be switched on.";
                dialog.PrimaryButtonText = "";
                return;
            }

            // A failure in building or showing the QR code is only logged. The name and password
            // below are still shown, so the phone can be joined by typing them.
            try
            {
                using var generator = new QRCodeGenerator();
                using var qr = generator.CreateQrCode(
                    HotspotService.QrText(details), QRCodeGenerator.ECCLevel.M);
                // GetGraphic(12) draws each QR module as a 12-pixel square.
                var png = new PngByteQRCode(qr).GetGraphic(12);
                var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(png.AsBuffer());
                // WriteAsync leaves the stream position at the end, so it is rewound first.
                // Without this, SetSourceAsync would find nothing to read.
                stream.Seek(0);
                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);
                image.Source = bitmap;
                qrBox.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            catch (Exception ex)
            {
                AppLog.Warn("hotspot", "Could not draw the QR code: " + ex.Message, ex);
            }

            names.Text = "Network: " + details.Ssid + "\nPassword: " + details.Passphrase;
            names.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            status.Text = "Hotspot is on. Waiting for the phone…";
            // Read just before clients.Start(), so baseline holds the state's second item from the
            // moment the hotspot came up.
            baseline = owner._hotspot.State.Item2;
            clients.Start();
        }
    }

    // Adds an extra photo folder, unless it overlaps one already in use.
    private async void AddHomeFolder_Click(object sender, RoutedEventArgs e)
    {
        string folder = await PickCheckedFolderAsync(FolderKind.Extra, null);
        // A null result ends the handler with settings and lists unchanged.
        if (folder == null)
        {
            return;
        }

        // The first configured folder that Overlaps the pick shows the dialog and returns. The
        // folder is then never added.
        foreach (var (label, existing) in ConfiguredFolders())
        {
            if (!Overlaps(folder, existing))
            {
                continue;
            }

            var dialog = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Pick a separate folder",
                Content = new TextBlock
                {
                    Text = $"That folder is the same as, or inside, {label} ({existing}).",
                    TextWrapping = TextWrapping.Wrap,
                },
                CloseButtonText = "OK",
            };
            await dialog.ShowAsync();
            return;
        }

        // Saved before the refreshes, so the lists and storage card are redrawn from the stored
        // settings.
        _settings.ExtraPhotoFolders.Add(folder);
        _settings.Save();
        RefreshSetupLists();
        RefreshStorageCard();
    }

    // Used when the folder picker cannot open: the user types the path,
    // which is checked and created before the dialog closes.
    private async Task<string> AskForFolderPathAsync()
    {
        var box = new TextBox
        {
            PlaceholderText = "For example  E:\\FileSync\\Photos",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var note = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.OrangeRed),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "The folder window could not open on this PC. Type or paste the folder you want to use. It is made if it does not exist yet.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(box);
        panel.Children.Add(note);

        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = "Choose a folder",
            Content = panel,
            PrimaryButtonText = "Use this folder",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Runs on "Use this folder". Setting args.Cancel keeps the dialog open with the reason
        // shown in note. The dialog can close through this button only when the path passed every
        // check.
        dialog.PrimaryButtonClick += (sender, args) =>
        {
            // Removes spaces and surrounding quotes, as in a pasted "E:\Photos" path.
            string path = box.Text.Trim().Trim('"');
            string problem = null;
            try
            {
                // "Photos" and "E:Photos" are relative, so they are rejected. "E:\Photos" is
                // accepted.
                if (path.Length == 0 || !Path.IsPathFullyQualified(path))
                {
                    problem = "Type the whole path, starting with a drive letter, for example E:\\FileSync\\Photos.";
                }
                else if (!DriveConnected(path))
                {
                    problem = "That drive is not connected to this PC.";
                }
                else
                {
                    // Makes any missing folders in the path. A folder that already exists is left
                    // as it is.
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the checks or from creating the folder end up here, including
                // bad characters and denied access.
                problem = "That folder cannot be used: " + ex.Message;
            }

            if (problem != null)
            {
                note.Text = problem;
                note.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                args.Cancel = true;
            }
        };

        // Cancel, Escape or closing the dialog all return null.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // Reads the same trimmed text the handler checked, and GetFullPath tidies it:
        // "E:\FileSync\.\Photos" becomes "E:\FileSync\Photos".
        return Path.GetFullPath(box.Text.Trim().Trim('"'));
    }

    // Asks for a line of text; the part before the extension is selected
    // so a file name can be typed over directly.
    private async Task<string> AskTextAsync(string title, string label, string initial, string ok)
    {
        var box = new TextBox
        {
            Text = initial,
            Header = label,
            MinWidth = 320,
        };
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = box,
            PrimaryButtonText = ok,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Focus and selection are set once the box is loaded into the dialog.
        box.Loaded += (sender, e) =>
        {
            box.Focus(FocusState.Programmatic);
            int dot = initial.LastIndexOf('.');
            // For "photo.jpg", dot is 5, so "photo" is selected. For ".hidden" (dot 0) or "notes"
            // (no dot, -1), the whole text is selected.
            box.Select(0, dot > 0 ? dot : initial.Length);
        };

        // The trimmed text can be empty. Cancel gives null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }
}
