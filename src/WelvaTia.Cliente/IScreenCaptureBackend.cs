using System;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text.Json;
using WelvaTia.Cliente.TelaSegura;

namespace WelvaTia.Cliente;

internal interface IScreenCaptureBackend : IDisposable
{
    string Status { get; }
    /// <summary>
    /// Called per frame; targetWidth sets the output width for the captured screen.
    /// </summary>
    RawScreenFrame TryCapture(ScreenMetrics metrics, int targetWidth);
}
