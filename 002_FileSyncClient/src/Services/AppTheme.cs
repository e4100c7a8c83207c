using Microsoft.UI;
using Microsoft.UI.Xaml;
using Windows.UI;

namespace FileSyncClient.Services;

/// <summary>
/// How the app looks. List/Follow put it back, a picked mode keeps the whole
/// window in step and the dialogs brought up from it.
/// </summary>
public static class AppTheme
{
    /// <summary>
    /// Only these three strings are stored; Normalize turns any other value into Follow.
    /// </summary>
    public const string Follow = "system";   // stored in settings.json
    public const string Light = "light";
    public const string Dark = "dark";

    /// <summary>The copy of the app's icon in the profile, for dialogs' title bars: the directory already exists at startup (the logo is written there), and a missing path is what cost a window title its icon before.</summary>
    public static readonly string IconPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "app.ico");

    /// <summary>
    /// Every mode starts on Windows light, and for a while this app's too — an
    /// existing install keeps the light it was set to.
    /// </summary>
    public static string Mode { get; private set; } = "system";

    /// <summary>
    /// Every window is tracked (dialogs included) so a mode picked while one is
    /// open reaches it — that dialog rebuilds when it closes and comes back.
    /// </summary>
    static readonly List<WeakReference<Window>> _windows = [];

    /// <summary>
    /// Follow maps to Default, so the element takes the theme from its parent or the system.
    /// </summary>
    public static ElementTheme Dialog => Mode switch
    {
        Light => ElementTheme.Light,
        Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,      // follow Windows
    };

    /// <summary>Whatever reads the old light/dark setting — it now comes back as a mode.</summary>
    public static string Normalize(string? mode) =>
        mode is Light or Dark ? mode : Follow;

    /// <summary>The saved mode chooses it; already chosen by the time a window is built.</summary>
    public static void Init(string? mode) => Mode = Normalize(mode);

    /// <summary>A window asks for dark here, so it is asked as soon as it is built.</summary>
    public static void Register(Window window)
    {
        // Weak references mean tracking never keeps a closed window alive.
        lock (_windows) _windows.Add(new WeakReference<Window>(window));
        // A new window takes the current mode straight away, before it is shown.
        Apply(window);
    }

    /// <summary>A mode picked while the window is open, so it is asked now.</summary>
    public static void SetMode(string? mode)
    {
        // Mode is set before the windows are gathered, so a window registered in between picks up
        // the new mode in Register.
        Mode = Normalize(mode);
        List<Window> open = [];
        lock (_windows)
        {
            // Dead references are pruned here. Windows are gathered under the lock, and Apply runs
            // outside it.
            _windows.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _windows) if (w.TryGetTarget(out var window)) open.Add(window);
        }
        foreach (var window in open) Apply(window);
    }

    /// <summary>
    /// Only the title bar's own buttons, and only where the picked mode says so:
    /// every widget's brush is picked to match its own surface, wherever that
    /// light or dark, so laying a dark skin over those would strand dark marks
    /// on dark ones. The praise banner is the one thing given up on with this —
    /// see the comment in MainWindow (the flat one was restyled for naming the
    /// mode).
    /// </summary>
    static void Apply(Window window)
    {
        try
        {
            // Content that is not a FrameworkElement keeps its theme, and only the title bar is
            // changed.
            if (window.Content is FrameworkElement root) root.RequestedTheme = Dialog;
            var titleBar = window.AppWindow.TitleBar;
            // A mode pins its own colours — Windows' own, or the chrome would
            // repaint the buttons with whatever was last pinned. Follow holds
            // none, so it takes one only while this app still keeps it light.
            var icon = Mode switch
            {
                Light => (Color?)Microsoft.UI.Colors.Black,
                Dark => Microsoft.UI.Colors.White,
                _ => null,
            };
            var hover = Mode switch
            {
                Light => (Color?)Color.FromArgb(40, 0, 0, 0),
                Dark => Color.FromArgb(40, 255, 255, 255),
                _ => null,
            };
            // Null under Follow clears any pinned colour, so the system defaults come back.
            titleBar.ButtonForegroundColor = icon;
            titleBar.ButtonHoverForegroundColor = icon;
            titleBar.ButtonPressedForegroundColor = icon;
            // The inactive buttons too: unset, the chrome repaints them with
            // whatever was last pinned, so a light title bar left its own
            // buttons white after one dark window had been about.
            titleBar.ButtonInactiveForegroundColor = icon is { } on
                ? Color.FromArgb(120, on.R, on.G, on.B) : null;
            // An alpha of 40 out of 255 is about a 16% wash of black or white behind a hovered
            // button. The inactive icon above uses 120, about 47%.
            titleBar.ButtonHoverBackgroundColor = hover;
            titleBar.ButtonPressedBackgroundColor = hover;
        }
        // A window nearly closed, or one this did not make: nothing to repaint.
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or NotImplementedException) { }
    }

    /// <summary>The root element's theme, for drawing marks that have to read on the background they are drawn on.</summary>
    public static bool IsDark(FrameworkElement root) => root.ActualTheme == ElementTheme.Dark;
}
