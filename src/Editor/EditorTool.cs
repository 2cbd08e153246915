/*
 * Names every tool the editor offers, from Select through Crop.
 */
namespace Glimp.Editor;

public enum EditorTool
{
    Select,
    Arrow,
    Line,
    Rectangle,
    Ellipse,
    Highlight,
    Pen,
    Text,
    Counter,
    Blur,
    Crop,
}
