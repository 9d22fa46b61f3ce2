/*
 * Runs one firmware update: FlashAsync validates the image against the device profile, then takes
 * controllers and displays down separate paths. For a controller it finds the board, touches a
 * running board into its bootloader, waits for the bootloader's port and hands it to SambaFlasher.
 * For a display it finds the port and lets EspRomFlasher reset and flash the chip. The blocking
 * flashers run inside Task.Run, and port errors become FlashException messages for the user.
 */
using System.Runtime.Versioning;

namespace FanGuardianUpdater.Core;

/// <summary>Flashes merged firmware images: ATSAMD21 +variant over SAM-BA (controller), ESP32-S3 over its ROM bootloader (display).</summary>
[SupportedOSPlatform("windows")]
public static class FirmwareFlasher
{
    public static async Task FlashAsync(DeviceProfile profile, byte[] image, LogSink log,
        IProgress<FlashProgress>? progress, CancellationToken ct)
    {
        // Validation runs before any port is opened, so a bad file fails without touching the
        // device.
        profile.ValidateImage(image);
        progress?.Report(new FlashProgress(FlashStage.Connecting, 0, 1));

        if (profile.Kind == DeviceKind.Controller)
            await FlashControllerAsync(profile, image, log, progress, ct).ConfigureAwait(false);
        else
            await FlashDisplayAsync(profile, image, log, progress, ct).ConfigureAwait(false);

        log("Firmware update complete.");
    }

    static async Task FlashControllerAsync(DeviceProfile profile, byte[] image, LogSink log,
        IProgress<FlashProgress>? progress, CancellationToken ct)
    {
        // .Value throws if the profile has no bootloader ID.
        var ids = profile.BootloaderId!.Value;
        string? bootPort;
        var status = profile.Probe();
        switch (status.State)
        {
            case DeviceState.Ready:
                log("Controller found on " + status.Port + ". Switching it to bootloader mode...");
                try { BootloaderTouch.Touch(status.Port!); }
                catch (UnauthorizedAccessException) { throw new FlashException(status.Port + " is in use by another program. Close any serial monitor or FanGuardian software and try again."); }
                // Waits up to 10 s for the bootloader's port to appear; null means it never did.
                bootPort = await DeviceLocator.WaitForPortAsync(ids, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                if (bootPort is null)
                    throw new FlashException("The controller did not enter bootloader mode. Unplug it, plug it back in and try again.");
                await Task.Delay(500, ct).ConfigureAwait(false);
                break;
            // A board that is already in bootloader mode is flashed on its current port.
            case DeviceState.Bootloader:
                bootPort = status.Port;
                break;
            default:
                throw new FlashException("FanGuardian Controller not found. Connect it with a USB-C cable (disconnected from the PowerBoard) and try again.");
        }

        log("Bootloader on " + bootPort + ".");
        await Task.Run(() =>
        {
            try
            {
                // Opened at 921,600 baud; the using declaration disposes the link whether
                // SambaFlasher finishes or throws.
                using var link = new SerialPortLink(bootPort, 921_600, true);
                new SambaFlasher(link, log).Flash(image, progress, ct);
            }
            catch (UnauthorizedAccessException)
            {
                throw new FlashException(bootPort + " is in use by another program. Close it and try again.");
            }
            catch (IOException ex)
            {
                throw new FlashException("Lost connection to the controller. Check the USB cable and try again.", ex);
            }
        }, ct).ConfigureAwait(false);
    }

    static async Task FlashDisplayAsync(DeviceProfile profile, byte[] image, LogSink log,
        IProgress<FlashProgress>? progress, CancellationToken ct)
    {
        // The port is looked up before the flasher is built, so a missing display fails right
        // away.
        string port = DeviceLocator.FindPort(profile.AppId)
            ?? throw new FlashException("FanGuardian Display not found. Connect it with a USB-C cable (disconnected from the PowerBoard) and try again.");
        log("Display found on " + port + ".");
        await Task.Run(() =>
        {
            var flasher = new EspRomFlasher(
                () => new SerialPortLink(DeviceLocator.FindPort(profile.AppId) ?? port, 115_200),
                log);
            // The image is written at flash offset 0.
            flasher.Flash(image, 0, progress, ct);
        }, ct).ConfigureAwait(false);
    }
}
