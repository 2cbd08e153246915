using System.Runtime.InteropServices;
using static Glimp.Native.NativeMethods;

namespace Glimp.Services;

/// <summary>
/// The Clean desktop add-on: hides the desktop icons (the shell's list view) while a capture or a
/// recording reads the screen. Captures and recordings can overlap, so Begin and End nest: the
/// icons go on the first Begin and come back when the last End balances it. Called on the UI thread.
/// </summary>
public static class CleanDesktop
{
    private const int SW_HIDE = 0, SW_SHOWNA = 8;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint childAfter, string className, string? title);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint hwnd, int command);

    private static int _depth;
    /// <summary>The list view Glimp hid, or 0: only it is shown again, never icons the user hid.</summary>
    private static nint _hidden;

    public static void Begin()
    {
        if (_depth++ > 0) return;
        var icons = FindDesktopIcons();
        // Icons switched off by the user (View › Show desktop icons) are already invisible and
        // are left out, so they stay hidden afterwards.
        if (icons != 0 && IsWindowVisible(icons))
        {
            ShowWindow(icons, SW_HIDE);
            _hidden = icons;
        }
    }

    public static void End()
    {
        // An End without a Begin is ignored, so the count never goes below zero.
        if (_depth == 0 || --_depth > 0) return;
        RestoreAll();
    }

    /// <summary>Shows whatever Glimp still hides, however deep the nesting; App calls it on exit.</summary>
    public static void RestoreAll()
    {
        _depth = 0;
        if (_hidden == 0) return;
        // SW_SHOWNA shows without activating, so the desktop does not take the focus. If Explorer
        // restarted meanwhile, the handle is gone and the new icons are visible anyway.
        ShowWindow(_hidden, SW_SHOWNA);
        _hidden = 0;
    }

    /// <summary>The desktop's icon list view: Progman › SHELLDLL_DefView › SysListView32, or 0.</summary>
    private static nint FindDesktopIcons()
    {
        var view = FindWindowEx(FindWindowEx(0, 0, "Progman", null), 0, "SHELLDLL_DefView", null);
        // After a wallpaper slideshow or Task View has run, Explorer keeps the view in one of the
        // top-level WorkerW windows instead.
        for (nint worker = 0; view == 0;)
        {
            worker = FindWindowEx(0, worker, "WorkerW", null);
            if (worker == 0) return 0;
            view = FindWindowEx(worker, 0, "SHELLDLL_DefView", null);
        }
        return FindWindowEx(view, 0, "SysListView32", null);
    }
}
