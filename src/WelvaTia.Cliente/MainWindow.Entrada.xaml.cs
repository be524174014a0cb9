using System.Text.Json;

namespace WelvaTia.Cliente;

public partial class MainWindow
{
    // ==================== mouse, teclado e comandos remotos ====================

    /// <summary>Injects one mouse or keyboard event of the current session while it is active.</summary>
    private Task HandleInputEventAsync(JsonElement root)
    {
        if (ActiveSessionId(root) is not null && RemoteInput.Build(root) is { } input) RemoteInput.Send(input);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs an `execute-command` of the current session in the background, so the receive loop
    /// goes on, and answers `command-result` with the result (also when it could not start).
    /// </summary>
    private async Task HandleCommandRequestAsync(JsonElement root)
    {
        if (ActiveSessionId(root) is not { } sessionId) return;
        var executionId = root.Text("executionId");
        var scriptId = root.Text("scriptId");
        var shell = root.Text("shell");
        var script = root.Text("script");
        if (string.IsNullOrWhiteSpace(executionId) || string.IsNullOrWhiteSpace(script)) return;
        // A missing or non-positive timeout becomes one minute.
        var timeoutSeconds = root.Number("timeoutSeconds", out var timeoutElement) && timeoutElement.TryGetInt32(out var parsed) && parsed > 0 ? parsed : 60;
        await Dispatcher.InvokeAsync(() => StatusText.Text = "O técnico executou um comando neste computador.");
        _ = Task.Run(async () =>
        {
            var result = await RemoteCommand.RunAsync(executionId, sessionId, scriptId, shell, script, timeoutSeconds);
            try { await SendAsync(new { type = "command-result", sessionId, result = JsonSerializer.SerializeToElement(result, JsonSerializerOptions.Web) }); }
            catch { /* a conexão caiu; o resultado se perde com ela */ }
        });
    }
}
