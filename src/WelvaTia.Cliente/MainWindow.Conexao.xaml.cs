/*
 * Sends messages to the central over the current WebSocket, shows and hides a reconnect overlay,
 * updates the connection badge, and defines helper types for incoming uploads, routing product
 * options and screen-timing telemetry. The object overload of SendAsync serializes to UTF-8 JSON
 * and hands the bytes to the byte overload. That overload checks the socket once before and once
 * after taking _sendLock, so a frame is not written to a socket that a reconnection has already
 * replaced. HideReconnectOverlay keeps the overlay up until MinimumReconnectOverlayDisplay has
 * passed since it was first shown, and a later ShowReconnectOverlay cancels that pending hide.
 * ScreenTimingAccumulator collects per-stage timings from any thread without locks until
 * SnapshotAndReset drains them into a ScreenTimingSnapshot.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using WpfMediaBrushes = System.Windows.Media.Brushes;
using WpfMediaColor = System.Windows.Media.Color;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using LegacyBitmap = System.Drawing.Bitmap;
using LegacyGraphics = System.Drawing.Graphics;
using LegacyImage = System.Drawing.Image;
using LegacyPoint = System.Drawing.Point;
using LegacyRectangle = System.Drawing.Rectangle;
using LegacyRegionMode = System.Drawing.Drawing2D.CombineMode;
using LegacySize = System.Drawing.Size;
using WpfApplication = System.Windows.Application;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRichTextBox = System.Windows.Controls.RichTextBox;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using WpfVerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfWindow = System.Windows.Window;

namespace WelvaTia.Cliente;

public partial class MainWindow
{
    /// <summary>
    /// Uses default JsonSerializer options, and the payload goes out as one complete text message.
    /// </summary>
    private Task SendAsync(object payload) => SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)), WebSocketMessageType.Text);

    private async Task SendAsync(byte[] bytes, WebSocketMessageType messageType)
    {
        var socket = _socket;
        // A null socket also fails here, because null?.State is not Open. This check sits outside
        // the try, so it throws without waiting on the lock and without invalidating anything.
        if (socket?.State != WebSocketState.Open) throw new InvalidOperationException("WebSocket não conectado.");
        // If _cts is cancelled while waiting, the exception comes from here, before the try, so
        // the finally never releases a lock that was never taken.
        await _sendLock.WaitAsync(_cts.Token);
        try
        {
            // Reconexoes podem formar novo socket enquanto uma tarefa antiga chegou
            // aqui. Nunca pode gravar um frame novo no canal ja considerado morto.
            if (!ReferenceEquals(_socket, socket) || socket.State != WebSocketState.Open)
                throw new InvalidOperationException("A conexão foi substituída antes do envio.");

            // endOfMessage is true, so each call writes one whole message and concurrent senders
            // cannot interleave fragments under the lock.
            await socket.SendAsync(new ArraySegment<byte>(bytes), messageType, true, _cts.Token);
        }
        catch
        {
            // Um envio interrompido pode deixar o WebSocket em estado corrompido.
            // O agente precisa perceber isso no próprio envio.
            InvalidateCurrentSocket(socket, "A conexão com a central caiu durante o envio. Reconectando automaticamente...");
            // Every failure inside the try, including the replacement check above, passes the
            // captured socket to InvalidateCurrentSocket and is then rethrown, so the caller still
            // sees the original exception.
            throw;
        }
        finally
        {
            // Reached only after WaitAsync succeeded, which keeps the semaphore count balanced.
            _sendLock.Release();
        }
    }

    private void ShowReconnectOverlay()
    {
        // The overlay is only shown while there is a session id; otherwise the call does nothing.
        if (ReconnectOverlay == null || string.IsNullOrWhiteSpace(_currentSessionId)) return;
        // Cancelling a delayed hide from HideReconnectOverlay stops it from collapsing an overlay
        // that a new drop has just asked to show.
        _reconnectOverlayHideCts?.Cancel();
        _reconnectOverlayHideCts?.Dispose();
        _reconnectOverlayHideCts = null;
        // The timestamp is set only on the hidden-to-visible change, so repeated calls measure the
        // minimum display time from the first appearance.
        if (ReconnectOverlay.Visibility != Visibility.Visible)
            _reconnectOverlayShownAt = DateTimeOffset.UtcNow;
        ReconnectOverlay.Visibility = Visibility.Visible;
    }

    private void HideReconnectOverlay()
    {
        if (ReconnectOverlay == null) return;
        // An overlay that is already hidden needs no delay, and only its stale timestamp is
        // cleared.
        if (ReconnectOverlay.Visibility != Visibility.Visible)
        {
            _reconnectOverlayShownAt = null;
            return;
        }

        // A missing timestamp counts as shown just now, which means the full minimum time is
        // waited.
        var shownAt = _reconnectOverlayShownAt ?? DateTimeOffset.UtcNow;
        // For example, with a 3 s minimum and an overlay shown 1.2 s ago, remaining is 1.8 s and
        // the hide is delayed. At 3.5 s, remaining is negative and the overlay hides at once.
        var remaining = MinimumReconnectOverlayDisplay - (DateTimeOffset.UtcNow - shownAt);
        if (remaining <= TimeSpan.Zero)
        {
            HideReconnectOverlayImmediately();
            return;
        }

        _reconnectOverlayHideCts?.Cancel();
        _reconnectOverlayHideCts?.Dispose();
        var hideCts = new CancellationTokenSource();
        _reconnectOverlayHideCts = hideCts;
        // Fire-and-forget. Cancelling hideCts makes Task.Delay throw, and the empty catch absorbs
        // it.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(remaining, hideCts.Token);
                await Dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, because a Show may cancel the token after
                    // the delay finished but before this callback runs.
                    if (!hideCts.IsCancellationRequested) HideReconnectOverlayImmediately();
                });
            }
            catch
            {
                // Uma nova conexão assumiu e manteve o aviso visível.
            }
        });
    }

    /// <summary>
    /// Also cancels any pending delayed hide, so a later timer cannot act on state reset here.
    /// </summary>
    private void HideReconnectOverlayImmediately()
    {
        _reconnectOverlayHideCts?.Cancel();
        _reconnectOverlayHideCts?.Dispose();
        _reconnectOverlayHideCts = null;
        _reconnectOverlayShownAt = null;
        if (ReconnectOverlay != null) ReconnectOverlay.Visibility = Visibility.Collapsed;
    }

    private void SetConnectionState(bool connected, string text)
    {
        // The local input block notice is hidden on disconnect and is not shown again here on
        // connect.
        if (!connected)
            LocalInputBlockNotice.Visibility = Visibility.Collapsed;
        ConnectionText.Text = text;
        // Green when connected, gray otherwise. A new brush is created on every call.
        ConnectionBadge.Background = connected
            ? new SolidColorBrush(WpfMediaColor.FromRgb(0x16, 0x7A, 0x45))
            : new SolidColorBrush(WpfMediaColor.FromRgb(0x4b, 0x55, 0x63));
    }

    private static string GetOrCreateDeviceId() => AgentDeviceIdentity.GetOrCreateDeviceId();

    /// <summary>
    /// Owns the FileStream of one incoming transfer. Dispose closes only the stream and leaves the
    /// files at TemporaryPath and FinalPath untouched.
    /// </summary>
    private sealed class IncomingUploadState : IDisposable
    {
        public required string SessionId { get; init; }
        public required string TransferId { get; init; }
        public required string FinalPath { get; init; }
        public required string TemporaryPath { get; init; }
        public required long ExpectedBytes { get; init; }
        public required FileStream Stream { get; init; }
        public long ReceivedBytes { get; set; }
        public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    private sealed class RoutingProductOption
    {
        public long Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Sector { get; init; } = "Geral";
        /// <summary>
        /// Shows only Name; Sector is not part of the displayed text.
        /// </summary>
        public string DisplayName => Name;
    }

    // Agregador evita alocar/escrever telemetria para cada frame do
    // caminho critico. Os tempos sao somados em microssegundos e lidos em milissegundos.
    private sealed class ScreenTimingAccumulator
    {
        /// <summary>
        /// Each stage keeps a total, a sample count and a maximum, all in whole microseconds so
        /// that Interlocked can update them as longs.
        /// </summary>
        private long _captureTotalUs;
        private long _captureCount;
        private long _captureMaxUs;
        private long _deltaTotalUs;
        private long _deltaCount;
        private long _deltaMaxUs;
        private long _permitTotalUs;
        private long _permitCount;
        private long _permitMaxUs;
        private long _queueAgeTotalUs;
        private long _queueAgeCount;
        private long _queueAgeMaxUs;
        private long _sendTotalUs;
        private long _sendCount;
        private long _sendMaxUs;
        private long _replacements;

        public void AddCapture(double ms) => Add(ref _captureTotalUs, ref _captureCount, ref _captureMaxUs, ms);
        public void AddDelta(double ms) => Add(ref _deltaTotalUs, ref _deltaCount, ref _deltaMaxUs, ms);
        public void AddPermit(double ms) => Add(ref _permitTotalUs, ref _permitCount, ref _permitMaxUs, ms);
        public void AddQueueAge(double ms) => Add(ref _queueAgeTotalUs, ref _queueAgeCount, ref _queueAgeMaxUs, ms);
        public void AddSend(double ms) => Add(ref _sendTotalUs, ref _sendCount, ref _sendMaxUs, ms);
        public void AddReplacement() => Interlocked.Increment(ref _replacements);

        public ScreenTimingSnapshot SnapshotAndReset()
        {
            var capture = Take(ref _captureTotalUs, ref _captureCount, ref _captureMaxUs);
            var delta = Take(ref _deltaTotalUs, ref _deltaCount, ref _deltaMaxUs);
            var permit = Take(ref _permitTotalUs, ref _permitCount, ref _permitMaxUs);
            var queueAge = Take(ref _queueAgeTotalUs, ref _queueAgeCount, ref _queueAgeMaxUs);
            var send = Take(ref _sendTotalUs, ref _sendCount, ref _sendMaxUs);
            // HasSamples below counts only capture, delta and send samples, so a window with only
            // permit or queue-age timings reports false.
            var replacements = Interlocked.Exchange(ref _replacements, 0);
            return new ScreenTimingSnapshot(
                capture.AvgMs, capture.MaxMs,
                delta.AvgMs, delta.MaxMs,
                permit.AvgMs, permit.MaxMs,
                queueAge.AvgMs, queueAge.MaxMs,
                send.AvgMs, send.MaxMs,
                replacements,
                capture.Count + delta.Count + send.Count > 0);
        }

        private static void Add(ref long totalUs, ref long count, ref long maxUs, double ms)
        {
            // Values are rounded to microseconds and negatives are clamped to zero, so 2.5 ms
            // becomes 2500 and -0.3 ms becomes 0.
            var us = Math.Max(0L, (long)Math.Round(ms * 1000.0));
            Interlocked.Add(ref totalUs, us);
            Interlocked.Increment(ref count);
            long observedMax;
            // The compare-exchange loop retries only while the new value is larger and another
            // thread changed the maximum in between, so the largest sample always wins.
            do { observedMax = Volatile.Read(ref maxUs); }
            while (us > observedMax && Interlocked.CompareExchange(ref maxUs, us, observedMax) != observedMax);
        }

        private static TimingValue Take(ref long totalUs, ref long count, ref long maxUs)
        {
            var total = Interlocked.Exchange(ref totalUs, 0);
            var samples = Interlocked.Exchange(ref count, 0);
            var max = Interlocked.Exchange(ref maxUs, 0);
            // For example, 4500 µs over 3 samples gives an average of 1.5 ms, and a 2200 µs
            // maximum gives 2.2 ms. With no samples the average is 0 rather than a division by
            // zero.
            return new TimingValue(samples > 0 ? total / (double)samples / 1000.0 : 0, max / 1000.0, samples);
        }

        private readonly record struct TimingValue(double AvgMs, double MaxMs, long Count);
    }

    /// <summary>
    /// Millisecond averages and maxima for one reporting window, plus the replacement count and
    /// whether the window held any samples.
    /// </summary>
    private readonly record struct ScreenTimingSnapshot(
        double CaptureAvgMs, double CaptureMaxMs,
        double DeltaAvgMs, double DeltaMaxMs,
        double PermitAvgMs, double PermitMaxMs,
        double QueueAgeAvgMs, double QueueAgeMaxMs,
        double SendAvgMs, double SendMaxMs,
        long Replacements,
        bool HasSamples);
}
