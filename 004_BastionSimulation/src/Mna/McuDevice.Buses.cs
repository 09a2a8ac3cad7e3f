using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Mna;

/// <summary>
/// The microcontroller's serial port, I2C master, SPI master and UARTs. Each bus call goes straight
/// to the peripheral models wired to the bus pins' nets, as whole bytes: the byte-level protocol
/// (addresses, ACKs, selects) is kept, the waveform is not. What the firmware prints and sends is
/// held until the engine hands it on after the frame.
/// </summary>
public sealed partial class McuDevice
{
    private sealed class BusState
    {
        public int Sda = -1, Scl = -1, Sck = -1, Mosi = -1, Miso = -1;
        public long SpiHz = 4_000_000;
        public int Address;
        public readonly List<byte> TxBuffer = new();
        public readonly Queue<byte> RxBuffer = new();
        public readonly Dictionary<int, (int Rx, int Tx)> UartPins = new();
        public readonly Dictionary<int, Queue<byte>> Received = new();
    }

    private readonly BusState _bus;
    private readonly StringBuilder _line = new();
    private readonly List<string> _lines = new();
    private readonly List<(int Uart, byte Data)> _sent = new();

    // ---- Serial monitor and UARTs ------------------------------------------------------------

    /// <summary>Text for the serial monitor, handed on line by line (without the line break).</summary>
    public void SerialPrint(string text)
    {
        lock (_lines)
            foreach (char c in text)
            {
                if (c == '\n')
                {
                    _lines.Add(_line.ToString().TrimEnd('\r'));
                    _line.Clear();
                }
                else _line.Append(c);
            }
    }

    public void UartBegin(int index, long baud, long rxPin = -1, long txPin = -1)
    {
        int rx = PadOf(rxPin), tx = PadOf(txPin);
        string n = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (rx < 0) rx = index == 0 ? PadNamed("RX", "RXD", "RX0", "RXD0") : PadNamed("RX" + n, "RXD" + n);
        if (tx < 0) tx = index == 0 ? PadNamed("TX", "TXD", "TX0", "TXD0") : PadNamed("TX" + n, "TXD" + n);
        _bus.UartPins[index] = (rx, tx);
        foreach (var d in UartPeers(index)) d.BaudRate = (int)baud;
    }

    /// <summary>A byte the firmware sends: to the terminal through the engine, and to the serial parts on the TX net.</summary>
    public void UartWrite(int index, byte data)
    {
        lock (_lines) _sent.Add((index, data));
        foreach (var d in UartPeers(index)) d.OnByteReceived(data);
    }

    private IEnumerable<IUARTDevice> UartPeers(int index)
    {
        if (Owner is null || !_bus.UartPins.TryGetValue(index, out var pins) || Pad(pins.Tx) is not { Node: > 0 } tx) return [];
        return Owner.Devices.OfType<IUARTDevice>().Where(d => d is IUartWired w && w.NodeRx == tx.Node);
    }

    private Queue<byte> Received(int index)
    {
        if (!_bus.Received.TryGetValue(index, out var q)) _bus.Received[index] = q = new Queue<byte>();
        return q;
    }

    /// <summary>A byte arriving on a UART's receive line (typed into the serial monitor or terminal, or sent by a serial part).</summary>
    public void UartReceive(int uart, byte b)
    {
        lock (_bus) Received(uart).Enqueue(b);
    }

    public int UartAvailable(int index)
    {
        PullFromPeers(index);
        lock (_bus) return Received(index).Count;
    }

    public int UartRead(int index)
    {
        PullFromPeers(index);
        lock (_bus) return Received(index).TryDequeue(out byte b) ? b : -1;
    }

    public int UartPeek(int index)
    {
        PullFromPeers(index);
        lock (_bus) return Received(index).TryPeek(out byte b) ? b : -1;
    }

    /// <summary>Bytes the serial parts on the RX net have ready.</summary>
    private void PullFromPeers(int index)
    {
        if (Owner is null || !_bus.UartPins.TryGetValue(index, out var pins) || Pad(pins.Rx) is not { Node: > 0 } rx) return;
        foreach (var d in Owner.Devices.OfType<IUARTDevice>())
            if (d is IUartWired w && w.NodeTx == rx.Node)
                while (d.HasByteToSend) UartReceive(index, d.GetNextByte());
    }

    /// <summary>The lines printed and the UART bytes sent since the last call, for the engine to raise.</summary>
    public (List<string> Lines, List<(int Uart, byte Data)> Bytes) TakeOutput()
    {
        lock (_lines)
        {
            var result = (_lines.ToList(), _sent.ToList());
            _lines.Clear();
            _sent.Clear();
            return result;
        }
    }

    // ---- I2C master ------------------------------------------------------------------------

