/*
 * Puts an icon in the Windows notification area through Shell_NotifyIcon and routes its mouse and
 * balloon events to the actions given to the constructor. The constructor saves the executable's
 * icon to a file, creates a message-only window, and adds the icon with WM_CALLBACK as its
 * callback message, so the shell reports icon events to OnMessage through that window. Every shell
 * call builds its data with Data, which fixes the window and id, so each modify or delete reaches
 * the same icon. After Dispose removes the icon and destroys the window, ShowHint and SetText do
 * nothing.
 */
using System.Runtime.InteropServices;

namespace FileSyncClient.Services;

/// <summary>
/// The notification-area icon: a click runs the click action, the right-click menu opens the
/// window, sends to the phone or quits, and hints show as balloons whose click runs their action.
/// Its hidden window is made on the thread that builds it (the UI thread), so every action runs
/// there.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// WM_CALLBACK is the first id in the app-private range that starts at WM_APP, so it cannot
    /// clash with system messages the window also receives.
    /// </summary>
    const int WM_APP = 0x8000, WM_CALLBACK = WM_APP + 1;
    const int WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205, NIN_BALLOONUSERCLICK = 0x0405;
    const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 0x10;
    const int NIIF_INFO = 1;
    const uint TPM_RETURNCMD = 0x0100, TPM_RIGHTBUTTON = 0x0002, MF_STRING = 0, MF_SEPARATOR = 0x0800;
    /// <summary>
    /// Menu item ids; TrackPopupMenu returns the chosen one, or 0 when the menu is dismissed, which
    /// matches none of them.
    /// </summary>
    const int CmdOpen = 1, CmdSend = 2, CmdQuit = 3;

    readonly Action _open, _quit, _sendToPhone, _click;
    readonly WndProc _proc;   // kept alive: Windows calls it for as long as the window exists
    readonly System.Drawing.Icon _icon;
    readonly nint _hwnd;
    /// <summary>
    /// Each ShowHint replaces this, with null too, so a balloon click runs only the action given
    /// with the latest hint.
    /// </summary>
    Action? _hintClick;
    /// <summary>
    /// Set by Dispose so that later shell calls are skipped and a second Dispose does nothing.
    /// </summary>
    bool _disposed;

    /// <summary>The app's icon as a file, for window title bars.</summary>
    public string IconPath => AppTheme.IconPath;

    public TrayIcon(Action open, Action quit, Action sendToPhone, Action click)
    {
        _open = open; _quit = quit; _sendToPhone = sendToPhone; _click = click;
        // The program's own icon, also written to the profile for the windows' title bars.
        _icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        // The folder is created first because File.Create needs it; the icon file is overwritten
        // on each start.
        Directory.CreateDirectory(Path.GetDirectoryName(IconPath)!);
        using (var file = File.Create(IconPath)) _icon.Save(file);

        _proc = OnMessage;
        var cls = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandle(null),
            lpszClassName = "FileSync.TrayIcon",
        };
        RegisterClassEx(ref cls);
        // HWND_MESSAGE (-3): a message-only window, never shown.
        _hwnd = CreateWindowEx(0, cls.lpszClassName, "", 0, 0, 0, 0, 0, -3, 0, cls.hInstance, 0);

        // NIF_MESSAGE makes the shell send WM_CALLBACK to _hwnd with the mouse event in lParam;
        // NIF_TIP makes szTip the hover text.
        var data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        data.szTip = "WELVALIO-FileSync";
        Shell_NotifyIcon(NIM_ADD, ref data);
    }

    /// <summary>Shows a balloon; a click on it runs <paramref name="onClick"/>.</summary>
    public void ShowHint(string text, Action? onClick = null)
    {
        if (_disposed) return;
        _hintClick = onClick;
        var data = Data(NIF_INFO);
        // The balloon holds at most 255 characters.
        data.szInfo = text.Length > 255 ? text[..254] + "…" : text;
        data.szInfoTitle = "WELVALIO-FileSync";
        data.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    /// <summary>The tooltip over the icon.</summary>
    public void SetText(string text)
    {
        if (_disposed) return;
        var data = Data(NIF_TIP);
        // The tooltip holds at most 127 characters.
        data.szTip = text.Length > 127 ? text[..126] + "…" : text;
        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Deleting needs only the window and id to find the icon, so no flags are set.
        var data = Data(0);
        Shell_NotifyIcon(NIM_DELETE, ref data);
        // The icon is removed before its window is destroyed, while the shell can still match it
        // by that window.
        DestroyWindow(_hwnd);
        _icon.Dispose();
    }

    /// <summary>
    /// uFlags tells the shell which of the other fields to read; the strings start empty so each
    /// fixed-size buffer always gets a value when marshalled.
    /// </summary>
    NOTIFYICONDATA Data(int flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = WM_CALLBACK,
        hIcon = _icon.Handle,
        szTip = "", szInfo = "", szInfoTitle = "",
    };

    nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam)
    {
        if (msg == WM_CALLBACK)
        {
            // Only the low 16 bits of lParam are compared, so a value of 0x0202 there is a
            // left-button release.
            switch ((int)lParam & 0xFFFF)
            {
                case WM_LBUTTONUP: _click(); break;
                case WM_RBUTTONUP: ShowMenu(); break;
                case NIN_BALLOONUSERCLICK: _hintClick?.Invoke(); break;
            }
            // Callback messages end here and are not passed on to DefWindowProc.
            return 0;
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    void ShowMenu()
    {
        // The menu is built anew for each right-click and destroyed afterwards, so nothing is kept
        // between openings.
        var menu = CreatePopupMenu();
        AppendMenu(menu, MF_STRING, CmdOpen, "Open WELVALIO-FileSync");
        AppendMenu(menu, MF_STRING, CmdSend, "Send to phone…");
        AppendMenu(menu, MF_SEPARATOR, 0, null);
        AppendMenu(menu, MF_STRING, CmdQuit, "Quit");
        GetCursorPos(out var at);
        // Without this the menu does not close when the user clicks elsewhere.
        SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD makes the call return the chosen item's id instead of posting a command
        // message, so the choice is handled right here once the menu closes.
        var cmd = TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, at.X, at.Y, 0, _hwnd, 0);
        // The menu is freed before the chosen action runs, so a long action such as quitting does
        // not keep it alive.
        DestroyMenu(menu);
        if (cmd == CmdOpen) _open();
        else if (cmd == CmdSend) _sendToPhone();
        else if (cmd == CmdQuit) _quit();
    }

    delegate nint WndProc(nint hwnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// Sequential Unicode layout so the fields and strings marshal in the order and width the
    /// wide-character API reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEX
    {
        public int cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID, uFlags, uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// ByValTStr with SizeConst lays out fixed character arrays of 128, 256 and 64 inside the
        /// struct, and cbSize is computed from that same layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    struct POINT { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassEx(ref WNDCLASSEX cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateWindowEx(int exStyle, string cls, string name, int style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint DefWindowProc(nint hwnd, int msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);
    [DllImport("user32.dll")] static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);
}
