/*
 * Runs a consent check after sign-in and two dialogs that reorganise sync folders.
 * EnsureConsentAsync asks the server whether the notices are accepted and shows a dialog only when
 * they are not. It reports the answer back to the server and, on a decline, clears the stored
 * login and returns to the login view. The merge and split handlers both turn the clicked control
 * into a folder kind and path and confirm the choice in a ContentDialog. They then pass the move
 * to RunFolderOperationAsync as a store callback, with a second callback that refreshes the folder
 * lists.
 */
using FileSyncClient.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FileSyncClient;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the session may go on. The layout wait polls up to 50 times at 100 ms,
    /// about five seconds, then continues either way.
    /// </summary>
    private async Task<bool> EnsureConsentAsync()
    {
        // Wait until the window content is laid out, so the dialog has a place to show.
        for (var i = 0; i < 50 && Content?.XamlRoot == null; i++)
            await Task.Delay(100);
        try
        {
            var got = await _api.ConsentAsync(new { action = "status" });
            // Only a JSON true counts as accepted, so a missing property, a false value or the
            // string "true" all lead to the dialog.
            if (got.TryGetProperty("accepted", out var acc) && acc.ValueKind == System.Text.Json.JsonValueKind.True)
                return true;

            // Trimming the trailing slash keeps a base URL that ends in "/" from producing a
            // double slash when a page path is appended.
            var origin = _settings.ApiBaseUrl.TrimEnd('/');
            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(new TextBlock
            {
                Text = "To use WELVALIO-FileSync please read and accept our Terms of Service and "
                     + "Privacy Policy. Your answer is saved with your account. If you do not "
                     + "accept, you are signed out.",
                TextWrapping = TextWrapping.Wrap,
            });
            content.Children.Add(new HyperlinkButton
                { Content = "Read the Terms of Service", NavigateUri = new Uri(origin + "/terms.php") });
            content.Children.Add(new HyperlinkButton
                { Content = "Read the Privacy Policy", NavigateUri = new Uri(origin + "/privacy.php") });

            var dlg = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Before you continue",
                Content = content,
                PrimaryButtonText = "I accept",
                CloseButtonText = "I do not accept (sign out)",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Any result other than Primary, including dismissing the dialog, is treated as a
            // decline.
            var accepted = await dlg.ShowAsync() == ContentDialogResult.Primary;
            // The answer is sent to the server before it is acted on, so a decline is recorded
            // before the sign-out.
            await _api.ConsentAsync(new { action = "answer", accepted });
            if (accepted) return true;

            // They declined the current notices: sign them out.
            AppLog.Warn("login", "The Privacy Policy and Terms of Service were declined; signing out");
            // Stored credentials are cleared before the login view is shown, so the declined
            // session is not reused.
            _settings.ClearLogin();
            ShowLogin();
            ShowLoginError("You need to accept the Privacy Policy and Terms of Service to use "
                         + "WELVALIO-FileSync. You have been signed out.");
            return false;
        }
        catch (DeviceRemovedException)
        {
            // This exception signs the user out quietly, without the error text that a decline
            // shows.
            _settings.ClearLogin();
            ShowLogin();
            return false;
        }
        catch (ApiException ex)
        {
            AppLog.Warn("login", "Could not ask about the Privacy Policy and Terms: " + ex.Message);
            return true; // a network hiccup here must not lock them out
        }
    }

    private async void FolderMerge_Click(object sender, RoutedEventArgs e)
    {
        // A kind of "backup" selects the backup folder list, and any other kind selects the photo
        // folders.
        var (kind, path) = ParseKey(sender);
        var isBackup = kind == "backup";
        // The source folder is removed with a case-insensitive match, so "C:\Photos" and
        // "c:\photos" count as the same folder.
        var others = (isBackup ? _settings.BackupFolders : _settings.AllPhotoFolders.ToList())
            .Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase)).ToList();
        if (others.Count == 0)
        {
            ShowSetupMessage("There is no other folder to merge into. Add one first.");
            return;
        }
        var combo = new ComboBox { ItemsSource = others, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = $"Move everything in {path} into:", TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(combo);
        stack.Children.Add(new TextBlock
        {
            Text = "That folder is then taken out of your list. Photos keep their owner folders.",
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
        });
        var dlg = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = isBackup ? "Merge backup folders" : "Merge photo folders",
            Content = stack,
            PrimaryButtonText = "Merge",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Cancel is the default button. Leaving the dialog any way other than Merge, or without a
        // string selection, makes no change.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary || combo.SelectedItem is not string dest) return;
        await RunFolderOperationAsync($"Merging {path} into {dest}…",
            (store, progress) => store.MergeInto(path, dest, progress),
            () => UpdateFolderListsAfterMove(dest));
    }

    /// <summary>Split the chosen people's photos out of a folder into a new folder.</summary>
    private async void FolderSplit_Click(object sender, RoutedEventArgs e)
    {
        var (kind, path) = ParseKey(sender);
        var isBackup = kind == "backup";
        // Counting people runs on the thread pool, so the UI stays responsive. Each entry pairs an
        // owner, possibly null, with its photo count.
        var counts = await Task.Run(() => PhotoStore.PeopleIn(path));
        if (counts.Count == 0)
        {
            ShowSetupMessage("There are no photos in this folder to split.");
            return;
        }
        var boxes = counts.Select(o => new CheckBox
        {
            Content = $"{o.Owner ?? "Photos not filed under a person"}  ({o.Count})",
            Tag = o.Owner ?? "",
        }).ToList();
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = "Choose whose photos to move into a new folder:",
            TextWrapping = TextWrapping.Wrap,
        });
        foreach (var b in boxes) stack.Children.Add(b);
        var dlg = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = "Split by person",
            Content = stack,
            PrimaryButtonText = "Choose the new folder…",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        var chosen = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        if (chosen.Count == 0)
        {
            ShowSetupMessage("Tick at least one person to split off.");
            return;
        }
        // "" is turned back into null so that ownerSet.Contains matches unfiled photos. For
        // example, ticking the unfiled box and owner "A" gives the set {null, "A"}.
        var ownerSet = chosen.Select(o => o == "" ? null : o).ToHashSet();
        var dest = await PickCheckedFolderAsync(isBackup ? FolderKind.Backup : FolderKind.Extra);
        // A null result means the picker was cancelled, and a false CheckNewFolder result also
        // stops the operation before anything moves.
        if (dest == null || !CheckNewFolder(dest)) return;
        await RunFolderOperationAsync($"Moving {chosen.Count} person(s)' photos to {dest}…",
            (store, progress) => store.MoveFromPath(path, dest, ownerSet.Contains, progress),
            () => UpdateFolderListsAfterMove(dest, isBackup));
    }
}
