using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A DS18B20 thermometer on a 1-Wire bus (its DQ pin, open drain, pulled up by the circuit). It
/// times the master's low pulses: one of 300 µs or more is a reset, which it answers with a presence
/// pulse; a slot released within 30 µs writes a 1, a longer one a 0; in a read slot it holds the line
/// low for 45 µs to send a 0. After a ROM command (read 0x33, match 0x55, skip 0xCC, search 0xF0,
/// alarm search 0xEC) come the function commands: convert T (0x44; read slots answer 0 until done),
/// read scratchpad (0xBE, nine bytes with their CRC), write scratchpad (0x4E: TH, TL, config),
/// copy (0x48) and recall (0xB8) of the alarm bytes and resolution, read power supply (0xB4). The
/// 64-bit ROM is family 0x28, a serial made from the part's name and the CRC. The temperature is
/// the part's "tempC" at the end of each conversion, else the ambient temperature.
/// </summary>
public sealed class Ds18b20Device : SensorDevice, IPinListener
{
    private const double ResetSeconds = 300e-6, SampleSeconds = 30e-6, HoldSeconds = 45e-6;

    private enum Step { Idle, RomCommand, MatchRom, SearchBit, SearchComplement, SearchDirection, Function, WriteScratchpad, Transmit, Status }

    private readonly byte[] _rom = new byte[8];
    private readonly byte[] _scratch = new byte[9];
    private byte[] _eeprom = [0x4B, 0x46, 0x7F];
    private Step _step;
    private bool _low, _reading, _statusBit;
    private double _fallAt, _holdFrom = double.NaN, _holdUntil = double.NaN, _convertUntil = double.NaN;
    private ulong _rx;
    private int _rxBits, _bit;
    private byte[] _tx = [];

    public Ds18b20Device(string name)
    {
        // FNV-1a of the part's name: each sensor on a sheet gets its own serial number.
        ulong hash = 14695981039346656037;
        foreach (char c in name) hash = (hash ^ c) * 1099511628211;
        _rom[0] = 0x28;
        for (int i = 1; i < 7; i++) _rom[i] = (byte)(hash >> 8 * (i - 1));
        _rom[7] = Crc8(_rom, 7);
    }

    public int NodeDq { get; init; } = -1;

