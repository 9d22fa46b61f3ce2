/*
 * Drives an ESP32-S3 ROM bootloader over a serial link to write an image into flash. Flash opens
 * the port through the supplied factory and toggles DTR/RTS to reset the chip into download mode,
 * then syncs and checks the chip ID register. It attaches and configures SPI flash, sends the
 * image zlib-compressed in 1 KiB blocks, compares the chip's MD5 of the written region with the
 * file's, and reboots the chip. Every request goes through Command, which builds a frame,
 * SLIP-encodes it and waits for a reply with the same opcode. Replies collect in the shared _rx
 * buffer, and the link lives in _link from Connect until Flash's finally block disposes it.
 */
namespace FanGuardianUpdater.Core;

/// <summary>Writes a merged ESP32-S3 firmware image to the display's flash over ESP32 ROM-bootloader serial.</summary>
public sealed class EspRomFlasher
{
    /// <summary>
    /// Floor for every command timeout; TimeoutPerMb never returns less than this.
    /// </summary>
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Kept short so that each of TrySync's five sync attempts in Connect gives up quickly when the
    /// chip is not answering.
    /// </summary>
    static readonly TimeSpan SyncTimeout = TimeSpan.FromMilliseconds(100);
    const byte ChecksumSeed = 0xEF;

    internal const byte CmdFlashBegin = 0x02;
    internal const byte CmdFlashData = 0x03;
    internal const byte CmdFlashEnd = 0x04;
    internal const byte CmdSync = 0x08;
    internal const byte CmdReadReg = 0x0A;
    internal const byte CmdSpiSetParams = 0x0B;
    internal const byte CmdSpiAttach = 0x0D;
    internal const byte CmdFlashDeflBegin = 0x10;
    internal const byte CmdFlashDeflData = 0x11;
    internal const byte CmdFlashDeflEnd = 0x12;
    internal const byte CmdSpiFlashMd5 = 0x13;

    /// <summary>ESP32-S3 CHIP_DETECT_MAGIC_REG.</summary>
    internal const uint ChipDetectMagicReg = 0x40001000;
    /// <summary>ESP32-S3 CHIP_DETECT_MAGIC_VALUE (chip ID 9).</summary>
    internal const uint Esp32S3Magic = 0x0000_0009;

    /// <summary>Compressed data is sent in 1 KiB blocks.</summary>
    internal const int FlashWriteSize = 0x400;
    /// <summary>
    /// Total tries per compressed block, so a block is resent at most twice before its
    /// FlashException escapes to Flash.
    /// </summary>
    const int WriteBlockAttempts = 3;

    /// <summary>
    /// Factory for the serial link; Connect calls it again after a failed attempt has disposed and
    /// cleared _link.
    /// </summary>
    readonly Func<ISerialLink> _open;
    readonly LogSink _log;
    /// <summary>
    /// Receive buffer shared by ReadFrame and Slip.TryExtractFrame; bytes after a complete frame
    /// stay here for the next read.
    /// </summary>
    readonly List<byte> _rx = [];
    /// <summary>
    /// Non-null only between Connect and the end of Flash; the Link property throws when it is used
    /// outside that window.
    /// </summary>
    ISerialLink? _link;

    /// <summary>
    /// When false, Connect skips the DTR/RTS reset and the drain wait, so the chip must already be
    /// in download mode.
    /// </summary>
    public bool ResetIntoBootloader { get; init; } = true;
    /// <summary>
    /// Every step of both reset sequences waits this long; a zero or negative value skips the waits
    /// through Sleep.
    /// </summary>
    public TimeSpan ResetDelay { get; init; } = TimeSpan.FromMilliseconds(100);

    public EspRomFlasher(Func<ISerialLink> open, LogSink log) { _open = open; _log = log; }

    ISerialLink Link => _link ?? throw new InvalidOperationException("Not connected.");

    /// <summary>Sanity-check a merged image before flashing it at offset 0.</summary>
    public static void ValidateImage(ReadOnlySpan<byte> image)
    {
        // Rejects anything under 24 bytes, or without the expected first byte, before the header
        // fields below are read.
        if (image.Length < 24 || image[0] != 0xE9)
            throw new FlashException("This file doesn't look like a complete FanGuardian Display image (expected a merged ESP32-S3 .bin that starts with the bootloader).");
        // Bytes 12 and 13 hold the chip ID low byte first; for example 0x09, 0x00 gives 9.
        ushort chip = (ushort)(image[12] | (image[13] << 8));
        if (chip != Esp32S3Magic)
            throw new FlashException($"This image was built for a different chip (chip ID {chip}); the FanGuardian Display uses an ESP32-S3.");
        if (image.Length > 32 * 1024 * 1024)
            throw new FlashException("The firmware file is larger than the display's flash.");
    }

