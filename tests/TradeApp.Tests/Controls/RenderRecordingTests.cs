using System.Buffers.Binary;
using System.Text;
using TradeApp.Controls.Render.Recording;

namespace TradeApp.Tests.Controls;

/// <summary>
/// A DOM or chart recording is an MJPEG AVI written frame by frame: the file must carry the frame
/// count in its headers and an index that points at each frame.
/// </summary>
public class RenderRecordingTests
{
    [Fact]
    public void RecordedFramesAreIndexedAndCounted()
    {
        var path = Path.Combine(Path.GetTempPath(), $"recording-{Guid.NewGuid():N}.avi");
        byte[][] frames = [[1, 2, 3], [4, 5, 6, 7], [8]];
        try
        {
            using (var writer = new AviMjpegWriter(path, 64, 32, 30))
            {
                foreach (var frame in frames)
                    writer.WriteFrame(frame);
                Assert.Equal(3, writer.FrameCount);
            }

            var file = File.ReadAllBytes(path);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(file, 0, 4));
            Assert.Equal(file.Length - 8, BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(4)));

            // avih: the total frame count follows four fields after its size.
            var avih = IndexOf(file, "avih");
            Assert.Equal(3, BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(avih + 8 + 16)));

            // Each index entry points, from the "movi" tag, at a "00dc" chunk of the frame's length,
            // odd frames padded so the next chunk starts on an even offset.
            var movi = IndexOf(file, "movi");
            var idx1 = IndexOf(file, "idx1");
            Assert.Equal(frames.Length * 16, BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(idx1 + 4)));
            for (var i = 0; i < frames.Length; i++)
            {
                var entry = idx1 + 8 + i * 16;
                var offset = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(entry + 8));
                var length = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(entry + 12));
                Assert.Equal(0, offset % 2);
                Assert.Equal("00dc", Encoding.ASCII.GetString(file, movi + offset, 4));
                Assert.Equal(frames[i], file.AsSpan(movi + offset + 8, length).ToArray());
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static int IndexOf(byte[] file, string tag)
    {
        var index = file.AsSpan().IndexOf(Encoding.ASCII.GetBytes(tag));
        Assert.True(index >= 0, tag);
        return index;
    }
}
