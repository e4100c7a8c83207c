using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using FileSyncClient.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    /// <summary>One entry in a drive listing.</summary>
    public record DriveItem(string Name, bool IsDir, string Detail)
    {
        public string Glyph => IsDir ? "\uE8B7" : "\uE8A5";   // folder / document
    }

    /// <summary>One deleted file waiting in the rubbish bin.</summary>
    public record BinItem(string Id, string Name, bool IsDir, string Detail)
    {
        public string Glyph => IsDir ? "\uE8B7" : "\uE8A5";   // folder / document
    }

    /// <summary>
    /// Releases what the app holds and flushes the databases when the
    /// window closes.
    /// </summary>
    private async void Window_Closed(object? sender, WindowEventArgs e)
    {
        // Runs the teardown only once. The flag is set before the first await, so a second Closed
        // event that arrives while this one awaits skips the teardown.
        if (!_departing)
        {
            _departing = true;
            // "Keep me signed in" unticked: leaving the app signs out.
            if (!_settings.KeepSignedIn && _settings.IsLoggedIn)
            {
                _settings.ClearLogin();
                Services.WatchdogControl.Apply(false);
            }

            // The timer is disposed before the index flush below.
            _libraryTimer?.Dispose();
            Services.LoadMeter.Current?.Dispose();

            // The library index is flushed on exit; a failure is only logged.
            try { _library?.Flush(); }
            catch (Exception ex) { Services.AppLog.Warn("library", $"Could not save the library index on exit: {ex.Message}"); }

            StopRemoteAccess();
            StopWatchers();
            // Only a hotspot this app started is stopped; one the user
            // started themselves stays on.
            await _hotspot.StopIfOursAsync();
            // Failures from the server and the scanners are logged and swallowed, so one failing
            // stop never keeps the databases from being sealed.
            try { await _server.StopAsync(); }
            catch (Exception ex) { Services.AppLog.Warn("server", $"Stopping the server: {ex.Message}"); }
            try { _faceScanner?.Dispose(); }
            catch (Exception ex) { Services.AppLog.Warn("faces", $"Stopping the face scan: {ex.Message}"); }
            try { _ocrScanner?.Dispose(); }
            catch (Exception ex) { Services.AppLog.Warn("ocr", $"Stopping the text reader: {ex.Message}"); }

            // Sealing comes last, after the server and both scanners have stopped.
            SealDatabases();   // checkpoint every database and release it
        }
    }
}
