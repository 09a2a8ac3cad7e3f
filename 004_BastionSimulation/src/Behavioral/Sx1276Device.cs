using Bastion.Simulation.Mna;
using Bastion.Simulation.Noise;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A Semtech SX1276 (RFM95W) LoRa transceiver on SPI. The first byte after NSS falls is the
/// register address with bit 7 set for a write; the bytes after it access that register and the
/// next ones (the FIFO, register 0, stays put and moves its own pointer). In LoRa mode (set in
/// sleep) the modem settings, FIFO pointers, payload length, sync word and IQ inversion are the
/// real registers: TX sends the payload from the TX base address onto the sheet's air, RX
/// continuous and RX single take packets that match and pass the link budget into the FIFO at
/// the RX base address with their SNR and RSSI. TxDone, RxDone and RxTimeout set the IRQ flags
/// (cleared by writing ones) and drive DIO0 as RegDioMapping1 maps it. RegInvertIQ inverts RX
/// with bit 6 set and TX with bit 0 clear (0x27 normal, 0x66 both inverted). NRESET low restarts it.
/// </summary>
public sealed class Sx1276Device : CircuitDevice, ISPIDevice, ISpiWired, ILoraReceiver
{
    private const int RegFifo = 0x00, RegOpMode = 0x01, RegFifoAddrPtr = 0x0D, RegFifoTxBase = 0x0E, RegFifoRxBase = 0x0F,
        RegIrqFlagsMask = 0x11, RegIrqFlags = 0x12, RegModemConfig1 = 0x1D, RegModemConfig2 = 0x1E, RegPayloadLength = 0x22;
    private const byte RxTimeout = 0x80, RxDone = 0x40, ValidHeader = 0x10, TxDone = 0x08;
    private const int Sleep = 0, Standby = 1, Transmit = 3, RxContinuous = 5, RxSingle = 6;
    private static readonly double[] Bandwidths = [7.8e3, 10.4e3, 15.6e3, 20.8e3, 31.25e3, 41.7e3, 62.5e3, 125e3, 250e3, 500e3];
    private static readonly HashSet<int> ReadOnly = [0x10, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x42];

    private readonly byte[] _regs = new byte[128];
    private readonly byte[] _fifo = new byte[256];
    private readonly List<(LoraPacket Packet, double Rssi, double Snr)> _incoming = new();
    private bool _selected, _first = true, _write, _wasUp;
    private int _address;
    private double _txEnd = double.NaN, _rxUntil = double.NaN;

