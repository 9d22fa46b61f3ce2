/*
 * Tests of the file check that FirmwareFlasher.FlashAsync runs before it opens a port, and of the
 * controller's rules for it.
 */
namespace FanGuardianUpdater.Core;

public class DeviceProfileTests
{
    [Fact]
    public async Task FlashAsync_refuses_a_controller_image_for_the_display_before_opening_a_port()
    {
        DeviceProfile.Display.ValidateImage(TestImages.Display(64));
        // Windows-only past the file check; anything that got that far would throw something else here.
#pragma warning disable CA1416
        var error = await Assert.ThrowsAsync<FlashException>(() => FirmwareFlasher.FlashAsync(
            DeviceProfile.Display, TestImages.Controller(4096), _ => { }, null, CancellationToken.None));
#pragma warning restore CA1416
        Assert.Contains("Display image", error.Message);
    }

    [Fact]
    public void Controller_images_need_a_SAMD21_vector_table_and_must_fit()
    {
        DeviceProfile.Controller.ValidateImage(TestImages.Controller(4096));
        byte[] stackOutsideRam = TestImages.Controller(4096);
        stackOutsideRam[3] = 0x30;
        byte[] resetInBootloader = TestImages.Controller(4096);
        resetInBootloader[5] = 0x10;
        foreach (byte[] bad in new[] { [], TestImages.Controller(248 * 1024 + 1), stackOutsideRam, resetInBootloader })
            Assert.Throws<FlashException>(() => DeviceProfile.Controller.ValidateImage(bad));
    }
}