    /// <summary>The flash size implied by an app image header (byte 3: the high nibble is log2 of the size in MiB), or null.</summary>
    internal static int? FlashSizeFromHeader(ReadOnlySpan<byte> image)
    {
        if (image.Length < 4 || image[0] != 0xE9) return null;
        // The high nibble is a power of two in MiB: 0x2_ gives 4 MiB, values 0 to 7 cover 1 to 128
        // MiB, and anything higher yields null.
        int size = image[3] >> 4;
        return size <= 7 ? (1 << size) * 0x100000 : null;
    }

    /// <summary>Synchronous (blocking). Throws <see cref="FlashException"/> on failure.</summary>
    public void Flash(byte[] image, uint offset, IProgress<FlashProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new FlashProgress(FlashStage.Connecting, 0, 1));
        try
        {
            Connect(ct);

            // READ_REG answers with the register contents in the reply's value field, which
            // ReadReg returns.
            uint magic = ReadReg(ChipDetectMagicReg);
            if (magic != Esp32S3Magic)
                throw new FlashException($"Unexpected chip (magic 0x{magic:X}). The FanGuardian Display uses an ESP32-S3.");
            _log("Chip: ESP32-S3");

            // SPI attach and parameter setup both run before the deflate-begin command that erases
            // and writes.
            CheckCommand(CmdSpiAttach, new byte[8], "attach SPI flash");
            // The declared size is the header's size, or 16 MiB when the header gives none, raised
            // to cover offset plus image length; e.g. a 5 MiB image at offset 0 with a 4 MiB
            // header declares 5 MiB.
            int flashSize = Math.Max(FlashSizeFromHeader(image) ?? 0x100_0000, (int)offset + image.Length);
            SetFlashParameters(flashSize);
            _log("Flash size: " + Bytes.Size(flashSize));

            WriteCompressed(image, offset, progress, ct);
            VerifyMd5(image, offset, progress);
        }
        catch (IOException ex)
        {
            // I/O and port-access errors from anywhere in the sequence become FlashException with
            // user-facing text, keeping the original as the inner exception.
            throw new FlashException("Lost connection to the display. Check the USB cable and try again.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FlashException("The display's COM port is in use by another program (close any serial monitor) and try again.", ex);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so whenever a link is open the chip
            // is asked to reboot into its firmware and the port is released; HardReset swallows
            // its own errors.
            progress?.Report(new FlashProgress(FlashStage.Restarting, 0, 1));
            HardReset();
            _link?.Dispose();
            // Clearing _link lets a later Flash call on the same instance open a fresh link in
            // Connect.
            _link = null;
        }
        // Done is reported only when no exception left the try block.
        progress?.Report(new FlashProgress(FlashStage.Done, 1, 1));
    }

    void Connect(CancellationToken ct)
    {
        Exception? last = null;
        // Up to six attempts; each may reopen the port and reset the chip, then tries to sync five
        // times.
        for (int attempt = 1; attempt <= 6; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Reuses the link from a previous attempt unless the catch below disposed it.
                _link ??= _open();
                if (ResetIntoBootloader) UsbJtagSerialBootloaderReset();
                // Drains the link for 50 ms after a reset and not at all otherwise, and _rx is
                // emptied, so stale bytes are not parsed as sync replies.
                _link.Drain(TimeSpan.FromMilliseconds(ResetIntoBootloader ? 50 : 0));
                _rx.Clear();
                for (int i = 0; i < 5; i++)
                    if (TrySync())
                    {
                        _log("Connected to ROM bootloader on " + Link.Name + ".");
                        return;
                    }
                // The port opened but nothing answered: the link is kept for the next attempt and
                // only the error text is recorded.
                last = new FlashException("No response to sync.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A port-level failure drops the link so the next attempt opens a fresh one, after
                // a half-second pause.
                last = ex;
                _link?.Dispose();
                _link = null;
                Thread.Sleep(500);
            }
            _log($"Connecting... (attempt {attempt} of 6)");
        }
        // The last recorded error, if any, is appended to the message shown to the user.
        throw new FlashException("Could not put the display into download mode. Unplug the display, reconnect it and try again."
            + (last is null ? "" : " (" + last.Message + ")"));
    }

