namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// ADC1 of the STM32F1: a regular conversion of the channel the sequence (SQR3 onward) names next,
/// started by writing ADON again or by SWSTART, once or continuously (each read of DR gives a fresh
/// one), walking the sequence in scan mode. A channel reads its pin's voltage in the circuit as 12
/// bits of VDDA, or the temperature sensor (16, about 25 °C) and the 1.2 V reference (17). A
/// conversion is done at once (EOC, with its interrupt when EOCIE is set); so is calibration.
/// </summary>
public sealed class Stm32Adc : Stm32Block
{
    private const uint Eoc = 1 << 1, Strt = 1 << 4, Adon = 1, Cont = 1 << 1;

    private uint _sr, _cr1, _cr2, _dr, _htr = 0xFFF, _ltr;
    private readonly uint[] _smpr = new uint[2], _sqr = new uint[3], _jofr = new uint[4];
    private int _position;

    public Stm32Adc(IStm32Env soc) : base(soc) { }

    public void Reset()
    {
        _sr = _cr1 = _cr2 = _dr = _ltr = 0;
        _htr = 0xFFF;
        Array.Clear(_smpr); Array.Clear(_sqr); Array.Clear(_jofr);
        _position = 0;
    }

    public bool InterruptPending => (_cr1 & 1 << 5) != 0 && (_sr & Eoc) != 0;

    /// <summary>The channel at a place in the regular sequence: SQ1-6 in SQR3, SQ7-12 in SQR2, SQ13-16 in SQR1.</summary>
    private int Channel(int place) => (int)(_sqr[2 - place / 6] >> 5 * (place % 6) & 31);

    private int Length => (int)(_sqr[0] >> 20 & 15) + 1;

    private uint Sample(int channel)
    {
        switch (channel)
        {
            case 16: return (_cr2 & 1 << 23) != 0 ? 1775u : 0; // 1.43 V at 25 °C
            case 17: return (_cr2 & 1 << 23) != 0 ? 1489u : 0; // 1.20 V
        }
        int pin = Soc.PinIndex(Soc.SignalPin($"ADC_IN{channel}"));
        if (pin < 0) return 0;
        int bits = Soc.Host.AdcBits, raw = Soc.Host.AnalogRead(pin);
        return (uint)(bits >= 12 ? raw >> (bits - 12) : raw << (12 - bits));
    }

    private void Convert()
    {
        uint v = Sample(Channel(_position));
        _position = (_cr1 & 1 << 8) != 0 ? (_position + 1) % Length : 0;
        _dr = (_cr2 & 1 << 11) != 0 ? v << 4 : v;
        _sr |= Eoc | Strt;
    }

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0x00: return _sr;
            case 0x04: return _cr1;
            case 0x08: return _cr2;
            case 0x0C: case 0x10: return _smpr[(o - 0x0C) / 4];
            case >= 0x14 and <= 0x20: return _jofr[(o - 0x14) / 4];
            case 0x24: return _htr;
            case 0x28: return _ltr;
            case >= 0x2C and <= 0x34: return _sqr[(o - 0x2C) / 4];
            case 0x4C:
            {
                uint v = _dr;
                _sr &= ~Eoc;
                if ((_cr2 & (Adon | Cont)) == (Adon | Cont)) Convert();
                return v;
            }
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o == 0x4C ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x00: _sr &= v; break;
            case 0x04: _cr1 = v; break;
            case 0x08:
            {
                // ADON written again with nothing else changed starts a conversion, as does SWSTART with the software trigger selected.
                bool again = (_cr2 & Adon) != 0 && v == (_cr2 | Adon) && (v & Adon) != 0;
                bool software = (v & 1 << 22) != 0 && (v & 1 << 20) != 0 && (v >> 17 & 7) == 7;
                _cr2 = v & ~(1u << 22 | 1u << 21 | 1u << 3 | 1u << 2); // SWSTART, JSWSTART, RSTCAL and CAL finish at once
                if ((_cr2 & Adon) != 0 && (again || software)) { _position = 0; Convert(); }
                break;
            }
            case 0x0C: case 0x10: _smpr[(o - 0x0C) / 4] = v; break;
            case >= 0x14 and <= 0x20: _jofr[(o - 0x14) / 4] = v & 0xFFF; break;
            case 0x24: _htr = v & 0xFFF; break;
            case 0x28: _ltr = v & 0xFFF; break;
            case >= 0x2C and <= 0x34: _sqr[(o - 0x2C) / 4] = v; break;
        }
    }
}
