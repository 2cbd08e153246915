using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Glimp.Native;
using Glimp.Services;

namespace Glimp.UI;

// A small toast that reports what was just put on the clipboard: a picked colour,
// decoded QR text, text read off the screen. Without this card the user had no
// confirmation that anything had been copied. Lives at bottom-centre of the work
// area. Never takes focus: the user is in another app and carrying straight on is
// the whole point.
public partial class ResultCard : Window
{
    /// <summary>
    /// At most one card is tracked at a time. Create replaces it.
    /// </summary>
    private static ResultCard? _current;

    private readonly System.Drawing.Rectangle _workArea;
    private readonly DispatcherTimer _timer;
    private Action? _firstAction;
    private Action? _secondAction;
    private string _secondDoneLabel = "Copied ✓";
    private bool _closing;

    /// <summary>
    /// Each kind passes its own display time: text 10 s, colour 8 s, QR 12 s, message 7 s.
    /// </summary>
    private ResultCard(System.Drawing.Rectangle workArea, int seconds)
    {
        InitializeComponent();
        _workArea = workArea;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _timer.Tick += (_, _) => Dismiss();

        // Dragging is disabled, so the card stays where Place puts it.
        SourceInitialized += (_, _) => WindowHelper.MakeToolWindow(this, dragEnabled: false);

        Loaded += (_, _) =>
        {
            // Placing happens at Loaded because only then is ActualWidth and ActualHeight the
            // laid-out size.
            Place();
            // A card replaced before it loaded is already fading out; a fade-in here would take
            // over that fade and its Completed, and the card would never close.
            if (_closing) return;
            var dur = TimeSpan.FromMilliseconds(200);
            Slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(16, 0, new Duration(dur))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            Root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(dur)));
            _timer.Start();
        };

        MouseEnter += (_, _) => _timer.Stop();
        // The full interval restarts on leave. It stays off while keyboard focus is inside, for
        // example while text is being selected in the body box, and restarts when focus leaves
        // with the pointer already outside.
        MouseLeave += (_, _) => { if (!_closing && !IsKeyboardFocusWithin) _timer.Start(); };
        IsKeyboardFocusWithinChanged += (_, _) => { if (!_closing && !IsKeyboardFocusWithin && !IsMouseOver) _timer.Start(); };
    }

    public static void ShowText(string text, System.Drawing.Rectangle? workArea = null)
    {
        // Lines are counted on '\n', so "a\r\nb" counts 2, a trailing newline adds one, and empty
        // text counts 1.
        var lines = text.Split('\n').Length;
        var card = Create(workArea, 10);
        card.Glyph.Text = "\uE8D2";
        card.TitleText.Text = "Text copied";

        card.SetSubtitle(lines == 1 ? "1 line, ready to paste" : $"{lines} lines, ready to paste");

        card.BodyText.Text = text;
        card.BodyText.Visibility = Visibility.Visible;

        card.SetFirstButton("Copy again", () => ImageOutput.CopyText(text));
        card.Present();
    }

    public static void ShowColor(Color color, System.Drawing.Rectangle? workArea = null)
    {
        // Both formats drop alpha. R=255, G=128, B=0 gives "#FF8000" and "rgb(255, 128, 0)".
        var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        var rgb = $"rgb({color.R}, {color.G}, {color.B})";

        var card = Create(workArea, 8);
        card.Glyph.Visibility = Visibility.Collapsed;
        card.Swatch.Background = new SolidColorBrush(color);
        card.Swatch.Visibility = Visibility.Visible;
        card.TitleText.Text = hex + " copied";
        card.SetSubtitle(rgb);

        // The clipboard only ever holds one of these at a time, so picking something
        // costs the other format. Offer it back rather than make the user pick again.
        card.SetFirstButton("Copy HEX", () => ImageOutput.CopyText(hex));
        card.SetSecondButton("Copy RGB", () => ImageOutput.CopyText(rgb));
        card.Present();
    }

    public static void ShowQr(IReadOnlyList<string> texts, System.Drawing.Rectangle? workArea = null)
    {
        var all = string.Join(Environment.NewLine, texts);
        var card = Create(workArea, 12);
        card.Glyph.Text = "\uED14";
        card.TitleText.Text = texts.Count == 1 ? "QR code copied" : $"{texts.Count} QR codes copied";

        // The link wording and the Open link button only appear when there is exactly one code.
        // Several codes never get them.
        var isLink = texts.Count == 1 && QrService.IsWebLink(texts[0], out _);
        card.SetSubtitle(isLink
            ? "Link, ready to paste. Check the address before you open it."
            : "Ready to paste");
        card.BodyText.Text = all;
        card.BodyText.Visibility = Visibility.Visible;

        card.SetFirstButton("Copy again", () => ImageOutput.CopyText(all));
        if (isLink && QrService.IsWebLink(texts[0], out var uri))
            card.SetSecondButton("Open link", () => OpenLink(uri), doneLabel: "Opened");
        card.Present();
    }

    private static void OpenLink(Uri uri)
    {
        try
        {
            // UseShellExecute hands the address to the default handler. A failure is only logged.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Could not open the link from a QR code", ex);
        }
    }

    public static void ShowMessage(string title, string message, System.Drawing.Rectangle? workArea = null)
    {
        var card = Create(workArea, 7);
        card.Glyph.Text = "\uE946";
        card.TitleText.Text = title;
        card.SetSubtitle(message);
        card.Present();
    }

    private static ResultCard Create(System.Drawing.Rectangle? workArea, int seconds)
    {
        // A new result replaces the last one rather than stacking two cards on the
        // same spot.
        _current?.Dismiss();
        // With no area given, the card goes on the monitor under the cursor, inside its working
        // area so it sits clear of the taskbar.
        var area = workArea ?? System.Windows.Forms.Screen.FromPoint(
            System.Windows.Forms.Cursor.Position).WorkingArea;
        var card = new ResultCard(area, seconds);
        _current = card;
        // The check keeps a replaced card's late Closed from clearing the newer card.
        card.Closed += (_, _) => { if (ReferenceEquals(_current, card)) _current = null; };
        return card;
    }

    private void Present() => Show();

    private void SetSubtitle(string text)
    {
        SubtitleText.Text = text;
        SubtitleText.Visibility = Visibility.Visible;
    }

    private void SetFirstButton(string label, Action action)
    {
        FirstButton.Content = label;
        _firstAction = action;
        ButtonRow.Visibility = Visibility.Visible;
    }

    private void SetSecondButton(string label, Action action, string doneLabel = "Copied ✓")
    {
        // SecondButton sits to the left of FirstButton in the row.
        SecondButton.Content = label;
        _secondDoneLabel = doneLabel;
        SecondButton.Visibility = Visibility.Visible;
        _secondAction = action;
        ButtonRow.Visibility = Visibility.Visible;
    }

    private void Place()
    {
        // The laid-out size is frozen before placing, so the rect handed to Windows
        // actually holds the card rather than an auto-sized one being reported
        // against a different rect than the one it committed.
        var scale = WindowHelper.GetScaleAt(new System.Drawing.Point(
            _workArea.Left + _workArea.Width / 2, _workArea.Top + _workArea.Height / 2));
        var wWin = ActualWidth;
        var hWin = ActualHeight;
        SizeToContent = SizeToContent.Manual;
        Width = wWin;
        Height = hWin;
        var wPx = (int)Math.Ceiling(wWin * scale);
        var hPx = (int)Math.Ceiling(hWin * scale);

        var x = _workArea.Left + (_workArea.Width - wPx) / 2;
        var y = _workArea.Bottom - hPx - (int)Math.Round(10 * scale);
        WindowHelper.Place(this, new System.Drawing.Rectangle(x, y, wPx, hPx), animate: true);
    }

    private void Dismiss()
    {
        if (_closing) return;
        // Dismiss is reached from the timer, the close button and a newer card. Only the first
        // call fades.
        _closing = true;
        _timer.Stop();
        var fade = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(140)));
        fade.Completed += (_, _) => Close();
        Root.BeginAnimation(OpacityProperty, fade);
    }

    // Both buttons leave the card up rather than dismissing it: the user may want to
    // paste the text after copying it, and the countdown exists to get out of the
    // way, not to snatch the text away while it is being used.
    private void First_Click(object sender, RoutedEventArgs e)
    {
        _firstAction?.Invoke();
        FirstButton.Content = "Copied ✓";
    }

    private void Second_Click(object sender, RoutedEventArgs e)
    {
        _secondAction?.Invoke();
        SecondButton.Content = _secondDoneLabel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();
}
