/*
 * Collects the top-level windows a user could pick, walking them through EnumWindows and keeping
 * each one that is visible, not minimized, not cloaked by DWM, not click-through, not a Progman or
 * WorkerW desktop window, and at least 8 by 8 pixels. Each kept window is recorded with its
 * handle, bounds and title. The two StringBuilders are shared by every callback, so each is
 * cleared before it is filled.
 */
using System.Runtime.InteropServices;
using System.Text;
using Glimp.Native;

namespace Glimp.Capture;

public static class WindowFinder
{
    public static List<WindowInfo> GetVisibleWindows()
    {
        var result = new List<WindowInfo>();
        var className = new StringBuilder(256);
        var title = new StringBuilder(512);

        NativeMethods.EnumWindows((hwnd, _) =>
        {
            try
            {
                if (!NativeMethods.IsWindowVisible(hwnd) || NativeMethods.IsIconic(hwnd))
                    return true;

                // A return of 0 means the DWM read succeeded, so a window is skipped only when the
                // read works and reports it cloaked.
                if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                    return true;

                var exStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GwlExStyle).ToInt64();
                // Click-through windows are skipped.
                if ((exStyle & NativeMethods.WS_EX_TRANSPARENT) != 0)
                    return true;

                className.Clear();
                _ = NativeMethods.GetClassName(hwnd, className, className.Capacity);
                if (className.ToString() is "Progman" or "WorkerW")
                    return true;

                if (!TryGetBounds(hwnd, out var bounds) || bounds.Width < 8 || bounds.Height < 8)
                    return true;

                title.Clear();
                _ = NativeMethods.GetWindowText(hwnd, title, title.Capacity);

                result.Add(new WindowInfo(hwnd, bounds, title.ToString()));
            }
            catch
            {
                // Window enumeration must not take down the capture overlay.
            }
            // Returning true keeps EnumWindows going, so one failing or skipped window never stops
            // the scan.
            return true;
        }, IntPtr.Zero);

        return result;
    }

    private static bool TryGetBounds(IntPtr hwnd, out System.Drawing.Rectangle bounds)
    {
        // The DWM frame bounds are tried first; GetWindowRect runs only when that call fails, and
        // false comes back only if both fail.
        if (NativeMethods.DwmGetWindowAttribute(
                hwnd,
                NativeMethods.DwmwaExtendedFrameBounds,
                out NativeMethods.RECT rect,
                Marshal.SizeOf<NativeMethods.RECT>()) != 0 && !NativeMethods.GetWindowRect(hwnd, out rect))
        {
            bounds = default;
            return false;
        }

        // FromLTRB turns edges into a size: Left 100 and Right 900 give a Width of 800.
        bounds = System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        return true;
    }
}
