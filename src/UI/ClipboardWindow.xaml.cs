/*
 * Shows clipboard history in a popup near the cursor, with only one popup at a time: Toggle opens
 * it and remembers the foreground window as the paste target, or closes the popup that is already
 * open. The window subscribes to ClipboardHistory.Changed and rebuilds ClipRow view models from
 * the live items on every change or search edit. Pinned items come first, and the selection is
 * kept by item reference. Keyboard, mouse and context-menu handlers all lead into PasteRow,
 * RemoveRow, EditRow and TogglePin. The paths that paste, copy or edit close the popup first
 * through CloseQuietly, which guards against closing twice.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Glimp.Editor;
using Glimp.Native;
using Glimp.Services;

namespace Glimp.UI;

/// <summary>
/// One row in the clipboard history list.
/// <para>
/// This is not the thing that gets stored or written to disk – that is
/// <see cref="ClipItem"/>. It resolves every value the row displays into a plain string
/// or visibility, holds the numbered-list number and the <see cref="Thumbnail"/>.
/// </para>
/// </summary>
public sealed class ClipRow
{
    public ClipRow(ClipItem item, int number)
    {
        Item = item;
        // Only rows 1 to 9 show a number, matching the Ctrl+1 to Ctrl+9 paste keys; row 10 onward
        // shows an empty string.
        Number = number <= 9 ? number.ToString(CultureInfo.InvariantCulture) : string.Empty;

        switch (item.Kind)
        {
            case ClipKind.Text:
                // After trimming, each run of whitespace, newlines included, becomes one space, so
                // "  a\n\n b " previews as "a b"; the result is then cut to 300 characters.
                Preview = Regex.Replace((item.Text ?? string.Empty).Trim(), @"\s+", " ");
                if (Preview.Length > 300) Preview = Preview[..300];
                break;
            case ClipKind.Files:
                var files = item.Files ?? [];
                // Trailing backslashes are trimmed so a folder path such as C:\Docs\ shows "Docs"
                // instead of an empty name.
                Preview = string.Join(", ", files.Select(f => Path.GetFileName(f.TrimEnd('\\'))));
                // A single file shows its folder as meta; any other count shows the number, for
                // example "3 files", or "0 files" for an empty list.
                Meta = files.Count == 1
                    ? Path.GetDirectoryName(files[0]) ?? string.Empty
                    : $"{files.Count} files";
                break;
            case ClipKind.Image:
                // Refresh calls EnsureThumbnail before building the row, so the item's thumbnail
                // is expected to be filled by then.
                Thumbnail = item.Thumbnail;
                Meta = $"Image  {item.ImageWidth} × {item.ImageHeight}";
                break;
        }
    }

    public ClipItem Item { get; }
    public string Number { get; }
    public string Preview { get; } = string.Empty;
    public string Meta { get; } = string.Empty;
    public BitmapSource? Thumbnail { get; }

    /// <summary>
    /// Recomputed against the clock on each read and truncated: 90 seconds gives "1m", and 25 hours
    /// gives "1d".
    /// </summary>
    public string Age
    {
        get
        {
            var span = DateTime.Now - Item.CreatedAt;
            if (span.TotalMinutes < 1) return "now";
            if (span.TotalHours < 1) return $"{(int)span.TotalMinutes}m";
            if (span.TotalDays < 1) return $"{(int)span.TotalHours}h";
            return $"{(int)span.TotalDays}d";
        }
    }

    /// <summary>
    /// The pin and the age are opposite visibilities, so a pinned row shows its pin instead of its
    /// age.
    /// </summary>
    public Visibility PinVisibility => Item.Pinned ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AgeVisibility => Item.Pinned ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TextVisibility => Item.Kind == ClipKind.Image ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ImageVisibility => Item.Kind == ClipKind.Image ? Visibility.Visible : Visibility.Collapsed;

    public Visibility MetaVisibility => string.IsNullOrEmpty(Meta) ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>
/// The clipboard history popup. One at a time; opening it again closes it.
/// </summary>
public partial class ClipboardWindow : Window
{
    /// <summary>
    /// Calling Toggle while a popup is open only closes it, so the same hotkey both opens and
    /// closes the window.
    /// </summary>
    public static void Toggle(bool pasteIntoActiveWindow)
    {
        if (_current is not null)
        {
            _current.CloseQuietly();
            return;
        }

        // The foreground window is read before the popup is shown, because showing it changes the
        // foreground. A zero target means items are only put on the clipboard, not pasted.
        var target = pasteIntoActiveWindow ? NativeMethods.GetForegroundWindow() : nint.Zero;
        _current = new ClipboardWindow(target);
        _current.Show();
        WindowHelper.ForceActivate(_current);     // The hotkey did not give us focus.
        _current.SearchBox.Focus();
    }

    /// <summary>
    /// Static so Toggle can find the open popup; Closed clears it only if it still points at the
    /// window being closed.
    /// </summary>
    static ClipboardWindow? _current;
    readonly nint _pasteTarget;
    /// <summary>
    /// Set once closing starts, so Deactivated firing during Close, or a second request, does not
    /// call Close again.
    /// </summary>
    bool _closing;

    ClipboardWindow(nint pasteTarget)
    {
        InitializeComponent();
        _pasteTarget = pasteTarget;

        // Placement waits for SourceInitialized, when the window handle exists and can be made a
        // tool window and moved.
        SourceInitialized += (_, _) =>
        {
            WindowHelper.MakeToolWindow(this);
            PlaceAtCursor();
        };
        Deactivated += (_, _) =>
        {
            // Losing focus closes the popup, except while its own context menu is open, since
            // opening that menu deactivates the window.
            if (!_closing && !(List.ContextMenu?.IsOpen ?? false)) CloseQuietly();
        };
        Closed += (_, _) =>
        {
            // Removing the handler from the static event stops Refresh from running against a
            // closed window and lets the window be released.
            ClipboardHistory.Changed -= Refresh;
            if (ReferenceEquals(_current, this)) _current = null;
        };

        ClipboardHistory.Changed += Refresh;
        PreviewKeyDown += OnPreviewKeyDown;

        Refresh();
    }

    /// <summary>
    /// Centers the window horizontally on the cursor and keeps it inside the working area
    /// of the screen the cursor is on. The size is converted to physical pixels for that screen.
    /// </summary>
    void PlaceAtCursor()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        var screen = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
        var scale = WindowHelper.GetScaleAt(cursor);
        // Width and Height are in device-independent units, so they are scaled to pixels: a
        // 400-unit width at scale 1.5 becomes 600 pixels.
        var width = (int)Math.Round(Width * scale);
        var height = (int)Math.Round(Height * scale);

        // The window is centered on the cursor horizontally and its top is placed 40 pixels above
        // the cursor, then clamped into the working area. Math.Max keeps the range valid when the
        // window is larger than the screen. For example, cursor X 100, width 600 and a screen from
        // 0 to 1920 give clamp(-200, 0, 1320) = 0.
        var x = Math.Clamp(cursor.X - width / 2, screen.Left, Math.Max(screen.Left, screen.Right - width));
        var y = Math.Clamp(cursor.Y - 40, screen.Top, Math.Max(screen.Top, screen.Bottom - height));
        WindowHelper.Place(this, new Rectangle(x, y, width, height), true);
    }

    void CloseQuietly()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    // -------------------------------------------------------------------------

    /// <summary>
    /// Rebuilds the list from the live history, applying the search box.
    /// </summary>
    void Refresh()
    {
        // The query is trimmed before matching, but the placeholder checks the raw text, so a
        // search of only spaces hides the placeholder yet matches every item.
        var query = SearchBox.Text.Trim();
        Placeholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;

        // The selection is remembered by its item rather than its row, because every ClipRow is
        // rebuilt below.
        var selected = (List.SelectedItem as ClipRow)?.Item;

        var rows = new List<ClipRow>();
        foreach (var item in ClipboardHistory.Items.Where(i => i.Pinned).Concat(ClipboardHistory.Items.Where(i => !i.Pinned)))
        {
            if (query.Length > 0 && !Matches(item, query)) continue;
            ClipboardHistory.EnsureThumbnail(item);
            // Numbers count only rows that passed the filter, so Ctrl+1 pastes the first visible
            // row, not the first item in history.
            rows.Add(new ClipRow(item, rows.Count + 1));
        }

        List.ItemsSource = rows;

        var index = selected is null ? -1 : rows.FindIndex(r => ReferenceEquals(r.Item, selected));
        // If the previously selected item is gone, FindIndex gives -1 and the first row is
        // selected instead.
        if (rows.Count > 0) List.SelectedIndex = Math.Max(0, index);

        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = query.Length > 0 ? "No matches" : "Nothing copied yet";
    }

    static bool Matches(ClipItem item, string query) => item.Kind switch
    {
        ClipKind.Text => item.Text?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false,
        ClipKind.Files => item.Files?.Any(f => f.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? false,
        ClipKind.Image => "image".Contains(query, StringComparison.OrdinalIgnoreCase)
                          || "screenshot".Contains(query, StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

    ClipRow? SelectedRow => List.SelectedItem as ClipRow;

    void PasteRow(ClipRow? row)
    {
        if (row is null) return;

        // Close before pasting so the popup cannot steal the paste.
        var target = _pasteTarget;
        CloseQuietly();

        // A zero target, from Toggle(false), only places the item on the clipboard without pasting
        // it anywhere.
        if (target == nint.Zero) ClipboardHistory.PutOnClipboard(row.Item);
        else ClipboardHistory.Paste(row.Item, target);
    }

    void RemoveRow(ClipRow? row)
    {
        if (row is null) return;
        // The old index is clamped to the list's count after removal, so the selection stays near
        // the removed row.
        var index = List.SelectedIndex;
        ClipboardHistory.Remove(row.Item);

        if (List.Items.Count > 0) List.SelectedIndex = Math.Clamp(index, 0, List.Items.Count - 1);
    }

    void EditRow(ClipRow? row)
    {
        // Only image rows can be edited. The image is loaded before the popup closes, and if the
        // load returns null the popup closes without opening an editor.
        if (row?.Item.Kind != ClipKind.Image) return;
        var image = ClipboardHistory.LoadImage(row.Item);
        CloseQuietly();
        if (image is not null) EditorWindow.Open(image);
    }

    // -------------------------------------------------------------------------

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        switch (e.Key)
        {
            case Key.Escape:
                CloseQuietly();
                break;

            case Key.Up:
            case Key.Down:
            {
                if (List.Items.Count == 0) break;
                var next = List.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                // Clamping stops the selection at the first and last rows instead of wrapping
                // around.
                List.SelectedIndex = Math.Clamp(next, 0, List.Items.Count - 1);
                List.ScrollIntoView(List.SelectedItem);
                break;
            }

            case Key.E when control:
                EditRow(SelectedRow);
                break;
            case Key.S when control:
                if (SelectedRow is { } row) TogglePin(row);
                break;
            case >= Key.D1 and <= Key.D9 when control:
                // The key offset gives a zero-based index, so Ctrl+3 pastes rows[2], which is the
                // row numbered 3.
                PasteNumber((int)e.Key - (int)Key.D1);
                break;
            case >= Key.NumPad1 and <= Key.NumPad9 when control:
                PasteNumber((int)e.Key - (int)Key.NumPad1);
                break;

            case Key.Enter:
                PasteRow(SelectedRow);
                break;

            // Plain Delete edits the search while there is one; once the search is
            // empty it removes the selected item. Ctrl+Delete always removes it.
            case Key.Delete when control || SearchBox.Text.Length == 0:
                RemoveRow(SelectedRow);
                break;

            default:
                // Keys not handled here return before e.Handled is set, so they still reach the
                // search box.
                return;
        }

        e.Handled = true;
    }

    void PasteNumber(int index)
    {
        // Numbers beyond the visible rows, such as Ctrl+5 with three rows, do nothing.
        if (List.ItemsSource is List<ClipRow> rows && index >= 0 && index < rows.Count)
            PasteRow(rows[index]);
    }

    /// <summary>
    /// Pastes the row the left mouse button was released on.
    /// </summary>
    void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;

        // ContainerFromElement walks up from the clicked element to its ListBoxItem, so a release
        // on empty list space finds no row and is ignored.
        var container = ItemsControl.ContainerFromElement(List, source) as ListBoxItem;
        if (container?.DataContext is not ClipRow row) return;

        e.Handled = true;
        PasteRow(row);
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e) => ClipboardHistory.Clear();

    private void MenuPaste_Click(object sender, RoutedEventArgs e) => PasteRow(SelectedRow);

    private void MenuCopy_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is not { } row) return;
        CloseQuietly();
        ClipboardHistory.PutOnClipboard(row.Item);
    }

    void TogglePin(ClipRow? row)
    {
        if (row is null) return;
        // A false result from SetPinned is shown as the snippet limit in the footer; the row
        // itself does not change.
        if (!ClipboardHistory.SetPinned(row.Item, !row.Item.Pinned))
            FooterText.Text = "You have 50 snippets. Remove one first.";
    }

    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var row = SelectedRow;
        MenuPin.Header = row?.Item.Pinned == true
            ? "Remove from snippets"
            : "Keep as snippet";
        // With no selected row, the pin entry is disabled.
        MenuPin.IsEnabled = row is not null;
    }

    private void MenuPin_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row) TogglePin(row);
    }

    private void MenuEdit_Click(object sender, RoutedEventArgs e) => EditRow(SelectedRow);

    private void MenuRemove_Click(object sender, RoutedEventArgs e) => RemoveRow(SelectedRow);
}
