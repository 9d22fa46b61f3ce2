/*
 * The 1200-baud touch: the controller's firmware watches its USB serial port, and when the port is
 * opened at 1200 baud and closed again it restarts into its SAM-BA bootloader, which then shows up
 * as a new port under the bootloader's USB id.
 */
using System.IO.Ports;

namespace FanGuardianUpdater.Core;

/// <summary>Asks a running controller to restart into its bootloader.</summary>
internal static class BootloaderTouch
{
    /// <summary>Throws UnauthorizedAccessException when another program holds the port.</summary>
    public static void Touch(string port)
    {
        using var serial = new SerialPort(port, 1200) { DtrEnable = false };
        serial.Open();
        serial.Close();
    }
}
