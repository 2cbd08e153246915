using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Glimp.Native;
using static Glimp.Native.NativeMethods;

namespace Glimp.Services;

/// <summary>
/// Display is the trimmed input text as given, not a normalised form.
/// </summary>
public readonly record struct Hotkey(uint Modifiers, uint VirtualKey, string Display)
{
    /// <summary>
    /// Reads a hotkey from its text form, such as "Alt+Shift+G", so capture
    /// shortcuts can live in the settings file instead of one hard-coded pair.
    /// </summary>
    public static bool TryParse(string? text, out Hotkey hotkey)
    {
        hotkey = default;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        uint modifiers = 0;
        Key key = Key.None;

        // Splitting on '+' means '+' itself cannot be a key, and empty parts are dropped:
        // "Ctrl++G" reads as Ctrl+G.
        foreach (string part in text.Split('+', StringSplitOptions.RemoveEmptyEntries
                                                | StringSplitOptions.TrimEntries))
        {
            // Repeating a modifier only sets the same bit again.
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control":
                    modifiers |= MOD_CONTROL;
                    continue;
                case "shift":
                    modifiers |= MOD_SHIFT;
                    continue;
                case "alt":
                    modifiers |= MOD_ALT;
                    continue;
                case "win" or "windows":
                    modifiers |= MOD_WIN;
                    continue;
            }

            // A main key may be a name ("G"), a digit ("1") or a function key.
            if (key != Key.None)
                return false;

            // "0" becomes D0 as well; digits always mean the top row, never the numpad.
            string name = part.Length == 1 && char.IsDigit(part[0])
                ? "D" + part // Key.D1..D9, the row above the letters
                : part;

            if (name.Equals("prtsc", StringComparison.OrdinalIgnoreCase))
                name = "PrintScreen";

            // Pure numbers must not slip in as Key enum members by value.
            if (int.TryParse(name, out _))
                return false;

            // "None" is rejected here, so it cannot pass as a main key.
            if (Enum.TryParse(name, ignoreCase: true, out key) && key != Key.None)
                continue;

            return false;
        }

        // Modifiers alone are rejected. A main key with no modifier is accepted.
        if (key == Key.None)
            return false;

        // Zero means the key has no virtual-key code to register.
        int vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0)
            return false;

        hotkey = new Hotkey(modifiers, (uint)vk, text.Trim());
        return true;
    }
}

/// <summary>
/// Global hotkeys through Win32. A message-only window receives the
/// WM_HOTKEY messages.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    private int _nextId = 1;

    public HotkeyManager()
    {
        var parameters = new HwndSourceParameters("GlimpHotkeys")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0,
            ParentWindow = NativeMethods.HWND_MESSAGE // a window without UI.
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
    }

    public bool Register(Hotkey hotkey, Action action)
    {
        // The id advances even when registration fails, so ids are never reused.
        int id = _nextId++;

        // MOD_NOREPEAT makes holding the keys fire the action once.
        bool ok = RegisterHotKey(_source.Handle, id,
            hotkey.Modifiers | MOD_NOREPEAT, hotkey.VirtualKey);
        if (ok)
            _actions[id] = action;

        return ok;
    }

    public void UnregisterAll()
    {
        // Only ids that registered successfully are in _actions.
        foreach (int id in _actions.Keys)
            UnregisterHotKey(_source.Handle, id);
        _actions.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id passed to RegisterHotKey.
        if (msg == WM_HOTKEY && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            // The action is queued to run after this handler returns, not inside the window
            // procedure.
            Application.Current.Dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal);
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Registrations belong to the window handle, so they are released before the window is
        // destroyed.
        UnregisterAll();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
