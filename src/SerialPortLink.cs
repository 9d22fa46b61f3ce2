/*
 * ISerialLink over a real COM port (System.IO.Ports), opened in the constructor. A read that finds
 * nothing before its timeout returns 0 instead of throwing, as ISerialLink promises.
 */
using System.IO.Ports;

namespace FanGuardianUpdater.Core;

/// <summary>A board's COM port as an ISerialLink.</summary>
internal sealed class SerialPortLink : ISerialLink
{
    readonly SerialPort _port;

    /// <summary>Opens the port; dtr turns DTR on, which some bootloaders need before they answer.</summary>
    public SerialPortLink(string port, int baudRate, bool dtr = false)
    {
        _port = new SerialPort(port, baudRate) { DtrEnable = dtr };
        _port.Open();
    }

    public string Name => _port.PortName;

    public void Write(byte[] data) => _port.Write(data, 0, data.Length);

    public int Read(byte[] buffer, TimeSpan timeout)
    {
        // SerialPort counts whole milliseconds, and a timeout of 0 would not wait at all.
        _port.ReadTimeout = Math.Max(1, (int)Math.Ceiling(timeout.TotalMilliseconds));
        try { return _port.Read(buffer, 0, buffer.Length); }
        catch (TimeoutException) { return 0; }
    }

    public void Drain(TimeSpan time)
    {
        Thread.Sleep(time);
        _port.DiscardInBuffer();
    }

    public void DiscardInput() => _port.DiscardInBuffer();

    public void SetDtr(bool on) => _port.DtrEnable = on;

    public void SetRts(bool on) => _port.RtsEnable = on;

    public void Dispose() => _port.Dispose();
}
