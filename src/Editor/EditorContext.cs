using System.Windows.Media.Imaging;

namespace Glimp.Editor;

/// <summary>What the editor hands <see cref="Annotation.CreateVisual"/>.</summary>
public sealed class EditorContext
{
    public EditorContext(BitmapSource image) => Image = image;

    /// <summary>
    /// The picture being edited, without any marks, so a blur pixelates what was captured and
    /// never smears another annotation into itself.
    /// </summary>
    public BitmapSource Image { get; }
}
