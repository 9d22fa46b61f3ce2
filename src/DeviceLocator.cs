/*
 * Finds a board's COM port by its USB id. Windows keeps a registry key for each USB id under
 * HKLM\SYSTEM\CurrentControlSet\Enum\USB (VID_xxxx&PID_xxxx, with &MI_nn added for one interface of
 * a composite device), and under each instance's "Device Parameters" the port name it gave. The
 * registry also remembers boards that were unplugged, so only ports that exist now count.
 */
using System.IO.Ports;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace FanGuardianUpdater.Core;

/// <summary>Looks up the COM port of a connected board.</summary>
[SupportedOSPlatform("windows")]
internal static class DeviceLocator
{
    /// <summary>The COM port of a connected board with this USB id, or null.</summary>
    public static string? FindPort(UsbId id)
    {
        string prefix = $"VID_{id.Vid:X4}&PID_{id.Pid:X4}";
        string[] present = SerialPort.GetPortNames();
        using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        if (usb is null) return null;
        foreach (string device in usb.GetSubKeyNames())
        {
            if (!device.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            using var deviceKey = usb.OpenSubKey(device);
            foreach (string instance in deviceKey?.GetSubKeyNames() ?? [])
            {
                using var parameters = deviceKey!.OpenSubKey(instance + @"\Device Parameters");
                if (parameters?.GetValue("PortName") is string port && present.Contains(port, StringComparer.OrdinalIgnoreCase))
                    return port;
            }
        }
        return null;
    }

    /// <summary>Polls FindPort until the board appears; null once the timeout has passed.</summary>
    public static async Task<string?> WaitForPortAsync(UsbId id, TimeSpan timeout, CancellationToken ct)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (FindPort(id) is { } port) return port;
            if (DateTime.UtcNow >= deadline) return null;
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }
}
