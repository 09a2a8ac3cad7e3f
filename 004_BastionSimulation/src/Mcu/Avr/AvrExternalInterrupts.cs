namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// INTn (EICRA/EICRB sense: low level, any change, falling or rising edge; EIMSK, EIFR) and the
/// pin-change groups (PCICR, PCIFR, PCMSKn). The levels are sampled before each run, when the
/// circuit may have moved an input, and whenever the chip's own outputs change; INTn is vector n + 1
/// on all three parts.
/// </summary>
internal sealed class AvrExternalInterrupts : AvrChip.Block
{
    private readonly (char Port, int Bit)?[] _ints;
    private readonly (char Port, int Bit)?[][] _groups;
    private readonly byte[] _pcmsk;
    private readonly int[] _groupLevels;
    private int _eicr, _eimsk, _eifr, _pcicr, _pcifr, _intLevels;

    public AvrExternalInterrupts(AvrChip soc, (char, int)?[] ints, (char, int)?[][] groups, int pcintVector) : base(soc)
    {
        _ints = ints;
        _groups = groups;
        _pcmsk = new byte[groups.Length];
        _groupLevels = new int[groups.Length];
        soc.Map(0x69, () => (byte)_eicr, v => { _eicr = (_eicr & 0xFF00) | v; Soc.Changed(); });
        if (ints.Length > 4) soc.Map(0x6A, () => (byte)(_eicr >> 8), v => { _eicr = (_eicr & 0xFF) | v << 8; Soc.Changed(); });
        soc.Map(0x3D, () => (byte)_eimsk, v => { _eimsk = v; Sample(); Soc.Changed(); });
        soc.Map(0x3C, () => (byte)_eifr, v => { _eifr &= ~v; Soc.Changed(); });
        soc.OneBitWrites(0x3C);
        soc.Map(0x68, () => (byte)_pcicr, v => { _pcicr = v & ((1 << groups.Length) - 1); Sample(); Soc.Changed(); });
        soc.Map(0x3B, () => (byte)_pcifr, v => { _pcifr &= ~v; Soc.Changed(); });
        soc.OneBitWrites(0x3B);
        for (int g = 0; g < groups.Length; g++)
        {
            int group = g;
            soc.Map(0x6B + g, () => _pcmsk[group], v => { _pcmsk[group] = v; Sample(); });
            soc.Source(pcintVector + g, () => ((_pcicr & _pcifr) >> group & 1) != 0, () => _pcifr &= ~(1 << group));
        }
        for (int n = 0; n < ints.Length; n++)
        {
            if (ints[n] is null) continue;
            int line = n;
            soc.Source(1 + n, () => Active(line), () => { if (Sense(line) != 0) _eifr &= ~(1 << line); });
        }
        soc.PinWatch = this;
    }

    private int Sense(int n) => (_eicr >> 2 * n) & 3;

    /// <summary>A low-level INTn is asserted while the pin is low and sets no flag; an edge INTn by its flag.</summary>
    private bool Active(int n) => (_eimsk >> n & 1) != 0 && (Sense(n) == 0 ? (_intLevels >> n & 1) == 0 : (_eifr >> n & 1) != 0);

    public override void Reset()
    {
        _eicr = _eimsk = _eifr = _pcicr = _pcifr = _intLevels = 0;
        Array.Clear(_pcmsk);
        Array.Clear(_groupLevels);
    }

    public override void BeginStep() => Check();

    private bool Level((char Port, int Bit) pin) => Soc.Port(pin.Port).Level(pin.Bit);

    /// <summary>Takes the levels of the enabled pins as they are, without flags (after an enable changed).</summary>
    private void Sample() => Scan(false);

    /// <summary>Flags the edges and changes since the last look.</summary>
    public void Check()
    {
        if (Scan(true)) Soc.Changed();
    }

    private bool Scan(bool flag)
    {
        bool changed = false;
        for (int n = 0; n < _ints.Length; n++)
        {
            if ((_eimsk >> n & 1) == 0 || _ints[n] is not { } pin) continue;
            bool level = Level(pin);
            if (level == ((_intLevels >> n & 1) != 0)) continue;
            _intLevels ^= 1 << n;
            int sense = Sense(n);
            if (flag && (sense == 1 || (sense == 2 && !level) || (sense == 3 && level))) _eifr |= 1 << n;
            changed = true;
        }
        for (int g = 0; g < _groups.Length; g++)
        {
            if ((_pcicr >> g & 1) == 0 || _pcmsk[g] == 0) continue;
            int levels = 0;
            for (int bit = 0; bit < 8; bit++)
                if ((_pcmsk[g] >> bit & 1) != 0 && _groups[g][bit] is { } pin && Level(pin)) levels |= 1 << bit;
            if (((levels ^ _groupLevels[g]) & _pcmsk[g]) != 0)
            {
                if (flag) _pcifr |= 1 << g;
                changed = true;
            }
            _groupLevels[g] = levels;
        }
        return changed;
    }
}
