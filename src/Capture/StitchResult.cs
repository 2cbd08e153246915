namespace Glimp.Capture;

/// <summary>
/// The outcome of one scroll-stitch step. Added is the default value.
/// </summary>
public enum StitchResult
{
    Added,
    NoChange,
    NoMatch,
}