    /// <summary>The Dallas/Maxim CRC-8 (x⁸ + x⁵ + x⁴ + 1) of the first 'count' bytes.</summary>
    private static byte Crc8(byte[] data, int count)
    {
        byte crc = 0;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int b = 0; b < 8; b++) crc = (byte)((crc & 1) != 0 ? crc >> 1 ^ 0x8C : crc >> 1);
        }
        return crc;
    }

    protected override void PowerOn()
    {
        // Power-on scratchpad: +85 °C, the alarm bytes and resolution from EEPROM.
        _scratch[0] = 0x50;
        _scratch[1] = 0x05;
        Array.Copy(_eeprom, 0, _scratch, 2, 3);
        _scratch[5] = 0xFF;
        _scratch[6] = 0x0C;
        _scratch[7] = 0x10;
        _scratch[8] = Crc8(_scratch, 8);
        _step = Step.Idle;
        _convertUntil = _holdUntil = double.NaN;
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        base.Stamp(A, b, dt);
        if (Powered && NodeDq > 0 && Now >= _holdFrom && Now < _holdUntil) StampConductance(A, NodeDq, NodeGnd, 1 / 100.0);
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (Now >= _convertUntil) Convert();
    }

    /// <summary>Ends a conversion: the temperature in 1/16 °C, cut to the resolution of the config byte.</summary>
    private void Convert()
    {
        _convertUntil = double.NaN;
        int unused = 3 - (_scratch[4] >> 5 & 3);
        int raw = (int)Math.Round(Math.Clamp(TemperatureC, -55, 125) * 16) & ~((1 << unused) - 1);
        _scratch[0] = (byte)raw;
        _scratch[1] = (byte)(raw >> 8);
        _scratch[8] = Crc8(_scratch, 8);
    }

    /// <summary>It times what it hears, so it takes the edges through <see cref="OnPinEdge"/>.</summary>
    public void OnPinLevel(int node, bool high) { }

    public void OnPinEdge(int node, bool high, bool driven, double time)
    {
        if (node != NodeDq || !Powered) return;
        bool low = driven && !high;
        if (low == _low) return;
        _low = low;
        if (low)
        {
            _fallAt = time;
            bool? sent = Sends();
            _reading = sent is not null;
            if (sent is false) (_holdFrom, _holdUntil) = (time, time + HoldSeconds);
            return;
        }
        double width = time - _fallAt;
        if (width >= ResetSeconds)
        {
            _step = Step.RomCommand;
            _rx = 0;
            _rxBits = 0;
            (_holdFrom, _holdUntil) = (time + 30e-6, time + 150e-6);
        }
        else if (!_reading) Receive(width < SampleSeconds);
    }

    /// <summary>A read slot: the bit the sensor sends now, null when this is not a read slot.</summary>
    private bool? Sends()
    {
        switch (_step)
        {
            case Step.SearchBit:
                _step = Step.SearchComplement;
                return RomBit(_bit);
            case Step.SearchComplement:
                _step = Step.SearchDirection;
                return !RomBit(_bit);
            case Step.Transmit:
                if (_bit >= _tx.Length * 8) return true;
                bool b = (_tx[_bit >> 3] >> (_bit & 7) & 1) != 0;
                _bit++;
                return b;
            case Step.Status:
                return double.IsNaN(_convertUntil) && _statusBit;
            default:
                return null;
        }
    }

    private bool RomBit(int i) => (_rom[i >> 3] >> (i & 7) & 1) != 0;

    /// <summary>A write slot: the bit the master sent, into the command or data being received.</summary>
    private void Receive(bool bit)
    {
        if (_step == Step.SearchDirection)
        {
            _step = bit != RomBit(_bit) ? Step.Idle : ++_bit == 64 ? Step.Function : Step.SearchBit;
            return;
        }
        if (_step is not (Step.RomCommand or Step.MatchRom or Step.Function or Step.WriteScratchpad)) return;
        if (bit) _rx |= 1UL << _rxBits;
        int want = _step switch { Step.MatchRom => 64, Step.WriteScratchpad => 24, _ => 8 };
        if (++_rxBits < want) return;
        ulong value = _rx;
        _rx = 0;
        _rxBits = 0;
        switch (_step)
        {
            case Step.RomCommand: RomCommand((byte)value); break;
            case Step.MatchRom: _step = value == BitConverter.ToUInt64(_rom) ? Step.Function : Step.Idle; break;
            case Step.Function: FunctionCommand((byte)value); break;
            case Step.WriteScratchpad:
                _scratch[2] = (byte)value;
                _scratch[3] = (byte)(value >> 8);
                _scratch[4] = (byte)(value >> 16 & 0x60 | 0x1F);
                _scratch[8] = Crc8(_scratch, 8);
                _step = Step.Idle;
                break;
        }
    }

    private void RomCommand(byte command)
    {
        switch (command)
        {
            case 0x33: Transmit(_rom); break;
            case 0x55: _step = Step.MatchRom; break;
            case 0xCC: _step = Step.Function; break;
            case 0xF0 or 0xEC:
                _bit = 0;
                _step = command == 0xEC && !Alarm ? Step.Idle : Step.SearchBit;
                break;
            default: _step = Step.Idle; break;
        }
    }

    /// <summary>An alarm stands while the temperature's whole degrees are at or past TH or TL.</summary>
    private bool Alarm
    {
        get
        {
            int degrees = (short)(_scratch[0] | _scratch[1] << 8) >> 4;
            return degrees >= (sbyte)_scratch[2] || degrees <= (sbyte)_scratch[3];
        }
    }

    private void FunctionCommand(byte command)
    {
        switch (command)
        {
            case 0x44:
                _convertUntil = Now + 0.09375 * (1 << (_scratch[4] >> 5 & 3));
                (_step, _statusBit) = (Step.Status, true);
                break;
            case 0xBE: Transmit(_scratch); break;
            case 0x4E: _step = Step.WriteScratchpad; break;
            case 0x48:
                _eeprom = [_scratch[2], _scratch[3], _scratch[4]];
                (_step, _statusBit) = (Step.Status, true);
                break;
            case 0xB8:
                Array.Copy(_eeprom, 0, _scratch, 2, 3);
                _scratch[8] = Crc8(_scratch, 8);
                (_step, _statusBit) = (Step.Status, true);
                break;
            case 0xB4: (_step, _statusBit) = (Step.Status, true); break;
            default: _step = Step.Idle; break;
        }
    }

    private void Transmit(byte[] bytes)
    {
        _tx = bytes;
        _bit = 0;
        _step = Step.Transmit;
    }
}
