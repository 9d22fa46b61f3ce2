/*
 * Small byte helpers for the bootloader protocols: little-endian 32-bit words written into a frame
 * being built and read out of a reply, and sizes in the units the log lines show.
 */
using System.Buffers.Binary;

namespace FanGuardianUpdater.Core;

/// <summary>Little-endian words and readable sizes.</summary>
internal static class Bytes
{
    /// <summary>Appends value low byte first.</summary>
    public static void PutU32(List<byte> output, uint value)
    {
        output.Add((byte)value);
        output.Add((byte)(value >> 8));
        output.Add((byte)(value >> 16));
        output.Add((byte)(value >> 24));
    }

    /// <summary>The little-endian word at offset.</summary>
    public static uint U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));

    /// <summary>A size for a log line, e.g. "16 MiB", "1.5 MiB", "612 KiB" or "100 bytes".</summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1 << 20 => $"{bytes / (double)(1 << 20):0.#} MiB",
        >= 1 << 10 => $"{bytes / (double)(1 << 10):0} KiB",
        _ => $"{bytes} bytes",
    };
}
