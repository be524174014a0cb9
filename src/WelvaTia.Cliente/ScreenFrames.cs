using System.Buffers.Binary;
using System.Text.Json;

namespace WelvaTia.Cliente;

internal readonly record struct ScreenMetrics(int MonitorCount, int Width, int Height);

/// <summary>
/// Pixels are 32-bit rows of Width * 4 bytes, top row first; CapturedAt is in Unix milliseconds.
/// </summary>
internal sealed record RawScreenFrame(int Width, int Height, byte[] Pixels, long CapturedAt);

internal sealed record ScreenFrame(int Width, int Height, byte[] Jpeg, long CapturedAt)
{
    public string Base64Jpeg => Convert.ToBase64String(Jpeg);
}

internal readonly record struct ScreenTile(int X, int Y, int Width, int Height);

internal static class ScreenTiles
{
    /// <summary>
    /// The whole frame as one tile (a keyframe) when one is due, when the last sent frame is
    /// missing or of another size, or when the changed tiles pass fallbackPercent of all tiles;
    /// otherwise only the tiles that differ from the last sent frame, possibly none.
    /// </summary>
    public static (List<ScreenTile> Tiles, bool Keyframe) Select(RawScreenFrame? lastSent, RawScreenFrame current, int tileSize, int fallbackPercent, bool keyframeDue)
    {
        List<ScreenTile> whole = [new(0, 0, current.Width, current.Height)];
        if (keyframeDue || lastSent is null || lastSent.Width != current.Width || lastSent.Height != current.Height)
            return (whole, true);
        var total = 0;
        var changed = new List<ScreenTile>();
        for (var y = 0; y < current.Height; y += tileSize)
            for (var x = 0; x < current.Width; x += tileSize, total++)
            {
                var tile = new ScreenTile(x, y, Math.Min(tileSize, current.Width - x), Math.Min(tileSize, current.Height - y));
                if (Differs(lastSent, current, tile)) changed.Add(tile);
            }
        return changed.Count * 100 > total * fallbackPercent ? (whole, true) : (changed, false);
    }

    private static bool Differs(RawScreenFrame previous, RawScreenFrame current, ScreenTile tile)
    {
        for (var row = tile.Y; row < tile.Y + tile.Height; row++)
        {
            var start = (row * current.Width + tile.X) * 4;
            if (!previous.Pixels.AsSpan(start, tile.Width * 4).SequenceEqual(current.Pixels.AsSpan(start, tile.Width * 4)))
                return true;
        }
        return false;
    }
}

/// <summary>
/// Capture times of the frames sent and not yet acknowledged in the current acknowledgement session.
/// </summary>
internal sealed class ScreenFrameReceipts
{
    private readonly HashSet<long> _pending = [];
    private string? _sessionId;

    public void Reset(string sessionId)
    {
        lock (_pending) { _sessionId = sessionId; _pending.Clear(); }
    }

    public void Record(string sessionId, long capturedAtMs)
    {
        lock (_pending) if (sessionId == _sessionId) _pending.Add(capturedAtMs);
    }

    /// <summary>True once for a recorded frame of this session.</summary>
    public bool Complete(string sessionId, long capturedAtMs)
    {
        lock (_pending) return sessionId == _sessionId && _pending.Remove(capturedAtMs);
    }
}

internal static class ScreenFramePacket
{
    /// <summary>
    /// One binary message: the 4-byte big-endian length of the UTF-8 JSON header, the header,
    /// then each JPEG's bytes in order.
    /// </summary>
    public static byte[] Build(object header, IReadOnlyList<byte[]> jpegs)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        var packet = new byte[4 + json.Length + jpegs.Sum(jpeg => jpeg.Length)];
        BinaryPrimitives.WriteInt32BigEndian(packet, json.Length);
        json.CopyTo(packet, 4);
        var offset = 4 + json.Length;
        foreach (var jpeg in jpegs)
        {
            jpeg.CopyTo(packet, offset);
            offset += jpeg.Length;
        }
        return packet;
    }
}
