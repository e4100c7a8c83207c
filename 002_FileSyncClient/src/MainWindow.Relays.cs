/*
 * Provides the relay consent switch, the same-drive warning and the network details dialog for the
 * main window. Each is a ContentDialog shown at the window's XamlRoot with the dialog theme. The
 * toggle handler saves UseRelays to _settings only after the user agrees to turn relays on. It
 * shares the _loadingSettings flag so that it ignores changes made while settings load and the
 * reset it makes itself. ConfirmSameDriveAsync turns the pressed button into a DriveChoice for its
 * caller. WifiButton_Click refreshes _wifiDetails and _wifiSlow before it reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FileSyncClient.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace FileSyncClient;

public sealed partial class MainWindow
{
    /// <summary>
    /// Result of the same-drive warning: Primary maps to ChooseAgain, Secondary to UseAnyway, and
    /// Close or any other result to Cancel.
    /// </summary>
    private enum DriveChoice
    {
        UseAnyway,
        ChooseAgain,
        Cancel
    }

    private enum FolderKind
    {
        Main,
        Extra,
        Backup,
        Space
    }

    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    /// <summary>Asks before relays are turned on; turning them off needs no question.</summary>
    private async void UseRelaysToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Changes made while settings are being put into the controls must not be saved back or
        // open the consent dialog.
        if (_loadingSettings) return;

        if (UseRelaysToggle.IsOn)
        {
            var dialog = new ContentDialog
            {
                RequestedTheme = AppTheme.Dialog,
                XamlRoot = Content.XamlRoot,
                Title = "Use relays?",
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Volunteer computers running WELVALIO-FileSync Relay will be told when somebody wants this PC, and pass that on at once. A relay learns that something wants this PC, and this PC's internet address for a few minutes. It never sees a file, photo or message, and you can turn this off any time."
                },
                PrimaryButtonText = "Turn on",
                CloseButtonText = "Not now",
                DefaultButton = ContentDialogButton.Close
            };
            // Anything but Turn on counts as a refusal, including the default Close button or a
            // dismissed dialog.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                // Raising the flag around the reset makes the Toggled event this assignment fires
                // return at once, so no second dialog opens and nothing is saved.
                _loadingSettings = true;
                UseRelaysToggle.IsOn = false;
                _loadingSettings = false;
                return;
            }
        }

        // Reached when turning relays off, or after consent; the new state is saved straight away.
        _settings.UseRelays = UseRelaysToggle.IsOn;
        _settings.Save();
    }

    /// <summary>Warns that the chosen folder shares a drive with the folders in <paramref name="clashes"/>.</summary>
    private async Task<DriveChoice> ConfirmSameDriveAsync(List<(string, string)> clashes, string path)
    {
        var warn = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 166, 35));
        // Uses the first item of each pair, and Distinct lists a repeated value once; clashes
        // (Main, a) and (Main, b) give just "Main".
        string others = string.Join(", ", clashes.Select(c => c.Item1).Distinct());

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = $"This folder is on drive {DriveOf(path)}, the same drive as {others}.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = warn
        });
        panel.Children.Add(new TextBlock
        {
            Text = "If this drive fails, you may lose the photos in both places at once. For real protection, pick a folder on a different drive.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = warn,
            FontWeight = FontWeights.SemiBold
        });

        // Primary is the default button, so pressing Enter picks another folder instead of
        // accepting the risk.
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = new TextBlock { Text = "Warning: same drive", Foreground = warn },
            Content = panel,
            PrimaryButtonText = "Choose another folder",
            SecondaryButtonText = "Use this drive anyway",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        return await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => DriveChoice.ChooseAgain,
            ContentDialogResult.Secondary => DriveChoice.UseAnyway,
            _ => DriveChoice.Cancel
        };
    }

    /// <summary>Shows the current network details, in the warning colour when the network is slow.</summary>
    private async void WifiButton_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing first makes the dialog show the current network state, not values from an
        // earlier check.
        RefreshWifi();

        var warn = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 166, 35));
        var details = new TextBlock { Text = _wifiDetails, TextWrapping = TextWrapping.Wrap };
        if (_wifiSlow) details.Foreground = warn;

        // When the network is slow the title is a coloured TextBlock, otherwise a plain string;
        // the cast to object gives both branches of the conditional one type.
        var dialog = new ContentDialog
        {
            RequestedTheme = AppTheme.Dialog,
            XamlRoot = Content.XamlRoot,
            Title = _wifiSlow
                ? new TextBlock { Text = "Slow network", Foreground = warn }
                : (object)"Network",
            Content = details,
            CloseButtonText = "OK"
        };
        await dialog.ShowAsync();
    }
}
