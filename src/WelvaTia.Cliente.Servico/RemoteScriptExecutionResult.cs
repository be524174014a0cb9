namespace WelvaTia.Cliente.Servico;

/// <summary>
/// ExitCode is null when no process exit code exists; DurationMs is in milliseconds.
/// </summary>
internal sealed record RemoteScriptExecutionResult(
    string ExecutionId,
    string SessionId,
    string ScriptId,
    bool Success,
    string Status,
    int? ExitCode,
    string Stdout,
    string Stderr,
    string Message,
    long DurationMs);
