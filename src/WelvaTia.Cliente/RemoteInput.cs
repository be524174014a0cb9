using System.Runtime.InteropServices;
using System.Text.Json;

namespace WelvaTia.Cliente;

internal static class JsonText
{
    /// <summary>The string at <paramref name="name"/>, or "" when it is missing or not a string.</summary>
    public static string Text(this JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>True when <paramref name="name"/> holds a number, which is then read from <paramref name="value"/>.</summary>
    public static bool Number(this JsonElement root, string name, out JsonElement value) =>
        root.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Number;
}

/// <summary>
/// Turns an `input-event` into one SendInput record. `kind` is mouse-move, mouse-down, mouse-up,
/// mouse-wheel, key-down or key-up; `x` and `y` are fractions 0..1 of the shared (primary) screen,
/// so they hold whatever width the capture was scaled to; `button` is left, right or middle;
/// `delta` is the wheel amount in Windows units (120 a notch, positive away from the user);
/// `keyCode` is a Windows virtual-key code. A message that lacks what its kind needs gives null.
/// </summary>
internal static class RemoteInput
{
    public static NativeInput? Build(JsonElement root)
    {
        var kind = root.Text("kind");
        if (kind is "key-down" or "key-up")
            return root.Number("keyCode", out var code) && code.TryGetByte(out var key) && key > 0
                ? new NativeInput { Type = 1, Union = new() { Keyboard = new() { Vk = key, Flags = (kind == "key-up" ? 0x0002u : 0) | (IsExtendedKey(key) ? 0x0001u : 0) } } }
                : null;
        double x = 0, y = 0;
        var hasPosition = root.Number("x", out var xElement) && xElement.TryGetDouble(out x)
            && root.Number("y", out var yElement) && yElement.TryGetDouble(out y);
        var wheel = 0;
        uint flags;
        switch (kind)
        {
            case "mouse-move" when hasPosition:
                flags = 0;
                break;
            case "mouse-down" or "mouse-up":
                // Each button's up flag is its down flag shifted left by one.
                flags = root.Text("button") switch { "left" => 0x0002u, "right" => 0x0008u, "middle" => 0x0020u, _ => 0u } << (kind == "mouse-up" ? 1 : 0);
                if (flags == 0) return null;
                break;
            case "mouse-wheel" when root.Number("delta", out var delta) && delta.TryGetInt32(out wheel):
                flags = 0x0800;
                break;
            default:
                return null;
        }
        // A position moves the pointer in the same record, so a click or a scroll lands where the
        // technician pointed. MOVE | ABSOLUTE without VIRTUALDESK spans the primary screen.
        if (hasPosition) flags |= 0x0001 | 0x8000;
        return new NativeInput { Union = new() { Mouse = new() { Dx = ToAbsolute(x), Dy = ToAbsolute(y), MouseData = wheel, Flags = flags } } };
    }

    /// <summary>A fraction of the screen in SendInput's absolute units, 0.5 → 32768; outside 0..1 it is clamped.</summary>
    public static int ToAbsolute(double fraction) => (int)Math.Round(Math.Clamp(fraction, 0, 1) * 65535);

    // Navigation keys, Windows keys, numpad divide, Num Lock and the right Ctrl and Alt are
    // extended keys; without the flag, arrows behave as numpad keys when Shift is held.
    private static bool IsExtendedKey(byte key) => key is >= 0x21 and <= 0x28 or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5;

    public static void Send(NativeInput input) => SendInput(1, [input], Marshal.SizeOf<NativeInput>());

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, NativeInput[] inputs, int size);
}

// INPUT, MOUSEINPUT and KEYBDINPUT of user32, laid out as Windows expects on x86 and x64.
[StructLayout(LayoutKind.Sequential)]
internal struct NativeInput
{
    public uint Type;
    public NativeInputUnion Union;
}

[StructLayout(LayoutKind.Explicit)]
internal struct NativeInputUnion
{
    [FieldOffset(0)] public NativeMouseInput Mouse;
    [FieldOffset(0)] public NativeKeyboardInput Keyboard;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeMouseInput
{
    public int Dx, Dy, MouseData;
    public uint Flags, Time;
    public IntPtr ExtraInfo;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeKeyboardInput
{
    public ushort Vk, Scan;
    public uint Flags, Time;
    public IntPtr ExtraInfo;
}
