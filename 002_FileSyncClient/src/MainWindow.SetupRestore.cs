/*
 * Code for the main window that offers to restore an earlier setup, opens the chat window,
 * launches account or website pages in the browser, and lets the user pick a folder that can be
 * written to. OfferSetupRestoreAsync drops saved setups that match the current settings and shows
 * the rest as choices. If one is restored, it applies that setup, marks setup as done, saves, and
 * restarts. OpenChat_Click keeps at most one chat window in the _chatWindow field. PickFolderAsync
 * keeps asking until the chosen folder passes the write check or the user gives up.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.WindowsAppSDK.Runtime;
using FileSyncClient.Services;
using QRCoder;
using Windows.ApplicationModel.Background;
using Windows.Media.Core;
using Windows.Networking.Connectivity;
using Windows.System;
using WinRT.Interop;

namespace FileSyncClient
{
    public sealed partial class MainWindow : Window
    {
        private async Task<bool> OfferSetupRestoreAsync(List<FoundSetup> found, List<string> problems)
        {
            // The current settings go through the same builder as the saved records, so SameSetup
            // compares like with like and hides records that already match this PC.
            string mine = SetupVault.Build(_settings, _settings.UserId).Settings.ToJsonString();
            found = found.Where(f => !SetupVault.SameSetup(f.Record.Settings, mine)).ToList();
            if (found.Count == 0)
            {
                // When nothing is left to offer, a note is shown only if problems were reported
                // and setup is not yet done, and only the first problem is shown.
                if (problems.Count <= 0 || _settings.SetupDone) return false;
                await InfoDialogAsync("An earlier setup was found",
                    problems[0] + "\n\nIt will be offered once your key is here (open DRL-FileSync once your phone has unlocked it, then try again).");
                return false;
            }

            var picker = new RadioButtons { SelectedIndex = 0 };
            foreach (var f in found)
            {
                // RoundtripKind keeps the kind stored in the timestamp, so a UTC string ending in
                // Z is converted to local time; a value that cannot be parsed shows as "earlier".
                string when = DateTime.TryParse(f.Record.Saved, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                    ? t.ToLocalTime().ToString("d MMM yyyy, HH:mm")
                    : "earlier";
                // "copy" maps to duplicate server, "main" to main PC, and any other value to plain
                // PC.
                string role = f.Record.PcRole == "copy" ? "duplicate server" : (f.Record.PcRole == "main" ? "main PC" : "PC");
                // Items are added in the same order as found, so the selected index later picks
                // the matching record.
                picker.Items.Add($"{(f.Record.PcName.Length > 0 ? f.Record.PcName : "A PC")}, {role}, saved {when}\n{f.Folder}");
            }
            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(new TextBlock { Text = "This account has been set up before. Restoring uses the same folders and settings, so nothing has to be chosen again. Your photos and files are not copied or moved by this. Nothing changes unless you say yes.", TextWrapping = TextWrapping.Wrap });
            content.Children.Add(picker);
            var dialog = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Restore your earlier setup?",
                Content = content,
                PrimaryButtonText = "Restore",
                SecondaryButtonText = _settings.SetupDone ? "Keep what I have" : "Set up as new",
                CloseButtonText = "Not now",
                DefaultButton = ContentDialogButton.Primary
            };
            // Both the secondary button and Not now return false here, so nothing is applied or
            // saved unless Restore is pressed.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;

            // SelectedIndex can be -1 when nothing is selected; Math.Max falls back to the first
            // entry then.
            var chosen = found[Math.Max(0, picker.SelectedIndex)];
            // Apply returns the folders from the record that are not on this PC; they are reported
            // only after the restart.
            var missing = SetupVault.Apply(chosen.Record, _settings, chosen.Folder);
            _settings.SetupDone = true;
            // Setup is marked done and the step reset before Save, so the stored settings show a
            // finished setup and not a half-way wizard.
            _settings.SetupStep = 0;
            _settings.Save();
            AppLog.Info("setup", $"Restored the setup saved by {chosen.Record.PcName} ({chosen.Record.Saved}) from {chosen.Folder}");
            await RestartAfterSetupAsync();

            if (missing.Count > 0)
                await InfoDialogAsync("Some folders are not here",
                    "These folders from the earlier setup do not exist on this PC. Change them in Settings, or DRL-FileSync will create them when it needs them:\n\n" + string.Join("\n", missing));
            return true;
        }

        private async void OpenChat_Click(object sender, RoutedEventArgs e)
        {
            // Only one chat window is kept; the Closed handler set below clears the field, so the
            // next click creates a new one.
            if (_chatWindow != null)
            {
                _chatWindow.Activate();
                return;
            }
            // A UserId of zero or less means the account is not known yet, so chat is not opened.
            if (_settings.UserId <= 0)
            {
                var notReady = new ContentDialog
                {
                    RequestedTheme = AppTheme.Dialog,
                    XamlRoot = Content.XamlRoot,
                    Title = "Chat is not ready yet",
                    Content = new TextBlock
                    {
                        Text = "DRL-FileSync is still finding out which account this PC is signed in to. Give it a minute and try again.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    CloseButtonText = "OK"
                };
                await notReady.ShowAsync();
                return;
            }

            RememberChatPeople();
            // If the store cannot be readied, the dialog explains the lock and no window is
            // created.
            if (!_chat.Store.TryReady())
            {
                var locked = new ContentDialog
                {
                    RequestedTheme = AppTheme.Dialog,
                    XamlRoot = Content.XamlRoot,
                    Title = "Chat is locked",
                    Content = "Your chats are stored encrypted and this PC does not have the key yet. It is unlocked when your phone connects (or when your account provides the key).",
                    CloseButtonText = "OK"
                };
                await locked.ShowAsync();
                return;
            }

            // The last argument is a lambda, so the plan is checked each time the chat window
            // asks, not once at creation.
            _chatWindow = new ChatWindow(_chat, CurrentUserId, CurrentName, _encryption, () => _plan.Allows("chat"));
            _chatWindow.Closed += (_, _) => _chatWindow = null;
            _chatWindow.Activate();
        }

        private async void OpenAccountPage(string page)
        {
            // The trailing slash is trimmed so exactly one slash joins base and page; a result
            // that is not a valid http or https address is ignored without a message.
            if (Uri.TryCreate(_settings.ApiBaseUrl.TrimEnd('/') + "/" + page, UriKind.Absolute, out var uri)
                && (uri.Scheme == "https" || uri.Scheme == "http"))
                await Launcher.LaunchUriAsync(uri);
        }

        private async void OpenWebsitePage(string page)
        {
            // Unlike OpenAccountPage, an address that is not valid here is reported to the user.
            if (!Uri.TryCreate("https://sync-portal.example".TrimEnd('/') + "/" + page, UriKind.Absolute, out var uri)
                || (uri.Scheme != "https" && uri.Scheme != "http"))
            {
                ShowLoginError("The DRL-FileSync website address is not valid.");
                return;
            }
            await Launcher.LaunchUriAsync(uri);
        }

        /// <summary>
        /// target maps the picked path to the path that is actually checked for writing; with no
        /// target, the picked folder itself is checked.
        /// </summary>
        private async Task<string?> PickFolderAsync(Func<string, string>? target = null)
        {
            string? picked;
            // The loop ends only by returning a writable folder or null.
            while (true)
            {
                var picker = new Windows.Storage.Pickers.FolderPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
                picker.FileTypeFilter.Add("*");
                // In a desktop app the picker must be tied to this window's handle before it is
                // shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                try
                {
                    var f = await picker.PickSingleFolderAsync();
                    picked = f?.Path;
                }
                catch (COMException ex)
                {
                    AppLog.Warn("setup", "The folder window could not open (" + ex.Message + "); asking for the folder to be typed");
                    picked = await AskForFolderPathAsync();
                }
                // Null means the picker or the typed-path prompt was cancelled.
                if (picked == null) return null;
                string error;
                // CheckWritable returning null means the folder is usable; any exception during
                // the check counts as a refusal with its message.
                try { error = CheckWritable([target?.Invoke(picked) ?? picked]) ?? ""; }
                catch (Exception ex) { error = ex.Message; }
                if (error.Length == 0) return picked;
                var dialog = new ContentDialog
                {
                    RequestedTheme = AppTheme.Dialog,
                    XamlRoot = Content.XamlRoot,
                    Title = "DRL-FileSync cannot use this folder",
                    Content = new TextBlock
                    {
                        Text = $"Windows does not let DRL-FileSync save files in {picked}. Folders such as C:\\ itself or Program Files are protected. Choose a different folder, for example one inside Documents or on another drive, or keep the folder you had.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    PrimaryButtonText = "Choose another folder",
                    CloseButtonText = "Keep current folder",
                    DefaultButton = ContentDialogButton.Primary
                };
                AppLog.Info("setup", "Folder refused (not writable): " + picked + ": " + error);
                // Choose another folder runs the loop again; any other answer returns null, so the
                // caller keeps its current folder.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
            }
        }
    }
}
