/*
 * Base of the board stand-ins: an ISerialLink in memory, for boards we don't have. What a board
 * answers waits in a queue until the flasher reads it; with nothing to read, Read waits out its
 * timeout and returns 0, as a real port does. Each board has its own flash, which Program writes
 * the way flash is written: it can only clear bits, so a region not erased first comes out wrong.
 */
namespace FanGuardianUpdater.Core;

/// <summary>An in-memory serial link that a board stand-in answers through.</summary>
public abstract class BoardLink : ISerialLink
{
    readonly Queue<byte> _out = new();

    protected BoardLink(string name, int flashSize)
    {
        Name = name;
        Flash = new byte[flashSize];
        Array.Fill(Flash, (byte)0xFF);
    }

    public string Name { get; }

    /// <summary>The board's flash, erased (0xFF) until written.</summary>
    public byte[] Flash { get; }

    /// <summary>Takes what the flasher sends; the board answers through Send.</summary>
    public abstract void Write(byte[] data);

    protected void Send(ReadOnlySpan<byte> data)
    {
        foreach (byte b in data) _out.Enqueue(b);
    }

    public int Read(byte[] buffer, TimeSpan timeout)
    {
        if (_out.Count == 0)
        {
            if (timeout > TimeSpan.Zero) Thread.Sleep(timeout);
            return 0;
        }
        int n = 0;
        while (n < buffer.Length && _out.TryDequeue(out byte b)) buffer[n++] = b;
        return n;
    }

    public void Drain(TimeSpan time)
    {
        Thread.Sleep(time);
        _out.Clear();
    }

    public void DiscardInput() => _out.Clear();

    // The stand-ins always sit in their bootloader, so the reset lines change nothing.
    public void SetDtr(bool on) { }

    public void SetRts(bool on) { }

    public void Dispose() { }

    /// <summary>Writes data into flash at the address, clearing bits only.</summary>
    protected void Program(long address, ReadOnlySpan<byte> data)
    {
        for (int i = 0; i < data.Length; i++) Flash[address + i] &= data[i];
    }
}
