using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The RP2040 PWM block: eight slices, each a 16-bit counter at the system clock over its 8.4
/// divider, wrapping at TOP (or counting up and down in phase-correct mode), with two compare
/// channels. A channel drives the pins muxed to it as a duty of CC / (TOP + 1); the wraps set INTR.
/// The counter follows virtual time rather than being stepped; only the free-running divider mode counts.
/// </summary>
public sealed class RpPwm(IRpEnv env) : RvReg32Device
{
    private const int Slices = 8;
    private readonly uint[] _csr = new uint[Slices], _div = new uint[Slices], _cc = new uint[Slices], _top = new uint[Slices];
    /// <summary>When each slice's counter was last at 0 (the count is taken from the time since), and the wraps seen.</summary>
    private readonly double[] _origin = new double[Slices];
    private readonly long[] _wraps = new long[Slices];
    private readonly double[] _driven = new double[2 * Slices];
    private uint _intr, _inte, _intf;

    public void Reset()
    {
        for (int s = 0; s < Slices; s++) { _csr[s] = 0; _div[s] = 0x10; _cc[s] = 0; _top[s] = 0xFFFF; _wraps[s] = 0; }
        Array.Fill(_driven, double.NaN);
        _intr = _inte = _intf = 0;
    }

    public uint IntStatus => _intr & _inte | _intf;

    private bool Running(int s) => (_csr[s] & 1) != 0 && (_csr[s] >> 4 & 3) == 0;
    private double Divider(int s) => Math.Max(1, (_div[s] >> 4 & 0xFF) + (_div[s] & 15) / 16.0);
    private double Period(int s) => (_top[s] + 1.0) * ((_csr[s] & 2) != 0 ? 2 : 1) * Divider(s) / env.SysHz;

    private uint Counter(int s)
    {
        if (!Running(s) || !env.Started) return (uint)_origin[s] & 0xFFFF;
        double ticks = (env.Now - _origin[s]) * env.SysHz / Divider(s), span = _top[s] + 1.0;
        if ((_csr[s] & 2) == 0) return (uint)(ticks % span);
        double phase = ticks % (2 * span);
        return (uint)(phase < span ? phase : 2 * span - phase - 1);
    }

    /// <summary>Restarts a slice's time base so its counter reads <paramref name="count"/> now.</summary>
    private void SetCounter(int s, uint count)
    {
        if (!env.Started) return;
        _origin[s] = Running(s) ? env.Now - count * Divider(s) / env.SysHz : count;
        _wraps[s] = 0;
    }

    public void Advance(double now)
    {
        for (int s = 0; s < Slices; s++)
        {
            if (!Running(s)) continue;
            long wraps = (long)Math.Floor((now - _origin[s]) / Period(s));
            if (wraps > _wraps[s]) { _wraps[s] = wraps; _intr |= 1u << s; }
        }
    }

    public double SecondsToNextWrap(double now)
    {
        double best = double.PositiveInfinity;
        for (int s = 0; s < Slices; s++)
            if (Running(s) && ((_inte | _intf) >> s & 1) != 0)
            {
                double p = Period(s), next = _origin[s] + (Math.Floor((now - _origin[s]) / p) + 1) * p;
                best = Math.Min(best, next - now);
            }
        return best;
    }

    /// <summary>A channel's output as a fraction of the period high (inverted by A_INV/B_INV).</summary>
    private double Duty(int s, int channel)
    {
        if ((_csr[s] & 1) == 0) return (_csr[s] >> (2 + channel) & 1) != 0 ? 1 : 0;
        double duty = Math.Min(1, (_cc[s] >> (16 * channel) & 0xFFFF) / (_top[s] + 1.0));
        return (_csr[s] >> (2 + channel) & 1) != 0 ? 1 - duty : duty;
    }

    /// <summary>Pins were muxed anew: every channel drives its pins again.</summary>
    public void PinsChanged()
    {
        Array.Fill(_driven, double.NaN);
        for (int s = 0; s < Slices; s++) Drive(s);
    }

    private void Drive(int s)
    {
        for (int ch = 0; ch < 2; ch++)
        {
            // In the edge-counting modes channel B is the slice's input.
            if (ch == 1 && (_csr[s] >> 4 & 3) != 0) continue;
            double duty = Duty(s, ch);
            if (duty == _driven[2 * s + ch]) continue;
            _driven[2 * s + ch] = duty;
            foreach (int g in env.PinsForPwm(s, ch))
                if (env.PinIndex(g) is >= 0 and var pin) env.Host.AnalogWrite(pin, duty);
        }
    }

    protected override uint ReadReg(uint o)
    {
        if (o < Slices * 0x14)
        {
            int s = (int)(o / 0x14);
            return (o % 0x14) switch { 0 => _csr[s], 4 => _div[s], 8 => Counter(s), 12 => _cc[s], _ => _top[s] };
        }
        return o switch
        {
            0xA0 => Enables(),
            0xA4 => _intr,
            0xA8 => _inte,
            0xAC => _intf,
            0xB0 => IntStatus,
            _ => 0,
        };
    }

    private uint Enables()
    {
        uint en = 0;
        for (int s = 0; s < Slices; s++) en |= (_csr[s] & 1) << s;
        return en;
    }

    private void SetCsr(int s, uint v)
    {
        uint count = Counter(s);
        _csr[s] = v & 0x3F; // PH_RET and PH_ADV are not kept
        SetCounter(s, count);
        Drive(s);
    }

    protected override void WriteReg(uint o, uint v)
    {
        if (o < Slices * 0x14)
        {
            int s = (int)(o / 0x14);
            uint count = Counter(s);
            switch (o % 0x14)
            {
                case 0: SetCsr(s, v); return;
                case 4: _div[s] = v & 0xFFF; SetCounter(s, count); break;
                case 8: SetCounter(s, v & 0xFFFF); break;
                case 12: _cc[s] = v; break;
                default: _top[s] = v & 0xFFFF; SetCounter(s, Math.Min(count, _top[s])); break;
            }
            Drive(s);
            return;
        }
        switch (o)
        {
            case 0xA0: for (int s = 0; s < Slices; s++) SetCsr(s, _csr[s] & ~1u | (v >> s & 1)); break;
            case 0xA4: _intr &= ~v; break;
            case 0xA8: _inte = v & 0xFF; break;
            case 0xAC: _intf = v & 0xFF; break;
        }
    }

    protected override void Touched() => env.UpdateLines();
}
