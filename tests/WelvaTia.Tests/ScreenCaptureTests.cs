using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using WelvaTia.Cliente;
using Xunit;

namespace WelvaTia.Tests;

public sealed class ScreenCaptureTests
{
    /// <summary>
    /// Builds a 300x200 frame with 4 bytes per pixel, all zero. Each listed pixel is a row-major
    /// index (y * 300 + x), and the first byte of each listed pixel is set to 1.
    /// </summary>
    private static RawScreenFrame Frame(params int[] changedPixels)
    {
        var pixels = new byte[300 * 200 * 4];
        foreach (var pixel in changedPixels) pixels[pixel * 4] = 1;
        return new RawScreenFrame(300, 200, pixels, 0);
    }

    [Fact]
    public void OnlyTheChangedTileIsSent()
    {
        // Pixel (290, 150) lies in the clipped corner tile of a 128-pixel grid.
        var (tiles, keyframe) = ScreenTiles.Select(Frame(), Frame(150 * 300 + 290), 128, 45, keyframeDue: false);
        Assert.False(keyframe);
        // The corner tile starts at (256, 128) and is clipped to the frame edge: 300 - 256 = 44
        // wide and 200 - 128 = 72 high.
        Assert.Equal([new ScreenTile(256, 128, 44, 72)], tiles);
        Assert.Empty(ScreenTiles.Select(Frame(), Frame(), 128, 45, false).Tiles);
    }

    [Fact]
    public void WholeFrameIsSentWhenKeyframeIsDueOrChangePassesFallback()
    {
        // Three of six tiles (50%) changed, past a 45% fallback.
        foreach (var (tiles, keyframe) in new[] { ScreenTiles.Select(Frame(), Frame(), 128, 45, keyframeDue: true), ScreenTiles.Select(Frame(), Frame(0, 128, 256), 128, 45, false) })
        {
            // A keyframe is always a single tile covering the whole 300x200 frame. Pixels 0, 128
            // and 256 fall in the three top-row tiles of the 3x2 grid.
            Assert.True(keyframe);
            Assert.Equal([new ScreenTile(0, 0, 300, 200)], tiles);
        }
    }

    [Fact]
    public void ReceiptCompletesOnceForARecordedFrameOfTheSession()
    {
        var receipts = new ScreenFrameReceipts();
        receipts.Reset("s1");
        receipts.Record("s1", 10);
        Assert.False(receipts.Complete("s1", 11));
        Assert.True(receipts.Complete("s1", 10));
        Assert.False(receipts.Complete("s1", 10));
        receipts.Record("s1", 12);
        // Resetting to another session drops what was recorded for s1, so frame 12 can no longer
        // complete.
        receipts.Reset("s2");
        Assert.False(receipts.Complete("s1", 12));
    }

    [Fact]
    public void PacketIsHeaderLengthHeaderThenJpegsInOrder()
    {
        var packet = ScreenFramePacket.Build(new { type = "screen-tile-batch" }, [[1, 2], [3]]);
        // The first four bytes hold the JSON header length, big-endian. The header follows, then
        // the JPEG bytes concatenated with no separators.
        var length = BinaryPrimitives.ReadInt32BigEndian(packet);
        Assert.Equal("screen-tile-batch", JsonDocument.Parse(Encoding.UTF8.GetString(packet, 4, length)).RootElement.GetProperty("type").GetString());
        Assert.Equal(new byte[] { 1, 2, 3 }, packet[(4 + length)..]);
    }
}
