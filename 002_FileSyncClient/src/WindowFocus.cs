using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace FileSyncClient;

/// <summary>
/// Puts a window in front of the user: shown again if it was hidden, restored if it was
/// minimised, then activated and made the foreground window.
/// </summary>
public static class WindowFocus
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    public static void BringToFront(Window window)
    {
        // A window hidden to the tray (AppWindow.Hide) is shown again first.
        window.AppWindow.Show();
        if (window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        window.Activate();
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
    }
}
