/*
 * Tests of display flashing: EspRomFlasher writing onto the ESP32-S3 ROM stand-in, and boards that
 * misbehave in the ways the flasher must catch.
 */
namespace FanGuardianUpdater.Core;

public class EspRomFlasherTests
{
    static readonly byte[] Image = TestImages.Display(40_000);

    [Fact]
    public void The_image_lands_at_offset_0_and_verifies()
    {
        var board = new EspRomBoard();
        var log = new List<string>();
        var progress = new ProgressRecorder();

        FlashOnto(board, log, progress);

        Assert.Equal(Image, board.Flash[..Image.Length]);
        Assert.Contains("Verify OK.", log);
        Assert.Equal(FlashStage.Done, progress.Seen[^1].Stage);
    }

    [Fact]
    public void Board_faults_end_in_FlashException_and_a_bad_block_is_resent()
    {
        Assert.Contains("Unexpected chip", Fails(new OtherChip()));
        Assert.Contains(EspRomFlasher.RomError(0x08), Fails(new FailingAttach()));
        Assert.Contains("Could not put the display into download mode", Fails(new SilentBoard()));
        Assert.Contains("Verification failed", Fails(new ReadsBackWrong()));

        var flaky = new FlakyBlock();
        var log = new List<string>();
        FlashOnto(flaky, log);
        Assert.Contains("Block 0 failed, retrying...", log);
        Assert.Equal(Image, flaky.Flash[..Image.Length]);
    }

    static void FlashOnto(ISerialLink board, List<string> log, IProgress<FlashProgress>? progress = null) =>
        new EspRomFlasher(() => board, log.Add) { ResetDelay = TimeSpan.Zero }.Flash(Image, 0, progress, CancellationToken.None);

    static string Fails(ISerialLink board) => Assert.Throws<FlashException>(() => FlashOnto(board, [])).Message;

    sealed class OtherChip : EspRomBoard
    {
        protected override (uint Value, byte[] Data, byte Error) Answer(byte op, byte[] data, uint checksum) =>
            op == EspRomFlasher.CmdReadReg ? (0x7C6, [], 0) : base.Answer(op, data, checksum);
    }

    sealed class FailingAttach : EspRomBoard
    {
        protected override (uint Value, byte[] Data, byte Error) Answer(byte op, byte[] data, uint checksum) =>
            op == EspRomFlasher.CmdSpiAttach ? (0, [], 0x08) : base.Answer(op, data, checksum);
    }

    /// <summary>Flash that no longer holds what was written when it is read back.</summary>
    sealed class ReadsBackWrong : EspRomBoard
    {
        protected override (uint Value, byte[] Data, byte Error) Answer(byte op, byte[] data, uint checksum)
        {
            if (op == EspRomFlasher.CmdSpiFlashMd5) Flash[100] ^= 0xFF;
            return base.Answer(op, data, checksum);
        }
    }

    /// <summary>The first data block arrives with a checksum that doesn't match.</summary>
    sealed class FlakyBlock : EspRomBoard
    {
        bool _failed;

        protected override (uint Value, byte[] Data, byte Error) Answer(byte op, byte[] data, uint checksum)
        {
            if (op == EspRomFlasher.CmdFlashDeflData && !_failed) { _failed = true; checksum ^= 1; }
            return base.Answer(op, data, checksum);
        }
    }
}