    bool TrySync()
    {
        // The 36-byte sync payload is four fixed lead bytes followed by 32 bytes of 0x55.
        var data = new byte[36];
        data[0] = 0x07; data[1] = 0x07; data[2] = 0x12; data[3] = 0x20;
        for (int i = 4; i < 36; i++) data[i] = 0x55;
        // A timeout or bad reply here only means the chip is not in sync yet; Connect tries again.
        try { Command(CmdSync, data, 0, SyncTimeout); }
        catch (FlashException) { return false; }
        // Extra sync replies are read (up to seven, stopping at the first timeout) and any
        // leftovers are discarded, so later commands only see their own replies.
        for (int i = 0; i < 7; i++)
            try { ReadResponse(CmdSync, SyncTimeout); }
            catch (FlashException) { break; }
        Link.DiscardInput();
        _rx.Clear();
        return true;
    }

    /// <summary>The native USB-Serial/JTAG reset sequence.</summary>
    void UsbJtagSerialBootloaderReset()
    {
        // The order and the pauses of these DTR/RTS changes make up the reset sequence, which ends
        // with both lines released.
        var link = Link;
        link.SetRts(false); link.SetDtr(false); Sleep(ResetDelay);
        link.SetDtr(true); link.SetRts(false); Sleep(ResetDelay);
        link.SetRts(true); link.SetDtr(false);
        link.SetRts(true); Sleep(ResetDelay);
        link.SetDtr(false); link.SetRts(false);
    }

    /// <summary>Reboot the chip into the firmware, using the ROM bootloader's esptool reset strategy.</summary>
    void HardReset()
    {
        // With no link there is nothing to reset, e.g. when the last connect attempt failed while
        // opening the port.
        if (_link is null) return;
        try
        {
            _log("Restarting display...");
            _link.SetDtr(false);   // IO0 high
            _link.SetRts(true);    // EN low (reset)
            Sleep(ResetDelay * 2);
            _link.SetRts(false);   // EN high (run)
            Sleep(ResetDelay * 2);
        }
        catch (Exception) { /* the port may already be gone; nothing to do */ }
    }

    /// <summary>
    /// Non-positive spans are skipped because Thread.Sleep throws on most negative TimeSpan values.
    /// </summary>
    static void Sleep(TimeSpan t) { if (t > TimeSpan.Zero) Thread.Sleep(t); }

    void SetFlashParameters(int totalSize)
    {
        // Six 32-bit words, 24 bytes in all; only the total size changes between calls.
        var data = new List<byte>(24);
        Bytes.PutU32(data, 0);           // fl_id
        Bytes.PutU32(data, (uint)totalSize);
        Bytes.PutU32(data, 0x10000);     // block size
        Bytes.PutU32(data, 0x1000);      // sector size
        Bytes.PutU32(data, 0x100);       // page size
        Bytes.PutU32(data, 0xFFFF);      // status mask
        CheckCommand(CmdSpiSetParams, data.ToArray(), "set SPI flash parameters");
    }

