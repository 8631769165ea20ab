/*
 * Records a rendered surface region to Motion-JPEG AVI files. Capture runs on the render side: it
 * rate-limits snapshots, keeps the two newest, and copies older ones into pooled pixel buffers
 * that it posts on a channel with a sequence number. One to three encoder tasks drain that channel
 * and JPEG-encode in parallel. CommitEncoded puts the results back in sequence order before Write
 * adds them to the file, repeating the last frame to fill time gaps and starting a new part file
 * on a size change or when the file grows too large. StopAsync completes the channel, and the
 * result is built only after every encoder has finished and the writer is disposed.
 */
namespace TradeApp.Controls.Render.Recording;

using System.Diagnostics;
using Avalonia.Skia;
using SkiaSharp;
using TradeApp.Core;
using TradeApp.Models.Notification;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Avalonia.Threading;
using System.Threading.Tasks;
using Avalonia.Platform;
using System.Threading;
using static TradeApp.Core.ProgramCore;

internal sealed partial class FrameRecorder
{
    internal const int FramesPerSecond = 30;

    private const int JpegQuality = 80;

    /// <summary>
    /// 1800 MiB; once the current file's Length exceeds this, the next frame opens a new part file.
    /// </summary>
    private const long SizeLimitBytes = 1800L * 1024 * 1024;

    /// <summary>
    /// In TimeSpan ticks this is just under 30 ms, so snapshots requested closer together than that
    /// are skipped.
    /// </summary>
    private static readonly long minFrameInterval = 299_999;

    /// <summary>
    /// Guards the staging queue, the stop flag and the sequence counter; all channel writes happen
    /// under it, which keeps the single-writer option valid.
    /// </summary>
    private readonly Lock gate = new();

    private readonly Queue<StagedFrame> stagedFrames = new();

    private readonly Channel<CapturedFrame> capturedFrames = Channel.CreateUnbounded<CapturedFrame>(
        new UnboundedChannelOptions() { SingleWriter = true });

    /// <summary>
    /// Pixel buffers handed back by encoders and reused by RentByte.
    /// </summary>
    private readonly ConcurrentBag<byte[]> bytePool = [];

    private readonly Lock encodeLock = new();

    /// <summary>
    /// Encoded frames waiting here until every earlier sequence number has been written.
    /// </summary>
    private readonly Dictionary<long, EncodedFrame> encodedFrames = [];

    private readonly string aviPath;

    private readonly Task consumer;

    private readonly List<string> writtenFiles = [];

    private bool isStopped;

    private long lastCaptureTime = long.MinValue;

    private long enqueueSeq;

    /// <summary>
    /// Frames copied into buffers but not yet through encoding; FinishFrame drops new frames while
    /// this is 6 or more.
    /// </summary>
    private int inFlight;

    private long nextEncodeSeq;

    private AviMjpegWriter? aviWriter;

    private long firstEncodeTime;

    /// <summary>
    /// Slot index of the last frame written to the current file; it is -1 right after a file opens,
    /// so the first frame lands at slot 0.
    /// </summary>
    private long writtenVideoFrames;

    private byte[]? lastJpeg;

    private int capturedFrameCount;

    private int droppedFrameCount;

    private int writtenFrameCount;

    /// <summary>
    /// Summed Stopwatch ticks spent in the Capture calls that stage a frame, used for the average
    /// capture cost.
    /// </summary>
    private long captureTimestamp;

