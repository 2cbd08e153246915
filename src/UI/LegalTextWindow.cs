using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Glimp.UI;

/// <summary>
/// Shows a license or notice text. A read-only TextBox rather than a TextBlock, so the text
/// can be selected and copied.
/// </summary>
public sealed class LegalTextWindow : Window
{
    public LegalTextWindow(string title, string text, Window? owner)
    {
        Title = title;
        // 640 × 560 shows a line of about 90 characters and most of a short license at once.
        Width = 640;
        Height = 560;
        // An owned window stays above Settings and closes with it.
        Owner = owner;
        WindowStartupLocation = owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        Content = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12),
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }
}
