using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Glimp.Recording;

/// <summary>
/// Writes an MP4 with Windows' own H.264 encoder, so Glimp ships no codec. The frames reach the
/// encoder through a <see cref="MediaStreamSource"/> that asks for them one at a time; a
/// <see cref="MediaTranscoder"/> pulls from it into the file until the queue is finished and empty.
/// </summary>
/// <remarks>
/// Frames are assumed top-down, as ScreenGrabber writes them. Media Foundation reads RGB without a
/// stated stride as bottom-up on the way to H.264, which gives an upside-down video, so the input
/// type states a positive stride (MF_MT_DEFAULT_STRIDE), which means top-down. A video that still
/// comes out upside down would mean that attribute was lost on the way.
/// </remarks>
public sealed class Mp4Encoder : IFrameEncoder
{
    /// <summary>MF_MT_DEFAULT_STRIDE from mfapi.h: positive for top-down rows, negative for bottom-up.</summary>
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    private readonly string _path;
    private readonly int _fps;
    /// <summary>As in GifEncoder: TryAdd returns false at once when 30 frames are already waiting.</summary>
    private readonly BlockingCollection<Frame> _queue = new(boundedCapacity: 30);

    private IRandomAccessStream? _stream;
    private IAsyncActionWithProgress<double>? _operation;
    private Task? _transcode;
    /// <summary>Set by FinishAsync before the queue is closed, so the last frame knows when the clip ends.</summary>
    private TimeSpan _duration;
    private Exception? _error;

    /// <summary>Held back one frame, as frame N's duration runs until N+1. Touched only under _take.</summary>
    private Frame? _held;
    /// <summary>Keeps frames in order should the source ever ask for two samples at once.</summary>
    private readonly object _take = new();

    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// H.264 works on whole 2×2 blocks of colour, so both sides are rounded down to even; the
    /// recorder then trims the area by that pixel instead of scaling. 1001×601 gives 1000×600.
    /// </summary>
    public static (int Width, int Height) OutputSize(int width, int height) => (width & ~1, height & ~1);

    public Mp4Encoder(string path, int width, int height, int fps)
    {
        _path = path;
        Width = width;
        Height = height;
        // The recorder's own range, so the file's frame rate matches what is grabbed.
        _fps = Math.Clamp(fps, 1, 60);
    }

    /// <summary>Creates the file and starts the encoder, which then waits for the first frame.</summary>
    public async Task StartAsync()
    {
        try
        {
            _stream = await FileRandomAccessStream.OpenAsync(_path, FileAccessMode.ReadWrite,
                StorageOpenOptions.None, FileOpenDisposition.CreateAlways);

            // Rgb32 is the same bytes as BGRA with the fourth byte ignored, which suits the grabber:
            // GDI leaves that byte undefined, and as alpha it could blank the picture.
            var input = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Rgb32, (uint)Width, (uint)Height);
            input.Properties[DefaultStride] = (uint)(Width * 4);
            var source = new MediaStreamSource(new VideoStreamDescriptor(input)) { BufferTime = TimeSpan.Zero };
            source.SampleRequested += OnSampleRequested;

            // The preset only picks H.264 in MP4; size, rate and bitrate follow the recording. A tenth
            // of a bit per pixel keeps text sharp: 1920×1080 at 30 fps gives 6.2 Mbit/s.
            var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
            profile.Audio = null;
            profile.Video.Width = (uint)Width;
            profile.Video.Height = (uint)Height;
            profile.Video.FrameRate.Numerator = (uint)_fps;
            profile.Video.FrameRate.Denominator = 1;
            profile.Video.Bitrate = (uint)((long)Width * Height * _fps / 10);

            var prepared = await new MediaTranscoder().PrepareMediaStreamSourceTranscodeAsync(source, _stream, profile);
            if (!prepared.CanTranscode)
                throw new InvalidOperationException($"Windows cannot encode this video ({prepared.FailureReason}).");

            // Runs until the source ends the stream, which FinishAsync brings about.
            _operation = prepared.TranscodeAsync();
            _transcode = _operation.AsTask();
        }
        catch
        {
            // The session never owns an encoder that failed to start, so the file is let go here
            // and can be deleted.
            _stream?.Dispose();
            throw;
        }
    }

    public bool TryAdd(Frame frame)
    {
        // A failed or ended encoder, or one already finishing, refuses frames. The catch covers
        // CompleteAdding happening between this check and TryAdd.
        if (_error != null || _transcode is not { IsCompleted: false } || _queue.IsAddingCompleted) return false;
        try { return _queue.TryAdd(frame); }
        catch (InvalidOperationException) { return false; }
    }

    public async Task FinishAsync(TimeSpan duration)
    {
        _duration = duration;
        // The next request that finds the queue empty gets no sample, which ends the stream, and
        // the transcoder then writes the MP4's index and completes.
        _queue.CompleteAdding();
        if (_transcode == null || _stream == null) return;
        try
        {
            await _transcode;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Saving the video failed: " + ex.Message, ex);
        }
        if (_error != null) throw new InvalidOperationException("Saving the video failed: " + _error.Message, _error);

        await _stream.FlushAsync();
        _stream.Dispose();
    }

    private void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        var request = args.Request;
        var deferral = request.GetDeferral();
        // The next frame can be a whole pause away, so it is waited for on a pool thread rather
        // than on the media pipeline's.
        Task.Run(() =>
        {
            try
            {
                lock (_take) request.Sample = NextSample();
            }
            catch (Exception ex)
            {
                // No sample ends the stream: what is encoded so far is kept, and FinishAsync reports this.
                _error = ex;
                Services.Log.Error("Feeding the MP4 encoder failed", ex);
            }
            finally
            {
                deferral.Complete();
            }
        });
    }

    /// <summary>The held-back frame as a sample lasting until the next one, or null at the end.</summary>
    private MediaStreamSample? NextSample()
    {
        _held ??= Take();
        var frame = _held;
        if (frame == null) return null;
        _held = Take();

        // The last frame lasts until the clip ends, but at least one frame period, as GifEncoder
        // does: a frame grabbed just as Stop was pressed can start after the measured duration.
        var shortest = frame.Time + TimeSpan.FromSeconds(1.0 / _fps);
        var end = _held?.Time ?? (_duration > shortest ? _duration : shortest);

        // The sample reads the frame's own pooled array, without a copy; the pipeline says when
        // it is done with it, and only then does the array go back to the pool.
        var sample = MediaStreamSample.CreateFromBuffer(frame.Pixels.AsBuffer(0, Width * Height * 4), frame.Time);
        sample.Duration = end - frame.Time;
        sample.Processed += (_, _) => frame.Release();
        return sample;
    }

    /// <summary>Waits for the next frame; null once FinishAsync has closed the queue and it is empty.</summary>
    private Frame? Take() => _queue.TryTake(out var frame, Timeout.Infinite) ? frame : null;

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Only a transcode FinishAsync did not see through is still running: that file is discarded.
        if (_operation is { Status: AsyncStatus.Started }) _operation.Cancel();
        while (_queue.TryTake(out var frame)) frame.Release();
        _stream?.Dispose();
    }
}
