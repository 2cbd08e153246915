using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace Glimp.Services;

/// <summary>One entry of the clipboard history, as kept in its encrypted JSON index.</summary>
public sealed class ClipItem
{
    /// <summary>New for each item; it names the item's image file, so it never repeats.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ClipKind Kind { get; set; }
    public string? Text { get; set; }
    public List<string>? Files { get; set; }
    /// <summary>Tells a copy of something already in the list, which then moves to the top.</summary>
    public string Hash { get; set; } = string.Empty;
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public bool Pinned { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Made again from the image file when shown, so it stays out of the index.</summary>
    [JsonIgnore]
    public BitmapSource? Thumbnail { get; set; }
}
