using System.Diagnostics;
using System.IO;
using System.Text;
using WelvaTia.Cliente.Servico;

namespace WelvaTia.Cliente;

/// <summary>
/// Runs the technician's script with the user's rights (the client's own token) and builds its
/// result. Status is completed (exit code 0), failed (other exit code), timeout or start-failed.
/// </summary>
internal static class RemoteCommand
{
    public static async Task<RemoteScriptExecutionResult> RunAsync(string executionId, string sessionId, string scriptId, string shell, string script, int timeoutSeconds)
    {
        var powershell = string.Equals(shell, "powershell", StringComparison.OrdinalIgnoreCase);
        if (!powershell && !string.Equals(shell, "cmd", StringComparison.OrdinalIgnoreCase))
            return StartFailed(executionId, sessionId, scriptId, "Shell não suportado: " + shell, 0);
        // The script goes through a temporary file so that it may hold several lines. Its first
        // line makes the shell write UTF-8, which is how the output is read; PowerShell 5 reads a
        // script without BOM as ANSI, and cmd fails on a BOM.
        var file = Path.Combine(Path.GetTempPath(), "ralnono-" + Guid.NewGuid().ToString("N") + (powershell ? ".ps1" : ".cmd"));
        try
        {
            await File.WriteAllTextAsync(file, (powershell ? "[Console]::OutputEncoding = [Text.Encoding]::UTF8\r\n" : "@chcp 65001>nul\r\n") + script, new UTF8Encoding(powershell));
            var start = powershell
                ? new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{file}\"")
                : new ProcessStartInfo("cmd.exe", $"/d /s /c \"\"{file}\"\"");
            return await RunAsync(start, executionId, sessionId, scriptId, timeoutSeconds);
        }
        catch (Exception exception)
        {
            return StartFailed(executionId, sessionId, scriptId, "Não foi possível preparar o comando: " + exception.Message, 0);
        }
        finally
        {
            try { File.Delete(file); } catch { }
        }
    }

    internal static async Task<RemoteScriptExecutionResult> RunAsync(ProcessStartInfo start, string executionId, string sessionId, string scriptId, int timeoutSeconds)
    {
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.StandardOutputEncoding = start.StandardErrorEncoding = Encoding.UTF8;
        var clock = Stopwatch.StartNew();
        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Exception exception)
        {
            return StartFailed(executionId, sessionId, scriptId, "Não foi possível iniciar o comando: " + exception.Message, clock.ElapsedMilliseconds);
        }
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Task Finished(int seconds) => Task.WhenAll(process.WaitForExitAsync(), stdout, stderr).WaitAsync(TimeSpan.FromSeconds(seconds));
        var timedOut = false;
        try { await Finished(timeoutSeconds); }
        catch (TimeoutException)
        {
            timedOut = true;
            try { process.Kill(entireProcessTree: true); } catch { }
            // A program the script left running may still hold the output open; what was read
            // within a few seconds is kept.
            try { await Finished(5); } catch (TimeoutException) { }
        }
        int? exitCode = !timedOut && process.HasExited ? process.ExitCode : null;
        return new(executionId, sessionId, scriptId, exitCode == 0, timedOut ? "timeout" : exitCode == 0 ? "completed" : "failed", exitCode,
            stdout.IsCompletedSuccessfully ? stdout.Result : "", stderr.IsCompletedSuccessfully ? stderr.Result : "",
            timedOut ? $"O comando excedeu o tempo limite de {timeoutSeconds} s e foi encerrado." : exitCode == 0 ? "Comando concluído." : $"O comando terminou com o código {exitCode}.",
            clock.ElapsedMilliseconds);
    }

    private static RemoteScriptExecutionResult StartFailed(string executionId, string sessionId, string scriptId, string message, long durationMs) =>
        new(executionId, sessionId, scriptId, false, "start-failed", null, "", "", message, durationMs);
}
