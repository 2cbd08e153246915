using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using Glimp.Native;
using Glimp.Services;
using Color = System.Windows.Media.Color;

namespace Glimp.Recording;

/// <summary>One captured frame of the screen area, its pixels rented from the shared array pool.</summary>
public sealed class Frame
{
    public required byte[] Pixels { get; init; }
    /// <summary>When the frame was taken, relative to the start of the recording (paused time excluded).</summary>
    public required TimeSpan Time { get; init; }

    /// <summary>
    /// Must be called once at most. After a successful TryAdd the encoder holds the frame,
    /// otherwise the recorder releases it.
    /// </summary>
    public void Release() => ArrayPool<byte>.Shared.Return(Pixels);
}

/// <summary>
/// Grabs the chosen screen area at a fixed frame rate on its own thread, sleeping until each tick
/// and dropping frames the encoder cannot take.
/// </summary>
public sealed class ScreenRecorder
{
    private readonly Rectangle _region;
    private readonly IFrameEncoder _encoder;
    private readonly int _fps;
    private readonly bool _cursor;

    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Set means running; Pause resets it and the recorder thread blocks on it.
    /// </summary>
    private readonly ManualResetEventSlim _running = new(true);
    private Thread? _thread;
    /// <summary>
    /// Written by the caller's thread and read by the recorder loop.
    /// </summary>
    private volatile bool _stop;

    private TimeSpan _pausedTotal;
    private TimeSpan _pausedAt;
    private Exception? _error;
    private bool _stopped;

    public ScreenRecorder(Rectangle region, IFrameEncoder encoder, int fps, bool cursor)
    {
        _region = region;
        _encoder = encoder;
        // For example, 30 fps gives a 33.3 ms interval; out-of-range values become 1 or 60.
        _fps = Math.Clamp(fps, 1, 60);
        _cursor = cursor;
    }

    /// <summary>Time actually recorded, with pauses cut out.</summary>
    public TimeSpan Elapsed => (IsPaused ? _pausedAt : _clock.Elapsed) - _pausedTotal;
    public int FramesRecorded { get; private set; }
    public int FramesDropped { get; private set; }
    public bool IsPaused => !_running.IsSet;
    /// <summary>The first grabbed frame, kept so it can double as the saved file's thumbnail.</summary>
    public byte[]? FirstFrame { get; private set; }

    /// <summary>Clicks and shortcuts drawn onto the recording.</summary>
    public bool ShowClicksAndKeys { get; init; }

    public void Start()
    {
        // Paired with EndPreciseTiming in StopAsync.
        ScreenGrabber.BeginPreciseTiming();
        _clock.Start();
        // Above normal so on a busy desktop other work waits for the recorder, not the video getting choppy.
        _thread = new Thread(Run) { IsBackground = true, Name = "Glimp recorder", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Pause()
    {
        if (IsPaused)
            return;
        _pausedAt = _clock.Elapsed;
        _running.Reset();
    }

    public void Resume()
    {
        if (!IsPaused)
            return;
        _pausedTotal += _clock.Elapsed - _pausedAt;
        _running.Set();
    }

    /// <summary>Stops grabbing and finalizes the file.</summary>
    public async Task StopAsync()
    {
        // A second call returns without rethrowing an earlier recorder error.
        if (_stopped)
            return;
        _stopped = true;

        // Captured up front, before waiting for the recorder thread.
        var duration = Elapsed;

        _stop = true;
        // Wakes a paused loop so it sees _stop and exits instead of waiting forever.
        _running.Set();
        if (_thread != null)
            await Task.Run(() => _thread.Join());
        ScreenGrabber.EndPreciseTiming();

        // Read after Join, so the recorder thread's write is visible here.
        if (_error != null)
        {
            // Still close the file so whatever was recorded stays playable.
            try
            {
                await _encoder.FinishAsync(duration);
            }
            catch (Exception finishEx)
            {
                Log.Error("Closing the failed recording failed too", finishEx);
            }

            throw new InvalidOperationException("Recording failed: " + _error.Message, _error);
        }

        await _encoder.FinishAsync(duration);
        Log.Info($"Recorded {FramesRecorded} frames, dropped {FramesDropped}, {duration.TotalSeconds:0.0} s");
    }

    private void Run()
    {
        try
        {
            using var grabber = new ScreenGrabber(_region, _encoder.Width, _encoder.Height);
            var interval = TimeSpan.FromSeconds(1.0 / _fps);
            TimeSpan next = TimeSpan.Zero;

            while (!_stop)
            {
                if (IsPaused)
                {
                    // Blocks until Resume or StopAsync sets the event.
                    _running.Wait();
                    // Paused time must not count as a gap that needs filling with repeats.
                    next = Elapsed;
                    continue;
                }

                var elapsed = Elapsed;

                // Too early for the next frame: wait for it.
                if (elapsed < next)
                {
                    var wait = next - elapsed;
                    // Waits of 1 ms or less loop again instead of sleeping, since a sleep can
                    // overshoot the tick.
                    if (wait > TimeSpan.FromMilliseconds(1))
                        Thread.Sleep(wait);
                    continue;
                }

                // The rented array may be larger than requested; only the first BufferSize bytes
                // hold the frame.
                byte[] pixels = ArrayPool<byte>.Shared.Rent(grabber.BufferSize);
                if (ShowClicksAndKeys)
                    grabber.Grab(pixels, _cursor, showClicks: true, KeyOverlay.Current);
                else
                    grabber.Grab(pixels, _cursor);

                if (FirstFrame == null)
                {
                    // Copied because the rented buffer goes on to the encoder or back to the pool.
                    FirstFrame = new byte[grabber.BufferSize];
                    Buffer.BlockCopy(pixels, 0, FirstFrame, 0, grabber.BufferSize);
                }

                var frame = new Frame { Pixels = pixels, Time = elapsed };

                if (_encoder.TryAdd(frame))
                {
                    FramesRecorded++;
                }
                else
                {
                    frame.Release();
                    FramesDropped++;
                }

                next += interval;
                // A long stall (sleep, drag) should drop the missed frames, not try to catch up with a burst.
                if (Elapsed - next > interval)
                    next = Elapsed;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Recorder thread failed", ex);
            // Any failure ends the loop; StopAsync closes the file and rethrows it.
            _error = ex;
        }
    }
}
