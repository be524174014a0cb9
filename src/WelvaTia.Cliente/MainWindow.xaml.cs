/*
 * Runs the client side of a technician's file manager over the shared WebSocket, along with the
 * chat alert, consent relay, network probe replies and the waiting-queue display. Each file
 * message handler resolves paths through ResolveAllowedLocalPath and replies through
 * SendFileSocketAsync, which holds _sendLock while it sends on the socket. A download runs as a
 * background task that sends one SHA-256-tagged base64 chunk and then waits for
 * HandleFileDownloadAck to complete that transfer's waiter before it sends the next. Uploads keep
 * their state in _incomingUploads across the start, chunk and complete messages, and write to a
 * temporary file that is moved into place only when the byte count matches. HandleFileCancel,
 * together with the per-transfer cancellation sources, can stop either flow part way through.
 */
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WelvaTia.Cliente;

public partial class MainWindow
{
    // ==================== transferência de arquivos ====================

    private async Task HandleFileListRequestAsync(JsonElement root, string sessionId)
    {
        // A missing path, or a JSON null, becomes an empty string, which selects the drive-root
        // listing below.
        var requestedPath = root.TryGetProperty("path", out var pathElement) ? pathElement.GetString() ?? "" : "";
        try
        {
            // Uma string vazia abre a visão calculada das raízes locais. Qualquer outra
            // entrada continua presa ao mesmo validador de limites das transferências.
            if (string.IsNullOrWhiteSpace(requestedPath))
            {
                // IsAllowedDrive keeps only ready fixed or removable drives. Each root entry
                // reports the drive's total size and its drive type name, with a null modified
                // time. Sorting is ordinal and ignores case.
                var roots = DriveInfo.GetDrives()
                    .Where(IsAllowedDrive)
                    .Select(drive => new { name = drive.Name, path = drive.RootDirectory.FullName, isDirectory = true, size = drive.TotalSize, modified = (string?)null, type = drive.DriveType.ToString() })
                    .OrderBy(entry => entry.name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // An empty path and an empty parent mark the top of the tree for the browser.
                await SendFileSocketAsync(new
                {
                    type = "file-list-result",
                    sessionId,
                    path = "",
                    parent = "",
                    entries = roots
                }, FileManagerToken);
                return;
            }
            // requireDirectory makes a file path or a missing folder throw, and the catch at the
            // end reports that as a file-operation-error.
            var directory = new DirectoryInfo(ResolveAllowedLocalPath(requestedPath, requireDirectory: true));
            var entries = new List<(string Name, bool IsDirectory, object Value)>();
            // Take caps enumeration at MaxDirectoryEntries items in enumeration order, before
            // sorting, so a very large folder returns an arbitrary subset rather than the first
            // names alphabetically.
            foreach (var item in directory.EnumerateFileSystemInfos().Take(MaxDirectoryEntries))
            {
                try
                {
                    // Folders get a null size and files their length. modified is an ISO 8601
                    // round-trip UTC string, and type is null, so every entry has the same shape
                    // as a drive entry.
                    if (item is DirectoryInfo child)
                        entries.Add((child.Name, true, new { name = child.Name, path = child.FullName, isDirectory = true, size = (long?)null, modified = child.LastWriteTimeUtc.ToString("O"), type = (string?)null }));
                    else if (item is FileInfo file)
                        entries.Add((file.Name, false, new { name = file.Name, path = file.FullName, isDirectory = false, size = (long?)file.Length, modified = file.LastWriteTimeUtc.ToString("O"), type = (string?)null }));
                }
                catch
                {
                    // Itens some com frequência durante listagens. Uma entrada ilegível não
                    // deve derrubar a janela inteira nem impedir o navegador do técnico.
                }
            }
            // Descending order on the IsDirectory flag puts folders before files, and names then
            // sort case-insensitively within each group: folder b, then files A.txt and c.txt.
            var ordered = entries.OrderByDescending(entry => entry.IsDirectory).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).Select(entry => entry.Value).ToArray();
            // At a drive root Parent is null, so parent is sent as empty, which lets the browser
            // step back to the drive list.
            await SendFileSocketAsync(new
            {
                type = "file-list-result",
                sessionId,
                path = directory.FullName,
                parent = directory.Parent?.FullName ?? "",
                entries = ordered
            }, FileManagerToken);
        }
        catch (Exception exception)
        {
            await SendFileOperationErrorAsync(sessionId, null, "Não foi possível abrir a pasta: " + exception.Message);
        }
    }

