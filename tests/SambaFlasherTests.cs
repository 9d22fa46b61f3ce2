/*
 * Tests of controller flashing: SambaFlasher writing onto the SAM-BA stand-in, and the faults that
 * must end in FlashException.
 */
namespace FanGuardianUpdater.Core;

public class SambaFlasherTests
{
    [Fact]
    public void The_image_lands_at_0x2000_and_the_board_restarts()
    {
        var board = new SambaBoard();
        board.Flash.AsSpan(SambaBoard.BootloaderSize).Clear(); // old firmware, which the erase must clear
        byte[] image = TestImages.Controller(10_000); // neither whole chunks nor whole pages
        var progress = new ProgressRecorder();

        new SambaFlasher(board, _ => { }).Flash(image, progress, CancellationToken.None);

        int end = SambaBoard.BootloaderSize + image.Length;
        Assert.Equal(image, board.Flash[SambaBoard.BootloaderSize..end]);
        Assert.Equal(-1, board.Flash.AsSpan(end).IndexOfAnyExcept((byte)0xFF));
        Assert.True(board.ResetRequested);
        Assert.Equal(FlashStage.Done, progress.Seen[^1].Stage);
    }

    [Fact]
    public void A_corrupted_byte_or_a_silent_board_ends_in_FlashException()
    {
        var corrupted = Assert.Throws<FlashException>(() => Flash(new CorruptingBoard()));
        Assert.Contains("Verification failed", corrupted.Message);
        Assert.Throws<FlashException>(() => Flash(new SilentBoard()));
    }

    static void Flash(ISerialLink board) =>
        new SambaFlasher(board, _ => { }).Flash(TestImages.Controller(10_000), null, CancellationToken.None);

    /// <summary>Flips the last byte of the first chunk on its way to the board.</summary>
    sealed class CorruptingBoard : SambaBoard
    {
        bool _done;

        public override void Write(byte[] data)
        {
            // Only a chunk's write is longer than a command, and its last byte is image data.
            if (!_done && data.Length > 1000)
            {
                data = (byte[])data.Clone();
                data[^1] ^= 0x01;
                _done = true;
            }
            base.Write(data);
        }
    }
}
