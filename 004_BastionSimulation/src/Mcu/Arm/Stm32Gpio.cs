using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// A GPIO port of the STM32F1. CRL/CRH give each pin four bits: MODE (input, or an output speed) and
/// CNF (input analog, floating or pulled up/down by its ODR bit; output push-pull or open-drain,
/// by ODR or by a peripheral's alternate function). ODR is written whole or bit by bit through BSRR
/// and BRR; IDR reads the pins' levels on the board. Every change is pushed to the board's pins.
/// </summary>
public sealed class Stm32Gpio : Stm32Block
{
    private readonly int _port;
    private uint _crl, _crh, _odr, _lckr;

    public Stm32Gpio(IStm32Env soc, int port) : base(soc) { _port = port; }

    public void Reset()
    {
        _crl = _crh = 0x44444444;
        _odr = _lckr = 0;
        for (int bit = 0; bit < 16; bit++) Apply(bit);
    }

    private int Config(int bit) => (int)((bit < 8 ? _crl >> 4 * bit : _crh >> 4 * (bit - 8)) & 15);

    private bool Output(int bit) => (Config(bit) & 3) != 0;

    public bool Alternate(int bit) => Output(bit) && (Config(bit) & 8) != 0;

    /// <summary>The level of a pin: the board's, or for a pin the board does not bring out what the port drives or pulls it to.</summary>
    public bool Level(int bit)
    {
        int pin = Soc.PinIndex(_port * 16 + bit);
        if (pin >= 0) return Soc.Host.DigitalRead(pin);
        return (_odr >> bit & 1) != 0 && (Output(bit) ? !Alternate(bit) : Config(bit) >> 2 == 2);
    }

    /// <summary>Pushes one pin's configuration and level to the board.</summary>
    public void Apply(int bit)
    {
        int pin = Soc.PinIndex(_port * 16 + bit);
        if (pin < 0) return;
        var host = Soc.Host;
        int cnf = Config(bit) >> 2;
        bool high = (_odr >> bit & 1) != 0;
        if (!Output(bit))
        {
            host.PinMode(pin, cnf != 2 ? SketchPinMode.Input : high ? SketchPinMode.InputPullUp : SketchPinMode.InputPullDown);
            return;
        }
        double level = cnf >= 2 ? Soc.AltLevel(_port * 16 + bit) : high ? 1 : 0;
        // An open-drain output lets go of the line to drive it high.
        if ((cnf & 1) != 0 && level >= 1) { host.PinMode(pin, SketchPinMode.Input); return; }
        host.PinMode(pin, SketchPinMode.Output);
        if (level is > 0 and < 1) host.AnalogWrite(pin, level);
        else host.DigitalWrite(pin, level >= 1);
    }

    protected override uint ReadReg(uint o) => o switch
    {
        0x00 => _crl,
        0x04 => _crh,
        0x08 => Levels(),
        0x0C => _odr,
        0x18 => _lckr,
        _ => 0,
    };

    private uint Levels()
    {
        uint v = 0;
        for (int bit = 0; bit < 16; bit++) if (Level(bit)) v |= 1u << bit;
        return v;
    }

    protected override void WriteReg(uint o, uint v)
    {
        uint crl = _crl, crh = _crh, odr = _odr;
        switch (o)
        {
            case 0x00: _crl = v; break;
            case 0x04: _crh = v; break;
            case 0x0C: _odr = v & 0xFFFF; break;
            case 0x10: _odr = (_odr & ~(v >> 16) | v) & 0xFFFF; break; // BSRR: a set wins over a reset
            case 0x14: _odr &= ~v & 0xFFFF; break;
            case 0x18: _lckr = v & 0x1FFFF; break;
        }
        for (int bit = 0; bit < 16; bit++)
        {
            uint was = bit < 8 ? crl >> 4 * bit : crh >> 4 * (bit - 8);
            if (((was ^ (uint)Config(bit)) & 15) != 0 || ((odr ^ _odr) >> bit & 1) != 0) Apply(bit);
        }
    }
}
