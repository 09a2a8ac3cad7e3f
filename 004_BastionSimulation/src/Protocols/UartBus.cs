using System.Text;

namespace Bastion.Simulation.Protocols;

/// <summary>
/// One serial line between the serial monitor and a device: what the monitor writes goes out byte
/// by byte to <see cref="Transmit"/> (a microcontroller's UartReceive), and bytes the device sends
/// come in through <see cref="Receive"/>, gathered into lines at each line break.
/// </summary>
public sealed class UartBus(int baud)
{
    private readonly StringBuilder _line = new();

    public int BaudRate { get; set; } = baud;

    /// <summary>Where transmitted bytes go; unset, they only raise <see cref="ByteTransmitted"/>.</summary>
    public Action<byte>? Transmit { get; set; }

    public event Action<byte>? ByteReceived;
    public event Action<byte>? ByteTransmitted;
    public event Action<string>? LineReceived;

    public void WriteString(string text)
    {
        foreach (byte b in Encoding.UTF8.GetBytes(text))
        {
            Transmit?.Invoke(b);
            ByteTransmitted?.Invoke(b);
        }
    }

    /// <summary>A byte from the device; a line feed ends a line (a carriage return before it is dropped).</summary>
    public void Receive(byte b)
    {
        ByteReceived?.Invoke(b);
        if (b == '\n')
        {
            LineReceived?.Invoke(_line.ToString().TrimEnd('\r'));
            _line.Clear();
        }
        else _line.Append((char)b);
    }
}
