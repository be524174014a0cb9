using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace WelvaTia.Cliente;

public partial class MainWindow
{
    // ==================== gerenciador de arquivos ====================

    private const int FileChunkBytes = 256 * 1024;
    private const int MaxDirectoryEntries = 5000;
    private const long MaxConfigurableTransferMb = 1024;
    // Replaced by the server's `maxTransferBytes` when it registers this computer.
    private long _serverMaxTransferBytes = 100L * 1024 * 1024;

    // Lives while a remote session is active: StartFileManager opens it, StopFileTransfers ends it.
    private CancellationTokenSource? _fileManagerCts;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _fileTransferCancellations = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<long>> _downloadAckWaiters = new();
    private readonly ConcurrentDictionary<string, IncomingUploadState> _incomingUploads = new();

    /// <summary>The session id of a message for the current session while the remote session is active, else null.</summary>
    private string? ActiveSessionId(JsonElement root) => _remoteSessionActive && IsCurrentSessionMessage(root) ? root.Text("sessionId") : null;

    /// <summary>Opens the file manager for a remote session that starts, ending any earlier one first.</summary>
    private void StartFileManager()
    {
        StopFileTransfers();
        _fileManagerCts = new CancellationTokenSource();
    }

    /// <summary>
    /// Cancels the file manager and ends the transfers in progress: downloads are cancelled (their
    /// loops then drop their waiters), uploads lose their stream and temporary file.
    /// </summary>
    private void StopFileTransfers()
    {
        // The source is not linked to any other, so it is only cancelled, never disposed: a
        // handler may still read its token.
        Interlocked.Exchange(ref _fileManagerCts, null)?.Cancel();
        foreach (var cancellation in _fileTransferCancellations.Values)
        {
            // A download that has just ended may already have disposed its source.
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
        }
        foreach (var transferId in _incomingUploads.Keys) CleanupIncomingUpload(transferId, deleteTemporary: true);
    }

    // Whole-file forms: the file travels as base64 in one message within ResolveMaxTransferBytes().
    // The plain forms (`downloadsFolder`) name a file in the user's Downloads folder by `fileName`;
    // the `-full` forms carry a `path`. `overwrite` lets an upload replace an existing file.
    private Task HandleFileUploadAsync(JsonElement root, bool downloadsFolder) => AnswerFileRequestAsync(root, async () =>
    {
        var path = RequestedLocalPath(root, downloadsFolder, allowMissingLeaf: true);
        var bytes = Convert.FromBase64String(root.Text("data"));
        EnsureWithinTransferLimit(bytes.Length);
        if (File.Exists(path) && !(root.TryGetProperty("overwrite", out var overwrite) && overwrite.ValueKind == JsonValueKind.True))
            throw new IOException("Já existe um arquivo com esse nome.");
        await File.WriteAllBytesAsync(path, bytes, FileManagerToken);
        return (path, bytes.Length, null);
    });

    private Task HandleFileDownloadAsync(JsonElement root, bool downloadsFolder) => AnswerFileRequestAsync(root, async () =>
    {
        var path = RequestedLocalPath(root, downloadsFolder, requireFile: true);
        EnsureWithinTransferLimit(new FileInfo(path).Length);
        var bytes = await File.ReadAllBytesAsync(path, FileManagerToken);
        return (path, bytes.Length, Convert.ToBase64String(bytes));
    });

    private Task HandleFileDeleteAsync(JsonElement root) => AnswerFileRequestAsync(root, () =>
    {
        var path = RequestedLocalPath(root, root.Text("type") == "file-delete", requireFile: true);
        File.Delete(path);
        return Task.FromResult<(string, long?, string?)>((path, null, null));
    });

    private Task HandleFolderCreateAsync(JsonElement root) => AnswerFileRequestAsync(root, () =>
    {
        var path = RequestedLocalPath(root, false, allowMissingLeaf: true);
        Directory.CreateDirectory(path);
        return Task.FromResult<(string, long?, string?)>((path, null, null));
    });

    /// <summary>
    /// Runs one whole-file request of the active session and answers `{type}-result` with the
    /// session and request ids; on failure `success` is false and `message` says why.
    /// </summary>
    private async Task AnswerFileRequestAsync(JsonElement root, Func<Task<(string Path, long? Size, string? Data)>> operation)
    {
        if (ActiveSessionId(root) is not { } sessionId) return;
        var type = root.Text("type") + "-result";
        var requestId = root.Text("requestId");
        try
        {
            var (path, size, data) = await operation();
            await SendFileSocketAsync(new { type, sessionId, requestId, success = true, name = Path.GetFileName(path), path, size, data }, FileManagerToken);
        }
        catch (OperationCanceledException)
        {
            // The remote session ended meanwhile: nobody waits for the answer.
        }
        catch (Exception exception)
        {
            await SendFileSocketAsync(new { type, sessionId, requestId, success = false, message = exception.Message }, FileManagerToken);
        }
    }

    private static string RequestedLocalPath(JsonElement root, bool downloadsFolder, bool requireFile = false, bool allowMissingLeaf = false)
    {
        var name = Path.GetFileName(root.Text("fileName"));
        // An empty name stays empty, so the validator refuses it as an empty path.
        var input = !downloadsFolder ? root.Text("path") : name.Length == 0 ? "" : Path.Combine(SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero), name);
        return ResolveAllowedLocalPath(input, requireFile: requireFile, allowMissingLeaf: allowMissingLeaf);
    }

    private void EnsureWithinTransferLimit(long size)
    {
        var transferLimit = ResolveMaxTransferBytes();
        if (size > transferLimit)
            throw new InvalidOperationException($"O arquivo excede o limite configurado de {transferLimit / 1024 / 1024} MB.");
    }

    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token);
}