    internal FrameRecorder(string basePath)
    {
        aviPath = basePath;

        // For example, 8 processors give 2 encoders, 16 give 4 clamped to 3, and 2 give 0 raised
        // to 1.
        var encoderCount = Math.Clamp(Environment.ProcessorCount / 4, 1, 3);

        var encoders = new Task[encoderCount];

        for (var i = 0; i < encoders.Length; i++)
        {
            // StartNew with an async delegate returns a task of a task; Unwrap gives one that ends
            // only when the whole read loop ends, which is what WhenAll must wait for.
            encoders[i] = Task.Factory.StartNew(EncodeAndWriteAsync,
                default, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        consumer = DisposeAfterEncodeCompleteAsync(encoders);
    }


    internal void Capture(ISkiaSharpApiLease lease, SKRectI area, TimeSpan now)
    {
        var start = Stopwatch.GetTimestamp();

        using (gate.EnterScope())
        {
            if (isStopped || (lastCaptureTime != long.MinValue && now.Ticks - lastCaptureTime < minFrameInterval))
            {
                return;
            }

            if (lease.SkSurface is not { } surface)
                return;

            // The interval is claimed before the snapshot succeeds, so a failed snapshot still
            // blocks captures until the interval has passed.
            lastCaptureTime = now.Ticks;

            if (surface.Snapshot(area) is not { } snapshot)
                return;

            // A snapshot that is the same object as one already staged is not staged a second
            // time.
            foreach (var staged in stagedFrames)
            {
                if (ReferenceEquals(staged.Image, snapshot))
                    return;
            }

            stagedFrames.Enqueue(new(snapshot, Stopwatch.GetTimestamp(), GpuSwapChain.GetCompositorReleaseQueue()));

            capturedFrameCount++;

            // Only the newest two snapshots stay staged; older ones are copied out now.
            while (stagedFrames.Count > 2)
            {
                FinishFrame(stagedFrames.Dequeue());
            }
        }

        captureTimestamp += Stopwatch.GetTimestamp() - start;
    }


    internal Task<RecordingResult> StopAsync()
    {
        using (gate.EnterScope())
        {
            if (!isStopped)
            {
                isStopped = true;

                // Staged snapshots are not encoded on stop; they go to their compositor release
                // queue instead.
                while (stagedFrames.TryDequeue(out var staged))
                {
                    staged.ReleaseQueue.Enqueue(staged.Image);
                }

                // Completing the channel lets the encoders drain frames already posted and then
                // end their loops. A repeated call skips this block but still returns a result
                // once encoding ends.
                capturedFrames.Writer.TryComplete();
            }
        }

        return BuildResultAsync();
    }


    private async Task<RecordingResult> BuildResultAsync()
    {
        await consumer.ConfigureAwait(false);

        // Average capture cost in milliseconds: summed ticks divided by the captured count, or 0
        // when nothing was captured.
        return new RecordingResult(writtenFiles, capturedFrameCount, droppedFrameCount, writtenFrameCount,
            capturedFrameCount > 0 ? Stopwatch.GetElapsedTime(0, captureTimestamp).TotalMilliseconds / capturedFrameCount : 0);
    }

    private unsafe void FinishFrame(StagedFrame staged)
    {
        // The snapshot is disposed on every path, whether its pixels are copied or the frame is
        // dropped.
        using var image = staged.Image;

        if (Volatile.Read(in inFlight) >= 6)
        {
            Interlocked.Increment(ref droppedFrameCount);

            return;
        }

        var info = new SKImageInfo(image.Width, image.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul);

        var buffer = RentByte(info.BytesSize);

        bool readPixelSuccessfully;

        fixed (byte* pointer = buffer)
        {
            readPixelSuccessfully = image.ReadPixels(info, (nint)pointer, info.RowBytes);
        }

        if (!readPixelSuccessfully)
        {
            bytePool.Add(buffer);

            Interlocked.Increment(ref droppedFrameCount);
        }
        else
        {
            Interlocked.Increment(ref inFlight);

            // The sequence number increments under gate, so the numbers have no gaps in posting
            // order, and CommitEncoded restores that order.
            capturedFrames.Writer.TryWrite(new(enqueueSeq++, staged.Timestamp, info, buffer));
        }
    }

    private byte[] RentByte(int length)
    {
        while (bytePool.TryTake(out var buffer))
        {
            // Buffers that are too small are taken out of the pool and not returned, so the pool
            // shifts toward the current frame size.
            if (buffer.Length < length)
                continue;

            return buffer;
        }

        return GC.AllocateUninitializedArray<byte>(length);
    }

    private void CommitEncoded(EncodedFrame frame)
    {
        using (encodeLock.EnterScope())
        {
            // Example: with nextEncodeSeq at 0, frame 1 arrives first and waits; when frame 0
            // arrives, both are written in one pass and nextEncodeSeq becomes 2.
            encodedFrames.Add(frame.Sequence, frame);

            while (encodedFrames.Remove(nextEncodeSeq, out var encoded))
            {
                nextEncodeSeq++;

                // The sequence has already advanced, so a failed write is only logged and later
                // frames are not blocked.
                try
                {
                    Write(encoded);
                }
                catch (Exception b)
                {
                    LogManager.Logging(AppNotification.RenderError, b);
                }
            }
        }
    }

    private void Write(EncodedFrame encoded)
    {
        // Frames that failed to encode still pass through here in order and are counted as
        // dropped.
        if (encoded.Jpeg == null)
        {
            Interlocked.Increment(ref droppedFrameCount);
            return;
        }

        if (aviWriter == null || aviWriter.Width != encoded.Width ||
            aviWriter.Height != encoded.Height || aviWriter.Length > SizeLimitBytes)
        {
            aviWriter?.Dispose();

            // Part files are named base.avi, then base_part2.avi, base_part3.avi and so on.
            var path = writtenFiles.Count == 0 ? aviPath + ".avi" :
                $"{aviPath}_part{writtenFiles.Count + 1}.avi";

            aviWriter = new AviMjpegWriter(path, encoded.Width, encoded.Height, FramesPerSecond);

            writtenFiles.Add(path);

            firstEncodeTime = encoded.Timestamp;

            writtenVideoFrames = -1;

            lastJpeg = null;
        }

        // The slot comes from the time elapsed since the file's first frame: 0.2 s at 30 fps gives
        // slot 6.
        var videoFrame = (long)Math.Round(Stopwatch.GetElapsedTime(firstEncodeTime, encoded.Timestamp)
            .TotalSeconds * FramesPerSecond, MidpointRounding.AwayFromZero);

        // Two frames that round to the same slot go into consecutive slots instead.
        if (videoFrame <= writtenVideoFrames)
            videoFrame = writtenVideoFrames + 1;

        if (lastJpeg != null)
        {
            // Gaps are filled with the previous JPEG so playback timing follows capture time: if
            // slot 3 was written last and the new slot is 6, slots 4 and 5 repeat the previous
            // frame.
            for (var index = writtenVideoFrames + 1; index < videoFrame; index++)
            {
                aviWriter.WriteFrame(lastJpeg);

                writtenFrameCount++;
            }
        }

        aviWriter.WriteFrame(encoded.Jpeg);

        writtenVideoFrames = videoFrame;

        lastJpeg = encoded.Jpeg;
    }

    /// <summary>
    /// One encoder: takes captured frames off the channel until it is completed, encodes each to
    /// JPEG (a frame that fails to encode goes on as a dropped one), gives the pixel buffer back
    /// to the pool and hands the result to CommitEncoded, which writes in capture order.
    /// </summary>
    private async Task EncodeAndWriteAsync()
    {
        await foreach (var frame in capturedFrames.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            byte[]? jpeg = null;
            try
            {
                using var image = SKImage.FromPixelCopy(frame.Info, frame.Buffer, frame.Info.RowBytes);
                using var data = image?.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
                jpeg = data?.ToArray();
            }
            catch (Exception e)
            {
                LogManager.Logging(AppNotification.RenderError, e);
            }
            finally
            {
                // The buffer and the in-flight count are released before committing, so the
                // throttle tracks pixel buffers held, not frames waiting for their turn in order.
                bytePool.Add(frame.Buffer);
                Interlocked.Decrement(ref inFlight);
            }

            // A failed encode is still committed with a null JPEG so its sequence number is
            // filled; without it, CommitEncoded would hold back every later frame.
            CommitEncoded(new(frame.Sequence, frame.Timestamp, frame.Info.Width, frame.Info.Height, jpeg));
        }
    }

    private async Task DisposeAfterEncodeCompleteAsync(Task[] encoders)
    {
        try
        {
            await Task.WhenAll(encoders).ConfigureAwait(false);
        }
        catch (Exception a)
        {
            LogManager.Logging(AppNotification.RenderError, a);
        }
        finally
        {
            // Disposal takes encodeLock so it cannot overlap a write, and it runs after all
            // encoders end, even if one of them faulted.
            using (encodeLock.EnterScope())
            {
                aviWriter?.Dispose();
                aviWriter = null;
            }

            bytePool.Clear();
        }
    }

    private readonly record struct StagedFrame(SKImage Image, long Timestamp, ConcurrentQueue<IDisposable> ReleaseQueue);

    private readonly record struct CapturedFrame(long Sequence, long Timestamp, SKImageInfo Info, byte[] Buffer);

    private readonly record struct EncodedFrame(long Sequence, long Timestamp, int Width, int Height, byte[]? Jpeg);
}
