using System.Diagnostics;
using System.Net.WebSockets;

namespace WelvaTia.Cliente;

public partial class MainWindow
{
    private readonly ScreenCapture _screenCapture;
    private readonly ScreenFrameReceipts _screenFrameReceipts = new();
    private bool _screenFrameBinaryV1;
    private bool _screenTileBinaryV1;
    private int _screenFrameForceKeyframe;

    private Task SendBinaryScreenFrameAsync(string sessionId, ScreenFrame frame, CancellationToken cancellationToken) =>
        SendScreenPacketAsync(new { type = "screen-frame", sessionId, width = frame.Width, height = frame.Height, capturedAt = frame.CapturedAt }, [frame.Jpeg], cancellationToken);

    private Task SendScreenPacketAsync(object header, IReadOnlyList<byte[]> jpegs, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return SendAsync(ScreenFramePacket.Build(header, jpegs), WebSocketMessageType.Binary);
    }

    private Task CaptureLoopLatestFrameAsync(string sessionId, int maxWidth, long jpegQuality, int fps, CancellationToken cancellationToken) =>
        CaptureLoopAckedAsync(sessionId, maxWidth, fps, async (frame, _) =>
        {
            await SendScreenFrameAsync(sessionId, _screenCapture.Encode(frame, jpegQuality), cancellationToken);
            return true;
        }, cancellationToken);

    private Task CaptureLoopTileBatchAsync(string sessionId, int maxWidth, long jpegQuality, int fps, int tileSize, int keyframeIntervalMs, int tileFallbackPercent, CancellationToken cancellationToken)
    {
        RawScreenFrame? lastSent = null;
        var keyframeAt = 0L;
        return CaptureLoopAckedAsync(sessionId, maxWidth, fps, async (frame, timing) =>
        {
            var started = Stopwatch.GetTimestamp();
            // A forced keyframe is cleared here, whether or not the interval is due as well.
            var forced = Interlocked.Exchange(ref _screenFrameForceKeyframe, 0) == 1;
            var (tiles, keyframe) = ScreenTiles.Select(lastSent, frame, tileSize, tileFallbackPercent, forced || Environment.TickCount64 - keyframeAt >= keyframeIntervalMs);
            timing.AddDelta(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            if (tiles.Count == 0) return false;
            if (keyframe) keyframeAt = Environment.TickCount64;
            lastSent = frame;
            var jpegs = _screenCapture.EncodeTiles(frame, jpegQuality, tiles);
            await SendScreenPacketAsync(new
            {
                type = "screen-tile-batch", sessionId, width = frame.Width, height = frame.Height, capturedAt = frame.CapturedAt, keyframe,
                tiles = tiles.Select((tile, i) => new { x = tile.X, y = tile.Y, width = tile.Width, height = tile.Height, length = jpegs[i].Length })
            }, jpegs, cancellationToken);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Captures at fps. A capture waits for an acknowledgement permit until the next capture is
    /// due and is replaced by that capture if none comes, so the newest frame is the one sent.
    /// send returns false when it sent nothing; the permit then goes back.
    /// </summary>
    private async Task CaptureLoopAckedAsync(string sessionId, int maxWidth, int fps, Func<RawScreenFrame, ScreenTimingAccumulator, Task<bool>> send, CancellationToken cancellationToken)
    {
        var delay = TimeSpan.FromMilliseconds(Math.Max(100, 1000.0 / fps));
        var timing = new ScreenTimingAccumulator();
        var reportAt = Environment.TickCount64 + 5000;
        try
        {
            while (!cancellationToken.IsCancellationRequested && _remoteSessionActive && _currentSessionId == sessionId)
            {
                var started = Stopwatch.GetTimestamp();
                var frame = _screenCapture.CaptureRaw(maxWidth);
                timing.AddCapture(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                var waiting = Stopwatch.GetTimestamp();
                if (!await _screenFrameAckPermit.WaitAsync(delay, cancellationToken))
                {
                    timing.AddReplacement();
                    continue;
                }
                timing.AddPermit(Stopwatch.GetElapsedTime(waiting).TotalMilliseconds);
                timing.AddQueueAge(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - frame.CapturedAt);
                // Recorded before sending, so an acknowledgement cannot arrive ahead of its receipt.
                _screenFrameReceipts.Record(sessionId, frame.CapturedAt);
                var sending = Stopwatch.GetTimestamp();
                if (await send(frame, timing))
                    timing.AddSend(Stopwatch.GetElapsedTime(sending).TotalMilliseconds);
                else if (_screenFrameReceipts.Complete(sessionId, frame.CapturedAt))
                    ReturnScreenFrameAckPermit(cancellationToken);
                if (Environment.TickCount64 >= reportAt)
                {
                    reportAt = Environment.TickCount64 + 5000;
                    if (timing.SnapshotAndReset() is { HasSamples: true } snapshot)
                        Trace.WriteLine("Telemetria de tela " + sessionId + ": " + snapshot);
                }
                var rest = delay - Stopwatch.GetElapsedTime(started);
                if (rest > TimeSpan.Zero) await Task.Delay(rest, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() => StatusText.Text = "A transmissão da tela foi interrompida: " + ex.Message);
        }
    }

    private async Task SendScreenFrameAsync(string sessionId, ScreenFrame frame, CancellationToken cancellationToken)
    {
        // Chooses the binary frame form only when the server's binary frame flag is set;
        // otherwise sends the JPEG as base64 inside JSON.
        if (_screenFrameBinaryV1)
            await SendBinaryScreenFrameAsync(sessionId, frame, cancellationToken);
        else
            await SendAsync(new { type = "screen-frame", sessionId, width = frame.Width, height = frame.Height, image = frame.Base64Jpeg, capturedAt = frame.CapturedAt });
    }
}
