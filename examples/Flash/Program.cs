/*
 * Flashes a firmware file onto a board that the stand-ins in stubs/ play, since no board is needed
 * to try the library: the file is checked against the board's profile, written through that board's
 * flasher, and the MD5 of the file and of the region the stand-in now holds are printed. An updater
 * on Windows calls FirmwareFlasher.FlashAsync instead, which finds the real board's port.
 */
using System.Security.Cryptography;
using FanGuardianUpdater.Core;

const string Usage = "Usage: dotnet run --project examples/Flash -- display|controller <image.bin>";
if (args.Length != 2 || args[0] is not ("display" or "controller"))
{
    Console.Error.WriteLine(Usage);
    return 1;
}
try
{
    byte[] image = File.ReadAllBytes(args[1]);
    byte[] region;
    if (args[0] == "display")
    {
        DeviceProfile.Display.ValidateImage(image);
        var board = new EspRomBoard();
        new EspRomFlasher(() => board, Console.WriteLine).Flash(image, 0, new ConsoleProgress(), CancellationToken.None);
        region = board.Flash[..image.Length];
    }
    else
    {
        DeviceProfile.Controller.ValidateImage(image);
        var board = new SambaBoard();
        new SambaFlasher(board, Console.WriteLine).Flash(image, new ConsoleProgress(), CancellationToken.None);
        region = board.Flash[SambaBoard.BootloaderSize..(SambaBoard.BootloaderSize + image.Length)];
    }
    Console.WriteLine("File MD5:  " + Convert.ToHexStringLower(MD5.HashData(image)));
    Console.WriteLine("Board MD5: " + Convert.ToHexStringLower(MD5.HashData(region)));
    return 0;
}
catch (FlashException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
catch (IOException ex)
{
    Console.Error.WriteLine(ex.Message);
    Console.Error.WriteLine(Usage);
    return 1;
}

/// <summary>Prints each report as it comes; Progress&lt;T&gt; would post them to the thread pool out of order.</summary>
sealed class ConsoleProgress : IProgress<FlashProgress>
{
    public void Report(FlashProgress value) => Console.WriteLine($"  {value.Stage}: {value.Done} of {value.Total}");
}