    /// <summary>Without pins, the board's first I2C port: "SDA"/"SCL", else the first numbered one ("PB7_SDA1" on a Blue Pill).</summary>
    public void WireBegin(long sdaPin, long sclPin)
    {
        _bus.Sda = PadOf(sdaPin) is >= 0 and var sda ? sda : PadNamed("SDA", "SDA0", "SDA1");
        _bus.Scl = PadOf(sclPin) is >= 0 and var scl ? scl : PadNamed("SCL", "SCL0", "SCL1");
    }

    /// <summary>The powered parts on this part's SDA/SCL nets answering an address.</summary>
    private II2CDevice? I2cTarget(int address)
    {
        if (Owner is null) return null;
        if (_bus.Sda < 0) WireBegin(-1, -1);
        int sda = Pad(_bus.Sda)?.Node ?? -1, scl = Pad(_bus.Scl)?.Node ?? -1;
        if (sda <= 0) return null;
        foreach (var d in Owner.Devices)
        {
            if (d is not II2CDevice dev || d is not II2cWired w || w.NodeSda != sda || (scl > 0 && w.NodeScl != scl)) continue;
            bool answers = dev is II2cAddressAware aware ? aware.Responds((byte)address) : dev.I2cAddress == address && (d is not Behavioral.DisplayDevice disp || disp.Powered);
            if (answers) return dev;
        }
        return null;
    }

    public void WireBeginTransmission(int address)
    {
        _bus.Address = address;
        _bus.TxBuffer.Clear();
    }

    public void WireWrite(byte data) => _bus.TxBuffer.Add(data);

    /// <summary>0 sent, 2 no part answered the address, 3 a data byte was refused (Arduino's codes).</summary>
    public int WireEndTransmission(bool stop)
    {
        var dev = I2cTarget(_bus.Address);
        if (dev is null) return 2;
        dev.OnStart();
        if (dev is II2cAddressAware aware && !aware.OnAddressed((byte)_bus.Address, false)) return 2;
        int status = 0;
        foreach (byte b in _bus.TxBuffer)
            if (!dev.OnWrite(b)) { status = 3; break; }
        if (stop || status != 0) dev.OnStop();
        _bus.TxBuffer.Clear();
        return status;
    }

    public int WireRequestFrom(int address, int count)
    {
        _bus.RxBuffer.Clear();
        var dev = I2cTarget(address);
        if (dev is null || count <= 0) return 0;
        dev.OnStart();
        var aware = dev as II2cAddressAware;
        if (aware is not null && !aware.OnAddressed((byte)address, true)) return 0;
        for (int i = 0; i < count; i++)
        {
            _bus.RxBuffer.Enqueue(dev.OnRead());
            aware?.OnMasterAck(i < count - 1);
        }
        dev.OnStop();
        return count;
    }

    public int WireAvailable() => _bus.RxBuffer.Count;

    public int WireRead() => _bus.RxBuffer.TryDequeue(out byte b) ? b : -1;

    // ---- SPI master ------------------------------------------------------------------------

    public void SpiBegin(long sckPin, long misoPin, long mosiPin)
    {
        _bus.Sck = PadOf(sckPin) is >= 0 and var sck ? sck : PadNamed("SCK", "SCLK", "CLK");
        _bus.Mosi = PadOf(mosiPin) is >= 0 and var mosi ? mosi : PadNamed("MOSI", "COPI", "SDO");
        _bus.Miso = PadOf(misoPin) is >= 0 and var miso ? miso : PadNamed("MISO", "CIPO", "SDI");
    }

    public void SpiConfigure(long clockHz, int msbFirst, int mode)
    {
        if (clockHz > 0) _bus.SpiHz = clockHz;
    }

    public long SpiClockHz => _bus.SpiHz;

    /// <summary>One frame to every part on the SCK/MOSI nets; a part not selected ignores it and the bus reads 0xFF.</summary>
    public int SpiTransfer(int data)
    {
        if (Owner is null) return 0xFF;
        if (_bus.Sck < 0) SpiBegin(-1, -1, -1);
        int sck = Pad(_bus.Sck)?.Node ?? -1, mosi = Pad(_bus.Mosi)?.Node ?? -1;
        int result = 0xFF;
        if (sck <= 0 || mosi <= 0) return result;
        double byteSeconds = 8.0 / Math.Max(1, _bus.SpiHz);
        foreach (var d in Owner.Devices)
        {
            if (d is not ISPIDevice dev || d is not ISpiWired w || w.NodeSck != sck || w.NodeMosi != mosi) continue;
            result &= dev.TransferByte((byte)data);
            (dev as ISpiPacedDevice)?.OnByteElapsed(byteSeconds);
        }
        return result;
    }
}
