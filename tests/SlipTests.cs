/*
 * Tests of SLIP framing: a frame's way through Encode and back, and how TryExtractFrame skips
 * garbage and corrupt frames and keeps an unfinished one for the next read.
 */
namespace FanGuardianUpdater.Core;

public class SlipTests
{
    [Fact]
    public void A_payload_with_END_and_ESC_comes_back_whole()
    {
        byte[] payload = [0x01, Slip.End, 0x02, Slip.Esc, Slip.End];
        Assert.Equal(payload, Slip.TryExtractFrame([.. Slip.Encode(payload)]));
    }

    [Fact]
    public void Garbage_and_corrupt_frames_are_skipped_and_an_unfinished_frame_waits()
    {
        // Garbage, a frame with a bad escape, a good frame, then the start of another.
        List<byte> rx = [0x11, 0x22, Slip.End, 0x01, Slip.Esc, 0x00, Slip.End, .. Slip.Encode([0x05, 0x06]), Slip.End, 0x07];
        Assert.Equal(new byte[] { 0x05, 0x06 }, Slip.TryExtractFrame(rx));
        Assert.Null(Slip.TryExtractFrame(rx));
        rx.Add(Slip.End);
        Assert.Equal(new byte[] { 0x07 }, Slip.TryExtractFrame(rx));
    }
}
