/*
 * Builds an AVI file in one forward pass. The constructor writes the RIFF header, the header list
 * with its main, stream and format chunks, and opens the movi list. Each WriteFrame call appends
 * one JPEG as a chunk and records its offset and length. Dispose closes the movi list, appends the
 * idx1 index built from those records, then seeks back to fill in the sizes and frame counts.
 * Fields written as zero have their positions kept in readonly fields so they can be patched once
 * the final values are known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TradeApp.Controls.Render.Recording;

/// <summary>
/// Writes an AVI file containing a single MJPEG-compressed video stream.
/// The frame index and the frame counts in the headers are written when
/// the writer is disposed.
/// </summary>
internal sealed class AviMjpegWriter : IDisposable
{
  internal const long MaxLength = 1887436800;

  private readonly FileStream stream;

  private readonly BinaryWriter output;

  /// <summary>
  /// Offset from the movi tag and JPEG byte length of each frame, in write order; Dispose turns
  /// each pair into one idx1 entry.
  /// </summary>
  private readonly List<(int Offset, int Length)> frames = [];

  /// <summary>
  /// These positions point at fields first written as zero and patched in Dispose, once the frame
  /// count or the chunk end is known.
  /// </summary>
  private readonly long mainHeaderFrameCount;

  private readonly long streamHeaderFrameCount;

  private readonly long riffSize;

  private readonly long moviSize;

  private readonly long moviDataStart;

  private readonly string filePath;

  private readonly int frameWidth;

  private readonly int frameHeight;

  /// <param name="path">Target file path.</param>
  /// <param name="width">Frame width in pixels.</param>
  /// <param name="height">Frame height in pixels.</param>
  /// <param name="framesPerSecond">Constant playback speed.</param>
  internal AviMjpegWriter(string path, int width, int height, int framesPerSecond)
  {
    filePath = path;
    frameWidth = width;
    frameHeight = height;
    stream = new(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1024 * 1024);
    output = new BinaryWriter(stream, Encoding.ASCII, true);

    Fourcc("RIFF");
    riffSize = stream.Position;
    output.Write(0);
    Fourcc("AVI ");

    Fourcc("LIST");
    long headerList = stream.Position;
    output.Write(0);
    Fourcc("hdrl");

    // Main AVI header.
    Fourcc("avih");
    // 56 is the byte count of the ten ints and two longs that follow; fixed chunk sizes here are
    // literal rather than patched.
    output.Write(56);
    // Microseconds per frame, e.g. 30 fps gives 33333; a rate of zero throws
    // DivideByZeroException.
    output.Write(1000000 / framesPerSecond);
    output.Write(0);
    output.Write(0);
    output.Write(16);
    mainHeaderFrameCount = stream.Position;
    output.Write(0);
    output.Write(0);
    output.Write(1);
    output.Write(0);
    output.Write(width);
    output.Write(height);
    output.Write(0L);
    output.Write(0L);

    Fourcc("LIST");
    long streamList = stream.Position;
    output.Write(0);
    Fourcc("strl");

    // Video stream header.
    Fourcc("strh");
    output.Write(56);
    Fourcc("vids");
    Fourcc("MJPG");
    output.Write(0);
    output.Write((short)0);
    output.Write((short)0);
    output.Write(0);
    // A scale of 1 and a rate of framesPerSecond set the stream's speed to framesPerSecond frames
    // per second.
    output.Write(1);
    output.Write(framesPerSecond);
    output.Write(0);
    streamHeaderFrameCount = stream.Position;
    output.Write(0);
    output.Write(0);
    output.Write(-1);
    output.Write(0);
    output.Write((short)0);
    output.Write((short)0);
    output.Write((short)width);
    output.Write((short)height);

    // Bitmap format of the stream.
    Fourcc("strf");
    output.Write(40);
    output.Write(40);
    output.Write(width);
    output.Write(height);
    output.Write((short)1);
    output.Write((short)24);
    Fourcc("MJPG");
    // Uncompressed size of a 24-bit frame, e.g. 640 by 480 gives 921600.
    output.Write(width * height * 3);
    output.Write(0);
    output.Write(0);
    output.Write(0);
    output.Write(0);

    // Both lists end here, so each size is the distance from its own size field to this point.
    Sized(streamList);
    Sized(headerList);

    Fourcc("LIST");
    moviSize = stream.Position;
    output.Write(0);
    // Frame offsets are counted from the movi tag, so the first frame's offset is 4.
    moviDataStart = stream.Position;
    Fourcc("movi");
  }

  internal string Path => filePath;

  internal int Width => frameWidth;

  internal int Height => frameHeight;

  internal int FrameCount => frames.Count;

  internal long Length => stream.Position;

  public void Dispose()
  {
    try
    {
      // The movi list must be closed before idx1 is appended, because idx1 follows it inside RIFF.
      Sized(moviSize);
      Fourcc("idx1");
      // Each entry is 16 bytes: tag, flags, offset and length.
      output.Write(frames.Count * 16);
      foreach (var (offset, length) in frames)
      {
        Fourcc("00dc");
        output.Write(16);
        output.Write(offset);
        output.Write(length);
      }

      Sized(riffSize);
      long end = stream.Position;
      stream.Position = mainHeaderFrameCount;
      output.Write(frames.Count);
      stream.Position = streamHeaderFrameCount;
      output.Write(frames.Count);
      // Restoring the end position keeps Length reporting the full file size.
      stream.Position = end;
    }
    finally
    {
      // The writer was created with leaveOpen, so the stream needs its own Dispose.
      output.Dispose();
      stream.Dispose();
    }
  }

  internal void WriteFrame(ReadOnlySpan<byte> jpeg)
  {
    frames.Add(((int)(stream.Position - moviDataStart), jpeg.Length));
    Fourcc("00dc");
    output.Write(jpeg.Length);
    output.Write(jpeg);
    // RIFF chunks are padded to an even size and the pad byte is not counted in the chunk size,
    // e.g. a 1001-byte JPEG takes 8 + 1001 + 1 = 1010 bytes.
    if ((jpeg.Length & 1) is not 0) output.Write((byte)0);
  }

  private void Fourcc(string value)
  {
    Span<byte> bytes = stackalloc byte[4];
    // Every tag passed is four ASCII characters, which fill the span exactly.
    Encoding.ASCII.GetBytes(value.AsSpan(), bytes);
    output.Write(bytes);
  }

  private void Sized(long sizeOffset)
  {
    // The size excludes the 4-byte field itself: a field at 100 with the end at 160 gets 56.
    long end = stream.Position;
    stream.Position = sizeOffset;
    output.Write((int)(end - sizeOffset - 4));
    stream.Position = end;
  }
}
