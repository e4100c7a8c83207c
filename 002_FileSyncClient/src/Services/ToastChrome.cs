using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace FileSyncClient.Services;

/// <summary>
/// What a notification window has to do to look like one: placement, size, the
/// frame, and the corner radius.
/// </summary>
internal static class ToastChrome
{
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;

    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Places the window in the bottom-right corner above the taskbar, keeps it on top
    /// and out of the task switcher, removes the border via DWMWA_BORDER_COLOR and
    /// disables rounded corners (the root grid is rounded instead). <paramref name="width"/>,
    /// <paramref name="height"/> and <paramref name="margin"/> are logical pixels at
    /// 100 percent and are scaled by the monitor DPI.
    /// </summary>
    public static void Show(Window window, FrameworkElement root, int width, int height, int margin = 16)
    {
        var presenter = OverlappedPresenter.CreateForContextMenu();
        // If always-on-top cannot be set, the window is still shown without it.
        try { presenter.IsAlwaysOnTop = true; } catch { }
        window.AppWindow.SetPresenter(presenter);
        window.AppWindow.IsShownInSwitchers = false;

        nint hwnd = WindowNative.GetWindowHandle(window);
        // At least 1.0, so at 96 DPI, or when the call returns 0, sizes stay as given; 144 DPI
        // gives 1.5.
        double dpi = Math.Max(1.0, GetDpiForWindow(hwnd) / 96.0);

        if (root is Grid themed)
            themed.CornerRadius = new CornerRadius(8 / dpi);

        // At 1.5 a 360×100 window with margin 16 becomes 540×150 with a 24 pixel gap.
        int W = (int)(width * dpi), H = (int)(height * dpi), M = (int)(margin * dpi);
        // Work area excludes the Windows taskbar, so our window stops above it.
        var wa = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // X and Y of the work area are added, so a monitor left of or above the primary still gets
        // the window in its own corner.
        window.AppWindow.MoveAndResize(new RectInt32(wa.X + wa.Width - W - M, wa.Y + wa.Height - H - M, W, H));

        Frame(hwnd);
        window.AppWindow.Show(activateWindow: false);
        Frame(hwnd);   // after show so DWM honors it
    }

    private static void Frame(nint hwnd)
    {
        int noRound = 2;              // DWMWCP_DONOTROUND
        int transparent = unchecked((int)0xFFFFFFFE); // DWMWA_COLOR_NONE: no border
        try
        {
            // Return codes are ignored, and the catch covers a missing export; either way the
            // window keeps its default frame.
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref noRound, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref transparent, sizeof(int));
        }
        catch { }
    }
}
