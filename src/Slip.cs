/*
 * Implements SLIP framing for the bootloader link. Encode wraps a packet between END bytes and
 * escapes any END and ESC inside it. TryExtractFrame undoes this from the front of a growing
 * receive buffer and removes the bytes it consumes, so the caller can keep appending reads to the
 * same list.
 */
namespace FanGuardianUpdater.Core;

/// <summary>SLIP framing used by the ESP32 ROM bootloader protocol.</summary>
public static class Slip
{
    public const byte End = 0xC0;
    public const byte Esc = 0xDB;
    public const byte EscEnd = 0xDC;
    public const byte EscEsc = 0xDD;

    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        // Output starts with END; escaping can at most double the data length.
        var output = new List<byte>(data.Length + 8) { End };
        foreach (byte b in data)
        {
            if (b == End) { output.Add(Esc); output.Add(EscEnd); }
            else if (b == Esc) { output.Add(Esc); output.Add(EscEsc); }
            else output.Add(b);
        }
        output.Add(End);
        return output.ToArray();
    }

    /// <summary>Pull one complete frame out of the receive buffer, in place. Returns null if there isn't one yet.</summary>
    public static byte[]? TryExtractFrame(List<byte> rx)
    {
        while (true)
        {
            // Everything before the first END is discarded, and with no END at all the buffer is
            // emptied.
            int start = rx.IndexOf(End);
            if (start < 0) { rx.Clear(); return null; }
            if (start > 0) rx.RemoveRange(0, start); // leading garbage (e.g. the port being drained)
            // Searching from index 1 finds the closing END; e.g. C0 01 DB DC C0 decodes to 01 C0.
            int end = rx.IndexOf(End, 1);
            if (end < 0) return null;             // frame not finished yet
            // Two END bytes in a row: the first is dropped so the second becomes the opening END.
            if (end == 1) { rx.RemoveAt(0); continue; } // an empty frame (two END in a row)
            var frame = new List<byte>(end);
            bool ok = true;
            for (int i = 1; i < end; i++)
            {
                byte b = rx[i];
                if (b == Esc)
                {
                    // An ESC as the last byte, or followed by anything but ESC_END or ESC_ESC,
                    // marks the frame corrupt.
                    if (++i >= end) { ok = false; break; }
                    if (rx[i] == EscEnd) frame.Add(End);
                    else if (rx[i] == EscEsc) frame.Add(Esc);
                    else { ok = false; break; }
                }
                else frame.Add(b);
            }
            // Removes up to but not including the closing END, which then serves as the opening
            // END of the next frame.
            rx.RemoveRange(0, end); // consume the frame either way
            if (ok) return frame.ToArray();
            // A corrupt frame (e.g. the serial being opened with DTR/RTS) — keep looking for the next one.
        }
    }
}