    void WriteCompressed(byte[] image, uint offset, IProgress<FlashProgress>? progress, CancellationToken ct)
    {
        // The whole image is compressed up front so the block count is known before the begin
        // command is sent.
        byte[] compressed = Compress(image);
        // The block count rounds up over the compressed length; e.g. 2,500 compressed bytes make 3
        // blocks of 1024, 1024 and 452 bytes.
        int blocks = (compressed.Length + FlashWriteSize - 1) / FlashWriteSize;
        // The erase size is the uncompressed length rounded up to a 1 KiB multiple; e.g. 1,500
        // bytes erase 2,048.
        uint eraseSize = (uint)(((image.Length + FlashWriteSize - 1) / FlashWriteSize) * FlashWriteSize);
        _log($"Compressed {Bytes.Size(image.Length)} to {Bytes.Size(compressed.Length)}.");

        progress?.Report(new FlashProgress(FlashStage.Erasing, 0, 1));
        _log($"Erasing {Bytes.Size(eraseSize)} at 0x{offset:X}...");
        var begin = new List<byte>(20);
        Bytes.PutU32(begin, eraseSize);
        Bytes.PutU32(begin, (uint)blocks);
        Bytes.PutU32(begin, FlashWriteSize);
        Bytes.PutU32(begin, offset);
        Bytes.PutU32(begin, 0); // not encrypted
        // The erase happens inside this command, so its timeout scales at 40 s per MB of erase
        // size, with a 3 s minimum.
        CheckCommand(CmdFlashDeflBegin, begin.ToArray(), "start flash write", TimeoutPerMb(40, eraseSize));

        _log("Writing...");
        for (int seq = 0; seq < blocks; seq++)
        {
            ct.ThrowIfCancellationRequested();
            int start = seq * FlashWriteSize;
            // Only the last block can be shorter than 1 KiB.
            int len = Math.Min(FlashWriteSize, compressed.Length - start);
            ReadOnlySpan<byte> block = compressed.AsSpan(start, len);

            // The block header holds the length, the sequence number and two zero words, followed
            // by the compressed bytes.
            var data = new List<byte>(16 + len);
            Bytes.PutU32(data, (uint)len);
            Bytes.PutU32(data, (uint)seq);
            Bytes.PutU32(data, 0);
            Bytes.PutU32(data, 0);
            data.AddRange(block.ToArray());
            // The checksum covers only the block data and travels in the frame header that Command
            // builds, not in the payload.
            uint checksum = Checksum(block);

            // Retries resend the same sequence number; on the last try the when filter fails and
            // the FlashException propagates to Flash.
            for (int left = WriteBlockAttempts; ; left--)
            {
                try
                {
                    CheckCommand(CmdFlashDeflData, data.ToArray(), $"write block {seq}", TimeSpan.FromSeconds(45), checksum);
                    break;
                }
                catch (FlashException) when (left > 1) { _log($"Block {seq} failed, retrying..."); }
            }

            // Progress is scaled to uncompressed bytes by the fraction of blocks sent; e.g. 3
            // blocks for a 3,000-byte image report 1,000, 2,000 and 3,000.
            long written = (long)image.Length * (seq + 1) / blocks;
            progress?.Report(new FlashProgress(FlashStage.Writing, written, image.Length));
        }
    }

