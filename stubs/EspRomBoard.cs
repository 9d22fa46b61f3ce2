/*
 * Stand-in for the display's ESP32-S3 ROM bootloader, since we have no board here; the tests and
 * the example flash onto it. It takes the SLIP frames EspRomFlasher sends and answers them as the
 * ROM does, doing the real work on 16 MiB of its own flash: erasing, checking each block against
 * the checksum in its frame, inflating the zlib stream into flash and computing a region's MD5.
 * A request is [0x00][op][length, 2 LE][checksum, 4 LE][data]; an answer is
 * [0x01][op][length, 2 LE][value, 4 LE][data][status][error].
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace FanGuardianUpdater.Core;

/// <summary>An ESP32-S3 in its ROM download mode, in memory.</summary>
public class EspRomBoard : BoardLink
{
    /// <summary>Error codes the ROM puts after a failed status.</summary>
    const byte UnknownCommand = 0x05, CannotPerform = 0x06, BadChecksum = 0x07, InflateFailed = 0x0B;

    readonly List<byte> _rx = [];
    /// <summary>The compressed blocks taken since FLASH_DEFL_BEGIN; null before it.</summary>
    MemoryStream? _compressed;
    uint _writeAt;
    int _blocks;
    int _nextSeq;

    /// <summary>16 MiB of SPI flash.</summary>
    public EspRomBoard() : base("ESP32-S3 stand-in", 16 * 1024 * 1024) { }

    public override void Write(byte[] data)
    {
        _rx.AddRange(data);
        while (Slip.TryExtractFrame(_rx) is { } frame)
        {
            if (frame.Length < 8 || frame[0] != 0x00) continue;
            byte op = frame[1];
            var (value, payload, error) = Answer(op, frame[8..], Bytes.U32(frame, 4));
            var reply = new List<byte> { 0x01, op, (byte)(payload.Length + 2), (byte)((payload.Length + 2) >> 8) };
            Bytes.PutU32(reply, value);
            reply.AddRange(payload);
            reply.Add(error == 0 ? (byte)0 : (byte)1);
            reply.Add(error);
            // The ROM answers a sync several times over.
            for (int i = op == EspRomFlasher.CmdSync ? 8 : 1; i > 0; i--) Send(Slip.Encode(reply.ToArray()));
        }
    }

    /// <summary>Does what one request asks; error 0 means success.</summary>
    protected virtual (uint Value, byte[] Data, byte Error) Answer(byte op, byte[] data, uint checksum)
    {
        switch (op)
        {
            case EspRomFlasher.CmdSync:
            case EspRomFlasher.CmdSpiAttach:
            case EspRomFlasher.CmdSpiSetParams:
                return (0, [], 0);
            case EspRomFlasher.CmdReadReg:
                return (Bytes.U32(data, 0) == EspRomFlasher.ChipDetectMagicReg ? EspRomFlasher.Esp32S3Magic : 0, [], 0);
            case EspRomFlasher.CmdFlashDeflBegin:
                // [erase size][block count][block size][offset][encrypted]
                _writeAt = Bytes.U32(data, 12);
                Flash.AsSpan((int)_writeAt, (int)Bytes.U32(data, 0)).Fill(0xFF);
                _blocks = (int)Bytes.U32(data, 4);
                _nextSeq = 0;
                _compressed = new MemoryStream();
                return (0, [], 0);
            case EspRomFlasher.CmdFlashDeflData:
                return (0, [], TakeBlock(data, checksum));
            case EspRomFlasher.CmdSpiFlashMd5:
                byte[] md5 = MD5.HashData(Flash.AsSpan((int)Bytes.U32(data, 0), (int)Bytes.U32(data, 4)));
                return (0, Encoding.ASCII.GetBytes(Convert.ToHexStringLower(md5)), 0);
            default:
                return (0, [], UnknownCommand);
        }
    }

    /// <summary>Takes one compressed block, [length][sequence][0][0][data]; the last one is inflated into flash.</summary>
    byte TakeBlock(byte[] data, uint checksum)
    {
        var block = data.AsSpan(16, (int)Bytes.U32(data, 0));
        byte sum = 0xEF;
        foreach (byte b in block) sum ^= b;
        if (sum != checksum) return BadChecksum;
        if (_compressed is null || Bytes.U32(data, 4) != _nextSeq) return CannotPerform;
        _compressed.Write(block);
        if (++_nextSeq < _blocks) return 0;
        try
        {
            _compressed.Position = 0;
            using var inflated = new MemoryStream();
            using (var zlib = new ZLibStream(_compressed, CompressionMode.Decompress)) zlib.CopyTo(inflated);
            Program(_writeAt, inflated.ToArray());
            return 0;
        }
        catch (InvalidDataException) { return InflateFailed; }
        finally { _compressed = null; }
    }
}
