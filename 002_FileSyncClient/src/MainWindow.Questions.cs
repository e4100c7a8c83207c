/*
 * Puts the window's setup questions to the person as WinUI ContentDialogs: which incoming items
 * open automatically, whether to keep a PC role the server already records, whether to add a
 * right-click send menu, a password for a profile or a Google connection, and a required new
 * password. Each method builds its controls in code, attaches the dialog to the window's XamlRoot,
 * awaits ShowAsync, and then either writes the answers into _settings or returns them to the
 * caller. Most failures are logged through AppLog or swallowed instead of thrown, though the
 * password prompts let exceptions pass.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using FileSyncClient.Services;

namespace FileSyncClient;

public sealed partial class MainWindow
{
    /// <summary>
    /// The three boxes start unchecked and are read whatever ShowAsync returns, so any way the
    /// dialog closes writes all three flags. Save is not called here, so these values only change
    /// the in-memory settings.
    /// </summary>
    private async Task MaybeOfferOpenAutomaticallyAsync()
    {
        // Off by default, so nothing opens without a person choosing it.
        try
        {
            var photos = new CheckBox { Content = "Photos" };
            var videos = new CheckBox { Content = "Videos" };
            var links = new CheckBox { Content = "Links" };
            var dialog = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Open what your phone sends?",
                Content = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Left unchecked, a pop-up asks first every time. "
                                 + "Checked, it opens by itself the moment it arrives - no "
                                 + "pop-up to answer. You can change this any time in Settings.",
                        },
                        photos, videos, links,
                    },
                },
                PrimaryButtonText = "Save",
                DefaultButton = ContentDialogButton.Primary,
            };
            await dialog.ShowAsync();
            // IsChecked is a nullable bool, so comparing with true turns both unchecked and
            // indeterminate into false.
            _settings.OpenPhotosAutomatically = photos.IsChecked == true;
            _settings.OpenVideosAutomatically = videos.IsChecked == true;
            _settings.OpenLinksAutomatically = links.IsChecked == true;
        }
        catch (Exception ex)
        {
            // If ShowAsync throws, for example because another ContentDialog is already open, the
            // assignments above never run and the three flags keep their earlier values.
            FileSyncClient.Services.AppLog.Info("setup", "Open-automatically question not shown: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the server for this PC's status and offers to keep the role only in two cases: "copy"
    /// with a main object, or "main" with a non-empty copies array. Any other reply, including a
    /// missing role, which reads as "none", returns without asking. A DeviceRemovedException or
    /// ApiException ends the method quietly, while any other exception propagates.
    /// </summary>
    private async Task AskOrAdoptRoleAsync()
    {
        // If this PC is already linked on the account, say so and offer to keep it.
        try
        {
            var who = await _api.ReplicaAsync(new { action = "status" });
            // A reply without a role property falls to "none", which then takes the plain return
            // below.
            string serverRole = who.TryGetProperty("role", out var rr) ? rr.GetString()! : "none";
            long copyMainId = 0; string copyMainName = "";
            string title, offer, keepLabel;
            if (serverRole == "copy" && who.TryGetProperty("main", out var m)
                && m.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Already the duplicate of a main PC - say which, so the question does
                // not sound like a first-run question, and a loss of the role never
                // happens without the person seeing what they are about to lose.
                copyMainId = m.GetProperty("id").GetInt64();
                // A null name falls back to a generic label, so the dialog text never shows an
                // empty PC name.
                copyMainName = m.GetProperty("name").GetString() ?? "your main PC";
                title = "Welcome back";
                offer = $"Your account already uses this PC as a duplicate server of {copyMainName}. "
                      + $"It keeps a copy of {copyMainName}'s library.";
                keepLabel = "Keep it as a duplicate";
            }
            else if (serverRole == "main" && who.TryGetProperty("copies", out var cs)
                     && cs.ValueKind == System.Text.Json.JsonValueKind.Array && cs.GetArrayLength() > 0)
            {
                // Example: copies [{"name":"Office"},{"name":"Den"}] give "Office, Den", and a
                // copy whose name is null shows as "PC".
                var names = string.Join(", ", cs.EnumerateArray()
                    .Select(c => c.GetProperty("name").GetString() ?? "PC"));
                title = "Welcome back";
                offer = $"Your account already uses this PC as a main PC: your phones back up here, "
                      + $"and {names} keeps a duplicate.";
                keepLabel = "Keep it as a main PC";
            }
            else
            {
                return;
            }
            var dialog = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = title,
                Content = new TextBlock
                {
                    Text = offer + "\n\nYou can also choose again.",
                    TextWrapping = TextWrapping.Wrap,
                },
                PrimaryButtonText = keepLabel,
                CloseButtonText = "Choose again",
                DefaultButton = ContentDialogButton.Primary,
            };
            // "Choose again" and any other non-primary close return here with _settings untouched,
            // so nothing about the server's role is stored.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                FileSyncClient.Services.AppLog.Info("login",
                    "The linked role was not kept; asking main PC or duplicate");
                return;
            }
            // For a main PC, copyMainId stays 0 and copyMainName stays "", which clears any
            // earlier copy link. PcRoleUserId records which signed-in user this role was kept for.
            _settings.PcRole = serverRole == "copy" ? "copy" : "main";
            _settings.CopyOfId = copyMainId;
            _settings.CopyOfName = copyMainName;
            _settings.PcRoleUserId = _settings.UserId;
            _settings.Save();
            FileSyncClient.Services.AppLog.Info("login",
                $"This PC is already linked on the account as {_settings.PcRole}; kept");
        }
        catch (FileSyncClient.Services.DeviceRemovedException) { return; }
        catch (FileSyncClient.Services.ApiException) { }
    }

    /// <summary>
    /// Callers can reach this again while the dialog is still awaited. The _askingOthersMenu flag
    /// stops a second dialog from opening, and SendToOthersMenuAsked stops the question from
    /// returning once it has been answered.
    /// </summary>
    private async Task AskOthersMenuOnceAsync()
    {
        // Asked once, the first time this PC signs in - about the right-click menu rather
        // than a pairing, because sending to another account is the higher-stakes thing:
        // an account that is logged into a PC can be offered up as a target from anyone in
        // range, and its owner picks up an Accept prompt. So it has to be their wish.
        if (_askingOthersMenu || _settings.SendToOthersMenuAsked) return;
        // Only once someone uses this PC, and only on the main window - a pop-up asked
        // while there are no windows has nowhere to attach.
        if (Content?.XamlRoot is null || !_settings.IsLoggedIn) return;
        // The flag is set before the first await and cleared in finally, so a thrown dialog still
        // lets a later call try again.
        _askingOthersMenu = true;
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Send to Others in the right-click menu?",
                Content = "Send files to other people's phones and PCs on the same Wi-Fi, "
                    + "straight from the right-click menu of any file. They always choose "
                    + "whether to accept.",
                PrimaryButtonText = "Show it",
                CloseButtonText = "Not now",
            };
            dialog.DefaultButton = ContentDialogButton.Primary;
            var result = await dialog.ShowAsync();
            // The question is marked as asked whatever the answer, so "Not now" also ends it for
            // good. It stays unmarked only if ShowAsync throws.
            _settings.SendToOthersMenuAsked = true;
            _settings.ShowSendToOthersMenu = result == ContentDialogResult.Primary;
            _settings.Save();
            // The shell menu is updated right away from the saved choice. When ProcessPath is
            // null, an empty string is passed.
            Services.ShellMenu.ApplyOthers(
                _settings.ShowSendToOthersMenu, System.Environment.ProcessPath ?? "");
            // Keeps the settings page toggle in step with the choice just made.
            OthersMenuToggle.IsOn = _settings.ShowSendToOthersMenu;
        }
        catch (Exception ex)
        {
            FileSyncClient.Services.AppLog.Info("nearby",
                "The question about the right-click menu could not be shown: " + ex.Message);
        }
        finally
        {
            _askingOthersMenu = false;
        }
    }

    /// <summary>
    /// Returns null only for Cancel. Pressing Connect with an empty box returns "", so the caller
    /// can tell a cancel apart from an empty password.
    /// </summary>
    private async Task<string?> AskPasswordAsync(string message)
    {
        var box = new PasswordBox { Header = "Password", PasswordRevealMode = PasswordRevealMode.Peek };
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = "Connect Google",
            Content = new StackPanel
            {
                Spacing = 12,
                Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, box },
            },
            PrimaryButtonText = "Connect",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Password : null;
    }

    /// <summary>
    /// Returns the typed password with the checkbox state, or null if cancelled. An empty password
    /// is returned as "", not as null.
    /// </summary>
    private async Task<(string password, bool keep)?> AskPasswordAsync(string title, string text, bool keep)
    {
        var password = new PasswordBox { PlaceholderText = "Password", MinWidth = 300 };
        // The box starts checked when the caller passes keep, or when no stored profile has Keep
        // set. All() on an empty profile list is true, so with no profiles at all it also starts
        // checked.
        var box = new CheckBox
        {
            Content = "Keep me signed in",
            IsChecked = keep || FileSyncClient.Services.ProfileStore.All().All(p => !p.Keep),
        };
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 },
                    password,
                    box,
                    new TextBlock { Text = "On: WELVALIO-FileSync opens straight into this profile next "
                        + "time, without asking. Leave it off on a shared PC.",
                        TextWrapping = TextWrapping.Wrap, Opacity = 0.7, FontSize = 12 },
                },
            },
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? (password.Password, box.IsChecked == true) : null;
    }

    private async Task PromptForNewPasswordAsync()
    {
        var first = new PasswordBox { Header = "New password", PasswordRevealMode = PasswordRevealMode.Peek };
        var again = new PasswordBox { Header = "Confirm password", PasswordRevealMode = PasswordRevealMode.Peek };
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        };
        var body = new StackPanel
        {
            Spacing = 12,
            MinWidth = 320,
            Children =
            {
                new TextBlock
                {
                    Text = "You signed up with Google, so this account has no password yet. "
                         + "Choose one now. You will need it on your phone and for actions "
                         + "that ask for it.",
                    TextWrapping = TextWrapping.Wrap,
                },
                first, again, error,
            },
        };
        // Set only inside the click handler, after the server has accepted the password. The loop
        // below reads it.
        var saved = false;
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = "Set a password",
            Content = body,
            PrimaryButtonText = "Set password",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Setting e.Cancel keeps the dialog open so the error text can be shown. Example: a
        // 7-character password fails the length check, and the server is never called.
        dialog.PrimaryButtonClick += async (d, e) =>
        {
            if (first.Password.Length < 8)
            {
                e.Cancel = true;
                error.Text = "Password must be at least 8 characters.";
                error.Visibility = Visibility.Visible;
                return;
            }
            if (first.Password != again.Password)
            {
                e.Cancel = true;
                error.Text = "The two passwords do not match.";
                error.Visibility = Visibility.Visible;
                return;
            }
            // The deferral makes the dialog wait for the server call before it decides whether to
            // close. Completing it in finally means the dialog is released on both success and
            // failure.
            var deferral = e.GetDeferral();
            try
            {
                await _api.SetPasswordAsync(first.Password);
                saved = true;
            }
            catch (ApiException ex)
            {
                // A rejected password keeps the dialog open and shows the server's message, so
                // saved stays false.
                e.Cancel = true;
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
            finally
            {
                deferral.Complete();
            }
        };
        // Closing the dialog without a saved password must not leave the app signed into
        // an account with no password - show it again.
        while (!saved)
        {
            // Any close without a successful save, such as pressing Escape, just shows the same
            // dialog again, with the boxes and error text as they were left.
            await dialog.ShowAsync();
        }
    }
}
