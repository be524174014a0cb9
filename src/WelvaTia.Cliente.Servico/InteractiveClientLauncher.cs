using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace WelvaTia.Cliente.Servico;

/// <summary>
/// Starts the client executable in the signed-in user's interactive session from a service; returns
/// true also when the client is already running there, and detail always carries a readable
/// outcome.
/// </summary>
internal static class InteractiveClientLauncher
{
    private const uint InvalidSessionId = 0xffffffff;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNewProcessGroup = 0x00000200;
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        nint serverHandle,
        [MarshalAs(UnmanagedType.U4)] int reserved,
        [MarshalAs(UnmanagedType.U4)] int version,
        out nint sessionInfo,
        [MarshalAs(UnmanagedType.U4)] out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        nint existingToken,
        uint desiredAccess,
        nint tokenAttributes,
        int impersonationLevel,
        int tokenType,
        out nint newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        nint token,
        string? applicationName,
        StringBuilder commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        nint environment,
        string? currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public static bool TryStart(out string detail)
    {
        detail = "sessão interativa não localizada";
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Launching while a setup process is still running is skipped, so the next attempt happens
        // after the installer has finished.
        if (IsRalnonoClientInstallerRunning(out var installerDetail))
        {
            detail = "instalador RALNONO ainda em execução (" + installerDetail + ")";
            return false;
        }

        var sessionId = FindActiveSessionId();
        // Session 0 is the services session and has no visible desktop, so it is treated the same
        // as no session found.
        if (sessionId == InvalidSessionId || sessionId == 0)
        {
            return false;
        }

        // Avoids a second client in the same session; the call still counts as success so callers
        // do not retry.
        if (IsClientAlreadyRunningInSession((int)sessionId))
        {
            detail = $"cliente já ativo na sessão {sessionId}";
            return true;
        }

        // The client is expected in a sibling Client folder next to the service's own folder.
        var executablePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Client", "WelvaTia.Cliente.exe"));
        if (!File.Exists(executablePath))
        {
            detail = "executável não encontrado: " + executablePath;
            return false;
        }

        var userToken = IntPtr.Zero;
        var duplicatedToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(sessionId, out userToken) || userToken == IntPtr.Zero)
            {
                detail = $"WTSQueryUserToken falhou para sessão {sessionId}: {Marshal.GetLastWin32Error()}";
                return false;
            }

