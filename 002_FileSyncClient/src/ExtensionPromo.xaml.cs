using FileSyncClient.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;

namespace FileSyncClient;

/// <summary>
/// The invitation to install the browser extension: while it is wanted, a ring grows
/// behind the button and fades.
/// </summary>
public sealed partial class ExtensionPromo : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// The question of whether it should be on screen at all.
    /// Null means everywhere.
    /// </summary>
    public Func<bool>? Where { get; set; }

    // Looks once a second whether it is still wanted, and hides or shows itself to match.
    private readonly DispatcherTimer _look = new() { Interval = TimeSpan.FromSeconds(1) };

    private readonly Storyboard _pulse = new();
    /// <summary>
    /// Tracks whether the pulse is running, since Update calls StartPulse every second and calling
    /// Begin again would restart the ring from its smallest size.
    /// </summary>
    private bool _animating;

    public ExtensionPromo()
    {
        InitializeComponent();

        // The ring grows out from the button and fades as it grows.
        _pulse.Children.Add(new DoubleAnimation
        {
            From               = 1,
            To                 = 1.22,
            Duration           = TimeSpan.FromSeconds(1.6),
            RepeatBehavior     = RepeatBehavior.Forever,
        });
        _pulse.Children.Add(new DoubleAnimation
        {
            From               = 1,
            To                 = 1.5,
            Duration           = TimeSpan.FromSeconds(1.6),
            RepeatBehavior     = RepeatBehavior.Forever,
        });
        _pulse.Children.Add(new DoubleAnimation
        {
            From               = 0.55,
            To                 = 0,
            Duration           = TimeSpan.FromSeconds(1.6),
            RepeatBehavior     = RepeatBehavior.Forever,
        });
        // The targets follow the order the animations were added: 0 is ScaleX, 1 is ScaleY and 2
        // is the ring's Opacity.
        Storyboard.SetTarget(_pulse.Children[0], RingScale);
        Storyboard.SetTargetProperty(_pulse.Children[0], "ScaleX");
        Storyboard.SetTarget(_pulse.Children[1], RingScale);
        Storyboard.SetTargetProperty(_pulse.Children[1], "ScaleY");
        Storyboard.SetTarget(_pulse.Children[2], Ring);
        Storyboard.SetTargetProperty(_pulse.Children[2], "Opacity");

        _look.Tick   += (_, _) => Update();
        // Update runs at once, so the control is shown or hidden on load rather than after the
        // first tick.
        Loaded       += (_, _) => { BrowserInbox.ShowPromoAgainOnce(); Update(); _look.Start(); };
        // Stops the timer and the ring while off screen; loading again starts both.
        Unloaded     += (_, _) => { _look.Stop(); StopPulse(); };
    }

    private void Update()
    {
        // Both must hold; with no Where set, only PromoWanted decides.
        var wanted = BrowserInbox.PromoWanted && (Where?.Invoke() ?? true);
        Visibility = wanted ? Visibility.Visible : Visibility.Collapsed;
        if (wanted) StartPulse(); else StopPulse();
    }

    private void StartPulse()
    {
        if (_animating) return;
        _animating = true;
        _pulse.Begin();
    }

    private void StopPulse()
    {
        if (!_animating) return;
        _animating = false;
        _pulse.Stop();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        BrowserInbox.HidePromo();
        // Updates right away, so the control hides on the click rather than up to a second later.
        Update();
    }

    private void PromoButton_Click(object sender, RoutedEventArgs e) => OpenStore();

    /// <summary>
    /// Opens the extension's store page in the default browser.
    /// </summary>
    private static void OpenStore()
    {
        // When no browser can be started, the click does nothing instead of throwing.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://chromewebstore.google.com/detail/EXTENSION_ID") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                      or InvalidOperationException) { }
    }
}