    /// <summary>
    /// Registers a cancellation source under transferId and starts the download on the thread pool,
    /// then returns at once, so the caller stays free to handle later messages such as the acks
    /// this download waits for.
    /// </summary>
    private void StartFileDownload(JsonElement root, string sessionId)
    {
        var transferId = root.TryGetProperty("transferId", out var transferElement) ? transferElement.GetString() : null;
        var requestedPath = root.TryGetProperty("path", out var pathElement) ? pathElement.GetString() : null;
        // A message that lacks either the id or the path is dropped without any error reply.
        if (string.IsNullOrWhiteSpace(transferId) || string.IsNullOrWhiteSpace(requestedPath)) return;
        var cancellation = new CancellationTokenSource();
        // A transferId that is already in use is refused, so a repeated start message cannot run
        // two downloads under one id. The unused source is disposed.
        if (!_fileTransferCancellations.TryAdd(transferId, cancellation))
        {
            cancellation.Dispose();
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await SendFileDownloadAsync(sessionId, transferId, requestedPath, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Mensagem de cancelamento já removeu o transfer e a ACK pendente.
            }
            catch (Exception exception)
            {
                // The error send has its own guard, because this task is discarded and nothing
                // would observe an exception thrown from a closed socket.
                try { await SendFileOperationErrorAsync(sessionId, transferId, "Falha no download: " + exception.Message); }
                catch { /* socket provavelmente fechou; o outro lado já recebe encerramento pela UI */ }
            }
            finally
            {
                // Runs on every exit path. It removes any ack waiter left behind and removes and
                // disposes the cancellation source, which frees the id for reuse.
                _downloadAckWaiters.TryRemove(transferId, out _);
                if (_fileTransferCancellations.TryRemove(transferId, out var completedCancellation))
                    completedCancellation.Dispose();
            }
        });
    }

    /// <summary>
    /// Sends metadata first, then one chunk at a time with its index, byte offset and SHA-256, each
    /// sent only after the previous chunk was acknowledged, and finally a completion message.
    /// </summary>
    private async Task SendFileDownloadAsync(string sessionId, string transferId, string requestedPath, CancellationToken cancellationToken)
    {
        var path = ResolveAllowedLocalPath(requestedPath, requireFile: true);
        var info = new FileInfo(path);
        // Integer division prints the limit in whole megabytes in the error, e.g. a limit of
        // 52,428,800 bytes prints 50 MB.
        var transferLimit = ResolveMaxTransferBytes();
        if (info.Length > transferLimit)
            throw new InvalidOperationException($"O arquivo excede o limite configurado de {transferLimit / 1024 / 1024} MB.");

        await SendFileSocketAsync(new
        {
            type = "file-download-meta",
            sessionId,
            transferId,
            name = info.Name,
            size = info.Length,
            modified = info.LastWriteTimeUtc.ToString("O")
        }, cancellationToken);

        // FileShare.ReadWrite lets the file be read even while another program still has it open
        // for writing.
        await using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileChunkBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[FileChunkBytes];
        long offset = 0;
        var index = 0;
        // The loop is bounded by the length captured when the metadata was sent, so bytes appended
        // after that are not sent, and a read that returns nothing ends the loop early.
        while (offset < info.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If the session changes, the download ends as a cancellation, which StartFileDownload
            // absorbs without sending an error.
            if (_currentSessionId != sessionId) throw new OperationCanceledException();
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0) break;
            // The chunk is copied out of the reused buffer so that the hash and the base64 text
            // cover exactly the bytes read.
            var chunk = buffer.AsSpan(0, read).ToArray();
            var checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(chunk)).ToLowerInvariant();
            // RunContinuationsAsynchronously stops the ack handler from running the rest of this
            // loop inline when it completes the waiter.
            var waiter = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is stored before the chunk is sent, so an ack that arrives immediately
            // still finds it.
            _downloadAckWaiters[transferId] = waiter;
            await SendFileSocketAsync(new
            {
                type = "file-download-chunk",
                sessionId,
                transferId,
                index,
                offset,
                sha256 = checksum,
                data = Convert.ToBase64String(chunk)
            }, cancellationToken);
            // Este cliente não envia mais um bloco até o técnico confirmar o atual.
            var receivedBytes = await waiter.Task.WaitAsync(TimeSpan.FromMinutes(2), cancellationToken);
            // The offset advances only after the ack. If no ack arrives within two minutes,
            // WaitAsync throws TimeoutException, which StartFileDownload reports as a download
            // failure.
            offset += read;
            index++;
            // The ack must cover at least the new offset. After two full chunks it must report at
            // least twice FileChunkBytes, and an ack that is missing its count arrives as 0 and
            // fails here.
            if (receivedBytes < offset) throw new IOException("Confirmação de bloco incompleta.");
        }

        // The completion message carries the same total size that was announced in the metadata.
        await SendFileSocketAsync(new { type = "file-download-complete", sessionId, transferId, size = info.Length }, cancellationToken);
    }

    /// <summary>
    /// Completes the waiting download loop with the acknowledged byte count. A missing or
    /// non-integer receivedBytes becomes 0. TryRemove lets a waiter be resolved only once, and an
    /// ack with no matching waiter is ignored.
    /// </summary>
    private void HandleFileDownloadAck(JsonElement root)
    {
        var transferId = root.TryGetProperty("transferId", out var transferElement) ? transferElement.GetString() : null;
        var receivedBytes = root.TryGetProperty("receivedBytes", out var bytesElement) && bytesElement.TryGetInt64(out var parsed) ? parsed : 0;
        if (!string.IsNullOrWhiteSpace(transferId) && _downloadAckWaiters.TryRemove(transferId, out var waiter)) waiter.TrySetResult(receivedBytes);
    }

    /// <summary>
    /// Checks an upload request, opens its temporary file and registers the transfer, then replies
    /// with file-upload-ready. Any failure is sent back as an error.
    /// </summary>
    private async Task HandleFileUploadStartAsync(JsonElement root, string sessionId)
    {
        var transferId = root.TryGetProperty("transferId", out var transferElement) ? transferElement.GetString() : null;
        var directory = root.TryGetProperty("directory", out var dirElement) ? dirElement.GetString() : null;
        // GetFileName drops any directory part, so ..\x.txt or sub\x.txt becomes x.txt and stays
        // inside the chosen folder.
        var fileName = root.TryGetProperty("fileName", out var nameElement) ? Path.GetFileName(nameElement.GetString() ?? "") : "";
        // A missing or non-integer size becomes -1, which the limit check below rejects.
        var size = root.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var parsedSize) ? parsedSize : -1;
        // Only a JSON true turns overwrite on. A string such as "true" does not.
        var overwrite = root.TryGetProperty("overwrite", out var overwriteElement) && overwriteElement.ValueKind == JsonValueKind.True;
        if (string.IsNullOrWhiteSpace(transferId) || string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
            return;
        try
        {
            var transferLimit = ResolveMaxTransferBytes();
            if (size < 0 || size > transferLimit)
                throw new InvalidOperationException($"O arquivo excede o limite configurado de {transferLimit / 1024 / 1024} MB.");
            var finalDirectory = ResolveAllowedLocalPath(directory, requireDirectory: true);
            var finalPath = Path.Combine(finalDirectory, fileName);
            // The combined target is checked again so that it still resolves to an allowed drive.
            // allowMissingLeaf lets a file that does not exist yet pass.
            ResolveAllowedLocalPath(finalPath, allowMissingLeaf: true);
            if (File.Exists(finalPath) && !overwrite)
                throw new IOException("Já existe um arquivo com esse nome.");
            // The temporary file sits in the target folder under a dot-prefixed name that includes
            // the transfer id, so uploads of the same name get separate files and the final move
            // stays on the same volume.
            var tempPath = Path.Combine(finalDirectory, "." + fileName + "." + transferId + ".ralnono-part");
            // FileMode.Create truncates any leftover file at that path. The stream stays in the
            // upload state until completion or cleanup disposes that state.
            var transfer = new IncomingUploadState
            {
                SessionId = sessionId,
                TransferId = transferId,
                FinalPath = finalPath,
                TemporaryPath = tempPath,
                ExpectedBytes = size,
                Stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, FileChunkBytes, FileOptions.SequentialScan | FileOptions.Asynchronous)
            };
            // On a duplicate id only the new state is disposed and its temporary file deleted. The
            // transfer already registered is left as it is.
            if (!_incomingUploads.TryAdd(transferId, transfer))
            {
                transfer.Dispose();
                TryDeleteFile(tempPath);
                throw new IOException("A transferência já existe.");
            }
            await SendFileSocketAsync(new { type = "file-upload-ready", sessionId, transferId, fileName, size }, FileManagerToken);
        }
        catch (Exception exception)
        {
            await SendFileOperationErrorAsync(sessionId, transferId, "Não foi possível iniciar o envio: " + exception.Message);
        }
    }

    /// <summary>
    /// Appends one chunk in strict order. The offset must equal the bytes already written, the
    /// decoded size must lie between 1 and FileChunkBytes, and the running total must not pass the
    /// declared size: with 10 expected and 8 received, a 3-byte chunk fails because 11 is more than
    /// 10.
    /// </summary>
    private async Task HandleFileUploadChunkAsync(JsonElement root, string sessionId)
    {
        var transferId = root.TryGetProperty("transferId", out var transferElement) ? transferElement.GetString() : null;
        // Unknown ids and chunks from a different session are dropped silently and leave the
        // upload untouched.
        if (string.IsNullOrWhiteSpace(transferId) || !_incomingUploads.TryGetValue(transferId, out var transfer) || transfer.SessionId != sessionId) return;
        try
        {
            var offset = root.TryGetProperty("offset", out var offsetElement) && offsetElement.TryGetInt64(out var parsedOffset) ? parsedOffset : -1;
            var encoded = root.TryGetProperty("data", out var dataElement) ? dataElement.GetString() : null;
            var expected = root.TryGetProperty("sha256", out var hashElement) ? hashElement.GetString() : null;
            if (offset != transfer.ReceivedBytes || string.IsNullOrWhiteSpace(encoded))
                throw new InvalidDataException("Bloco fora de sequência.");
            // Invalid base64 throws FormatException, which is handled like any other chunk
            // failure.
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length <= 0 || bytes.Length > FileChunkBytes)
                throw new InvalidDataException("Tamanho de bloco inválido.");
            if (transfer.ReceivedBytes + bytes.Length > transfer.ExpectedBytes)
                throw new InvalidDataException("O arquivo excedeu o tamanho informado.");
            var checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            // A missing hash never equals a computed checksum, so the chunk fails.
            if (!string.Equals(checksum, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Falha de integridade no bloco recebido.");
            await transfer.Stream.WriteAsync(bytes);
            // The counters advance only after the write succeeds, so a failed write never counts
            // toward ReceivedBytes.
            transfer.ReceivedBytes += bytes.Length;
            transfer.LastActivityUtc = DateTime.UtcNow;
            // The next chunk must use this running total as its offset.
            await SendFileSocketAsync(new { type = "file-upload-ack", sessionId, transferId, receivedBytes = transfer.ReceivedBytes }, FileManagerToken);
        }
        catch (Exception exception)
        {
            // Any chunk failure abandons the whole upload. The state is removed and its temporary
            // file deleted, so later chunks for this id are ignored.
            CleanupIncomingUpload(transferId, deleteTemporary: true);
            await SendFileOperationErrorAsync(sessionId, transferId, "Falha no envio do arquivo: " + exception.Message);
        }
    }

    private async Task HandleFileUploadCompleteAsync(JsonElement root, string sessionId)
    {
        var transferId = root.TryGetProperty("transferId", out var transferElement) ? transferElement.GetString() : null;
        // A completion under another session leaves the upload alone, as a chunk does. Otherwise the
        // transfer is removed before the size checks, so a repeated completion message for the
        // same `transferId` finds nothing and returns.
        if (string.IsNullOrWhiteSpace(transferId) || !_incomingUploads.TryGetValue(transferId, out var found) || found.SessionId != sessionId || !_incomingUploads.TryRemove(transferId, out var transfer)) return;
        try
        {
            // The byte count must match the declared size exactly, so an upload that stops short
            // is rejected and its temporary file deleted.
            if (transfer.ReceivedBytes != transfer.ExpectedBytes)
                throw new InvalidDataException("A transferência terminou antes de receber todos os dados.");
            // Flushing before the upload state is disposed writes any buffered bytes to the
            // temporary file ahead of the move.
            await transfer.Stream.FlushAsync();
            transfer.Dispose();
            // The move replaces an existing target even when overwrite was not requested at start,
            // because that collision check ran only when the upload began.
            File.Move(transfer.TemporaryPath, transfer.FinalPath, overwrite: true);
            await SendFileSocketAsync(new
            {
                type = "file-upload-complete",
                sessionId,
                transferId,
                name = Path.GetFileName(transfer.FinalPath),
                path = transfer.FinalPath,
                size = transfer.ExpectedBytes
            }, FileManagerToken);
        }
        catch (Exception exception)
        {
            // Disposal is tried again because the failure may have come before the earlier
            // Dispose, and any error it raises is swallowed.
            try { transfer.Dispose(); } catch { }
            TryDeleteFile(transfer.TemporaryPath);
            await SendFileOperationErrorAsync(sessionId, transferId, "Não foi possível finalizar o arquivo: " + exception.Message);
        }
    }

    /// <summary>
    /// Cancels whatever transfer uses this id: it signals a running download, removes an upload
    /// along with its temporary file, and fails a pending ack wait.
    /// </summary>
    private void HandleFileCancel(JsonElement root)
    {
        var transferId = root.TryGetProperty("transferId", out var transferElement) ? transferElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(transferId)) return;
        // O cancelamento do navegador corta a espera de ACK e impede chunks futuros
        // dessa transferência específica.
        if (_fileTransferCancellations.TryGetValue(transferId, out var cancellation))
            cancellation.Cancel();
        CleanupIncomingUpload(transferId, deleteTemporary: true);
        // Cancelling the waiter wakes a download that is blocked on its ack as soon as the cancel
        // message is handled.
        if (_downloadAckWaiters.TryRemove(transferId, out var waiter))
            waiter.TrySetCanceled();
    }

    /// <summary>
    /// The upload is removed before it is disposed, so when two paths race, only the one that
    /// removes it does the cleanup.
    /// </summary>
    private void CleanupIncomingUpload(string transferId, bool deleteTemporary)
    {
        if (!_incomingUploads.TryRemove(transferId, out var transfer)) return;
        try { transfer.Dispose(); } catch { }
        if (deleteTemporary) TryDeleteFile(transfer.TemporaryPath);
    }

    /// <summary>
    /// This delete is best-effort. It runs only on cleanup paths that report their own error, so
    /// any failure here is swallowed.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private async Task SendFileOperationErrorAsync(string sessionId, string? transferId, string message)
    {
        await SendFileSocketAsync(new { type = "file-operation-error", sessionId, transferId, message }, FileManagerToken);
    }

    /// <summary>
    /// Throws instead of queueing when the socket is not open, so each caller's catch block deals
    /// with a lost connection.
    /// </summary>
    private async Task SendFileSocketAsync(object payload, CancellationToken cancellationToken)
    {
        if (_socket?.State != WebSocketState.Open)
            throw new InvalidOperationException("Canal de arquivos desconectado.");
        // The anonymous payload is serialized with default JsonSerializer options, so property
        // names go out exactly as written, e.g. sessionId, in a single UTF-8 text message.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        // A `WebSocket` allows only one send at a time. The lock serializes chunks,
        // acknowledgements and errors from parallel transfers with every other send on the shared
        // socket. The write runs under the connection's token: a cancelled write aborts the socket,
        // so a cancelled transfer ends after the message in flight and the connection stays open.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, _cts.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Falls back to CancellationToken.None when there is no file-manager source, so replies are
    /// still sent.
    /// </summary>
    private CancellationToken FileManagerToken => _fileManagerCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// Only drives that are ready and are fixed or removable qualify. Network, optical and other
    /// drive types are excluded, as is any drive whose properties throw.
    /// </summary>
    private static bool IsAllowedDrive(DriveInfo drive)
    {
        try
        {
            return drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns input into a full local path and rejects UNC paths, rootless results and disallowed
    /// drives. The flags then require an existing folder, an existing file, either one, or nothing
    /// at all when allowMissingLeaf lets the last segment be missing.
    /// </summary>
    private static string ResolveAllowedLocalPath(string input, bool requireDirectory = false, bool requireFile = false, bool allowMissingLeaf = false)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new ArgumentException("Caminho vazio.");
        // The UNC prefix is checked on the raw input, before normalization.
        if (input.StartsWith(@"\\", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Caminhos de rede não estão habilitados.");
        // GetFullPath resolves relative segments, so C:\Users\..\Windows becomes C:\Windows, and
        // resolves relative input against the process's current directory.
        var fullPath = Path.GetFullPath(input);
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrWhiteSpace(root))
            throw new UnauthorizedAccessException("Caminho local inválido.");
        if (!IsAllowedDrive(new DriveInfo(root)))
            throw new UnauthorizedAccessException("Apenas discos locais e removíveis estão habilitados.");
        if (requireDirectory && !Directory.Exists(fullPath)) throw new DirectoryNotFoundException("Pasta não encontrada.");
        if (requireFile && !File.Exists(fullPath)) throw new FileNotFoundException("Arquivo não encontrado.", fullPath);
        if (!allowMissingLeaf && !requireDirectory && !requireFile && !File.Exists(fullPath) && !Directory.Exists(fullPath))
            throw new FileNotFoundException("Caminho não encontrado.", fullPath);
        return fullPath;
    }

    private long ResolveMaxTransferBytes()
    {
        // Uma variável de ambiente válida substitui o limite informado pelo servidor.
        var defaultLimit = _serverMaxTransferBytes;
        var envLimit = Environment.GetEnvironmentVariable("RALNONO_MAX_TRANSFER_MB");
        // Non-numeric values, and values outside 1 to MaxConfigurableTransferMb, fall back to the
        // server limit. A value of 200 gives 209,715,200 bytes.
        if (long.TryParse(envLimit, out var mb) && mb > 0 && mb <= MaxConfigurableTransferMb)
            return mb * 1024 * 1024;
        return defaultLimit;
    }

    // ==================== fim transferência de arquivos ====================

    private void NotifyIncomingTechnicianChatMessage()
    {
        // The handle stays zero until the window has a native window, and until then no alert is
        // attempted.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;

        // Não avisa quando o usuário já está olhando exatamente esta janela.
        if (GetForegroundWindow() == handle && WindowState != System.Windows.WindowState.Minimized) return;

        MessageBeep(0x00000040); // MB_ICONINFORMATION
        if (WindowState == System.Windows.WindowState.Minimized)
            ShowWindow(handle, 9); // SW_RESTORE

        // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW
        const uint activateFlags = 0x0001 | 0x0002 | 0x0010 | 0x0040;
        // These flags record whether each SetWindowPos call succeeded, and together with the
        // foreground check they decide whether the taskbar flashes.
        bool temporaryTopmostApplied = false;
        bool topmostRestored = false;
        try
        {
            // Traz a janela para o topo temporariamente e tenta ativá-la.
            temporaryTopmostApplied = SetWindowPos(
                handle,
                HwndTopmost,
                0, 0, 0, 0,
                activateFlags);
            // Windows may refuse SetForegroundWindow, so the WPF Activate call is tried as well.
            SetForegroundWindow(handle);
            Activate();
        }
        finally
        {
            // O TOPMOST é exclusivo deste aviso; a janela volta à sua
            // configuração normal logo em seguida.
            topmostRestored = SetWindowPos(
                handle,
                Topmost ? HwndTopmost : HwndNotTopmost,
                0, 0, 0, 0,
                activateFlags);
        }

        // Se o Windows negar a ativação, a janela pisca na barra de tarefas.
        if (GetForegroundWindow() == handle || (temporaryTopmostApplied && topmostRestored))
        {
            // Once the window is in front, or both topmost changes succeeded, any earlier flashing
            // is stopped instead of started.
            StopChatTaskbarAttention();
            return;
        }

        // With the timer-until-foreground flag set, a Count of 0 keeps the tray button flashing
        // until the window comes to the front.
        var info = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            WindowHandle = handle,
            Flags = 0x00000002 | 0x0000000C, // FLASHW_TRAY | FLASHW_TIMERNOFG
            Count = 0,
            Timeout = 0
        };
        FlashWindowEx(ref info);
    }

    /// <summary>
    /// Asks Windows to stop taskbar flashing for this window. With no native handle there is
    /// nothing to stop.
    /// </summary>
    private void StopChatTaskbarAttention()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;

        var stop = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            WindowHandle = handle,
            Flags = 0, // FLASHW_STOP
            Count = 0,
            Timeout = 0
        };
        FlashWindowEx(ref stop);
    }

    /// <summary>
    /// Wraps the local consent handler. The server is told only if, before the click, there was a
    /// current session and no pending consent id; both are read before ConsentYesButton_Click can
    /// change them.
    /// </summary>
    private async void ConsentYesButton_ServerSync_Click(object sender, RoutedEventArgs e)
    {
        var pendingBeforeClick = string.IsNullOrWhiteSpace(_pendingConsentSessionId) && !string.IsNullOrWhiteSpace(_currentSessionId);
        var sessionId = _currentSessionId;
        ConsentYesButton_Click(sender, e);
        if (!pendingBeforeClick || string.IsNullOrWhiteSpace(sessionId)) return;
        try
        {
            // A failed send keeps the local decision and only changes the status text.
            await SendAsync(new { type = "initial-consent-response", sessionId, granted = true });
            StatusText.Text = "Liberação registrada na central. A equipe RALNONO poderá assumir ou transferir este atendimento sem pedir uma nova autorização, até a sessão ser encerrada.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "A liberação foi registrada localmente, mas a central não confirmou: " + exception.Message;
        }
    }

    /// <summary>
    /// Mirrors the Yes handler but sends granted false. On success it leaves the status text as the
    /// local handler set it.
    /// </summary>
    private async void ConsentNoButton_ServerSync_Click(object sender, RoutedEventArgs e)
    {
        var pendingBeforeClick = string.IsNullOrWhiteSpace(_pendingConsentSessionId) && !string.IsNullOrWhiteSpace(_currentSessionId);
        var sessionId = _currentSessionId;
        ConsentNoButton_Click(sender, e);
        if (!pendingBeforeClick || string.IsNullOrWhiteSpace(sessionId)) return;
        try
        {
            await SendAsync(new { type = "initial-consent-response", sessionId, granted = false });
        }
        catch (Exception exception)
        {
            StatusText.Text = "Sua decisão foi aplicada localmente, mas a central não confirmou: " + exception.Message;
        }
    }

    /// <summary>
    /// Shows the local-input-block notice only when the message says enabled and a remote session
    /// is active; otherwise the notice collapses.
    /// </summary>
    private async Task HandleLocalInputBlockStateAsync(JsonElement root)
    {
        if (!IsCurrentSessionMessage(root)) return;
        var sessionId = root.GetProperty("sessionId").GetString();
        var enabled = root.TryGetProperty("enabled", out var enabledElement) && enabledElement.ValueKind == JsonValueKind.True;
        await Dispatcher.InvokeAsync(() =>
        {
            // The session is checked again on the UI thread, because it can change between the
            // first check and this dispatched update.
            if (_currentSessionId != sessionId) return;
            LocalInputBlockNotice.Visibility = enabled && _remoteSessionActive ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Replies to a latency probe straight on the socket while holding _sendLock, without going
    /// through SendFileSocketAsync. Ids that are empty or longer than 80 characters are ignored.
    /// </summary>
    private async Task ReplyToNetworkProbeAsync(JsonElement root)
    {
        if (!root.TryGetProperty("probeId", out var identifier) || identifier.ValueKind != JsonValueKind.String) return;
        var probeId = identifier.GetString();
        if (string.IsNullOrEmpty(probeId) || probeId.Length > 80) return;
        // The socket is captured here so that the reference check after the lock can detect a
        // reconnect.
        var socket = _socket;
        if (socket?.State != WebSocketState.Open) return;
        var clock = Stopwatch.StartNew();
        // The lock wait uses the connection's token, so shutting down the connection abandons the
        // probe.
        await _sendLock.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            // A conexão pode ter sido trocada enquanto se aguardava o lock.
            if (!ReferenceEquals(_socket, socket) || socket.State != WebSocketState.Open) return;
            // O tempo medido inclui a espera pelo lock de envio, separando o
            // enfileiramento local da latência real da rede.
            var payload = JsonSerializer.Serialize(new { type = "network-probe-reply", probeId, replyMs = Math.Round(clock.Elapsed.TotalMilliseconds, 1) });
            var bytes = Encoding.UTF8.GetBytes(payload);
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Applies recording settings on the UI thread when they are present, then updates the
    /// waiting-queue panel, but only for the current session.
    /// </summary>
    private async Task HandleQueuePositionAsync(JsonElement root)
    {
        // A central também pode enviar a configuração de gravação junto com a fila
        // ou sozinha; neste último caso nada mais é processado.
        if (root.TryGetProperty("recordingSettingsOnly", out var recordingSettingsOnly) && recordingSettingsOnly.ValueKind == JsonValueKind.True)
        {
            await Dispatcher.InvokeAsync(() => ApplyRecordingConfiguration(root));
            return;
        }
        if (root.TryGetProperty("recording", out var recordingState) && recordingState.ValueKind == JsonValueKind.Object)
            await Dispatcher.InvokeAsync(() => ApplyRecordingConfiguration(root));
        // Mensagens da fila são direcionadas a um atendimento específico; as de uma
        // sessão anterior são ignoradas.
        var sessionId = root.TryGetProperty("sessionId", out var sessionElement) ? sessionElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId != _currentSessionId) return;
        var state = root.TryGetProperty("state", out var stateElement) ? stateElement.GetString() ?? "" : "";
        if (!string.Equals(state, "waiting", StringComparison.OrdinalIgnoreCase))
        {
            // Fora do estado de espera o painel da fila é ocultado.
            await Dispatcher.InvokeAsync(HideQueuePositionPanel);
            return;
        }

        // Position defaults to 1 and never drops below 1, so 0 shows as 1. Queue size is raised to
        // at least the position, so a size of 2 at position 5 shows 5.
        var position = root.TryGetProperty("position", out var positionElement) && positionElement.TryGetInt32(out var parsedPosition) ? Math.Max(1, parsedPosition) : 1;
        // O total da fila nunca é exibido menor que a própria posição.
        var queueSize = root.TryGetProperty("queueSize", out var queueSizeElement) && queueSizeElement.TryGetInt32(out var parsedQueueSize)
            ? Math.Max(position, parsedQueueSize)
            : position;
        // A central informa o tempo de espera já acumulado; o cronômetro local
        // continua a contagem a partir desse valor.
        var queueScope = root.TryGetProperty("queueScope", out var queueScopeElement) ? queueScopeElement.GetString() : null;
        // The sector name is shown only when queueBySector is true and a name is present.
        // Otherwise the scope is Geral.
        var bySector = root.TryGetProperty("queueBySector", out var queueBySectorElement) && queueBySectorElement.ValueKind == JsonValueKind.True;
        // currentWaitSeconds is used first, then totalWaitSeconds, then 0, and negative values are
        // clamped to 0.
        var currentWaitSeconds = root.TryGetProperty("currentWaitSeconds", out var currentElement) && currentElement.TryGetInt64(out var parsedCurrent)
            ? Math.Max(0, parsedCurrent)
            : root.TryGetProperty("totalWaitSeconds", out var totalElement) && totalElement.TryGetInt64(out var parsedTotal) ? Math.Max(0, parsedTotal) : 0;
        await Dispatcher.InvokeAsync(() =>
        {
            // All display fields are written on the UI thread, where the dispatcher timer's ticks
            // also read them.
            _queuePositionForDisplay = position;
            _queueSizeForDisplay = queueSize;
            _queueScopeForDisplay = bySector && !string.IsNullOrWhiteSpace(queueScope) ? queueScope : "Geral";
            _queueWaitBaseSeconds = currentWaitSeconds;
            // TickCount64 marks when the base arrived, and each tick adds the whole seconds
            // elapsed since then.
            _queueWaitObservedTickMs = Environment.TickCount64;
            QueuePositionPanel.Visibility = Visibility.Visible;
            EnsureQueuePositionTimer();
            UpdateQueuePositionDisplay();
        });
    }

    /// <summary>
    /// Creates the one-second timer once and afterwards only restarts it. Background priority lets
    /// ticks give way to more urgent UI work.
    /// </summary>
    private void EnsureQueuePositionTimer()
    {
        if (_queuePositionTimer is not null)
        {
            if (!_queuePositionTimer.IsEnabled) _queuePositionTimer.Start();
            return;
        }
        _queuePositionTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _queuePositionTimer.Tick += (_, _) => UpdateQueuePositionDisplay();
        _queuePositionTimer.Start();
    }

    /// <summary>
    /// Zeroing the base and its timestamp drops the carried-over wait, so the next queue message
    /// starts from its own base.
    /// </summary>
    private void HideQueuePositionPanel()
    {
        _queuePositionTimer?.Stop();
        _queueWaitBaseSeconds = 0;
        _queueWaitObservedTickMs = 0;
        if (QueuePositionPanel is not null) QueuePositionPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs on every tick and hides the panel itself once the session ends or a remote session
    /// starts.
    /// </summary>
    private void UpdateQueuePositionDisplay()
    {
        // O contador só permanece visível enquanto há um atendimento aguardando
        // e nenhuma sessão remota ativa.
        if (_currentSessionId is null || _remoteSessionActive)
        {
            HideQueuePositionPanel();
            return;
        }
        // Position 1 reads as next in line; any other position gets an ordinal marker, so 3 shows
        // as 3º.
        QueuePositionText.Text = _queuePositionForDisplay == 1 ? "Você é o próximo da fila" : $"Você é o {_queuePositionForDisplay}º da fila";
        var scope = string.Equals(_queueScopeForDisplay, "Geral", StringComparison.OrdinalIgnoreCase) ? "Fila geral" : "Fila " + _queueScopeForDisplay;
        var totalText = _queueSizeForDisplay == 1 ? "1 cliente aguardando" : $"{_queueSizeForDisplay} clientes aguardando";
        // O tempo exibido soma a base informada pela central ao tempo decorrido
        // desde a última mensagem recebida.
        var elapsedSinceObservation = _queueWaitObservedTickMs > 0
            ? Math.Max(0, (Environment.TickCount64 - _queueWaitObservedTickMs) / 1000)
            : 0;
        // Integer division counts whole seconds, so a base of 120 plus 2,500 ms since the message
        // gives 122 seconds to FormatQueueElapsed.
        var displayedWaitSeconds = _queueWaitBaseSeconds + elapsedSinceObservation;
        QueueWaitTimeText.Text = $"{scope}  •  {totalText}  •  Tempo de espera: {FormatQueueElapsed(displayedWaitSeconds)}";
    }
}
