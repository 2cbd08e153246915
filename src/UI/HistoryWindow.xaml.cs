using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Glimp.Editor;
using Glimp.Native;
using Glimp.Services;

namespace Glimp.UI;

/// <summary>
/// One row in the capture history list. The stored record is <see cref="HistoryEntry"/>; this
/// turns it into the strings the row shows and loads its thumbnail only when the row is first
/// drawn, so a history of 1000 captures doesn't decode 1000 files on open.
/// </summary>
public sealed class HistoryRow
{
    /// <summary>
    /// Twice the 96 × 64 thumbnail box in the XAML, so it stays sharp at 200 % scaling.
    /// </summary>
    private const int ThumbWidth = 192, ThumbHeight = 128;

    private readonly Lazy<BitmapSource?> _thumbnail;

    public HistoryRow(HistoryEntry entry)
    {
        Entry = entry;
        FileName = Path.GetFileName(entry.Path);
        // Recordings saved before their size was known have 0 × 0, which says nothing.
        Details = entry.Width > 0 && entry.Height > 0
            ? $"{entry.CreatedAt:g}  ·  {entry.Width} × {entry.Height} px"
            : $"{entry.CreatedAt:g}";
        // Any recording that is not a GIF is an MP4, as on the quick-access card.
        KindText = entry.Kind switch
        {
            CaptureKind.Image => "",
            CaptureKind.Gif => "GIF",
            _ => "MP4",
        };
        // Lazy is thread-safe, so the async binding's worker thread decodes it once.
        _thumbnail = new Lazy<BitmapSource?>(() => LoadThumbnail(entry));
    }

    public HistoryEntry Entry { get; }
    public string FileName { get; }
    public string Details { get; }
    public string KindText { get; }

    /// <summary>Read by an IsAsync binding, so decoding happens off the UI thread.</summary>
    public BitmapSource? Thumbnail => _thumbnail.Value;

    /// <summary>
    /// The saved thumbnail when there is one, else the file itself (an image, or a GIF's first
    /// frame), decoded small and frozen. OnLoad reads the whole file before the stream closes, so
    /// no file stays locked. A missing or unreadable file gives no thumbnail.
    /// </summary>
    private static BitmapSource? LoadThumbnail(HistoryEntry entry)
    {
        // WPF cannot decode an MP4, so a video without a thumbnail file shows none.
        var path = File.Exists(entry.ThumbnailPath) ? entry.ThumbnailPath
            : entry.Kind == CaptureKind.Video ? null
            : entry.Path;
        if (path is null || !File.Exists(path))
            return null;

        try
        {
            using var stream = File.OpenRead(path);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            // Only the side that fills the box first is set, so the aspect ratio is kept and a
            // tall capture isn't decoded huge: 1920 × 1080 decodes at 192 × 108, an 800 × 20000
            // scrolling capture at 5 × 128 rather than 192 × 4800.
            if ((long)entry.Width * ThumbHeight > (long)entry.Height * ThumbWidth)
                bitmap.DecodePixelWidth = ThumbWidth;
            else
                bitmap.DecodePixelHeight = ThumbHeight;
            bitmap.EndInit();
            // Frozen so the UI thread may use what this worker thread made.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            Log.Error($"Could not load the thumbnail for {entry.Path}", ex);
            return null;
        }
    }
}

