using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The RP2040 ADC: 12-bit conversions of the pin voltages in the circuit (inputs 0-3 on GPIO 26-29)
/// and of the temperature sensor (input 4, 0.706 V at 27 °C against the 3.3 V reference), one-shot
/// or free-running into the 4-entry FIFO at the DIV rate, with the FIFO-level interrupt. A conversion
/// takes its 2 µs; START_ONCE is ready at once, and the free-running samples are counted in when the
/// FIFO is looked at. <paramref name="extendedInputs"/> gives the eight inputs of GPIO 40-47.
/// </summary>
public sealed class RpAdc(IRpEnv env, bool extendedInputs) : RvReg32Device
{
    private const double SampleSeconds = 96 / 48e6, TemperatureVolts = 0.706, ReferenceVolts = 3.3;

    private readonly Queue<ushort> _fifo = new();
    private uint _cs, _result, _fcs, _div, _inte, _intf;
    private double _nextSample;

    private int Inputs => extendedInputs ? 8 : 4;

    public void Reset()
    {
        _fifo.Clear();
        _cs = _result = _fcs = _div = _inte = _intf = 0;
    }

    private uint Level => (uint)_fifo.Count;
    private bool Intr { get { CatchUp(); return (_fcs & 1) != 0 && Level >= (_fcs >> 24 & 15); } }
    public bool InterruptPending => Intr && (_inte & 1) != 0 || (_intf & 1) != 0;

    private ushort Convert()
    {
        int input = (int)(_cs >> 12 & 15);
        int raw;
        if (input < Inputs)
        {
            int pin = env.PinIndex((extendedInputs ? 40 : 26) + input);
            int bits = env.Host.AdcBits;
            raw = pin < 0 ? 0 : bits >= 12 ? env.Host.AnalogRead(pin) >> (bits - 12) : env.Host.AnalogRead(pin) << (12 - bits);
        }
        else raw = input == Inputs && (_cs & 2) != 0 ? (int)(TemperatureVolts / ReferenceVolts * 4096) : 0;
        // Round robin moves AINSEL on to the next input the RROBIN mask holds.
        uint mask = _cs >> 16 & 0x1FF;
        if (mask != 0)
            for (int i = 1; i <= 9; i++)
            {
                int next = (input + i) % (Inputs + 1);
                if ((mask >> next & 1) != 0) { _cs = _cs & ~0xF000u | (uint)next << 12; break; }
            }
        _result = (uint)Math.Clamp(raw, 0, 4095);
        return (ushort)_result;
    }

    private void Push(ushort sample)
    {
        if ((_fcs & 1) == 0) return;
        if (_fifo.Count >= 4) { _fcs |= 1 << 11; return; } // OVER
        _fifo.Enqueue((_fcs & 2) != 0 ? (ushort)(sample >> 4) : sample);
    }

    private double Period => Math.Max(SampleSeconds, ((_div >> 8) + (_div & 0xFF) / 256.0 + 1) / 48e6);

    /// <summary>START_MANY: the samples that fell due since the last look, at most a FIFO's worth.</summary>
    private void CatchUp()
    {
        if ((_cs & 9) != 9 || !env.Started) return;
        double now = env.Now;
        for (int n = 0; _nextSample <= now && n < 5; n++) { Push(Convert()); _nextSample += Period; }
        if (_nextSample <= now) _nextSample = now + Period;
    }

    protected override uint ReadReg(uint o)
    {
        CatchUp();
        switch (o)
        {
            case 0x00: return _cs | ((_cs & 1) != 0 ? 1u << 8 : 0); // READY once enabled
            case 0x04: return _result;
            case 0x08: return _fcs & 0x0F000F0F | (_fifo.Count == 0 ? 1u << 8 : 0) | (_fifo.Count >= 4 ? 1u << 9 : 0) | Level << 16;
            case 0x0C:
                if (_fifo.Count == 0) { _fcs |= 1 << 10; return 0; } // UNDER
                return _fifo.Dequeue();
            case 0x10: return _div;
            case 0x14: return Intr ? 1u : 0;
            case 0x18: return _inte;
            case 0x1C: return _intf;
            case 0x20: return InterruptPending ? 1u : 0;
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o == 0x0C ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x00:
                bool startMany = (v & 9) == 9 && (_cs & 8) == 0;
                _cs = v & 0x01FFF00B;
                if ((v & 5) == 5) Push(Convert()); // START_ONCE
                if (startMany) _nextSample = env.Now + SampleSeconds;
                break;
            case 0x08: _fcs = _fcs & 0xC00 & ~(v & 0xC00) | v & 0x0F00000F; break; // UNDER and OVER are write-1-to-clear
            case 0x10: _div = v & 0xFFFFFF; break;
            case 0x18: _inte = v & 1; break;
            case 0x1C: _intf = v & 1; break;
        }
    }

    protected override void Touched() => env.UpdateLines();
}
