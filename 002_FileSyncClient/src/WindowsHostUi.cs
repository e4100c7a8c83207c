using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FileSyncClient.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TelriRio.Agent;

namespace FileSyncClient;

/// <summary>
/// The remote desktop on this PC's screen: one "may they see this screen?" question at a time on
/// the UI thread, and a banner in the corner for as long as someone is watching.
/// </summary>
public sealed class WindowsHostUi : IHostUi
{
    private readonly DispatcherQueue _ui;
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly Dictionary<object, Window> _banners = new();

    public WindowsHostUi(DispatcherQueue ui)
    {
        _ui = ui;
    }

    public bool BannerVisible
    {
        get { lock (_banners) return _banners.Count > 0; }
    }

    public async Task<bool> AskAsync(string who, CancellationToken ct)
    {
        // Outside the try, so a cancelled wait never releases a slot it did not take.
        await _one.WaitAsync(ct);
        try
        {
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Window? window = null;
            // The window must be built on the UI thread; closing it in any way other than Allow
            // answers no.
            if (!_ui.TryEnqueue(() =>
                {
                    try
                    {
                        window = Toast(who + " wants to see and use this screen.",
                            ("Allow", () => answer.TrySetResult(true)),
                            ("Decline", () => answer.TrySetResult(false)));
                        window.Closed += (_, _) => answer.TrySetResult(false);
                    }
                    catch (Exception)
                    {
                        answer.TrySetResult(false);
                    }
                }))
            {
                // If the UI queue refuses the work, the viewer is declined without asking.
                return false;
            }

            // Cancellation (the session's ask timeout) declines and takes the window away.
            using (ct.Register(() =>
                   {
                       answer.TrySetResult(false);
                       _ui.TryEnqueue(() => { try { window?.Close(); } catch (Exception) { } });
                   }))
            {
                return await answer.Task;
            }
        }
        finally
        {
            _one.Release();
        }
    }

    public void ShowBanner(object owner, string who)
    {
        _ui.TryEnqueue(() =>
        {
            var banner = Toast(who + " is viewing this screen.");
            lock (_banners) _banners[owner] = banner;
        });
    }

    public void HideBanner(object owner)
    {
        _ui.TryEnqueue(() =>
        {
            Window? banner;
            lock (_banners) _banners.Remove(owner, out banner);
            try { banner?.Close(); } catch (Exception) { }
        });
    }

    /// <summary>A small window in the corner with a line of text and, when given, buttons that
    /// each answer and close it.</summary>
    private static Window Toast(string text, params (string Label, Action Click)[] buttons)
    {
        var window = new Window { Title = "WELVALIO-FileSync" };
        var root = new Grid { Padding = new Thickness(20), RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, click) in buttons)
        {
            var button = new Button { Content = label };
            button.Click += (_, _) => { click(); window.Close(); };
            row.Children.Add(button);
        }
        Grid.SetRow(row, 1);
        root.Children.Add(row);
        window.Content = root;
        ToastChrome.Show(window, root, 380, buttons.Length > 0 ? 140 : 80);
        return window;
    }
}
