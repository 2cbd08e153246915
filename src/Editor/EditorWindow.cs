using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Glimp.Services;
using Microsoft.Win32;

namespace Glimp.Editor;

/// <summary>
/// The image editor: marks on a capture, a crop, an optional beautify backdrop, then copy or
/// save. Marks are kept in image pixels and the picture is shown 1:1 on a canvas that a
/// LayoutTransform and a Viewbox shrink to fit, so a mouse position read against the canvas
/// is already an image position, whatever the zoom.
/// </summary>
public sealed class EditorWindow : Window
{
    /// <summary>How close, in DIPs on screen, a click must come to a mark to pick it.</summary>
    private const double HitSlop = 4;

    /// <summary>A drag shorter than this many image pixels is a click and draws no shape.</summary>
    private const double MinDrag = 3;

    /// <summary>A crop narrower or shorter than this many pixels is a slip and keeps the old crop.</summary>
    private const int MinCrop = 4;

    private static readonly (string Name, Color Color)[] Swatches =
    [
        ("Red", Color.FromRgb(229, 57, 53)),
        ("Orange", Color.FromRgb(251, 140, 0)),
        ("Yellow", Color.FromRgb(253, 216, 53)),
        ("Green", Color.FromRgb(67, 160, 71)),
        ("Blue", Color.FromRgb(30, 136, 229)),
        ("Black", Colors.Black),
        ("White", Colors.White),
    ];

    /// <summary>Annotation.Size presets; 2, the middle one, is what every annotation starts at.</summary>
    private static readonly (string Label, string Name, double Size)[] Sizes =
    [
        ("S", "Small", 1),
        ("M", "Medium", 2),
        ("L", "Large", 3),
    ];

    private static readonly string[] BackgroundChoices = [.. BeautifyStyle.Backgrounds.Keys, BeautifyStyle.Transparent];
    private static readonly string[] RatioChoices = ["Auto", "16:9", "4:3", "1:1"];

    /// <summary>The selection and crop outlines: the Windows accent blue.</summary>
    private static readonly Brush GuideBrush = Frozen(new SolidColorBrush(Color.FromRgb(0, 120, 215)));