            // WTSQueryUserToken returns an impersonation-capable token; CreateProcessAsUser needs
            // a primary token, hence the duplicate with TokenPrimary.
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out duplicatedToken) ||
                duplicatedToken == IntPtr.Zero)
            {
                detail = $"DuplicateTokenEx falhou para sessão {sessionId}: {Marshal.GetLastWin32Error()}";
                return false;
            }

            uint creationFlags = CreateNewProcessGroup;
            // Without the user's environment block the child inherits the service's variables; on
            // failure the launch still proceeds with a null environment and no Unicode flag.
            if (CreateEnvironmentBlock(out environment, duplicatedToken, false) && environment != IntPtr.Zero)
            {
                // CreateEnvironmentBlock produces a Unicode block, so this flag must accompany it
                // or the block is misread.
                creationFlags |= CreateUnicodeEnvironment;
            }
            else
            {
                environment = IntPtr.Zero;
            }

            var startup = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = @"winsta0\default"
            };
            // The path is quoted so spaces in the install folder are not split into arguments; the
            // buffer must be writable, hence StringBuilder.
            var commandLine = new StringBuilder("\"" + executablePath + "\"");
            var currentDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;

            if (!CreateProcessAsUser(
                    duplicatedToken,
                    executablePath,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    creationFlags,
                    environment,
                    currentDirectory,
                    ref startup,
                    out var processInformation))
            {
                detail = $"CreateProcessAsUser falhou para sessão {sessionId}: {Marshal.GetLastWin32Error()}";
                return false;
            }

            // The process and thread handles are only needed to get the pid, so they are closed at
            // once; the child keeps running.
            try
            {
                detail = $"sessão={sessionId}, pid={processInformation.dwProcessId}";
                return true;
            }
            finally
            {
                if (processInformation.hThread != IntPtr.Zero)
                {
                    CloseHandle(processInformation.hThread);
                }
                if (processInformation.hProcess != IntPtr.Zero)
                {
                    CloseHandle(processInformation.hProcess);
                }
            }
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }
            if (duplicatedToken != IntPtr.Zero)
            {
                CloseHandle(duplicatedToken);
            }
            if (userToken != IntPtr.Zero)
            {
                CloseHandle(userToken);
            }
        }
    }

    /// <summary>
    /// Matches setup executables of either product name; any failure reading the process list
    /// counts as "not running" so the launch is never blocked.
    /// </summary>
    private static bool IsRalnonoClientInstallerRunning(out string detail)
    {
        detail = string.Empty;
        try
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        var name = process.ProcessName ?? string.Empty;
                        // The name must have one of the two prefixes and also contain "Setup"; the
                        // client itself therefore does not match.
                        if ((!name.StartsWith("WelvaTia-Cliente-", StringComparison.OrdinalIgnoreCase) &&
                             !name.StartsWith("RALNONO-Remote-Support-Client-", StringComparison.OrdinalIgnoreCase)) ||
                            !name.Contains("Setup", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        detail = $"{name}, pid={process.Id}";
                        return true;
                    }
                    catch
                    {
                        // O processo pode encerrar durante a leitura.
                    }
                }
            }
        }
        catch
        {
            // Nunca bloquear o serviço por falha transitória do Process API.
        }

        return false;
    }

    private static bool IsClientAlreadyRunningInSession(int sessionId)
    {
        try
        {
            foreach (var process in Process.GetProcessesByName("WelvaTia.Cliente"))
            {
                using (process)
                {
                    try
                    {
                        if (process.SessionId == sessionId)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // O processo pode terminar durante a verificação.
                    }
                }
            }
        }
        catch
        {
            // Nunca bloquear o serviço por falha transitória do Process API.
        }

        return false;
    }

    /// <summary>
    /// Prefers the physical console session while it is active; otherwise, as with remote desktop
    /// while the console shows the logon screen, takes the first active non-zero session in
    /// enumeration order.
    /// </summary>
    private static uint FindActiveSessionId()
    {
        var console = WTSGetActiveConsoleSessionId();

        // Version must be 1 for this call; the buffer it returns is released in the finally block
        // below.
        if (!WTSEnumerateSessions(WtsCurrentServerHandle, 0, 1, out var sessionPointer, out var count) ||
            sessionPointer == IntPtr.Zero)
        {
            return console;
        }

        var firstActive = InvalidSessionId;
        try
        {
            var itemSize = Marshal.SizeOf<WtsSessionInfo>();
            for (var index = 0; index < count; index++)
            {
                var item = Marshal.PtrToStructure<WtsSessionInfo>(IntPtr.Add(sessionPointer, index * itemSize));
                // Session 0 and inactive sessions, such as disconnected or listening ones, are
                // skipped.
                if (item.State != WtsConnectState.WTSActive || item.SessionId <= 0)
                {
                    continue;
                }

                if ((uint)item.SessionId == console)
                {
                    return console;
                }

                if (firstActive == InvalidSessionId)
                {
                    firstActive = (uint)item.SessionId;
                }
            }
        }
        finally
        {
            WTSFreeMemory(sessionPointer);
        }

        return firstActive;
    }

    private static readonly nint WtsCurrentServerHandle = IntPtr.Zero;

    /// <summary>
    /// Field order and widths must match the native STARTUPINFOW layout; cb is set from this
    /// struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    private struct ProcessInformation
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Values follow the native order starting at 0, so WTSActive must remain first.
    /// </summary>
    private enum WtsConnectState
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    }

    /// <summary>
    /// Layout must match the native per-session record, because entries are read at fixed offsets
    /// of its size.
    /// </summary>
    private struct WtsSessionInfo
    {
        public int SessionId;
        public nint WinStationName;
        public WtsConnectState State;
    }
}
