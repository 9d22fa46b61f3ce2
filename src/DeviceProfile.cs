/*
 * The two boards an updater can flash, the USB ids that find them and the check that a firmware
 * file must pass before it is written to one. Probe tells whether a board is connected, and
 * whether it runs its firmware or waits in its bootloader.
 */
using System.Runtime.Versioning;

namespace FanGuardianUpdater.Core;

/// <summary>Which board a profile describes.</summary>
public enum DeviceKind { Controller, Display }

/// <summary>A USB vendor and product id.</summary>
public readonly record struct UsbId(ushort Vid, ushort Pid);

/// <summary>Whether a board is connected, and in which mode.</summary>
public enum DeviceState { NotFound, Ready, Bootloader }

/// <summary>What Probe found: the board's state and, unless it was not found, its COM port.</summary>
public sealed record DeviceStatus(DeviceState State, string? Port);

/// <summary>A board that the updater can flash.</summary>
public sealed class DeviceProfile
{
    /// <summary>ATSAMD21 with an Arduino-style SAM-BA bootloader.</summary>
    public static DeviceProfile Controller { get; } =
        new(DeviceKind.Controller, new UsbId(0x2341, 0x804D), new UsbId(0x2341, 0x004D));

    /// <summary>ESP32-S3 on its native USB-Serial/JTAG.</summary>
    public static DeviceProfile Display { get; } = new(DeviceKind.Display, new UsbId(0x303A, 0x1001), null);

    DeviceProfile(DeviceKind kind, UsbId appId, UsbId? bootloaderId)
    {
        Kind = kind;
        AppId = appId;
        BootloaderId = bootloaderId;
    }

    public DeviceKind Kind { get; }

    /// <summary>The USB id of the board while it runs its firmware.</summary>
    public UsbId AppId { get; }

    /// <summary>The USB id of the board in its bootloader; null where that shows AppId too, as the display's ROM download mode does.</summary>
    public UsbId? BootloaderId { get; }

    /// <summary>Throws <see cref="FlashException"/> for a file that is not firmware for this board.</summary>
    public void ValidateImage(byte[] image)
    {
        if (Kind == DeviceKind.Display) EspRomFlasher.ValidateImage(image);
        else SambaFlasher.ValidateImage(image);
    }

    /// <summary>Looks for the board running its firmware first, then in its bootloader.</summary>
    [SupportedOSPlatform("windows")]
    public DeviceStatus Probe()
    {
        if (DeviceLocator.FindPort(AppId) is { } port) return new DeviceStatus(DeviceState.Ready, port);
        if (BootloaderId is { } bootId && DeviceLocator.FindPort(bootId) is { } bootPort)
            return new DeviceStatus(DeviceState.Bootloader, bootPort);
        return new DeviceStatus(DeviceState.NotFound, null);
    }
}
