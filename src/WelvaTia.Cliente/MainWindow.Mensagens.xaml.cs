/*
 * Keeps this agent connected to the central server over a WebSocket and reacts to what the server
 * sends. ConnectAsync opens a socket under a lock and sends a registration message. It then starts
 * a receive loop and a 10-second registration watchdog, both bound to that socket instance.
 * ReceiveLoopAsync reassembles text messages and passes each one to HandleMessageAsync, which
 * dispatches on the "type" field to registration, consent, chat, file and screen handlers. Every
 * failure path goes through InvalidateCurrentSocket, which clears the shared socket and flags and
 * starts ScheduleReconnectAsync. Shared state is checked against socket identity so that loops
 * left over from a replaced socket exit quietly.
 */
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace WelvaTia.Cliente;

public partial class MainWindow
{
    /// <summary>
    /// Only one connect attempt runs at a time because of _connectLock. An attempt returns at once
    /// when the current socket is already open, and otherwise replaces any stale socket with a new
    /// one.
    /// </summary>
    private async Task ConnectAsync()
    {
        // The lock has not been taken when this wait is cancelled, so the early return sits
        // outside the try/finally that releases it.
        try { await _connectLock.WaitAsync(_cts.Token); }
        catch (OperationCanceledException) { return; }

        // This local owns the new socket until both loops have been started. It is set to null at
        // the end so that the catch blocks dispose the socket only when the hand-off never
        // happened.
        ClientWebSocket? socket = null;
        try
        {
            if (_cts.IsCancellationRequested) return;
            var current = _socket;
            if (current?.State == WebSocketState.Open) return;
            // _socket is cleared before Abort so that the old socket's receive loop and watchdog
            // see IsCurrentSocket as false and exit without triggering a second invalidation.
            if (current is not null) { _socket = null; try { current.Abort(); } catch { } try { current.Dispose(); } catch { } }

            // These flags describe the previous server registration. They become true again only
            // when an "agent-registered" message arrives on the new socket.
            _registered = false;
            _screenFrameBinaryV1 = false;
            _screenTileBinaryV1 = false;
            SetConnectionState(false, "Conectando");
            socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            await socket.ConnectAsync(new Uri(_serverUrl), _cts.Token);
            // If shutdown began while the handshake was running, the new socket is disposed
            // instead of being published to _socket.
            if (_cts.IsCancellationRequested) { socket.Dispose(); return; }
            // The socket is published before the register message is sent. Any socket that was
            // stored in the meantime is disposed so that only one instance stays referenced.
            var oldSocket = _socket; _socket = socket;
            if (oldSocket is not null && !ReferenceEquals(oldSocket, socket)) { try { oldSocket.Dispose(); } catch { } }
            SetConnectionState(false, "Conectando");
            StatusText.Text = "Conectado à central Orbis. Confirmando o registro deste computador...";

            var metrics = _screenCapture.GetPrimaryScreenMetrics();
            var deviceId = AgentDeviceIdentity.GetOrCreateDeviceId();
            var registrationProof = AgentDeviceIdentity.CreateRegistrationProof(deviceId);
            // The ?. accesses send null timestamp, nonce and proof fields whenever
            // CreateRegistrationProof returns null.
            await SendAsync(new
            {
                type = "register-agent", deviceId, protocolVersion = 1, timestamp = registrationProof?.Timestamp, nonce = registrationProof?.Nonce, proof = registrationProof?.Proof, machineName = Environment.MachineName, userName = Environment.UserName, osVersion = Environment.OSVersion.VersionString,
                agentVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unknown",
                capabilities = new { screen = true, input = true, files = true, chat = true, commands = true }, monitorCount = metrics.MonitorCount, screenWidth = metrics.Width, screenHeight = metrics.Height, sessionId = _currentSessionId
            });
            // Both tasks run without being awaited and receive this exact instance, so each can
            // tell later whether the socket has been replaced.
            _ = ReceiveLoopAsync(socket);
            _ = EnforceRegistrationTimeoutAsync(socket);
            socket = null;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // During shutdown the half-built socket is only disposed; no overlay is shown and no
            // reconnect is scheduled.
            socket?.Dispose();
        }
        catch (Exception ex)
        {
            socket?.Dispose();
            if (_cts.IsCancellationRequested) return;
            StopRemoteSessionLocally();
            ShowReconnectOverlay();
            SetConnectionState(false, "Offline");
            StatusText.Text = "Não foi possível conectar à central: " + ex.Message;
            RequestButton.IsEnabled = false;
            ValidateCnpjButton.IsEnabled = false;
            // While a reconnect cycle is already running, this call returns immediately because
            // _reconnectScheduled is set, so the running cycle continues with its next delay.
            _ = ScheduleReconnectAsync();
        }
        finally { _connectLock.Release(); }
    }

    /// <summary>
    /// Compares references, not socket state, so a newer socket that is still open does not count
    /// as the caller's socket.
    /// </summary>
    private bool IsCurrentSocket(ClientWebSocket socket) => ReferenceEquals(_socket, socket);

