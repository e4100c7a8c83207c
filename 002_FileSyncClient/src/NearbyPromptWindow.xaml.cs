/*
 * Builds a small window that describes a nearby transfer request and exposes the user's choice
 * through Answer, where the first result set wins. The Accept, Decline and Block buttons call
 * Finish, which sets the result and then closes the window through Cancel. Closing the window any
 * other way sets Decline. A half-second timer redraws the remaining-time bar and text until the
 * window closes. Cancel is public so the caller can close the window from outside, and _closed
 * keeps it from stopping the timer or closing twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FileSyncClient.Services;
using FileSyncClient.Services.Nearby;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace FileSyncClient;

/// <summary>Asks whether to take the files a nearby device wants to send, with a countdown.</summary>
public sealed partial class NearbyPromptWindow : Window
{
    private const int Width = 420;
    private const int Height = 330;

    private readonly DispatcherQueueTimer _tick;
    private bool _closed;
    private readonly TaskCompletionSource<NearbyDecision> _answer = new();
    /// <summary>
    /// Fixed when the object is built, so the countdown starts at construction, not when the window
    /// first appears.
    /// </summary>
    private readonly DateTime _end = DateTime.UtcNow + NearbyProtocol.PromptTimeout;

    public Task<NearbyDecision> Answer => _answer.Task;

    internal NearbyPromptWindow(NearbyRequest request)
    {
        InitializeComponent();
        AppTheme.Register(this);
        Title = "WELVALIO-FileSync";

        try
        {
            if (File.Exists(AppTheme.IconPath))
                AppIcon.Source = new BitmapImage(new Uri(AppTheme.IconPath));
        }
        catch (Exception)
        {
            // The icon is decoration only.
        }

        // One file gets singular wording; three files give "... wants to send you 3 files".
        WhoText.Text = request.SenderName + " wants to send you "
            + (request.Files.Count == 1 ? "a file" : request.Files.Count + " files");
        WhatText.Text = FormatBytes(request.TotalBytes);
        IdText.Text = "Device ID " + request.Fingerprint;

        // Lists at most four files and adds a summary line for the rest; seven files show four
        // names and "and 3 more".
        foreach (var file in request.Files.Take(4))
        {
            FilesPanel.Children.Add(new TextBlock
            {
                Text = $"{(file.Risky ? "⚠ " : "•  ")}{file.Name}   ({FormatBytes(file.Size)})",
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            });
        }
        if (request.Files.Count > 4)
            FilesPanel.Children.Add(new TextBlock { Text = $"and {request.Files.Count - 4} more", Opacity = 0.7 });

        WarnText.Visibility = request.HasRisky ? Visibility.Visible : Visibility.Collapsed;

        // Each listed line adds 22 to the height, and the risk warning adds 40; seven files with a
        // risky one give 5 lines, so 330 + 110 + 40 = 480.
        int lines = Math.Min(4, request.Files.Count) + (request.Files.Count > 4 ? 1 : 0);
        ToastChrome.Show(this, Root, Width, Height + lines * 22 + (request.HasRisky ? 40 : 0), 16);

        _tick = DispatcherQueue.CreateTimer();
        _tick.Interval = TimeSpan.FromMilliseconds(500);
        _tick.Tick += (_, _) => UpdateTime();
        _tick.Start();
        UpdateTime();

        // Any close stops the timer and answers Decline unless a button already set a result,
        // since TrySetResult ignores later results.
        Closed += (_, _) =>
        {
            _closed = true;
            _tick.Stop();
            _answer.TrySetResult(NearbyDecision.Decline);
        };
    }

    private void UpdateTime()
    {
        TimeSpan left = _end - DateTime.UtcNow;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // The fraction of the timeout still left, from 1 down to 0; the clamp above keeps it from
        // going negative.
        Left.Value = left.TotalMilliseconds / NearbyProtocol.PromptTimeout.TotalMilliseconds;
        // 95 seconds left shows "1:35".
        LeftText.Text = $"Declines by itself in {(int)left.TotalMinutes}:{left.Seconds:00}";
    }

    private static string FormatBytes(long b)
    {
        // Units step by 1024, so 1536 bytes shows "1.5 KB"; the 1024L keeps the gigabyte threshold
        // from overflowing int.
        if (b < 1024) return b + " B";
        if (b < 1024 * 1024) return $"{b / 1024.0:0.#} KB";
        if (b < 1024L * 1024 * 1024) return $"{b / (1024.0 * 1024):0.#} MB";
        return $"{b / (1024.0 * 1024 * 1024):0.##} GB";
    }

    private void Finish(NearbyDecision decision)
    {
        // The result is set before closing so that the Closed handler's Decline cannot take its
        // place.
        _answer.TrySetResult(decision);
        Cancel();
    }

    public void Cancel()
    {
        if (_closed) return;
        _closed = true;
        _tick.Stop();
        try
        {
            Close();
        }
        catch (Exception)
        {
            // Already gone.
        }
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // A checked box makes acceptance AcceptAlways; an unchecked or null box gives Accept.
        Finish(AlwaysBox.IsChecked == true ? NearbyDecision.AcceptAlways : NearbyDecision.Accept);
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        Finish(NearbyDecision.Decline);
    }

    private void Block_Click(object sender, RoutedEventArgs e)
    {
        Finish(NearbyDecision.Block);
    }
}
