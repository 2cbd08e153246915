namespace Glimp.Recording;

/// <summary>
/// A sink for captured frames that turns them into a finished video/GIF file off the
/// UI thread. Implementations own their output; <see cref="TryAdd"/> must not block
/// indefinitely so the capture loop stays responsive.
/// </summary>
public interface IFrameEncoder : IDisposable
{
    /// <summary>
    /// The output frame size, exposed read-only, so callers cannot change it through this
    /// interface.
    /// </summary>
    int Width { get; }
    int Height { get; }

    /// <summary>Queues a frame; returns false if it could not be accepted (dropped under load).</summary>
    bool TryAdd(Frame frame);

    /// <summary>Finalize and flush the output file. Call exactly once.</summary>
    Task FinishAsync(TimeSpan duration);
}