    void VerifyMd5(byte[] image, uint offset, IProgress<FlashProgress>? progress)
    {
        progress?.Report(new FlashProgress(FlashStage.Verifying, 0, 1));
        _log("Verifying (MD5)...");
        var data = new List<byte>(16);
        Bytes.PutU32(data, offset);
        Bytes.PutU32(data, (uint)image.Length);
        Bytes.PutU32(data, 0);
        Bytes.PutU32(data, 0);
        // The chip computes the MD5 of the region from offset over the image length; the timeout
        // scales at 8 s per MB.
        byte[] reply = Command(CmdSpiFlashMd5, data.ToArray(), 0, TimeoutPerMb(8, image.Length)).Data;
        // This reply carries 32 data bytes before its status pair, so the status is looked for at
        // index 32.
        CheckStatus(reply, 32, "verify flash");
        // The first 32 reply bytes are the MD5 as ASCII hex; both sides are lowercased before
        // comparing.
        string deviceMd5 = System.Text.Encoding.ASCII.GetString(reply, 0, 32).ToLowerInvariant();
        string fileMd5 = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(image)).ToLowerInvariant();
        if (deviceMd5 != fileMd5)
            throw new FlashException($"Verification failed (flash MD5 {deviceMd5}, expected {fileMd5}). Try again.");
        progress?.Report(new FlashProgress(FlashStage.Verifying, 1, 1));
        _log("Verify OK.");
    }

    /// <summary>zlib-compressed, the way the ESP32 ROM bootloader's decompressor expects (a zlib-wrapped deflate stream).</summary>
    internal static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the ZLibStream is disposed, and disposing it first
        // flushes the final compressed bytes before ToArray.
        using (var z = new System.IO.Compression.ZLibStream(output, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(data, 0, data.Length);
        return output.ToArray();
    }

    /// <summary>Generous timeout for an operation whose duration scales with the data size.</summary>
    static TimeSpan TimeoutPerMb(double secondsPerMb, long size)
    {
        // Example: 40 s per MB over 2,000,000 bytes gives 80 s; any result under 3 s becomes 3 s.
        double seconds = secondsPerMb * (size / 1e6);
        return seconds < DefaultTimeout.TotalSeconds ? DefaultTimeout : TimeSpan.FromSeconds(seconds);
    }

    internal static uint Checksum(ReadOnlySpan<byte> data)
    {
        // XOR of every byte, starting from the seed; an empty span returns the seed itself.
        byte sum = ChecksumSeed;
        foreach (byte b in data) sum ^= b;
        return sum;
    }

    // --- ROM bootloader commands -------------------------------------------

    uint ReadReg(uint address)
    {
        var data = new List<byte>(4);
        Bytes.PutU32(data, address);
        var (value, resp) = Command(CmdReadReg, data.ToArray(), 0, DefaultTimeout);
        // READ_REG returns no data, so the status pair is expected at the start of the reply data.
        CheckStatus(resp, 0, "read register");
        return value;
    }

    uint CheckCommand(byte op, byte[] data, string what, TimeSpan? timeout = null, uint checksum = 0)
    {
        var (value, resp) = Command(op, data, checksum, timeout ?? DefaultTimeout);
        CheckStatus(resp, 0, what);
        return value;
    }

    static void CheckStatus(byte[] data, int responseDataLength, string what)
    {
        // Status sits after responseDataLength data bytes when the reply is long enough, otherwise
        // at index 0; e.g. a 2-byte reply to the MD5 command is read as a bare status pair.
        int statusAt = data.Length >= responseDataLength + 2 ? responseDataLength : 0;
        if (data.Length < statusAt + 2)
            throw new FlashException("Failed to " + what + ": short reply from the display.");
        // A non-zero status byte means failure, and the byte after it is the error code translated
        // by RomError.
        if (data[statusAt] != 0)
            throw new FlashException($"Failed to {what}: {RomError(data[statusAt + 1])}.");
    }

    /// <summary>
    /// Unknown codes fall back to their hex value.
    /// </summary>
    internal static string RomError(byte code) => code switch
    {
        0x05 => "the chip did not understand the command",
        0x06 => "the chip could not perform the command",
        0x07 => "data checksum mismatch",
        0x08 => "flash write error",
        0x09 => "flash read error",
        0x0A => "flash read length error",
        0x0B => "decompression error",
        0xC0 => "flash write error (ROM)",
        _ => $"error 0x{code:X2}",
    };

    /// <summary>Send a command and wait for its response. Frame: direction(0x00) op(1) size(2,LE) checksum(4,LE), then data.</summary>
    (uint Value, byte[] Data) Command(byte op, byte[] data, uint checksum, TimeSpan timeout)
    {
        // The data length is written low byte first and limited to 16 bits; the 4-byte checksum
        // follows it.
        var frame = new List<byte>(8 + data.Length) { 0x00, op, (byte)data.Length, (byte)(data.Length >> 8) };
        Bytes.PutU32(frame, checksum);
        frame.AddRange(data);
        // Bytes already in _rx are kept; ReadResponse skips frames for other opcodes.
        Link.Write(Slip.Encode(frame.ToArray()));
        return ReadResponse(op, timeout);
    }

    /// <summary>Read response frames until one whose opcode matches, or until we time out.</summary>
    (uint Value, byte[] Data) ReadResponse(byte op, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        // At most 100 frames are examined per request, all sharing one deadline.
        for (int i = 0; i < 100; i++)
        {
            byte[] frame = ReadFrame(deadline);
            // [dir 0x01][cmd][length][value,4][status][error]
            if (frame.Length < 8 || frame[0] != 0x01) continue;
            if (frame[1] != op)
            {
                // A failed reply to some other opcode with error 0x05 is taken to mean this
                // command is unsupported; other stray frames are skipped.
                if (frame.Length >= 10 && frame[8] != 0 && frame[9] == 0x05)
                    throw new FlashException("The display's bootloader does not support this command.");
                continue;
            }
            // The value is the 32-bit word at bytes 4 to 7; the returned data starts at byte 8,
            // meaning any payload followed by the status pair.
            return (Bytes.U32(frame, 4), frame[8..]);
        }
        throw new FlashException("The display sent an unexpected reply.");
    }

    byte[] ReadFrame(DateTime deadline)
    {
        var buffer = new byte[4096];
        while (true)
        {
            // A frame already in the buffer is returned without reading the port.
            if (Slip.TryExtractFrame(_rx) is { } frame) return frame;
            TimeSpan remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new FlashException("Timed out waiting for the display to respond.");
            // Each read waits at most until the deadline, and the bytes read are appended to _rx
            // for TryExtractFrame.
            int n = Link.Read(buffer, remaining);
            for (int i = 0; i < n; i++) _rx.Add(buffer[i]);
        }
    }
}