    /// <summary>
    /// Watchdog for a single socket. If "agent-registered" has not set _registered within 10
    /// seconds and this socket is still current, the connection is torn down and retried.
    /// </summary>
    private async Task EnforceRegistrationTimeoutAsync(ClientWebSocket socket)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(10), _cts.Token); }
        catch (OperationCanceledException) { return; }
        if (_cts.IsCancellationRequested || !IsCurrentSocket(socket) || _registered) return;
        InvalidateCurrentSocket(socket, "A central não confirmou o registro deste computador. Tentando reconectar...");
    }

    /// <summary>
    /// Only the socket that is still current can be invalidated. Because _socket is set to null
    /// here, a second call for the same socket, such as one from both the receive loop and the
    /// watchdog, does nothing.
    /// </summary>
    private void InvalidateCurrentSocket(ClientWebSocket socket, string statusMessage)
    {
        if (!ReferenceEquals(_socket, socket) || _cts.IsCancellationRequested) return;
        _registered = false; _screenFrameBinaryV1 = false; _screenTileBinaryV1 = false; _socket = null;
        try { socket.Abort(); } catch { }
        try { socket.Dispose(); } catch { }
        // The caller may be on a background continuation, so all UI work and the reconnect request
        // are queued on the dispatcher without waiting for them.
        _ = Dispatcher.InvokeAsync(() =>
        {
            StopRemoteSessionLocally();
            ShowReconnectOverlay();
            SetConnectionState(false, "Reconectando");
            StatusText.Text = statusMessage;
            RequestButton.IsEnabled = false;
            ValidateCnpjButton.IsEnabled = false;
            // Scheduled from the UI thread, so the reconnect's continuations come back to it.
            _ = ScheduleReconnectAsync();
        });
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        // One 64 KiB buffer is reused for every read. Messages larger than the buffer arrive in
        // several reads, and those pieces are gathered in the per-message MemoryStream until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                    // A close frame from the server counts as a dropped connection, unless the
                    // socket has already been replaced, in which case the loop just ends.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (!IsCurrentSocket(socket)) return;
                        InvalidateCurrentSocket(socket, "A conexão com a central caiu. Reconectando automaticamente...");
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // Binary messages are read in full so the stream stays aligned, and then they are
                // discarded; only text frames are treated as JSON.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                // The check happens after the whole message has been read, so a message that
                // finishes arriving after the socket was replaced is not dispatched.
                if (!IsCurrentSocket(socket)) return;
                var json = Encoding.UTF8.GetString(message.ToArray());
                // Handling is awaited, so messages are processed one at a time in arrival order,
                // and a slow handler delays the next receive. An exception thrown here, for
                // example from JSON that lacks "type", reaches the catch below and invalidates the
                // socket.
                await HandleMessageAsync(json);
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (!IsCurrentSocket(socket)) { }
        catch (Exception ex)
        {
            // Errors from a socket that was replaced or aborted during shutdown are ignored; any
            // other error leads to a reconnect.
            if (!IsCurrentSocket(socket) || _cts.IsCancellationRequested) return;
            InvalidateCurrentSocket(socket, "A conexão com a central foi perdida: " + ex.Message + ". Reconectando automaticamente...");
        }
    }

    /// <summary>
    /// _reconnectScheduled, swapped with Interlocked, allows only one reconnect cycle at a time;
    /// callers that arrive while a cycle is running return immediately.
    /// </summary>
    private async Task ScheduleReconnectAsync()
    {
        if (_cts.IsCancellationRequested || Interlocked.Exchange(ref _reconnectScheduled, 1) != 0) return;
        try
        {
            // Attempts start 2, 7, 17 and 47 seconds after the cycle begins, which are the running
            // sums of these delays.
            var delays = new[] { 2, 5, 10, 30 };
            foreach (var delay in delays)
            {
                if (_cts.IsCancellationRequested) return;
                await Task.Delay(TimeSpan.FromSeconds(delay), _cts.Token);
                if (_cts.IsCancellationRequested) return;
                await ConnectAsync();
                // The cycle stops early only if, when ConnectAsync returns, the agent is
                // registered and the socket is open.
                if (_registered && _socket?.State == WebSocketState.Open) return;
            }
        }
        catch (OperationCanceledException) { }
        finally { Interlocked.Exchange(ref _reconnectScheduled, 0); }
        // This check runs after finally has cleared the flag. If the agent is still not registered
        // and open after all four attempts, a new cycle starts again from the 2-second delay, and
        // this repeats until success or shutdown.
        if (!_cts.IsCancellationRequested && (!_registered || _socket?.State != WebSocketState.Open)) _ = ScheduleReconnectAsync();
    }

    private async Task HandleMessageAsync(string json)
    {
        // The document is disposed when this method returns. Every dispatcher lambda that reads
        // root is awaited before then, so those elements are still valid when read.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // GetProperty throws when "type" is missing, and the exception reaches the receive loop's
        // catch. A type that matches no case is ignored, because the switch has no default.
        var type = root.GetProperty("type").GetString();

        switch (type)
        {
            case "agent-registered":
                // Each binary capability is enabled only by a literal JSON true; a missing field
                // or any other value disables it.
                _screenFrameBinaryV1 = root.TryGetProperty("binaryFrames", out var binaryFrames) && binaryFrames.ValueKind == JsonValueKind.True;
                _screenTileBinaryV1 = root.TryGetProperty("tileFrames", out var tileFrames) && tileFrames.ValueKind == JsonValueKind.True;
                // The server limit replaces the current value only when it is a positive 64-bit
                // integer; otherwise the earlier value of _serverMaxTransferBytes is kept.
                if (root.TryGetProperty("maxTransferBytes", out var maxTransfer) && maxTransfer.TryGetInt64(out var maxTransferBytes) && maxTransferBytes > 0)
                    _serverMaxTransferBytes = maxTransferBytes;
                _registered = true;
                HideReconnectOverlay();
                SetConnectionState(true, "Online");
                StatusText.Text = "Conectado à central Orbis. Informe o CNPJ da empresa para solicitar suporte.";
                ValidateCnpjButton.IsEnabled = true;
                // A support request can be sent only after a CNPJ has been validated and while no
                // session is in progress.
                RequestButton.IsEnabled = _validatedCnpj is not null && _currentSessionId is null;
                break;

            case "queue-position":
                await HandleQueuePositionAsync(root);
                break;

            case "network-probe":
                await ReplyToNetworkProbeAsync(root);
                break;

            case "local-input-block-state":
                await HandleLocalInputBlockStateAsync(root);
                break;

            case "supervisor-state":
                // Supervisor flags change only for messages that belong to the current session; a
                // missing field counts as false.
                if (!IsCurrentSessionMessage(root)) break;
                _supervisorViewing = root.TryGetProperty("viewing", out var viewing) && viewing.ValueKind == JsonValueKind.True;
                _supervisorControlEnabled = root.TryGetProperty("controlEnabled", out var controlEnabled) && controlEnabled.ValueKind == JsonValueKind.True;
                UpdateActiveAccessText();
                break;

            case "agent-session-restored":
                await HandleRestoredSessionAsync(root);
                break;

            case "request-accepted":
                var sid = root.GetProperty("session").GetProperty("id").GetString();
                // The session id is read before the dispatcher call. A session that
                // CanAdoptSession rejects leaves the chat and consent state untouched.
                if (!CanAdoptSession(sid))
                    break;
                await Dispatcher.InvokeAsync(() =>
                {
                    _chatSessionId = sid;
                    _activeTechnicianName = root.GetProperty("technician").GetProperty("name").GetString();
                    ShowEmbeddedChat(_activeTechnicianName);
                    // ResetConsentState runs first because it clears the preauthorization flags.
                    // _initialPreauthorizationAnswered is then set explicitly to false so that the
                    // initial consent panel asks again.
                    ResetConsentState();
                    _initialPreauthorizationAnswered = false;
                    ShowInitialConsentPanel();
                    StatusText.Text = _activeTechnicianName + " assumiu o atendimento. Confirme na janela abaixo se deseja liberar o acesso.";
                    RequestButton.IsEnabled = false;
                });
                break;

            case "technician-joined":
                string joinedName = root.GetProperty("technicianName").GetString() ?? "Técnico Orbis";
                SetAssistantState(joinedName, true);
                break;

            case "technician-left":
                string leftName = root.GetProperty("technicianName").GetString() ?? "Técnico Orbis";
                SetAssistantState(leftName, false);
                break;

            case "supervisor-consent-request":
                await HandleSupervisorConsentRequestAsync(root);
                break;

            case "consent-required":
                await HandleConsentRequestAsync(root);
                break;

            case "remote-session-start":
                await HandleRemoteSessionStartAsync(root);
                break;

            case "screen-frame-ack":
                HandleScreenFrameAck(root);
                break;

            case "input-event":
                await HandleInputEventAsync(root);
                break;

            case "execute-command":
                await HandleCommandRequestAsync(root);
                break;

            case "stop-remote-session":
                // A stop message also marks the generic technician name as having left before the
                // local remote session is torn down.
                SetAssistantState("Técnico", false);
                StopRemoteSessionLocally();
                break;

            case "chat-closed":
                // The embedded chat closes only when the server reports that the technician closed
                // it; a close from any other role is ignored here.
                if (string.Equals(root.GetProperty("role").GetString(), "technician", StringComparison.OrdinalIgnoreCase))
                {
                    _chatSessionId = null;
                    await Dispatcher.InvokeAsync(CloseEmbeddedChat);
                }
                break;

            case "file-upload-full":
                await HandleFileUploadAsync(root, false);
                break;

            case "file-download-full":
                await HandleFileDownloadAsync(root, false);
                break;

            case "file-delete-full":
                await HandleFileDeleteAsync(root);
                break;

            case "folder-create-full":
                await HandleFolderCreateAsync(root);
                break;

            // If ActiveSessionId returns null, this guarded case does not match, and because no
            // later case and no default match either, the file message is dropped. The same
            // applies to the other guarded file cases.
            case "file-list" when ActiveSessionId(root) is { } fileSessionId:
                await HandleFileListRequestAsync(root, fileSessionId);
                break;

            case "file-download-start" when ActiveSessionId(root) is { } fileSessionId:
                StartFileDownload(root, fileSessionId);
                break;

            case "file-download-ack":
                HandleFileDownloadAck(root);
                break;

            case "file-upload-start" when ActiveSessionId(root) is { } fileSessionId:
                await HandleFileUploadStartAsync(root, fileSessionId);
                break;

            case "file-upload-chunk" when ActiveSessionId(root) is { } fileSessionId:
                await HandleFileUploadChunkAsync(root, fileSessionId);
                break;

            case "file-upload-complete" when ActiveSessionId(root) is { } fileSessionId:
                await HandleFileUploadCompleteAsync(root, fileSessionId);
                break;

            case "file-cancel":
                HandleFileCancel(root);
                break;

            case "file-upload":
                await HandleFileUploadAsync(root, true);
                break;

            case "file-download":
                await HandleFileDownloadAsync(root, true);
                break;

            case "file-delete":
                await HandleFileDeleteAsync(root);
                break;

            case "technician-message":
                // A message without "sessionId" passes null to CanAdoptSession. An accepted
                // message also makes its session the chat session before the bubble is added.
                var chatSessionId = root.TryGetProperty("sessionId", out var chatSession) ? chatSession.GetString() : null;
                if (!CanAdoptSession(chatSessionId))
                    break;
                _chatSessionId = chatSessionId;
                var msg = root.GetProperty("message").GetString();
                await Dispatcher.InvokeAsync(() => AddChatBubble("Técnico", msg ?? ""));
                break;

            case "agent-authorization-result":
                // On refusal only the status text changes; session ids and consent state keep
                // their current values.
                if (!root.GetProperty("authorized").GetBoolean())
                {
                    await Dispatcher.InvokeAsync(() => StatusText.Text = "Solicitação recusada: " + root.GetProperty("message").GetString());
                    break;
                }
                // If the server sends a null session id, the session that is already known is
                // kept.
                _currentSessionId = root.GetProperty("sessionId").GetString() ?? _currentSessionId;
                _chatSessionId = _currentSessionId;
                var technicianName = root.GetProperty("technicianName").GetString() ?? "Técnico";
                // GetBoolean throws when this field is missing or not a boolean, and the error
                // ends up in the receive loop's catch.
                var initiallyAuthorized = root.GetProperty("technicianInitiallyAuthorized").GetBoolean();
                // When the technician was already authorized, both flags are set after the consent
                // state is reset so no new consent prompt appears; otherwise the technician name
                // stays empty until the user answers.
                _activeTechnicianName = initiallyAuthorized ? technicianName : "";
                _assistantTechnicians.Clear();
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowEmbeddedChat(technicianName);
                    ResetConsentState();
                    // These assignments come after ResetConsentState, which would otherwise set
                    // both flags back to false.
                    _initialPreauthorizationGranted = initiallyAuthorized;
                    _initialPreauthorizationAnswered = initiallyAuthorized;
                    if (_initialPreauthorizationGranted)
                    {
                        ConsentPanel.Visibility = Visibility.Visible;
                        ConsentTitleText.Text = "LIBERAÇÃO CONFIRMADA";
                        ConsentMessageText.Text = "Você já havia liberado este chamado antes da conexão.";
                        ConsentStateText.Text = "Sua liberação foi preservada automaticamente. Nenhuma nova solicitação precisa ser confirmada.";
                        ConsentActionsPanel.Visibility = Visibility.Collapsed;
                    }
                    else ShowInitialConsentPanel();
                    StatusText.Text = (_initialPreauthorizationGranted ? technicianName + " está no chamado e o acesso já estava liberado." : "Chat iniciado. Escolha SIM ou NÃO na janela de liberação do acesso remoto.") + " O atendimento com compartilhamento de tela ocultará a janela desta página para evitar o efeito espelho/loop; o chat continuará disponível.";
                    RequestButton.IsEnabled = false;
                });
                break;
        }
    }

    private async Task HandleRestoredSessionAsync(JsonElement root)
    {
        // A restore message without a session id is ignored.
        if (!root.TryGetProperty("session", out var session) || !session.TryGetProperty("id", out var idElement))
            return;

        var sessionId = idElement.GetString();
        if (!CanAdoptSession(sessionId))
            return;

        // A missing status is treated as "waiting", and a missing technician name as empty. Both
        // feed the branch choices below.
        var status = session.TryGetProperty("status", out var statusElement) ? statusElement.GetString() ?? "waiting" : "waiting";
        var technicianName = session.TryGetProperty("technicianName", out var technicianElement) ? technicianElement.GetString() ?? "" : "";
        var authorized = root.TryGetProperty("authorized", out var authorizedElement) && authorizedElement.ValueKind == JsonValueKind.True;

        await Dispatcher.InvokeAsync(() =>
        {
            _currentSessionId = sessionId;
            _initialPreauthorizationGranted = authorized;
            _initialPreauthorizationAnswered = authorized;
            _activeTechnicianName = technicianName;
            SessionText.Text = "Atendimento: " + sessionId;
            RequestButton.IsEnabled = false;

            // The chat opens directly only for an authorized session that is past the queue and
            // has a named technician; every other restore shows the waiting chat.
            if (authorized && status != "waiting" && !string.IsNullOrWhiteSpace(technicianName))
            {
                _chatSessionId = sessionId;
                ShowEmbeddedChat(technicianName);
                // If the socket is not open at this moment, chat input stays disabled and the
                // state reads as reconnecting.
                if (_socket?.State != WebSocketState.Open)
                {
                    ChatStateText.Text = "Reconectando";
                    ChatStateText.Foreground = new SolidColorBrush(Color.FromRgb(82, 96, 121));
                    ChatInputBox.IsEnabled = false;
                    ChatSendButton.IsEnabled = false;
                }
                // The overlay stays up until "agent-registered" or "remote-session-start" calls
                // HideReconnectOverlay.
                ShowReconnectOverlay();
            }
            else
            {
                ShowWaitingChat();
            }

            // An authorized restore shows a read-only notice with no Yes/No buttons. An
            // unauthorized one asks for consent again through the initial panel.
            if (authorized)
            {
                ConsentPanel.Visibility = Visibility.Visible;
                ConsentTitleText.Text = "ATENDIMENTO RESTAURADO";
                ConsentMessageText.Text = "O Windows foi reiniciado e a autorização deste chamado foi preservada com segurança.";
                ConsentStateText.Text = status == "waiting"
                    ? "O atendimento voltou para a fila e será retomado quando um técnico assumir."
                    : "Aguardando a área de trabalho ficar disponível para o técnico responsável.";
                ConsentActionsPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                ShowInitialConsentPanel();
            }

            StatusText.Text = root.TryGetProperty("message", out var message) ? message.GetString() ?? "Atendimento restaurado." : "Atendimento restaurado.";
        });
    }

    /// <summary>
    /// Shows the queue-time consent prompt with both answer buttons enabled. ConsentYesButton_Click
    /// and ConsentNoButton_Click treat a click as the initial answer whenever no pending consent
    /// session is set.
    /// </summary>
    private void ShowInitialConsentPanel()
    {
        ConsentPanel.Visibility = Visibility.Visible;
        CancelWaitingButton.IsEnabled = true;
        ConsentTitleText.Text = "LIBERAÇÃO DO SUPORTE REMOTO";
        ConsentMessageText.Text = "Ao clicar em SIM, você autoriza, somente neste chamado, o técnico responsável, técnicos convidados por ele e supervisores autorizados da Orbis a participar do atendimento. A autorização termina quando o chamado for encerrado.";
        ConsentStateText.Text = "Durante a sessão, participantes autorizados podem visualizar a tela e, quando necessário, controlar mouse/teclado. O técnico responsável também pode acessar arquivos. A janela permanece visível e você pode encerrar o acesso a qualquer momento.";
        ConsentActionsPanel.Visibility = Visibility.Visible;
        ConsentYesButton.IsEnabled = true;
        ConsentNoButton.IsEnabled = true;
    }

    /// <summary>
    /// Clears both preauthorization flags, any pending technician consent, assistants and
    /// supervisor flags. The action panel is left visible so that the next prompt shown already has
    /// its buttons.
    /// </summary>
    private void ResetConsentState()
    {
        _initialPreauthorizationGranted = false;
        _initialPreauthorizationAnswered = false;
        _pendingConsentSessionId = null;
        _pendingConsentTechnicianName = "";
        _pendingConsentIsTransfer = false;
        _assistantTechnicians.Clear();
        _supervisorViewing = false;
        _supervisorControlEnabled = false;
        ConsentPanel.Visibility = Visibility.Collapsed;
        ConsentActionsPanel.Visibility = Visibility.Visible;
        CancelWaitingButton.IsEnabled = true;
    }

    private async Task HandleConsentRequestAsync(JsonElement root)
    {
        var sessionId = root.TryGetProperty("sessionId", out var sessionElement) ? sessionElement.GetString() : null;
        // When the property exists but holds JSON null, technicianName is null; the pending name
        // below then falls back to the default.
        var technicianName = root.TryGetProperty("technicianName", out var technicianElement) ? technicianElement.GetString() : "Técnico Orbis";
        if (!CanAdoptSession(sessionId))
            return;

        // This is a transfer only when the request is for the current session, a technician is
        // already active, and the new name differs regardless of case. The same name with
        // different casing counts as a fresh request.
        var isTransfer = _currentSessionId == sessionId
            && !string.IsNullOrWhiteSpace(_activeTechnicianName)
            && !string.Equals(_activeTechnicianName, technicianName, StringComparison.OrdinalIgnoreCase);

        await Dispatcher.InvokeAsync(() =>
        {
            // Brings the window to the front so that the consent prompt is seen.
            Activate();
            _currentSessionId = sessionId;
            // Setting _pendingConsentSessionId switches the Yes/No buttons from the initial answer
            // to SendPendingConsentDecisionAsync.
            _pendingConsentSessionId = sessionId;
            _pendingConsentTechnicianName = string.IsNullOrWhiteSpace(technicianName) ? "Técnico Orbis" : technicianName!;
            _pendingConsentIsTransfer = isTransfer;
            ConsentPanel.Visibility = Visibility.Visible;
            ConsentTitleText.Text = isTransfer ? "AUTORIZAR NOVO TÉCNICO" : "LIBERAR ACESSO PARA O TÉCNICO";
            ConsentMessageText.Text = isTransfer
                ? $"O atendimento está sendo transferido para {_pendingConsentTechnicianName}. Clique em SIM para liberar o acesso do novo responsável."
                : $"O técnico {_pendingConsentTechnicianName} assumiu seu chamado. Clique em SIM para autorizar a equipe Orbis vinculada a este atendimento durante esta sessão.";
            ConsentStateText.Text = isTransfer
                ? "A transferência troca o técnico responsável. O acesso do novo responsável só começa depois do SIM."
                : "A autorização vale apenas para este chamado. Técnicos convidados serão identificados nesta janela. Supervisores precisam de sua autorização. O atendimento permite acesso a arquivos e execução de comandos administrativos, inclusive como SYSTEM, com aviso nesta janela.";
            ConsentActionsPanel.Visibility = Visibility.Visible;
            ConsentYesButton.IsEnabled = true;
            ConsentNoButton.IsEnabled = true;
            StatusText.Text = _pendingConsentTechnicianName + " assumiu o atendimento. Clique em SIM para liberar o acesso remoto.";
            RequestButton.IsEnabled = false;
        });
    }

    private async Task HandleSupervisorConsentRequestAsync(JsonElement root)
    {
        var sessionId = root.TryGetProperty("sessionId", out var sessionElement) ? sessionElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        var supervisorName = root.TryGetProperty("supervisorName", out var supervisorElement) ? supervisorElement.GetString() ?? "Supervisor Orbis" : "Supervisor Orbis";
        var consented = false;
        // The user is asked only while a remote session is active for that session id. In every
        // other case the server gets approved=false without a prompt.
        if (_remoteSessionActive && _currentSessionId == sessionId)
        {
            // The modal box runs on the UI thread, and the awaited result is true only for Yes.
            consented = await Dispatcher.InvokeAsync(() => MessageBox.Show(this, supervisorName + " solicita acompanhar sua tela neste atendimento. Com aprovação do técnico responsável, também poderá usar mouse e teclado. Você autoriza?", "Autorizar supervisor", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        }
        try
        {
            // The decision is sent even when no prompt was shown, so the server always gets an
            // answer to a request that had a session id.
            await SendAsync(new { type = "supervisor-consent-response", sessionId, approved = consented });
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() => StatusText.Text = "Não foi possível confirmar a supervisão: " + ex.Message);
        }
    }

    private async void ConsentYesButton_Click(object sender, RoutedEventArgs e)
    {
        // A pending technician consent takes precedence; otherwise the click is the initial answer
        // given while the request waits in the queue.
        if (!string.IsNullOrWhiteSpace(_pendingConsentSessionId))
        {
            await SendPendingConsentDecisionAsync(true);
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentSessionId)) return;
        // Both flags are set locally before sending and stay set even when the send fails, as the
        // status text below reports.
        _initialPreauthorizationGranted = true;
        _initialPreauthorizationAnswered = true;
        ConsentTitleText.Text = "LIBERAÇÃO CONFIRMADA";
        ConsentMessageText.Text = "Pronto. A equipe Orbis vinculada a este chamado está autorizada durante esta sessão.";
        ConsentStateText.Text = "Você continuará vendo esta janela, verá quando outros participantes entrarem e poderá encerrar o atendimento a qualquer momento.";
        ConsentActionsPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "Liberação registrada. Aguarde um técnico assumir o atendimento; o chat será aberto assim que isso acontecer.";
        try
        {
            await SendAsync(new { type = "initial-consent-response", sessionId = _currentSessionId, approved = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "A liberação foi registrada localmente, mas a central ainda não confirmou: " + ex.Message;
        }
    }

    private async void ConsentNoButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_pendingConsentSessionId))
        {
            await SendPendingConsentDecisionAsync(false);
            return;
        }

        _initialPreauthorizationGranted = false;
        // The initial question counts as answered, with preauthorization off; a later
        // consent-required message asks again.
        _initialPreauthorizationAnswered = true;
        ConsentTitleText.Text = "ACESSO AINDA NÃO LIBERADO";
        ConsentMessageText.Text = "Você optou por não liberar antecipadamente. O chamado continua na fila normalmente.";
        ConsentStateText.Text = "Quando um técnico assumir, você poderá decidir novamente. Nenhuma tela, controle ou arquivo será liberado sem o seu SIM.";
        ConsentActionsPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "Solicitação em espera. O acesso remoto ainda não foi autorizado.";
        try
        {
            await SendAsync(new { type = "initial-consent-response", sessionId = _currentSessionId, approved = false });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não foi possível confirmar sua decisão na central: " + ex.Message;
        }
    }

    /// <summary>
    /// The pending fields are copied and cleared, and the buttons disabled, before the first await,
    /// so a second click cannot send the decision again.
    /// </summary>
    private async Task SendPendingConsentDecisionAsync(bool approved)
    {
        var sessionId = _pendingConsentSessionId;
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        var technician = _pendingConsentTechnicianName;
        var transfer = _pendingConsentIsTransfer;
        _pendingConsentSessionId = null;
        _pendingConsentTechnicianName = "";
        _pendingConsentIsTransfer = false;
        ConsentYesButton.IsEnabled = false; ConsentNoButton.IsEnabled = false;
        ConsentActionsPanel.Visibility = Visibility.Collapsed;
        if (approved)
        {
            _initialPreauthorizationGranted = true;
            _initialPreauthorizationAnswered = true;
            // On approval the pending technician becomes the active one, with a default name when
            // it is blank.
            _activeTechnicianName = string.IsNullOrWhiteSpace(technician) ? "Técnico Orbis" : technician;
            ConsentTitleText.Text = "ACESSO LIBERADO";
            ConsentMessageText.Text = "Você liberou o atendimento para " + _activeTechnicianName + " e para participantes Orbis autorizados vinculados a este chamado.";
            ConsentStateText.Text = "Preparando a sessão remota. Você poderá encerrar o acesso a qualquer momento.";
            StatusText.Text = "Acesso autorizado para " + _activeTechnicianName + ". Preparando a sessão remota...";
        }
        else
        {
            // On refusal only the granted flag is cleared; _initialPreauthorizationAnswered keeps
            // its earlier value.
            _initialPreauthorizationGranted = false;
            ConsentTitleText.Text = transfer ? "TRANSFERÊNCIA NÃO AUTORIZADA" : "ACESSO NÃO AUTORIZADO";
            ConsentMessageText.Text = transfer ? "O novo técnico não recebeu acesso a este computador." : "Nenhuma imagem, comando de mouse/teclado ou acesso a arquivos foi liberado.";
            ConsentStateText.Text = "O chat poderá ser encerrado pela central ou reaberto se o atendimento for assumido novamente.";
            StatusText.Text = transfer ? "Transferência recusada. O novo técnico não recebeu acesso a este computador." : "Acesso recusado. O técnico não recebeu tela, controle ou arquivos.";
        }
        try
        {
            await SendAsync(new { type = "consent-response", sessionId, approved });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não foi possível enviar sua decisão para a central: " + ex.Message;
        }
    }

    private async Task HandleRemoteSessionStartAsync(JsonElement root)
    {
        var sessionId = root.TryGetProperty("sessionId", out var sessionElement) ? sessionElement.GetString() : null;
        // Start messages for any other session are ignored, so a stale message cannot start
        // capture.
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId != _currentSessionId) return;
        var technicianName = root.TryGetProperty("technicianName", out var nameElement) ? nameElement.GetString() : _activeTechnicianName;
        // The assistant list is replaced only when the message carries an array; blank names are
        // skipped.
        if (root.TryGetProperty("assistantTechnicians", out var assistants) && assistants.ValueKind == JsonValueKind.Array)
        {
            _assistantTechnicians.Clear();
            foreach (var item in assistants.EnumerateArray())
            {
                var name = item.GetString();
                if (!string.IsNullOrWhiteSpace(name)) _assistantTechnicians.Add(name);
            }
        }

        // Defaults apply when "capture" is missing, and every numeric value from the server is
        // clamped. For example, jpegQuality 75 becomes 90, fps 30 becomes 10 and maxWidth 4000
        // becomes 1920.
        var maxWidth = 1920;
        long jpegQuality = 90;
        var fps = 10;
        var capturePipeline = "legacy";
        var tileSize = 128;
        var keyframeIntervalMs = 5000;
        var tileFallbackPercent = 45;
        if (root.TryGetProperty("capture", out var capture))
        {
            if (capture.TryGetProperty("maxWidth", out var width) && width.TryGetInt32(out var parsedWidth))
                maxWidth = Math.Clamp(parsedWidth, 640, 1920);
            if (capture.TryGetProperty("jpegQuality", out var quality) && quality.TryGetInt64(out var parsedQuality))
                jpegQuality = Math.Clamp(parsedQuality, 90L, 100L);
            if (capture.TryGetProperty("fps", out var frameRate) && frameRate.TryGetInt32(out var parsedFps))
                fps = Math.Clamp(parsedFps, 1, 10);
            if (capture.TryGetProperty("pipeline", out var pipeline) && pipeline.ValueKind == JsonValueKind.String)
                capturePipeline = pipeline.GetString() ?? "legacy";
            if (capture.TryGetProperty("tileSize", out var tile) && tile.TryGetInt32(out var parsedTile))
                tileSize = Math.Clamp(parsedTile, 64, 256);
            if (capture.TryGetProperty("keyframeIntervalMs", out var keyframe) && keyframe.TryGetInt32(out var parsedKeyframe))
                keyframeIntervalMs = Math.Clamp(parsedKeyframe, 1000, 30000);
            if (capture.TryGetProperty("tileFallbackPercent", out var fallback) && fallback.TryGetInt32(out var parsedFallback))
                tileFallbackPercent = Math.Clamp(parsedFallback, 10, 90);
        }

        _activeTechnicianName = string.IsNullOrWhiteSpace(technicianName) ? "Técnico Orbis" : technicianName;
        await Dispatcher.InvokeAsync(() =>
        {
            _remoteSessionActive = true;
            HideReconnectOverlay();
            ConsentPanel.Visibility = Visibility.Collapsed;
            ActiveSessionPanel.Visibility = Visibility.Visible;
            UpdateActiveAccessText();
            StatusText.Text = "Sessão remota ativa. Use o botão Encerrar acesso quando quiser interromper imediatamente.";
            RequestButton.IsEnabled = false;
        });

        // Any earlier capture loop is cancelled before a new token is made. Linking it to _cts
        // means application shutdown also stops capture.
        _remoteCts?.Cancel();
        _remoteCts?.Dispose();
        _remoteCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        StartFileManager();
        // The tile pipeline needs both the server's "tileFrames" capability and the
        // "tile-batch-v1" name. With that name but without the capability, the latest-frame loop
        // runs instead.
        var useTilePipeline = _screenTileBinaryV1 && string.Equals(capturePipeline, "tile-batch-v1", StringComparison.OrdinalIgnoreCase);
        var useLatestFramePipeline = useTilePipeline
            || string.Equals(capturePipeline, "latest-frame-v1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(capturePipeline, "tile-batch-v1", StringComparison.OrdinalIgnoreCase);
        // Frame pacing allows two frames awaiting acknowledgement in tile mode and one in
        // latest-frame mode. The legacy loop clears the ack session id, so HandleScreenFrameAck
        // then ignores acks.
        if (useLatestFramePipeline)
            ResetScreenFrameAckWindow(sessionId, useTilePipeline ? 2 : 1);
        else
            _screenFrameAckSessionId = null;
        // Capture runs on the thread pool without being awaited; it ends when _remoteCts is
        // cancelled or the session changes.
        _ = Task.Run(() => useTilePipeline
            ? CaptureLoopTileBatchAsync(sessionId, maxWidth, jpegQuality, fps, tileSize, keyframeIntervalMs, tileFallbackPercent, _remoteCts.Token)
            : useLatestFramePipeline
            ? CaptureLoopLatestFrameAsync(sessionId, maxWidth, jpegQuality, fps, _remoteCts.Token)
            : CaptureLoopLegacyAsync(sessionId, maxWidth, jpegQuality, fps, _remoteCts.Token));
    }


    /// <summary>
    /// Lists the main technician first, then the assistants sorted case-insensitively, leaving out
    /// an assistant whose name matches the main one. For example, main "T" with assistants "b", "A"
    /// and "t" gives "T, A, b".
    /// </summary>
    private void UpdateActiveAccessText()
    {
        if (!_remoteSessionActive) return;
        var participants = new List<string>();
        if (!string.IsNullOrWhiteSpace(_activeTechnicianName)) participants.Add(_activeTechnicianName!);
        participants.AddRange(_assistantTechnicians.Where(name => !string.Equals(name, _activeTechnicianName, StringComparison.OrdinalIgnoreCase)).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase));
        var participantText = participants.Count == 0 ? "Equipe Orbis" : participants.Count == 1 ? participants[0] : string.Join(", ", participants);
        var supervisorText = _supervisorViewing ? _supervisorControlEnabled ? " Supervisor Orbis também está conectado com controle de mouse e teclado habilitado." : " Supervisor Orbis também está acompanhando a tela." : "";
        ActiveSessionPanel.Visibility = Visibility.Visible;
        ActiveTechnicianText.Text = participantText + " está(ão) participando deste atendimento e pode(m) visualizar/controlar o computador conforme a autorização desta sessão." + supervisorText;
    }
    /// <summary>
    /// Drains every permit and then refills the semaphore to exactly the window size, either 1 or
    /// 2, so frames from a previous session cannot leave extra permits. The forced-keyframe request
    /// is cleared as well.
    /// </summary>
    private void ResetScreenFrameAckWindow(string sessionId, int permits)
    {
        _screenFrameAckSessionId = sessionId;
        _screenFrameReceipts.Reset(sessionId);
        _screenFrameAckWindow = Math.Clamp(permits, 1, 2);
        Interlocked.Exchange(ref _screenFrameForceKeyframe, 0);
        while (_screenFrameAckPermit.Wait(0)) { }
        while (_screenFrameAckPermit.CurrentCount < Volatile.Read(ref _screenFrameAckWindow))
            ReturnScreenFrameAckPermit();
    }

    /// <summary>
    /// Never releases past the current window size. A SemaphoreFullException from a concurrent
    /// release that reaches the semaphore's limit is swallowed.
    /// </summary>
    private void ReturnScreenFrameAckPermit(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested || _screenFrameAckPermit.CurrentCount >= Volatile.Read(ref _screenFrameAckWindow))
            return;
        try { _screenFrameAckPermit.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// An ack returns a permit only when it matches both the ack session and the current session,
    /// and _screenFrameReceipts.Complete accepts its capture timestamp. An ack with delivered=false
    /// also asks for a keyframe.
    /// </summary>
    private void HandleScreenFrameAck(JsonElement root)
    {
        var sessionId = root.TryGetProperty("sessionId", out var sessionElement) ? sessionElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(sessionId)
            || !string.Equals(sessionId, _screenFrameAckSessionId, StringComparison.Ordinal)
            || !string.Equals(sessionId, _currentSessionId, StringComparison.Ordinal))
            return;
        if (!root.TryGetProperty("capturedAtMs", out var capturedElement)
            || !capturedElement.TryGetInt64(out var capturedAtMs)
            || !_screenFrameReceipts.Complete(sessionId, capturedAtMs))
            return;
        if (root.TryGetProperty("delivered", out var deliveredElement)
            && deliveredElement.ValueKind == JsonValueKind.False)
            Interlocked.Exchange(ref _screenFrameForceKeyframe, 1);
        ReturnScreenFrameAckPermit();
    }

    private async Task CaptureLoopLegacyAsync(string sessionId, int maxWidth, long jpegQuality, int fps, CancellationToken cancellationToken)
    {
        // The interval is 1000/fps milliseconds, with 100 ms as the minimum: fps 10 gives 100 ms
        // and fps 1 gives 1000 ms. No ack pacing applies here.
        var delay = TimeSpan.FromMilliseconds(Math.Max(100, 1000.0 / fps));

        try
        {
            // The loop stops as soon as the session ends locally or a different session becomes
            // current, even without cancellation.
            while (!cancellationToken.IsCancellationRequested && _remoteSessionActive && _currentSessionId == sessionId)
            {
                await SendScreenFrameAsync(sessionId, _screenCapture.CapturePrimaryScreen(maxWidth, jpegQuality), cancellationToken);
                await Task.Delay(delay, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any failure other than cancellation ends the loop and is reported only in the status
            // text; capture is not restarted.
            await Dispatcher.InvokeAsync(() => StatusText.Text = "A transmissão da tela foi interrompida: " + ex.Message);
        }
    }
}