    /// <summary>What lies outside the crop while choosing it: black at 50% (0x80).</summary>
    private static readonly Brush DimBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));

    private readonly BitmapSource _image;
    private readonly double _uiScale;
    private readonly EditorContext _context;
    private string? _sourcePath;

    // The document: everything a snapshot holds and undo restores.
    private List<Annotation> _annotations = [];
    private Int32Rect _crop;
    private bool _beautify;
    private BeautifyStyle _style;

    // Undo. Each state has an id, so "unsaved" is simply "not the state that was saved",
    // which stays right when undo walks back to the saved state.
    private readonly Stack<State> _undo = new();
    private readonly Stack<State> _redo = new();
    private int _stateId;
    private int _lastStateId;
    private int _savedStateId;

    // What the mouse is doing.
    private EditorTool _tool = EditorTool.Select;
    private Color _color = Swatches[0].Color;
    private double _size = 2;
    private Annotation? _selected;
    private Annotation? _drawing;
    private bool _moved;
    /// <summary>The document as it was when the current drag began.</summary>
    private State? _before;
    private Point _last;
    private Point? _cropStart;
    private Rect? _cropDrag;
    private TextAnnotation? _editing;
    private TextBox? _textBox;
    private bool _editingIsNew;
    private string _editingOriginal = "";
    /// <summary>The document as it was when the current text edit began.</summary>
    private State? _editBefore;

    // The view: _surface > Viewbox > _frame (backdrop) > _viewport (crop window) > _canvas.
    private readonly Grid _surface = new();
    private readonly Grid _frame = new();
    private readonly Border _shadowCard = new();
    private readonly Canvas _viewport = new();
    private readonly Canvas _canvas = new();
    private readonly Image _picture;

    private readonly Dictionary<EditorTool, RadioButton> _toolButtons = [];
    private readonly Button _undoButton = new();
    private readonly Button _redoButton = new();
    private readonly ToggleButton _beautifyToggle = new() { Content = "Beautify" };
    private readonly ToolBar _beautifyBar = NewBar();
    private readonly ComboBox _backgroundBox = new();
    private readonly ComboBox _paddingBox = new();
    private readonly ComboBox _cornersBox = new();
    private readonly ComboBox _shadowBox = new();
    private readonly ComboBox _ratioBox = new();
    private readonly CheckBox _everyCaptureBox = new() { Content = "Apply to every capture" };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };

    /// <summary>Set while controls are filled from the document, so that isn't taken as the user's choice.</summary>
    private bool _syncing;

    /// <summary>One undo step: copies of the marks plus the rest of the document.</summary>
    private sealed record State(List<Annotation> Annotations, Int32Rect Crop, bool Beautify, BeautifyStyle Style, int Id);

    private EditorWindow(BitmapSource image, string? sourcePath, double uiScale, bool beautified)
    {
        _image = image;
        _sourcePath = sourcePath;
        // The same bounds a pin uses: under 1 counts as 1, over 4 as 4.
        _uiScale = Math.Clamp(uiScale, 1.0, 4.0);
        _context = new EditorContext(image);
        _crop = FullArea;
        // The image that comes in is always the raw one, so "beautified" only lights the toggle.
        _beautify = beautified;
        _style = App.Settings.Beautify.Clone();
        _picture = new Image { Source = image, Width = image.PixelWidth, Height = image.PixelHeight, Stretch = Stretch.Fill };

        Content = BuildLayout();
        FitToWorkingArea();
        KeyDown += OnKeyDown;

        SyncBeautifyControls();
        Redraw();
        UpdateChrome();
    }

    /// <summary>Opens a new editor on <paramref name="image"/>, at its logical size where it fits.</summary>
    public static void Open(BitmapSource image, string? sourcePath = null, double uiScale = 1.0, bool beautified = false)
    {
        var editor = new EditorWindow(image, sourcePath, uiScale, beautified);
        editor.Show();
        // Opened from a hotkey or the tray, it would otherwise come up behind the active app.
        Native.WindowHelper.ForceActivate(editor);
    }

    private Int32Rect FullArea => new(0, 0, _image.PixelWidth, _image.PixelHeight);

    private bool IsDirty => _stateId != _savedStateId;

    // ---------- building ---------------------------------------------------------------

    private DockPanel BuildLayout()
    {
        var tools = NewBar();
        foreach (var tool in Enum.GetValues<EditorTool>())
        {
            var button = new RadioButton { Content = tool.ToString(), GroupName = "Tool", IsChecked = tool == _tool };
            button.Click += (_, _) => SetTool(tool);
            _toolButtons[tool] = button;
            tools.Items.Add(button);
        }

        var actions = NewBar();
        foreach (var (name, color) in Swatches)
        {
            var swatch = new RadioButton
            {
                GroupName = "Color",
                ToolTip = name,
                IsChecked = color == _color,
                Content = new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(3),
                    Background = Frozen(new SolidColorBrush(color)),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                },
            };
            swatch.Click += (_, _) => _color = color;
            actions.Items.Add(swatch);
        }
        actions.Items.Add(new Separator());
        foreach (var (label, name, size) in Sizes)
        {
            var button = new RadioButton { Content = label, ToolTip = name, GroupName = "Size", IsChecked = size == _size };
            button.Click += (_, _) => _size = size;
            actions.Items.Add(button);
        }
        actions.Items.Add(new Separator());
        AddAction(actions, _undoButton, "Undo", "Ctrl+Z", Undo);
        AddAction(actions, _redoButton, "Redo", "Ctrl+Y", Redo);
        actions.Items.Add(new Separator());
        _beautifyToggle.Click += (_, _) => SetBeautify(_beautifyToggle.IsChecked == true);
        actions.Items.Add(_beautifyToggle);
        actions.Items.Add(new Separator());
        AddAction(actions, new Button(), "Copy", "Ctrl+C", Copy);
        AddAction(actions, new Button(), "Save", "Ctrl+S", () => Save());
        AddAction(actions, new Button(), "Save as…", "Ctrl+Shift+S", () => SaveAs());
        actions.Items.Add(_status);

        AddChoice(_backgroundBox, "Background", BackgroundChoices, (s, i) => s.Background = BackgroundChoices[i]);
        AddChoice(_paddingBox, "Padding", ["None", "Small", "Medium", "Large"], (s, i) => s.Padding = i);
        AddChoice(_cornersBox, "Corners", ["Square", "Small", "Medium", "Large"], (s, i) => s.Corners = i);
        AddChoice(_shadowBox, "Shadow", ["None", "Soft", "Strong"], (s, i) => s.Shadow = i);
        AddChoice(_ratioBox, "Ratio", RatioChoices, (s, i) => s.Ratio = RatioChoices[i]);
        _everyCaptureBox.Margin = new Thickness(8, 0, 4, 0);
        _everyCaptureBox.Click += (_, _) =>
            ChangeStyle(s => s.ApplyToEveryCapture = _everyCaptureBox.IsChecked == true);
        _beautifyBar.Items.Add(_everyCaptureBox);

        var bars = new StackPanel();
        bars.Children.Add(tools);
        bars.Children.Add(actions);
        bars.Children.Add(_beautifyBar);

        _canvas.Width = _image.PixelWidth;
        _canvas.Height = _image.PixelHeight;
        _viewport.Children.Add(_canvas);
        _viewport.HorizontalAlignment = HorizontalAlignment.Left;
        _viewport.VerticalAlignment = VerticalAlignment.Top;
        _shadowCard.HorizontalAlignment = HorizontalAlignment.Left;
        _shadowCard.VerticalAlignment = VerticalAlignment.Top;
        _shadowCard.Background = Brushes.Black;
        _frame.Children.Add(_shadowCard);
        _frame.Children.Add(_viewport);
        // A shadow that reaches past the backdrop is cut off in the composed picture, so here too.
        _frame.ClipToBounds = true;
        // One image pixel is 1/uiScale DIP, the picture's logical size; the Viewbox only ever
        // shrinks from there, so a small capture is never blown up.
        _frame.LayoutTransform = new ScaleTransform(1 / _uiScale, 1 / _uiScale);

        _surface.Background = Frozen(new SolidColorBrush(Color.FromRgb(0xDA, 0xDA, 0xDA)));
        _surface.Focusable = true;
        _surface.FocusVisualStyle = null;
        _surface.ClipToBounds = true;
        _surface.Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16),
            Child = _frame,
        });
        _surface.MouseLeftButtonDown += OnMouseDown;
        _surface.MouseMove += OnMouseMove;
        _surface.MouseLeftButtonUp += (_, _) => _surface.ReleaseMouseCapture();
        // Every drag ends here, on release or when Windows takes the mouse away mid-drag.
        // Only the surface's own capture: a text box selecting text inside it bubbles the event too.
        _surface.LostMouseCapture += (_, e) =>
        {
            if (e.OriginalSource == _surface) EndDrag();
        };

        var root = new DockPanel();
        DockPanel.SetDock(bars, Dock.Top);
        root.Children.Add(bars);
        root.Children.Add(_surface);
        return root;
    }

    private static ToolBar NewBar()
    {
        var bar = new ToolBar();
        // The bars are fixed rows, not pieces to drag about, so they show no grip.
        ToolBarTray.SetIsLocked(bar, true);
        return bar;
    }

    private static void AddAction(ToolBar bar, Button button, string label, string keys, Action run)
    {
        button.Content = label;
        button.ToolTip = $"{label} ({keys})";
        button.Click += (_, _) => run();
        bar.Items.Add(button);
    }

    private void AddChoice(ComboBox box, string label, string[] items, Action<BeautifyStyle, int> apply)
    {
        _beautifyBar.Items.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 4, 0),
        });
        box.ItemsSource = items;
        box.MinWidth = 70;
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex >= 0) ChangeStyle(s => apply(s, box.SelectedIndex));
        };
        _beautifyBar.Items.Add(box);
    }

    /// <summary>
    /// Sizes the window to the picture at its logical size plus the toolbars, capped at the
    /// working area of the screen under the cursor, where CenterScreen then puts it.
    /// </summary>
    private void FitToWorkingArea()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        var area = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
        double scale = Native.WindowHelper.GetScaleAt(cursor);
        // A 1920x1040 working area at 150% leaves 1280x693 DIPs, frame included; a bigger
        // picture is shrunk by the Viewbox to what is left after the toolbars.
        MaxWidth = area.Width / scale;
        MaxHeight = area.Height / scale;
        MinWidth = Math.Min(480, MaxWidth);
        MinHeight = Math.Min(320, MaxHeight);
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ContentRendered += (_, _) =>
        {
            // From here the size is the user's: turning beautify on later shrinks the picture
            // rather than growing the window, and the window may be maximised.
            SizeToContent = SizeToContent.Manual;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
        };
    }

    // ---------- drawing the view -------------------------------------------------------

    /// <summary>Lays out the backdrop and the crop window, then draws the marks.</summary>
    private void Redraw()
    {
        // While cropping, the whole picture shows, plain, so a new crop can reach past the old.
        bool cropping = _tool == EditorTool.Crop;
        var shown = cropping ? FullArea : _crop;
        _viewport.Width = shown.Width;
        _viewport.Height = shown.Height;
        Canvas.SetLeft(_canvas, -shown.X);
        Canvas.SetTop(_canvas, -shown.Y);

        double radius = 0;
        if (_beautify && !cropping)
        {
            // The numbers Compose uses, so what shows is what Copy and Save write.
            var layout = _style.Layout(shown.Width, shown.Height, _uiScale);
            _frame.Width = layout.Width;
            _frame.Height = layout.Height;
            _frame.Background = _style.CreateBackgroundBrush();
            var at = new Thickness(layout.Image.X, layout.Image.Y, 0, 0);
            _viewport.Margin = at;
            _shadowCard.Margin = at;
            _shadowCard.Width = shown.Width;
            _shadowCard.Height = shown.Height;
            _shadowCard.CornerRadius = new CornerRadius(layout.CornerRadius);
            _shadowCard.Effect = _style.CreateShadow(shown.Width, shown.Height, _uiScale);
            _shadowCard.Visibility = _shadowCard.Effect is null ? Visibility.Collapsed : Visibility.Visible;
            radius = layout.CornerRadius;
        }
        else
        {
            _frame.Width = shown.Width;
            _frame.Height = shown.Height;
            _frame.Background = null;
            _viewport.Margin = new Thickness(0);
            _shadowCard.Visibility = Visibility.Collapsed;
        }
        _viewport.Clip = new RectangleGeometry(new Rect(0, 0, shown.Width, shown.Height), radius, radius);

        DrawMarks();
    }

    /// <summary>Rebuilds the canvas: the picture, every mark, then the selection or crop guides.</summary>
    private void DrawMarks()
    {
        _canvas.Children.Clear();
        _canvas.Children.Add(_picture);
        foreach (var mark in _annotations)
            _canvas.Children.Add(mark == _editing && _textBox is not null ? _textBox : mark.CreateVisual(_context));

        // Guides are sized in screen DIPs, so they look the same at any zoom.
        double px = ImagePixelsPerDip();
        if (_selected is not null)
        {
            var bounds = _selected.Bounds;
            bounds.Inflate(3 * px, 3 * px);
            _canvas.Children.Add(Guide(bounds, px));
        }
        if (_tool == EditorTool.Crop)
        {
            var keep = _cropDrag ?? new Rect(_crop.X, _crop.Y, _crop.Width, _crop.Height);
            var full = new Rect(0, 0, _image.PixelWidth, _image.PixelHeight);
            _canvas.Children.Add(new Path
            {
                Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(keep)),
                Fill = DimBrush,
                IsHitTestVisible = false,
            });
            _canvas.Children.Add(Guide(keep, px));
        }
    }

    private static Rectangle Guide(Rect area, double px)
    {
        var guide = new Rectangle
        {
            Width = area.Width,
            Height = area.Height,
            Stroke = GuideBrush,
            StrokeThickness = 1.5 * px,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(guide, area.X);
        Canvas.SetTop(guide, area.Y);
        return guide;
    }

    /// <summary>
    /// How many image pixels one DIP on screen covers: a 2000 px picture shown 500 DIPs wide
    /// gives 4.
    /// </summary>
    private double ImagePixelsPerDip()
    {
        // Before the first layout there is nothing to measure; at 100% a DIP is uiScale pixels.
        if (!_canvas.IsLoaded) return _uiScale;
        var toWindow = _canvas.TransformToAncestor(this);
        double dips = toWindow.Transform(new Point(100, 0)).X - toWindow.Transform(new Point(0, 0)).X;
        return dips > 0 ? 100 / dips : _uiScale;
    }

    private void UpdateChrome()
    {
        var name = _sourcePath is null ? "New capture" : System.IO.Path.GetFileName(_sourcePath);
        Title = $"{(IsDirty ? "• " : "")}{name} - Glimp editor";
        _undoButton.IsEnabled = _undo.Count > 0;
        _redoButton.IsEnabled = _redo.Count > 0;
    }

    private void SyncBeautifyControls()
    {
        _syncing = true;
        _beautifyToggle.IsChecked = _beautify;
        _beautifyBar.Visibility = _beautify ? Visibility.Visible : Visibility.Collapsed;
        _backgroundBox.SelectedIndex = Array.IndexOf(BackgroundChoices, _style.Background);
        _paddingBox.SelectedIndex = _style.Padding;
        _cornersBox.SelectedIndex = _style.Corners;
        _shadowBox.SelectedIndex = _style.Shadow;
        _ratioBox.SelectedIndex = Array.IndexOf(RatioChoices, _style.Ratio);
        _everyCaptureBox.IsChecked = _style.ApplyToEveryCapture;
        _syncing = false;
    }

    // ---------- tools and the mouse ----------------------------------------------------

    private void SetTool(EditorTool tool)
    {
        EndTextEdit();
        _tool = tool;
        _toolButtons[tool].IsChecked = true;
        if (tool != EditorTool.Select) _selected = null;
        _surface.Cursor = tool switch
        {
            EditorTool.Select => null,
            EditorTool.Text => Cursors.IBeam,
            _ => Cursors.Cross,
        };
        Redraw();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _surface.Focus();
        // A click away from the label being typed only finishes it.
        if (_editing is not null)
        {
            EndTextEdit();
            return;
        }

        var p = e.GetPosition(_canvas);
        _last = p;
        switch (_tool)
        {
            case EditorTool.Select:
                _selected = HitTop(p);
                if (_selected is not null)
                {
                    _before = Snapshot();
                    _moved = false;
                    _surface.CaptureMouse();
                }
                DrawMarks();
                break;

            case EditorTool.Text:
                // A click on a label edits it; anywhere else starts a new one there.
                if (HitTop(p) is TextAnnotation label) BeginTextEdit(label, isNew: false);
                else BeginTextEdit(new TextAnnotation { Position = p, Color = _color, Size = _size }, isNew: true);
                break;

            case EditorTool.Counter:
                var before = Snapshot();
                // One past the highest, so deleting step 2 of 3 never hands out a second 3.
                int next = _annotations.OfType<CounterAnnotation>().Select(c => c.Number).DefaultIfEmpty(0).Max() + 1;
                _annotations.Add(new CounterAnnotation { Center = p, Number = next, Color = _color, Size = _size });
                Commit(before);
                DrawMarks();
                break;

            case EditorTool.Crop:
                var start = ClampToPicture(p);
                _cropStart = start;
                _cropDrag = new Rect(start, start);
                _surface.CaptureMouse();
                DrawMarks();
                break;

            default:
                _before = Snapshot();
                _drawing = _tool == EditorTool.Pen
                    ? new PenAnnotation { Points = [p] }
                    : new ShapeAnnotation(_tool) { Start = p, End = p };
                _drawing.Color = _color;
                _drawing.Size = _size;
                _annotations.Add(_drawing);
                _surface.CaptureMouse();
                DrawMarks();
                break;
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_surface.IsMouseCaptured) return;
        var p = e.GetPosition(_canvas);
        if (_drawing is PenAnnotation pen) pen.Points.Add(p);
        else if (_drawing is ShapeAnnotation shape) shape.End = p;
        else if (_cropStart is { } start) _cropDrag = new Rect(start, ClampToPicture(p));
        else if (_selected is not null)
        {
            _selected.Move(p - _last);
            _moved = true;
        }
        _last = p;
        DrawMarks();
    }

    /// <summary>Finishes whatever the mouse was dragging and records it as one undo step.</summary>
    private void EndDrag()
    {
        if (_before is null && _cropDrag is null) return;
        if (_drawing is not null)
        {
            // A shape from a click has no size; a pen click is still a dot, so it stays.
            if (_drawing is ShapeAnnotation shape && (shape.End - shape.Start).Length < MinDrag)
                _annotations.Remove(shape);
            else if (_before is not null)
                Commit(_before);
            _drawing = null;
        }
        else if (_cropDrag is { } drag)
        {
            int left = (int)Math.Round(drag.Left), top = (int)Math.Round(drag.Top);
            int right = (int)Math.Round(drag.Right), bottom = (int)Math.Round(drag.Bottom);
            _cropStart = null;
            _cropDrag = null;
            if (right - left >= MinCrop && bottom - top >= MinCrop)
            {
                var before = Snapshot();
                _crop = new Int32Rect(left, top, right - left, bottom - top);
                Commit(before);
                // Back to Select, which shows the cropped result.
                SetTool(EditorTool.Select);
            }
        }
        else if (_selected is not null && _moved && _before is not null)
        {
            Commit(_before);
        }
        _moved = false;
        _before = null;
        Redraw();
    }

    /// <summary>The topmost mark under <paramref name="p"/>: the last drawn is on top.</summary>
    private Annotation? HitTop(Point p)
    {
        double tolerance = HitSlop * ImagePixelsPerDip();
        for (int i = _annotations.Count - 1; i >= 0; i--)
        {
            if (_annotations[i].HitTest(p, tolerance)) return _annotations[i];
        }
        return null;
    }

    private Point ClampToPicture(Point p) =>
        new(Math.Clamp(p.X, 0, _image.PixelWidth), Math.Clamp(p.Y, 0, _image.PixelHeight));

    // ---------- text -------------------------------------------------------------------

    /// <summary>Puts a text box over the label; the label itself is hidden while IsEditing.</summary>
    private void BeginTextEdit(TextAnnotation label, bool isNew)
    {
        // Taken before IsEditing is set, so undo never brings back a label stuck in editing.
        _editBefore = Snapshot();
        if (isNew) _annotations.Add(label);
        label.IsEditing = true;
        _editing = label;
        _editingIsNew = isNew;
        _editingOriginal = label.Text;
        _selected = null;

        var ink = Frozen(new SolidColorBrush(label.Color));
        var box = new TextBox
        {
            Text = label.Text,
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.SemiBold,
            FontSize = label.FontSize,
            Foreground = ink,
            CaretBrush = ink,
            // A faint white wash keeps dark text readable over a dark screenshot while typing.
            Background = Frozen(new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255))),
            BorderBrush = GuideBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            AcceptsReturn = true,
            MinWidth = label.FontSize * 2,
        };
        // The text sits 1 px inside the border plus the text box's own 2 px side margin, so the
        // box starts 3 px left and 1 px above the label: typed text lands where it will be drawn.
        Canvas.SetLeft(box, label.Position.X - 3);
        Canvas.SetTop(box, label.Position.Y - 1);
        box.TextChanged += (_, _) => label.Text = box.Text;
        _textBox = box;
        DrawMarks();

        // Focus only takes once the box has been laid out, after this mouse event.
        Dispatcher.InvokeAsync(() =>
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }, DispatcherPriority.Input);
    }

    /// <summary>Ends typing, if any, and records it as one undo step when the text changed.</summary>
    private void EndTextEdit()
    {
        if (_editing is not { } label) return;
        _editing = null;
        _textBox = null;
        label.IsEditing = false;

        bool empty = string.IsNullOrWhiteSpace(label.Text);
        // An emptied label goes, rather than stay behind as an invisible mark.
        if (empty) _annotations.Remove(label);
        // A new label left empty, or an old one left as it was, changed nothing.
        bool changed = _editingIsNew ? !empty : label.Text != _editingOriginal;
        if (changed && _editBefore is not null) Commit(_editBefore);
        _editBefore = null;
        DrawMarks();
        _surface.Focus();
    }

    // ---------- undo -------------------------------------------------------------------

    private State Snapshot() =>
        new([.. _annotations.Select(a => a.Clone())], _crop, _beautify, _style, _stateId);

    /// <summary>Records <paramref name="before"/> as the state to undo back to.</summary>
    private void Commit(State before)
    {
        _undo.Push(before);
        _redo.Clear();
        _stateId = ++_lastStateId;
        _status.Text = "";
        UpdateChrome();
    }

    private void Undo()
    {
        EndTextEdit();
        if (_undo.Count == 0) return;
        _redo.Push(Snapshot());
        Restore(_undo.Pop());
    }

    private void Redo()
    {
        EndTextEdit();
        if (_redo.Count == 0) return;
        _undo.Push(Snapshot());
        Restore(_redo.Pop());
    }

    private void Restore(State state)
    {
        // The popped state is owned by no stack any more, so its list can be taken as it is.
        _annotations = state.Annotations;
        _crop = state.Crop;
        _beautify = state.Beautify;
        _stateId = state.Id;
        _selected = null;
        // Styles are never changed in place, so a different object is a different style; only
        // then is the setting written back, so undoing an arrow leaves the settings file alone.
        if (!ReferenceEquals(state.Style, _style))
        {
            _style = state.Style;
            App.Settings.Beautify = _style.Clone();
            App.Settings.Save();
        }
        SyncBeautifyControls();
        Redraw();
        UpdateChrome();
    }

    private void DeleteSelected()
    {
        if (_selected is null) return;
        var before = Snapshot();
        _annotations.Remove(_selected);
        _selected = null;
        Commit(before);
        DrawMarks();
    }

    // ---------- beautify ---------------------------------------------------------------

    private void SetBeautify(bool on)
    {
        EndTextEdit();
        if (on != _beautify)
        {
            var before = Snapshot();
            _beautify = on;
            Commit(before);
        }
        SyncBeautifyControls();
        Redraw();
    }

    /// <summary>Applies one beautify choice to this capture and to the saved settings.</summary>
    private void ChangeStyle(Action<BeautifyStyle> change)
    {
        if (_syncing) return;
        EndTextEdit();
        var before = Snapshot();
        // A fresh object per change: undo snapshots share the old one, which must not move.
        var next = _style.Clone();
        change(next);
        _style = next;
        // Only the field that changed is written, so a choice made meanwhile in Settings stays.
        change(App.Settings.Beautify);
        App.Settings.Save();
        Commit(before);
        Redraw();
    }

    // ---------- result -----------------------------------------------------------------

    /// <summary>
    /// The picture with its marks at 1:1, cropped, then beautified when the toggle is on.
    /// </summary>
    private BitmapSource RenderResult()
    {
        EndTextEdit();
        int width = _image.PixelWidth, height = _image.PixelHeight;
        var canvas = new Canvas { Width = width, Height = height };
        canvas.Children.Add(new Image { Source = _image, Width = width, Height = height, Stretch = Stretch.Fill });
        foreach (var mark in _annotations)
            canvas.Children.Add(mark.CreateVisual(_context));

        // Outside a window nothing lays the canvas out, so it is measured and arranged by hand.
        var size = new Size(width, height);
        canvas.Measure(size);
        canvas.Arrange(new Rect(size));
        canvas.UpdateLayout();

        // At 96 DPI one layout unit is one pixel, so this is the picture at its own size.
        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(canvas);
        rendered.Freeze();

        BitmapSource result = rendered;
        if (!_crop.Equals(FullArea))
        {
            var cropped = new CroppedBitmap(rendered, _crop);
            cropped.Freeze();
            result = cropped;
        }
        return _beautify ? _style.Compose(result, _uiScale) : result;
    }

    private void Copy()
    {
        try
        {
            if (ImageOutput.CopyToClipboard(RenderResult())) _status.Text = "Copied";
        }
        catch (Exception ex)
        {
            Log.Error("Editor copy failed", ex);
            App.Tray?.Notify("Could not copy", ex.Message, error: true);
        }
    }

    /// <summary>
    /// Overwrites the file the capture came from when that is a saved image Glimp can write;
    /// a temp capture or anything else goes to a new file in the save folder instead.
    /// </summary>
    private bool Save()
    {
        bool overwrite = _sourcePath is not null
            && System.IO.File.Exists(_sourcePath)
            && !ImageOutput.IsTemporary(_sourcePath)
            && ImageOutput.IsSafeToOverwrite(_sourcePath);
        return Write(overwrite ? _sourcePath : null);
    }

    private bool SaveAs()
    {
        EndTextEdit();
        var now = DateTime.Now;
        bool hasFolder = _sourcePath is not null && !ImageOutput.IsTemporary(_sourcePath);
        var dialog = new SaveFileDialog
        {
            FileName = _sourcePath is not null
                ? System.IO.Path.GetFileNameWithoutExtension(_sourcePath) + ".png"
                : $"Glimp {now:yyyy-MM-dd} at {now:HH.mm.ss}.png",
            InitialDirectory = hasFolder ? System.IO.Path.GetDirectoryName(_sourcePath) : App.Settings.SaveFolder,
            Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg",
            DefaultExt = ".png",
            AddExtension = true,
        };
        return dialog.ShowDialog(this) == true && Write(dialog.FileName);
    }

    /// <summary>
    /// Writes the result to <paramref name="path"/>, or to a new capture file, which also joins
    /// the capture history, when it is null. Later saves go to the same file.
    /// </summary>
    private bool Write(string? path)
    {
        try
        {
            var result = RenderResult();
            bool isNew = path is null;
            // permanent: true, so a capture from the temp folder lands in the save folder.
            path ??= ImageOutput.NewCapturePath(DateTime.Now, ".png", permanent: true);
            ImageOutput.SaveAs(result, path);
            if (isNew)
                CaptureHistory.Add(path, CaptureKind.Image, result.PixelWidth, result.PixelHeight, _uiScale);
            _sourcePath = path;
            _savedStateId = _stateId;
            UpdateChrome();
            _status.Text = $"Saved {System.IO.Path.GetFileName(path)}";
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"Editor save to '{path}' failed", ex);
            App.Tray?.Notify("Could not save", ex.Message, error: true);
            return false;
        }
    }

    // ---------- keys and closing -------------------------------------------------------

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Mid-drag the document is half changed; keys wait for the button to come up.
        if (_surface.IsMouseCaptured) return;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // While a label is being typed its text box keeps Ctrl+C/Z/Y and Delete.
        bool typing = _editing is not null;
        switch (e.Key)
        {
            case Key.Z when ctrl && !typing: Undo(); break;
            case Key.Y when ctrl && !typing: Redo(); break;
            case Key.C when ctrl && !typing: Copy(); break;
            case Key.S when ctrl && shift: SaveAs(); break;
            case Key.S when ctrl: Save(); break;
            case Key.Delete when !typing: DeleteSelected(); break;
            case Key.Escape when typing: EndTextEdit(); break;
            case Key.Escape when _selected is not null:
                _selected = null;
                DrawMarks();
                break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Asks before unsaved changes are lost. Cancel keeps the window open, which is how
    /// App.TryCloseEditors learns that the user wants to stay.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        EndTextEdit();
        if (IsDirty)
        {
            var answer = MessageBox.Show(this, "Save the changes to this capture?", "Glimp",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // A save that fails keeps the window open too, or the changes would be lost anyway.
            if (answer == MessageBoxResult.Cancel || (answer == MessageBoxResult.Yes && !Save()))
                e.Cancel = true;
        }
        base.OnClosing(e);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
