using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using WelvaTia.Cliente;
using Xunit;

namespace WelvaTia.Tests;

public sealed class ClientInputAndFileTests
{
    private static NativeInput? Build(string json) => RemoteInput.Build(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void PositionsAreFractionsOfTheSharedScreen()
    {
        Assert.Equal(0, RemoteInput.ToAbsolute(0));
        Assert.Equal(32768, RemoteInput.ToAbsolute(0.5));
        Assert.Equal(65535, RemoteInput.ToAbsolute(1));
        Assert.Equal(65535, RemoteInput.ToAbsolute(1.5));
        Assert.Equal(0, RemoteInput.ToAbsolute(-0.2));
        var move = Build("""{"kind":"mouse-move","x":0.25,"y":0.75}""")!.Value;
        Assert.Equal(0u, move.Type);
        Assert.Equal((16384, 49151, 0x8001u), (move.Union.Mouse.Dx, move.Union.Mouse.Dy, move.Union.Mouse.Flags));
    }

    [Fact]
    public void ButtonsWheelAndKeysMapToTheirFlags()
    {
        Assert.Equal(0x8009u, Build("""{"kind":"mouse-down","button":"right","x":0,"y":0}""")!.Value.Union.Mouse.Flags);
        Assert.Equal(0x0040u, Build("""{"kind":"mouse-up","button":"middle"}""")!.Value.Union.Mouse.Flags);
        Assert.Equal(0x0004u, Build("""{"kind":"mouse-up","button":"left"}""")!.Value.Union.Mouse.Flags);
        var wheel = Build("""{"kind":"mouse-wheel","delta":-120}""")!.Value.Union.Mouse;
        Assert.Equal((-120, 0x0800u), (wheel.MouseData, wheel.Flags));
        var key = Build("""{"kind":"key-down","keyCode":65}""")!.Value;
        Assert.Equal((1u, (ushort)65, 0u), (key.Type, key.Union.Keyboard.Vk, key.Union.Keyboard.Flags));
        // Left arrow is an extended key.
        Assert.Equal(0x0003u, Build("""{"kind":"key-up","keyCode":37}""")!.Value.Union.Keyboard.Flags);
        if (Environment.Is64BitProcess) Assert.Equal(40, Marshal.SizeOf<NativeInput>());
    }

    [Theory]
    [InlineData("""{"kind":"mouse-move","x":0.5}""")]
    [InlineData("""{"kind":"mouse-down","x":0.5,"y":0.5}""")]
    [InlineData("""{"kind":"mouse-down","button":"back"}""")]
    [InlineData("""{"kind":"mouse-wheel"}""")]
    [InlineData("""{"kind":"key-down"}""")]
    [InlineData("""{"kind":"key-up","keyCode":"A"}""")]
    [InlineData("""{"kind":"double-click","x":0.5,"y":0.5}""")]
    [InlineData("""{"x":0.5,"y":0.5}""")]
    public void MessagesLackingWhatTheirKindNeedsAreIgnored(string json) => Assert.Null(Build(json));

    private static ProcessStartInfo Shell(string script) => new("/bin/sh", ["-c", script]);

    [Fact]
    public async Task CommandReturnsExitCodeAndBothOutputs()
    {
        if (OperatingSystem.IsWindows()) return;
        var result = await RemoteCommand.RunAsync(Shell("echo saída; echo erro >&2; exit 3"), "e1", "s1", "script-1", 10);
        Assert.Equal(("e1", "s1", "script-1"), (result.ExecutionId, result.SessionId, result.ScriptId));
        Assert.Equal((false, "failed", (int?)3), (result.Success, result.Status, result.ExitCode));
        Assert.Equal(("saída\n", "erro\n"), (result.Stdout, result.Stderr));
        var success = await RemoteCommand.RunAsync(Shell("true"), "e2", "s1", "", 10);
        Assert.Equal((true, "completed", (int?)0), (success.Success, success.Status, success.ExitCode));
    }

    [Fact]
    public async Task CommandIsEndedAtTheTimeout()
    {
        if (OperatingSystem.IsWindows()) return;
        var clock = Stopwatch.StartNew();
        var result = await RemoteCommand.RunAsync(Shell("echo antes; sleep 30"), "e1", "s1", "", 1);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15));
        Assert.Equal((false, "timeout", (int?)null), (result.Success, result.Status, result.ExitCode));
        Assert.Equal("antes\n", result.Stdout);
    }

    [Fact]
    public async Task FailureToStartIsReportedInTheResult()
    {
        var missing = await RemoteCommand.RunAsync(new ProcessStartInfo("/nonexistent/shell"), "e1", "s1", "", 10);
        Assert.Equal((false, "start-failed", (int?)null), (missing.Success, missing.Status, missing.ExitCode));
        Assert.StartsWith("Não foi possível iniciar o comando", missing.Message);
        var unsupported = await RemoteCommand.RunAsync("e2", "s1", "", "bash", "ls", 10);
        Assert.Equal((false, "start-failed"), (unsupported.Success, unsupported.Status));
        if (OperatingSystem.IsWindows()) return;
        // No cmd.exe here: the script file is written, the start fails and the file is removed.
        var before = Directory.GetFiles(Path.GetTempPath(), "ralnono-*.cmd").Length;
        var cmd = await RemoteCommand.RunAsync("e3", "s1", "", "cmd", "dir", 10);
        Assert.Equal((false, "start-failed", "e3"), (cmd.Success, cmd.Status, cmd.ExecutionId));
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "ralnono-*.cmd").Length);
    }
}
