using TelriRio.Agent;
using FileSyncClient.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using System.Data;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a fresh pairing QR code and starts its countdown.
    /// The button stays disabled while the code is being fetched.
    /// </summary>
    private async void QrButton_Click(object sender, RoutedEventArgs e)
    {
        QrButton.IsEnabled = false;
        try
        {
            try
            {
                var (code, seconds) = await _api.CreatePairingCodeAsync();
                // The phone gets the API base URL along with the code.
                var payload = JsonSerializer.Serialize(new
                {
                    v = 1,
                    api = _settings.ApiBaseUrl,
                    code,
                });

                // The image - read this before touching the screen.
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
                // This draws 12 pixels per QR module.
                var png = new PngByteQRCode(data).GetGraphic(12);
                var ms = new InMemoryRandomAccessStream();
                await ms.WriteAsync(png.AsBuffer());
                // WriteAsync leaves the stream positioned at its end, so without rewinding
                // SetSourceAsync would find nothing to read.
                ms.Seek(0);
                var qrBitmap = new BitmapImage();
                await qrBitmap.SetSourceAsync(ms);

                QrImage.Source = qrBitmap;
                _phonesWhenQrShown = _pairedPhones.Select(p => p.Id).ToHashSet(); // for "is a NEW phone connecting?"
                QrBox.Visibility = Visibility.Visible;
                _qrExpires = DateTime.UtcNow.AddSeconds(seconds);
                _countdown.Start();
                UpdateCountdown();
            }
            catch (DeviceRemovedException)
            {
                await RefreshAsync();                        // re-pairing mode - a code refresh would loop
            }
            catch (ApiException ex)
            {
                QrCountdown.Text = ex.Message;
            }
        }
        finally
        {
            // This runs on every path, including exceptions not caught above, so the button cannot
            // stay disabled.
            QrButton.IsEnabled = true;
        }
    }

    // Sends what is on the clipboard to the phone: text, a link, a picture or copied files.
    private async Task SendClipboardAsync()
    {
        var clip = new List<BrowserItem>();
        var files = new List<string>();
        try
        {
            var content = Clipboard.GetContent();
            var formats = content.AvailableFormats;
            if (formats.Contains(StandardDataFormats.Text))
            {
                var t = (await content.GetTextAsync())?.Trim();
                if (!string.IsNullOrEmpty(t))
                {
                    var isLink = Uri.TryCreate(t, UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                        && !t.Contains(' ') && !t.Contains('\n');
                    clip.Add(new BrowserItem(isLink ? "link" : "text", t, null, null, null));
                }
            }
            // Files - what has been copied in Explorer
            if (content.Contains(StandardDataFormats.StorageItems))
            {
                foreach (var storageItem in await content.GetStorageItemsAsync())
                {
                    // Folders are skipped, as are files whose path does not exist on disk.
                    if (storageItem is StorageFile storageFile && File.Exists(storageFile.Path))
                        files.Add(storageFile.Path);
                }
            }
            else if (clip.Count == 0 && content.Contains(StandardDataFormats.Bitmap))
            {
                // A picture copied from an application - only when there is nothing else
                // on the clipboard.
                var bitmap = await content.GetBitmapAsync();
                var open = await bitmap.OpenReadAsync();
                clip.Add(BrowserInbox.AddPicture(open.AsStreamForRead(), "Clipboard picture.bmp"));
            }
        }
        catch (Exception ex) { AppLog.Info("tophone", "Clipboard could not be read: " + ex.Message); }

        // If reading the clipboard fails partway, whatever was gathered before the failure is
        // still sent. The hint appears only when nothing was gathered.
        if (clip.Count == 0 && files.Count == 0)
        {
            _tray.ShowHint(
                "The clipboard is empty. Copy some text, a link, a picture or a file, then click the DRL-FileSync icon.");
            return;
        }
        AppLog.Info("tophone", $"Tray click: {files.Count} file(s) and {clip.Count} other item(s) from the clipboard");

        // The clipboard is read before the send window opens.
        _progressNow = true;
        // The flag is set only for the duration of this call.
        OpenSendToPhone(files, clip);
        _progressNow = false;
    }
}
