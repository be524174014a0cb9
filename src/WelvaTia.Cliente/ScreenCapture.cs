using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WelvaTia.Cliente;

/// <summary>Copies the primary screen through GDI (System.Drawing) and scales it down.</summary>
internal sealed class GdiScreenCaptureBackend : IScreenCaptureBackend
{
    public string Status => "GDI CopyFromScreen (System.Drawing), tela principal";

    public RawScreenFrame TryCapture(ScreenMetrics metrics, int targetWidth)
    {
        // The primary screen starts at the origin of the virtual screen.
        using var screen = new Bitmap(metrics.Width, metrics.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(0, 0, 0, 0, screen.Size);
        var capturedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var width = Math.Clamp(targetWidth, 1, metrics.Width);
        using var scaled = width == metrics.Width ? null : new Bitmap(screen, width, Math.Max(1, metrics.Height * width / metrics.Width));
        var source = scaled ?? screen;
        var data = source.LockBits(new Rectangle(Point.Empty, source.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // 32-bit rows carry no padding, so the stride is Width * 4.
            var pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            return new RawScreenFrame(data.Width, data.Height, pixels, capturedAt);
        }
        finally { source.UnlockBits(data); }
    }

    public void Dispose() { }
}

internal sealed class ScreenCapture
{
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
    private readonly IScreenCaptureBackend _backend = new GdiScreenCaptureBackend();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    // SM_CMONITORS, SM_CXSCREEN and SM_CYSCREEN.
    public ScreenMetrics GetPrimaryScreenMetrics() => new(GetSystemMetrics(80), GetSystemMetrics(0), GetSystemMetrics(1));

    public RawScreenFrame CaptureRaw(int maxWidth) => _backend.TryCapture(GetPrimaryScreenMetrics(), maxWidth);

    public ScreenFrame CapturePrimaryScreen(int maxWidth, long jpegQuality) => Encode(CaptureRaw(maxWidth), jpegQuality);

    public ScreenFrame Encode(RawScreenFrame frame, long jpegQuality) =>
        new(frame.Width, frame.Height, EncodeTiles(frame, jpegQuality, [new(0, 0, frame.Width, frame.Height)])[0], frame.CapturedAt);

    /// <summary>One JPEG per tile, in the tiles' order.</summary>
    public List<byte[]> EncodeTiles(RawScreenFrame frame, long jpegQuality, IEnumerable<ScreenTile> tiles)
    {
        var handle = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
        try
        {
            using var bitmap = new Bitmap(frame.Width, frame.Height, frame.Width * 4, PixelFormat.Format32bppArgb, handle.AddrOfPinnedObject());
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, jpegQuality);
            return tiles.Select(tile =>
            {
                // A whole-frame tile is encoded from the frame itself, without a copy.
                using var part = tile == new ScreenTile(0, 0, frame.Width, frame.Height) ? null : bitmap.Clone(new Rectangle(tile.X, tile.Y, tile.Width, tile.Height), bitmap.PixelFormat);
                using var stream = new MemoryStream();
                (part ?? bitmap).Save(stream, JpegCodec, parameters);
                return stream.ToArray();
            }).ToList();
        }
        finally { handle.Free(); }
    }
}
