namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An STM32 timer (TIM1, the advanced one, or TIM2-4) counting up: the prescaler divides the bus's
/// timer clock (PSC takes effect at the next update, as UG forces), the counter wraps after ARR (or
/// stops there in one-pulse mode) with UIF, and each output-compare channel sets its CCxIF when the
/// counter reaches CCRx. A channel in a PWM mode (or forced, or toggling) with its output enabled (and
/// MOE on TIM1) drives its pin with the duty CCRx / (ARR + 1). The count follows from virtual time;
/// interrupts as DIER enables them.
/// </summary>
public sealed class Stm32Timer : Stm32Block
{
    private readonly int _unit, _bus;
    private uint _cr1, _cr2, _smcr, _dier, _sr, _ccmr1, _ccmr2, _ccer, _psc, _arr, _rcr, _bdtr;
    private readonly uint[] _ccr = new uint[4];
    private uint _prescaler, _reload, _count;
    /// <summary>The time of the counter's last tick that has been counted.</summary>
    private double _time;

    public Stm32Timer(IStm32Env soc, int unit) : base(soc)
    {
        _unit = unit;
        _bus = unit == 1 ? 2 : 1;
    }

    private bool Running => (_cr1 & 1) != 0;

    private double TickSeconds => (_prescaler + 1) / Soc.TimerHz(_bus);

    public void Reset()
    {
        _cr1 = _cr2 = _smcr = _dier = _sr = _ccmr1 = _ccmr2 = _ccer = _psc = _rcr = _bdtr = 0;
        Array.Clear(_ccr);
        _arr = _reload = 0xFFFF;
        _prescaler = _count = 0;
    }

    /// <summary>TIM1 has its update and compare interrupts on separate lines; TIM2-4 on one.</summary>
    public bool UpdatePending => (_sr & _dier & 1) != 0;
    public bool ComparePending => (_sr & _dier & 0x1E) != 0;

    /// <summary>A channel in output compare mode (CCxS = 0).</summary>
    private uint Mode(int ch)
    {
        uint m = (ch < 2 ? _ccmr1 : _ccmr2) >> 8 * (ch & 1);
        return (m & 3) == 0 ? m >> 4 & 7 : 8;
    }

    /// <summary>Counting from <paramref name="from"/> to <paramref name="to"/> reaches the channels' compare values between them.</summary>
    private void Compare(uint from, uint to)
    {
        for (int ch = 0; ch < 4; ch++)
            if (Mode(ch) < 8 && _ccr[ch] > from && _ccr[ch] <= to) _sr |= 2u << ch;
    }

    /// <summary>The update event: the preloaded prescaler and reload take effect; a one-pulse timer stops.</summary>
    private void Update(bool flag)
    {
        _prescaler = _psc;
        _reload = _arr;
        if (flag) _sr |= 1;
        for (int ch = 0; ch < 4; ch++)
            if (Mode(ch) < 8 && _ccr[ch] == 0) _sr |= 2u << ch;
        if ((_cr1 & 8) != 0) _cr1 &= ~1u;
    }

    /// <summary>Counts the ticks up to now: compare matches, wraps (whole periods at a time), and stops.</summary>
    public void Advance(double now)
    {
        while (Running)
        {
            double tick = TickSeconds;
            long ticks = (long)Math.Floor((now - _time) / tick + 1e-9);
            if (ticks <= 0) return;
            long toWrap = (long)(_count <= _reload ? _reload : 0xFFFF) - _count + 1;
            if (ticks < toWrap)
            {
                Compare(_count, _count + (uint)ticks);
                _count += (uint)ticks;
                _time += ticks * tick;
                return;
            }
            Compare(_count, _count + (uint)toWrap - 1);
            _time += toWrap * tick;
            _count = 0;
            uint prescaler = _prescaler;
            Update((_cr1 & 2) == 0);
            if (_prescaler != prescaler || !Running) continue;
            long periods = (ticks - toWrap) / (_reload + 1L);
            if (periods == 0) continue;
            // Whole periods more: every compare value in range matches and the update comes round again.
            Compare(0, _reload);
            _time += periods * (_reload + 1L) * tick;
        }
    }

    public double SecondsToNextEvent(double now)
    {
        if (!Running || (_dier & 0x1F) == 0) return double.PositiveInfinity;
        Advance(now);
        long toWrap = (long)(_count <= _reload ? _reload : 0xFFFF) - _count + 1, next = (_dier & 1) != 0 ? toWrap : long.MaxValue;
        for (int ch = 0; ch < 4; ch++)
            if ((_dier >> (ch + 1) & 1) != 0 && Mode(ch) < 8 && _ccr[ch] <= _reload)
                next = Math.Min(next, _ccr[ch] > _count ? _ccr[ch] - _count : toWrap + _ccr[ch]);
        return next == long.MaxValue ? double.PositiveInfinity : Math.Max(0, _time + next * TickSeconds - now);
    }

    /// <summary>What channel <paramref name="ch"/> drives on its pin, from 0 to 1; -1 when its output is off.</summary>
    public double ChannelLevel(int ch)
    {
        if ((_ccer >> 4 * ch & 1) == 0 || _unit == 1 && (_bdtr & 0x8000) == 0) return -1;
        double duty = Math.Clamp(_ccr[ch] / (_reload + 1.0), 0, 1);
        if (!Running) duty = _count < _ccr[ch] ? 1 : 0;
        double level = Mode(ch) switch { 6 => duty, 7 => 1 - duty, 5 => 1, 3 => 0.5, _ => 0 };
        return (_ccer >> 4 * ch & 2) != 0 ? 1 - level : level;
    }

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0x00: return _cr1;
            case 0x04: return _cr2;
            case 0x08: return _smcr;
            case 0x0C: return _dier;
            case 0x10: Advance(Soc.Now); return _sr;
            case 0x18: return _ccmr1;
            case 0x1C: return _ccmr2;
            case 0x20: return _ccer;
            case 0x24: Advance(Soc.Now); return _count;
            case 0x28: return _psc;
            case 0x2C: return _arr;
            case 0x30: return _rcr;
            case >= 0x34 and <= 0x40: return _ccr[(o - 0x34) / 4];
            case 0x44: return _bdtr;
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o == 0x14 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        double now = Soc.Now;
        Advance(now);
        switch (o)
        {
            case 0x00:
                if (!Running && (v & 1) != 0) _time = now;
                _cr1 = v & 0x3FF;
                break;
            case 0x04: _cr2 = v; return;
            case 0x08: _smcr = v; return;
            case 0x0C: _dier = v & 0x7FFF; return;
            case 0x10: _sr &= v; return;
            case 0x14: // EGR: UG restarts the count from 0, CCxG raise the compare flags
                if ((v & 1) != 0) { _count = 0; _time = now; Update((_cr1 & 4) == 0); }
                _sr |= v & 0x1E;
                return;
            case 0x18: _ccmr1 = v; break;
            case 0x1C: _ccmr2 = v; break;
            case 0x20: _ccer = v; break;
            case 0x24: _count = v & 0xFFFF; break;
            case 0x28: _psc = v & 0xFFFF; return;
            case 0x2C:
                _arr = v & 0xFFFF;
                if ((_cr1 & 0x80) == 0) _reload = _arr;
                break;
            case 0x30: _rcr = v & 0xFF; return;
            case >= 0x34 and <= 0x40: _ccr[(o - 0x34) / 4] = v & 0xFFFF; break;
            case 0x44: _bdtr = v; break;
            default: return;
        }
        Soc.PinsChanged();
    }
}