    public double ResetFrequencyHz { get; init; } = 915e6;
    public double ResetBandwidthHz { get; init; } = 125e3;
    public int ResetSf { get; init; } = 7;
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }
    public int NodeSck { get; init; } = -1;
    public int NodeMosi { get; init; } = -1;
    public int NodeCs { get; init; } = -1;
    public int NodeDio0 { get; init; } = -1;
    public int NodeReset { get; init; } = -1;
    public double DistanceMeters { get; set; } = 500.0;
    public double AntennaGainDbi { get; init; } = 2.0;

    public SpiMode Mode => SpiMode.Mode0;
    public bool Powered { get; private set; }
    public bool Dio0 { get; private set; }

    private int OpMode => _regs[RegOpMode] & 0x07;
    private bool LoraMode => (_regs[RegOpMode] & 0x80) != 0;
    public double FrequencyMHz => (_regs[0x06] << 16 | _regs[0x07] << 8 | _regs[0x08]) * 32.0 / (1 << 19);
    private int Sf => Math.Clamp(_regs[RegModemConfig2] >> 4, 6, 12);
    private double BandwidthHz => Bandwidths[Math.Min(_regs[RegModemConfig1] >> 4, Bandwidths.Length - 1)];

    /// <summary>The power-on register values, with the part's frequency, bandwidth and spreading factor.</summary>
    private void ResetChip()
    {
        Array.Clear(_regs);
        Array.Clear(_fifo);
        _incoming.Clear();
        _txEnd = _rxUntil = double.NaN;
        long frf = (long)Math.Round(ResetFrequencyHz / 32e6 * (1 << 19));
        (_regs[0x06], _regs[0x07], _regs[0x08]) = ((byte)(frf >> 16), (byte)(frf >> 8), (byte)frf);
        int bw = Array.FindIndex(Bandwidths, b => Math.Abs(b - ResetBandwidthHz) < 1e3);
        foreach (var (reg, value) in new (int, int)[]
                 {
                     (RegOpMode, 0x09), (0x09, 0x4F), (0x0A, 0x09), (0x0B, 0x2B), (0x0C, 0x20), (RegFifoTxBase, 0x80),
                     (RegModemConfig1, (bw < 0 ? 7 : bw) << 4 | 0x02), (RegModemConfig2, Math.Clamp(ResetSf, 6, 12) << 4), (0x1F, 0x64),
                     (0x21, 0x08), (RegPayloadLength, 0x01), (0x23, 0xFF), (0x26, 0x04), (0x33, 0x27), (0x39, 0x12), (0x3B, 0x1D),
                     (0x42, 0x12), (0x4D, 0x84),
                 })
            _regs[reg] = (byte)value;
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        double amps = !Powered ? 0.0 : OpMode == Transmit ? 0.12 : OpMode is RxContinuous or RxSingle ? 0.0115 : OpMode == Sleep ? 1e-6 : 1.6e-3;
        StampConductance(A, NodeVcc, NodeGnd, Math.Max(amps, 1e-6) / 3.3);
        if (NodeReset > 0) StampConductance(A, NodeReset, NodeVcc, 1 / 50e3);
        if (Powered && NodeDio0 > 0) StampConductance(A, NodeDio0, Dio0 ? NodeVcc : NodeGnd, 1 / 50.0);
    }

    public override void UpdateState(double[] solution, double dt)
    {
        double vcc = Volt(solution, NodeVcc) - Volt(solution, NodeGnd);
        Powered = vcc > 1.8;
        if (!Powered || (NodeReset > 0 && Volt(solution, NodeReset) - Volt(solution, NodeGnd) < 0.3 * vcc))
        {
            _wasUp = false;
            Dio0 = false;
            return;
        }
        if (!_wasUp)
        {
            _wasUp = true;
            ResetChip();
        }
        if (Now >= _txEnd)
        {
            _txEnd = double.NaN;
            _regs[RegIrqFlags] |= TxDone;
            SetMode(Standby);
        }
        foreach (var h in _incoming.Where(h => h.Packet.End <= Now).ToList())
        {
            _incoming.Remove(h);
            if (OpMode is not (RxContinuous or RxSingle)) continue;
            int at = _regs[RegFifoRxBase];
            for (int i = 0; i < h.Packet.Payload.Length; i++) _fifo[(at + i) & 0xFF] = h.Packet.Payload[i];
            _regs[0x10] = (byte)at;
            _regs[0x13] = (byte)h.Packet.Payload.Length;
            _regs[0x19] = (byte)(sbyte)Math.Clamp(Math.Round(h.Snr * 4), -128, 127);
            _regs[0x1A] = (byte)Math.Clamp(Math.Round(h.Rssi + 157), 0, 255);
            _regs[RegIrqFlags] |= RxDone | ValidHeader;
            if (OpMode == RxSingle) SetMode(Standby);
        }
        if (OpMode == RxSingle && Now > _rxUntil && _incoming.Count == 0)
        {
            _regs[RegIrqFlags] |= RxTimeout;
            SetMode(Standby);
        }
        byte mapped = (_regs[0x40] >> 6) switch { 0 => RxDone, 1 => TxDone, 2 => 0x04, _ => 0 };
        Dio0 = (_regs[RegIrqFlags] & mapped & ~_regs[RegIrqFlagsMask]) != 0;
    }

    // ---- SPI --------------------------------------------------------------------------------

    public void Select(bool active)
    {
        _selected = active;
        _first = true;
    }

    public byte TransferByte(byte mosi)
    {
        if (!Powered || !_wasUp || (NodeCs >= 0 && !_selected)) return 0xFF;
        if (_first)
        {
            _first = false;
            _write = (mosi & 0x80) != 0;
            _address = mosi & 0x7F;
            return 0;
        }
        byte result = 0;
        if (_write) Write(_address, mosi);
        else result = _address == RegFifo ? _fifo[_regs[RegFifoAddrPtr]++] : _regs[_address];
        if (_address != RegFifo) _address = (_address + 1) & 0x7F;
        return result;
    }

    private void Write(int reg, byte value)
    {
        switch (reg)
        {
            case RegFifo:
                _fifo[_regs[RegFifoAddrPtr]++] = value;
                break;
            case RegOpMode:
                // LongRangeMode only changes in sleep.
                if (OpMode != Sleep) value = (byte)((value & 0x7F) | (_regs[RegOpMode] & 0x80));
                _regs[RegOpMode] = value;
                SetMode(value & 0x07);
                break;
            case RegIrqFlags:
                _regs[RegIrqFlags] &= (byte)~value;
                break;
            default:
                if (!ReadOnly.Contains(reg)) _regs[reg] = value;
                break;
        }
    }

    /// <summary>Enters a mode: TX sends the payload at once, RX single opens for the symbol timeout, anything else stops the radio.</summary>
    private void SetMode(int mode)
    {
        _regs[RegOpMode] = (byte)((_regs[RegOpMode] & ~0x07) | mode);
        _txEnd = _rxUntil = double.NaN;
        _incoming.Clear();
        if (!LoraMode) return;
        if (mode == Transmit)
        {
            var payload = new byte[_regs[RegPayloadLength]];
            for (int i = 0; i < payload.Length; i++) payload[i] = _fifo[(_regs[RegFifoTxBase] + i) & 0xFF];
            var p = new LoraPacket(Now, FrequencyMHz, Sf, BandwidthHz, TxPowerDbm + AntennaGainDbi, DistanceMeters, _regs[0x39],
                (_regs[0x33] & 0x01) == 0, payload, this, _regs[0x20] << 8 | _regs[0x21], (_regs[RegModemConfig2] & 0x04) != 0);
            p.Send(Owner);
            _txEnd = p.End;
        }
        else if (mode == RxSingle)
            _rxUntil = Now + ((_regs[RegModemConfig2] & 0x03) << 8 | _regs[0x1F]) * Math.Pow(2, Sf) / BandwidthHz;
    }

    /// <summary>RegPaConfig: PA_BOOST gives 2 to 17 dBm (20 with RegPaDac 0x87), RFO up to 10.8 + 0.6·MaxPower.</summary>
    private double TxPowerDbm
    {
        get
        {
            int pa = _regs[0x09], output = pa & 0x0F;
            if ((pa & 0x80) != 0) return ((_regs[0x4D] & 0x07) == 0x07 ? 5 : 2) + output;
            return 10.8 + 0.6 * (pa >> 4 & 0x07) - (15 - output);
        }
    }

    public void Hear(LoraPacket p)
    {
        if (!Powered || !LoraMode || OpMode is not (RxContinuous or RxSingle) || (OpMode == RxSingle && p.Start > _rxUntil)) return;
        if (!p.Matches(FrequencyMHz, Sf, BandwidthHz, _regs[0x39], (_regs[0x33] & 0x40) != 0)) return;
        var (rssi, snr, heard) = p.At(AntennaGainDbi, 6.0, DistanceMeters);
        if (heard) _incoming.Add((p, rssi, snr));
    }
}