/// <summary>
/// The capture history: every saved screenshot and recording, newest first, to reopen or forget.
/// One at a time; opening it again brings the open one forward.
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Holds the one open history window; the Closed handler clears it so the next ShowSingle
    /// builds a fresh one.
    /// </summary>
    static HistoryWindow? _instance;

    /// <summary>
    /// Opens the history window, or brings the existing one forward. A minimized window is
    /// restored first; otherwise it would be activated while still minimized.
    /// </summary>
    public static void ShowSingle()
    {
        if (_instance is not null)
        {
            if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
            WindowHelper.ForceActivate(_instance);
            return;
        }

        _instance = new HistoryWindow();
        _instance.Show();
        // The hotkey did not give us focus, and Enter should open the newest capture right away.
        WindowHelper.ForceActivate(_instance);
        _instance.FocusSelected();
    }

    HistoryWindow()
    {
        InitializeComponent();

        SourceInitialized += (_, _) => WindowHelper.UseDarkTitleBar(this);
        // Changed is a static event and holds a reference to this window. Without the removal a
        // closed window would stay reachable and keep rebuilding its list.
        CaptureHistory.Changed += OnHistoryChanged;
        Closed += (_, _) =>
        {
            CaptureHistory.Changed -= OnHistoryChanged;
            // Clears the slot only if it still points at this window.
            if (ReferenceEquals(_instance, this)) _instance = null;
        };

        Refresh();
    }

    /// <summary>
    /// Changed is raised by whoever added the entry; a recording can finish off the UI thread,
    /// so the rebuild is moved onto it.
    /// </summary>
    void OnHistoryChanged()
    {
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.InvokeAsync(Refresh);
    }

    /// <summary>
    /// Rebuilds the list from the live history. Reading Entries also drops records whose file is
    /// gone. The selection stays on the same entry, or on the row that took its place after a
    /// removal.
    /// </summary>
    void Refresh()
    {
        var selected = List.SelectedItem as HistoryRow;
        var index = List.SelectedIndex;

        // Rows are reused by entry, so removing one doesn't reload the thumbnails of the rest.
        // CaptureHistory hands out the same entry objects each time, and an entry moved to the top
        // by a new capture to the same path is a new object, so it gets a fresh thumbnail.
        var old = (List.ItemsSource as List<HistoryRow> ?? []).ToDictionary(r => r.Entry);
        var rows = CaptureHistory.Entries
            .Select(e => old.TryGetValue(e, out var row) ? row : new HistoryRow(e))
            .ToList();
        List.ItemsSource = rows;

        // From no selection (index -1) this selects the first, newest row.
        if (rows.Count > 0)
        {
            var again = selected is null ? -1 : rows.IndexOf(selected);
            List.SelectedIndex = again >= 0 ? again : Math.Clamp(index, 0, rows.Count - 1);
        }

        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = App.Settings.HistoryEnabled
            ? "No captures yet. Screenshots and recordings you save show up here."
            : "Capture history is off. Turn it on in Settings > Capture.";
        ClearButton.IsEnabled = rows.Count > 0;
    }

    /// <summary>
    /// Puts keyboard focus on the selected row, so Enter, Delete and the arrows act on it.
    /// Rebuilding the list throws away the row that had focus, which would leave focus nowhere.
    /// </summary>
    void FocusSelected()
    {
        if (List.SelectedItem is null)
            return;
        List.ScrollIntoView(List.SelectedItem);
        // Rows are only created by a layout pass, so one is forced before asking for the row.
        List.UpdateLayout();
        (List.ItemContainerGenerator.ContainerFromIndex(List.SelectedIndex) as ListBoxItem)?.Focus();
    }

    HistoryRow? SelectedRow => List.SelectedItem as HistoryRow;

    /// <summary>
    /// An image opens in the editor, a recording in the system's player. A file deleted or
    /// moved since it was listed is reported, and the refresh then drops its record.
    /// </summary>
    void OpenRow(HistoryRow? row)
    {
        if (row is null)
            return;
        var entry = row.Entry;

        if (!entry.Exists)
        {
            MessageBox.Show(this, $"{row.FileName} was moved or deleted, so it can't be opened.\n\n{entry.Path}",
                "Glimp", MessageBoxButton.OK, MessageBoxImage.Information);
            Refresh();
            FocusSelected();
            return;
        }

        // OpenFile logs and reports its own failures.
        if (entry.Kind != CaptureKind.Image)
        {
            TrayIcon.OpenFile(entry.Path);
            return;
        }

        try
        {
            EditorWindow.Open(TrayIcon.LoadImage(entry.Path), entry.Path, entry.Scale);
        }
        catch (Exception ex)
        {
            // An unreadable or corrupt image lands here.
            Log.Error($"Could not open {entry.Path} from the history", ex);
            App.Tray?.Notify("Could not open the capture", ex.Message + " (details in glimp.log)", warning: true);
        }
    }

    /// <summary>Forgets the entry; the file itself stays where it is.</summary>
    void RemoveRow(HistoryRow? row)
    {
        if (row is null)
            return;
        // Remove raises Changed, whose Refresh selects the row that moved up into its place.
        CaptureHistory.Remove(row.Entry.Path);
        FocusSelected();
    }

    // -------------------------------------------------------------------------

    void List_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                OpenRow(SelectedRow);
                break;
            case Key.Delete:
                RemoveRow(SelectedRow);
                break;
            default:
                // Other keys, such as the arrows, keep their usual list behaviour.
                return;
        }

        e.Handled = true;
    }

    /// <summary>Set on each row, so a double-click on the scroll bar or empty space opens nothing.</summary>
    void Row_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as ListBoxItem)?.DataContext is not HistoryRow row)
            return;
        e.Handled = true;
        OpenRow(row);
    }

    void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Remove every capture from the history? The files stay where they are.", "Glimp",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            CaptureHistory.Clear();
    }
}
