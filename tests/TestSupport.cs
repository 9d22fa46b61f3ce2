/*
 * What the tests share: firmware files that pass each board's check, filled with varied bytes so
 * that a byte lost or moved shows; a record of progress reports; and a board that never answers.
 */
using System.Buffers.Binary;

namespace FanGuardianUpdater.Core;

static class TestImages
{
    /// <summary>A SAMD21 application: stack at the top of RAM, reset handler at 0x2101 (Thumb).</summary>
    public static byte[] Controller(int length)
    {
        byte[] image = Varied(length);
        BinaryPrimitives.WriteUInt32LittleEndian(image, 0x2000_8000);
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(4), 0x2101);
        return image;
    }

    /// <summary>A merged ESP32-S3 image: magic 0xE9, 16 MiB flash, chip id 9.</summary>
    public static byte[] Display(int length)
    {
        byte[] image = Varied(length);
        image[0] = 0xE9;
        image[3] = 0x40;
        image[12] = 9;
        image[13] = 0;
        return image;
    }

    static byte[] Varied(int length)
    {
        var image = new byte[length];
        new Random(length).NextBytes(image);
        return image;
    }
}

/// <summary>Keeps every report in order; Progress&lt;T&gt; would post them to the thread pool.</summary>
sealed class ProgressRecorder : IProgress<FlashProgress>
{
    public List<FlashProgress> Seen { get; } = [];

    public void Report(FlashProgress value) => Seen.Add(value);
}

sealed class SilentBoard() : BoardLink("silent board", 0)
{
    public override void Write(byte[] data) { }
}
