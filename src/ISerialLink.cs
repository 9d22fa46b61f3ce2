/*
 * The serial connection a flasher talks through. SerialPortLink puts it over a real COM port; the
 * board stand-ins in stubs/ put it over memory, so the flashers can run without a board.
 */
namespace FanGuardianUpdater.Core;

/// <summary>A byte stream to a board's bootloader, with the modem lines that reset it.</summary>
public interface ISerialLink : IDisposable
{
    /// <summary>The port's name, for log lines.</summary>
    string Name { get; }

    void Write(byte[] data);

    /// <summary>
    /// Reads what has arrived into buffer and returns the count, waiting up to timeout for the
    /// first byte; 0 means nothing came in time. It doesn't throw on a timeout, since the flashers
    /// retry and keep their own deadlines.
    /// </summary>
    int Read(byte[] buffer, TimeSpan timeout);

    /// <summary>Discards whatever arrives during this time.</summary>
    void Drain(TimeSpan time);

    /// <summary>Discards what has arrived and not been read.</summary>
    void DiscardInput();

    void SetDtr(bool on);

    void SetRts(bool on);
}
