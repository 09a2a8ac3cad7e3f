namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// SiFive CLINT (spec memory map): msip at 0x0000 (bit 0), mtimecmp at 0x4000, mtime at 0xBFF8.
/// Software and timer interrupts for every hart. Per-hart msip/mtimecmp:
/// msip at +0x4*hart, mtimecmp at +0x4000+0x8*hart (spec order). mtime is read from hart 0's time.
/// </summary>
public sealed class Rv64Clint : IRv64Device
{
    private readonly IReadOnlyList<Rv64Cpu> _harts;
    private readonly bool[] _msip;
    private readonly ulong[] _cmp;

    /// <summary>Single-hart bus (the historical path).</summary>
    public Rv64Clint(Rv64Cpu cpu) : this([cpu])
    {
    }

    public Rv64Clint(IReadOnlyList<Rv64Cpu> harts)
    {
        _harts = harts;
        _msip = new bool[harts.Count];
        _cmp = new ulong[harts.Count];
        // All-ones compare means no timer fires until the guest programs mtimecmp.
        Array.Fill(_cmp, ulong.MaxValue);
    }

    /// <summary>hart 0 views — the single-hart API callers know.</summary>
    public bool Msip => _msip[0];

    public ulong MtimeCmp => _cmp[0];

    /// <summary>msip flag for <paramref name="hart"/> (false past the last hart — no doorbell bit).</summary>
    public bool MsipOf(ulong hart) => hart < (ulong)_msip.Length && _msip[hart];

    /// <summary>mtimecmp for <paramref name="hart"/> (all-ones past the last hart — no timer).</summary>
    public ulong CmpOf(ulong hart) => hart < (ulong)_cmp.Length ? _cmp[hart] : ulong.MaxValue;

    public ulong Read(ulong offset, int size)
    {
        if (offset < 0x4000)
        {
            // Each hart's msip is a 4-byte word, so offset 0x8 maps to hart 2; harts past the last
            // read 0.
            var hart = offset >> 2;
            return MsipOf(hart) ? 1ul : 0;
        }

        if (offset < 0xBFF8)
        {
            // Each mtimecmp is 8 bytes wide; offset 0x4008 maps to hart 1 and 0x400C is its high
            // half.
            var hart = (offset - 0x4000) >> 3;
            var cmp = CmpOf(hart);
            if (size == 8) return cmp;
            // A 32-bit access returns the low half when bit 2 of the offset is clear, the high
            // half when it is set.
            return (offset & 4) == 0 ? cmp & 0xFFFF_FFFF : cmp >> 32;
        }

        // Offsets at or past 0xBFF8 all read mtime, taken only from hart 0's clock.
        var t = _harts[0].Time;
        if (size == 8) return t;
        return (offset & 4) == 0 ? t & 0xFFFF_FFFF : t >> 32;
    }

    public void Write(ulong offset, int size, ulong value)
    {
        if (offset < 0x4000)
        {
            var hart = offset >> 2;
            if (hart < (ulong)_msip.Length) _msip[hart] = (value & 1) != 0;
            return;
        }

        if (offset < 0xBFF8)
        {
            var hart = (offset - 0x4000) >> 3;
            if (hart >= (ulong)_cmp.Length) return;
            // A half write keeps the other half, so writing 0x400C with 1 over all-ones gives
            // 0x1_FFFF_FFFF.
            if (size == 8) _cmp[hart] = value;
            else if ((offset & 4) != 0) _cmp[hart] = (_cmp[hart] & 0xFFFF_FFFF) | (value << 32);
            else _cmp[hart] = (_cmp[hart] & 0xFFFF_FFFF_0000_0000) | (value & 0xFFFF_FFFF);
            return;
        }

        // Only a write exactly at 0xBFF8 sets mtime; other offsets at or past it are ignored.
        if (offset == 0xBFF8)
        {
            // A write to mtime resets the timebase (cycles) of every hart, never the compares.
            foreach (var h in _harts) h.Cycles = value * h.TimeDivider;  // mtime = cycles / divider
        }
    }
}
