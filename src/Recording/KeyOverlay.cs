using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text;
using Glimp.Services;
using static Glimp.Native.NativeMethods;

namespace Glimp.Recording;

/// <summary>
/// The Clicks &amp; keys add-on: low-level hooks note each click and each shortcut while a
/// recording runs, and the recorder thread draws the recent ones into every frame. Only keys
/// pressed with Ctrl, Alt or Win are noted, so what the user types never reaches a recording.
/// </summary>
public sealed class KeyOverlay
{
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207, WM_XBUTTONDOWN = 0x020B;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const int VK_LSHIFT = 0xA0, VK_RMENU = 0xA5;   // VK_LSHIFT to VK_RMENU: the six sided modifiers
    private const int LLKHF_EXTENDED = 0x01;

    /// <summary>A click's ring fades out over 600 ms, about 18 frames at 30 fps.</summary>
    private const long ClickMs = 600;
    /// <summary>A shortcut stays up for 1.5 s, long enough to read "Ctrl + Shift + S" once.</summary>
    private const long ShortcutMs = 1500;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int lParam, StringBuilder name, int capacity);

    /// <summary>The running overlay, null when stopped. Read by the recorder thread for every frame.</summary>
    public static KeyOverlay? Current { get; private set; }

    // Held in fields so the GC cannot collect the delegates while Windows still calls them.
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyProc;
    private nint _mouseHook;
    private nint _keyHook;

    /// <summary>The hooks write on the UI thread and DrawInto reads on the recorder thread.</summary>
    private readonly object _gate = new();
    private readonly List<(Point At, long Ms)> _clicks = [];
    private string? _shortcut;
    private long _shortcutMs;

    private KeyOverlay()
    {
        _mouseProc = OnMouse;
        _keyProc = OnKey;
    }

    /// <summary>
    /// Installs the hooks on the calling thread, which must pump messages (the UI thread does):
    /// Windows calls low-level hooks through the installing thread's message loop.
    /// </summary>
    public static void Start()
    {
        if (Current != null) return;
        var overlay = new KeyOverlay();
        // Low-level hooks are not injected anywhere, but Windows still wants a module: Glimp's own.
        var module = GetModuleHandle(null);
        overlay._mouseHook = SetWindowsHookEx(WH_MOUSE_LL, overlay._mouseProc, module, 0);
        overlay._keyHook = SetWindowsHookEx(WH_KEYBOARD_LL, overlay._keyProc, module, 0);
        if (overlay._mouseHook == 0 || overlay._keyHook == 0)
        {
            // The recording itself still works, just without the overlay.
            var error = new Win32Exception();
            overlay.Unhook();
            Log.Error("Could not hook the mouse and keyboard for Clicks & keys", error);
            App.Tray?.Notify("Clicks and keys are not shown",
                "Windows did not let Glimp watch the mouse and keyboard: " + error.Message, warning: true);
            return;
        }
        Current = overlay;
    }

    public static void Stop()
    {
        var overlay = Current;
        if (overlay == null) return;
        Current = null;
        overlay.Unhook();
    }

    private void Unhook()
    {
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        if (_keyHook != 0) UnhookWindowsHookEx(_keyHook);
        _mouseHook = _keyHook = 0;
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (int)wParam is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN or WM_XBUTTONDOWN)
        {
            // MSLLHOOKSTRUCT starts with the point, in physical pixels as Glimp is per-monitor DPI aware.
            var at = new Point(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4));
            long now = Environment.TickCount64;
            lock (_gate)
            {
                _clicks.RemoveAll(c => now - c.Ms >= ClickMs);
                _clicks.Add((at, now));
            }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN)
        {
            // KBDLLHOOKSTRUCT: virtual key, scan code, flags, each 4 bytes.
            var text = Shortcut(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4), Marshal.ReadInt32(lParam, 8));
            if (text != null)
            {
                lock (_gate)
                {
                    _shortcut = text;
                    _shortcutMs = Environment.TickCount64;
                }
            }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>"Ctrl + Shift + S" for a key pressed while Ctrl, Alt or Win is held; null for anything typed.</summary>
    private static string? Shortcut(int vk, int scanCode, int flags)
    {
        // A modifier going down on its own is not a shortcut yet.
        if (vk is VK_SHIFT or VK_CONTROL or VK_MENU or VK_LWIN or VK_RWIN or >= VK_LSHIFT and <= VK_RMENU)
            return null;

        bool ctrl = IsKeyDown(VK_CONTROL), alt = IsKeyDown(VK_MENU);
        bool win = IsKeyDown(VK_LWIN) || IsKeyDown(VK_RWIN), shift = IsKeyDown(VK_SHIFT);
        // AltGr arrives as Ctrl + right Alt, and what it makes (@ or € on many layouts) is typing.
        if (ctrl && IsKeyDown(VK_RMENU)) return null;
        if (!ctrl && !alt && !win) return null;

        // The name as the keyboard layout has it ("Z" on a German keyboard where US has "Y"). The
        // extended bit tells the arrows from the number pad's.
        var name = new StringBuilder(32);
        int lParam = (scanCode << 16) | ((flags & LLKHF_EXTENDED) != 0 ? 1 << 24 : 0);
        string key = GetKeyNameText(lParam, name, name.Capacity) > 0
            ? name.ToString()
            : ((System.Windows.Forms.Keys)vk).ToString();

        // Windows' own order: "Win + Shift + S", "Ctrl + Alt + Delete".
        var parts = new List<string>(5);
        if (win) parts.Add("Win");
        if (ctrl) parts.Add("Ctrl");
        if (alt) parts.Add("Alt");
        if (shift) parts.Add("Shift");
        parts.Add(key);
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Draws the recent clicks inside <paramref name="region"/> and the latest shortcut into a
    /// frame of 32-bit rows, top-down, that shows that region scaled to
    /// <paramref name="width"/> × <paramref name="height"/>. Called by the recorder thread.
    /// </summary>
    public void DrawInto(byte[] bgra, Rectangle region, int width, int height, bool showClicks)
    {
        long now;
        (Point At, long Ms)[] clicks;
        string? shortcut;
        lock (_gate)
        {
            // Read under the lock, so no click the hook notes meanwhile is younger than now: a
            // negative age would give an alpha over 255, which Color.FromArgb refuses.
            now = Environment.TickCount64;
            clicks = showClicks ? _clicks.Where(c => now - c.Ms < ClickMs && region.Contains(c.At)).ToArray() : [];
            shortcut = now - _shortcutMs < ShortcutMs ? _shortcut : null;
        }
        // Most frames have nothing to show, and then no bitmap is made at all.
        if (clicks.Length == 0 && shortcut == null) return;

        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            // Rgb rather than Argb: the fourth byte is not alpha (GDI leaves it undefined), and on an
            // Argb bitmap a half-transparent brush would replace a pixel whose fourth byte is 0
            // instead of blending with it.
            using var bitmap = new Bitmap(width, height, width * 4, PixelFormat.Format32bppRgb, pin.AddrOfPinnedObject());
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One size for rings and text, from the frame's height: 1080 px tall gives 30 px and 720
            // gives 20, never under 12 or over 32.
            float unit = Math.Clamp(height / 36f, 12, 32);

            foreach (var (at, ms) in clicks)
            {
                // 0 at the click, 1 when gone: the ring grows from 0.4 to 1.2 units as it fades.
                float t = (now - ms) / (float)ClickMs;
                float x = (at.X - region.X) * (float)width / region.Width;
                float y = (at.Y - region.Y) * (float)height / region.Height;
                float r = unit * (0.4f + 0.8f * t);
                using var pen = new Pen(Color.FromArgb((int)(255 * (1 - t)), 255, 176, 0), Math.Max(2, unit / 8));
                g.DrawEllipse(pen, x - r, y - r, 2 * r, 2 * r);
            }

            if (shortcut != null)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using var font = new Font("Segoe UI", unit, FontStyle.Bold, GraphicsUnit.Pixel);
                using var box = new SolidBrush(Color.FromArgb(210, 24, 24, 24));
                var size = g.MeasureString(shortcut, font);
                float pad = unit / 2;
                // Centred, one unit above the bottom edge.
                var rect = new RectangleF((width - size.Width) / 2 - pad, height - unit - size.Height - pad,
                    size.Width + 2 * pad, size.Height + pad);
                g.FillRoundedRectangle(box, rect, new SizeF(pad, pad));
                g.DrawString(shortcut, font, Brushes.White, rect.X + pad, rect.Y + pad / 2);
            }
        }
        finally
        {
            pin.Free();
        }
    }
}
