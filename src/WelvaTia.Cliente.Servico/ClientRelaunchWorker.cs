/*
 * Relaunches the interactive client after an update. It runs only on Windows while a relaunch
 * request file exists, calling InteractiveClientLauncher.TryStart every five seconds and clearing
 * the request once a start succeeds.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WelvaTia.Cliente.Servico;

internal sealed class ClientRelaunchWorker : BackgroundService
{
    private readonly ILogger<ClientRelaunchWorker> _log;

    public ClientRelaunchWorker(ILogger<ClientRelaunchWorker> logger)
    {
        _log = logger;
    }

    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows()) return;
        // The request is checked when the service starts, so if none exists then, the worker ends
        // and does not look again in this process.
        while (!stoppingToken.IsCancellationRequested && ClientRelaunchRequestStore.IsPending)
        {
            try
            {
                if (InteractiveClientLauncher.TryStart(out string detail))
                {
                    ClientRelaunchRequestStore.Clear();
                    _log.LogInformation("Cliente RALNONO relançado na sessão interativa após atualização: {Detail}", detail);
                    return;
                }
                // A refused start keeps the request and is retried; an exception is logged as a
                // warning and retried the same way.
                _log.LogInformation("Relançamento do Cliente RALNONO aguardando condição segura: {Detail}", detail);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Falha temporária ao relançar o Cliente RALNONO após atualização.");
            }

            // A stop during the wait ends the worker quietly and leaves the request file in place.
            try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        }
    }
}
