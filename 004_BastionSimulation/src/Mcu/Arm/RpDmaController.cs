using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The RP2040 DMA controller: 12 channels (16 for <paramref name="version"/> 1) with the four
/// register aliases and their trigger words, byte/halfword/word transfers on the chip's bus with
/// address increments, ring wrapping, byte swap, chaining, IRQ_QUIET and the two interrupt lines.
/// Transfers are paced by the DREQ their TREQ_SEL names — the PIO, SPI and UART FIFOs, the four
/// fractional timers, or none — at most one per system clock up to the time <see cref="Advance"/> is
/// given; other DREQs count as always ready. The sniffer's registers only read back.
/// </summary>
public sealed class RpDmaController(IRpPioDmaEnv env, int version) : RvReg32Device
{
    private sealed class Channel
    {
        public uint Read, Write, Count, Reload, Ctrl;
        public bool Busy;
    }

    private readonly Channel[] _ch = Enumerable.Range(0, version == 0 ? 12 : 16).Select(_ => new Channel()).ToArray();
    private readonly uint[] _timer = new uint[4];
    private readonly double[] _timerCredit = new double[4];
    private uint _intr, _sniffCtrl, _sniffData;
    private readonly uint[] _inte = new uint[2], _intf = new uint[2];
    private double _last, _cycles;

    public void Reset()
    {
        foreach (var c in _ch) { c.Read = c.Write = c.Count = c.Reload = 0; c.Ctrl = 0; c.Busy = false; }
        Array.Clear(_timer); Array.Clear(_timerCredit);
        _intr = _sniffCtrl = _sniffData = 0;
        Array.Clear(_inte); Array.Clear(_intf);
        _last = env.Started ? env.Now : 0;
    }

    public bool AnyBusy
    {
        get
        {
            foreach (var c in _ch) if (c.Busy) return true;
            return false;
        }
    }
    private uint Ints(int line) => (_intr & _inte[line] | _intf[line]) & Mask;
    private uint Mask => (1u << _ch.Length) - 1;
    public bool Irq0 => Ints(0) != 0;
    public bool Irq1 => Ints(1) != 0;

    public double SecondsToNextEvent(double now)
    {
        for (int i = 0; i < _ch.Length; i++)
            if (_ch[i].Busy && ((_inte[0] | _inte[1]) >> i & 1) != 0) return 1e-6;
        return double.PositiveInfinity;
    }

    private bool Dreq(int treq) => treq switch
    {
        < 8 => env.Pio[0].Dreq(treq),
        < 16 => env.Pio[1].Dreq(treq - 8),
        16 or 18 => env.Spi[(treq - 16) / 2].TxDreq,
        17 or 19 => env.Spi[(treq - 17) / 2].RxDreq,
        20 or 22 => env.Uarts[(treq - 20) / 2].TxDreq,
        21 or 23 => env.Uarts[(treq - 21) / 2].RxDreq,
        >= 0x3B and <= 0x3E => _timerCredit[treq - 0x3B] >= 1,
        _ => true,
    };

    public void Advance(double now)
    {
        double cycles = Math.Max(0, (now - _last) * env.SysHz);
        _last = Math.Max(_last, now);
        _cycles = Math.Min(_cycles + cycles, 1_000_000);
        for (int t = 0; t < 4; t++)
        {
            uint x = _timer[t] >> 16, y = _timer[t] & 0xFFFF;
            if (y != 0) _timerCredit[t] = Math.Min(_timerCredit[t] + cycles * x / y, 64);
        }
        // One transfer per whole system clock; the fraction left carries over to the next call.
        long budget = (long)_cycles;
        _cycles -= budget;
        for (bool moved = true; moved && budget > 0;)
        {
            moved = false;
            for (int i = 0; i < _ch.Length && budget > 0; i++)
            {
                var c = _ch[i];
                if (!c.Busy) continue;
                int treq = (int)(c.Ctrl >> 15 & 0x3F);
                if (!Dreq(treq)) continue;
                if (treq is >= 0x3B and <= 0x3E) _timerCredit[treq - 0x3B]--;
                Transfer(i, c);
                budget--;
                moved = true;
            }
        }
    }

    private void Transfer(int i, Channel c)
    {
        int size = 1 << (int)(c.Ctrl >> 2 & 3);
        if (!env.Bus.TryRead(c.Read, size, out uint v)) { Error(c, 1u << 30); return; }
        if ((c.Ctrl & 1u << 22) != 0 && size > 1) // BSWAP
            v = size == 2 ? (v >> 8 & 0xFF) | (v << 8 & 0xFF00) : v >> 24 | (v >> 8 & 0xFF00) | (v << 8 & 0xFF0000) | v << 24;
        if (!env.Bus.TryWrite(c.Write, size, v)) { Error(c, 1u << 29); return; }
        c.Read = Step(c, c.Read, size, (c.Ctrl & 16) != 0, false);
        c.Write = Step(c, c.Write, size, (c.Ctrl & 32) != 0, true);
        if (--c.Count == 0) Finish(i, c);
    }

    /// <summary>The next address: incremented, and wrapped within 2^RING_SIZE bytes when the ring applies to it.</summary>
    private static uint Step(Channel c, uint address, int size, bool increment, bool write)
    {
        if (!increment) return address;
        uint next = address + (uint)size;
        int ring = (int)(c.Ctrl >> 6 & 15);
        if (ring == 0 || ((c.Ctrl & 1u << 10) != 0) != write) return next;
        uint mask = (1u << ring) - 1;
        return address & ~mask | next & mask;
    }

    private void Error(Channel c, uint bit)
    {
        c.Ctrl |= bit;
        c.Busy = false;
    }

    private void Finish(int i, Channel c)
    {
        c.Busy = false;
        if ((c.Ctrl & 1u << 21) == 0) _intr |= 1u << i;
        int chain = (int)(c.Ctrl >> 11 & 15);
        if (chain != i && chain < _ch.Length) Trigger(chain);
    }

    private void Trigger(int i)
    {
        var c = _ch[i];
        if ((c.Ctrl & 1) == 0) return;
        c.Count = c.Reload;
        c.Busy = c.Count > 0;
    }

    /// <summary>CTRL with BUSY and AHB_ERROR (either error bit) filled in.</summary>
    private static uint CtrlRead(Channel c) => c.Ctrl | (c.Busy ? 1u << 24 : 0) | ((c.Ctrl & 0x60000000) != 0 ? 1u << 31 : 0);

    protected override uint ReadReg(uint o)
    {
        if (o < 0x40 * (uint)_ch.Length)
        {
            var c = _ch[o / 0x40];
            // Each alias orders READ_ADDR, WRITE_ADDR, TRANS_COUNT and CTRL differently.
            return Field(o % 0x40) switch { 0 => c.Read, 1 => c.Write, 2 => c.Count, _ => CtrlRead(c) };
        }
        switch (o)
        {
            case 0x400: return _intr;
            case 0x404: return _inte[0];
            case 0x408: return _intf[0];
            case 0x40C: return Ints(0);
            case 0x414: return _inte[1];
            case 0x418: return _intf[1];
            case 0x41C: return Ints(1);
            case >= 0x420 and < 0x430: return _timer[(o - 0x420) / 4];
            case 0x434: return _sniffCtrl;
            case 0x438: return _sniffData;
            case 0x448: return (uint)_ch.Length;
            default: return 0;
        }
    }

    /// <summary>Which register an offset in a channel's 0x40 block is: 0 READ_ADDR, 1 WRITE_ADDR, 2 TRANS_COUNT, 3 CTRL.</summary>
    private static int Field(uint o) => (o >> 4, o >> 2 & 3) switch
    {
        (0, var k) => (int)k,
        (1, var k) => (int)((uint[])[3, 0, 1, 2])[k],
        (2, var k) => (int)((uint[])[3, 2, 0, 1])[k],
        (_, var k) => (int)((uint[])[3, 1, 2, 0])[k],
    };

    protected override void WriteReg(uint o, uint v)
    {
        if (o < 0x40 * (uint)_ch.Length)
        {
            int i = (int)(o / 0x40);
            var c = _ch[i];
            switch (Field(o % 0x40))
            {
                case 0: c.Read = v; break;
                case 1: c.Write = v; break;
                case 2: c.Reload = v; break;
                default: c.Ctrl = v & 0x00FFFFFF | c.Ctrl & ~(v & 0x60000000) & 0x60000000; break;
            }
            // The last word of each alias is its trigger: any write to CTRL_TRIG, a non-zero one to the others.
            // A zero there is a null trigger, which only raises the interrupt of an IRQ_QUIET channel (the end of a chain).
            if ((o & 0xC) != 0xC) return;
            if ((o & 0x30) == 0 || v != 0) Trigger(i);
            else if ((c.Ctrl & 1u << 21) != 0) _intr |= 1u << i;
            return;
        }
        switch (o)
        {
            case 0x400: _intr &= ~v; break;
            case 0x404: _inte[0] = v & Mask; break;
            case 0x408: _intf[0] = v & Mask; break;
            case 0x40C: _intr &= ~v; break;
            case 0x414: _inte[1] = v & Mask; break;
            case 0x418: _intf[1] = v & Mask; break;
            case 0x41C: _intr &= ~v; break;
            case >= 0x420 and < 0x430: _timer[(o - 0x420) / 4] = v; break;
            case 0x430: for (int i = 0; i < _ch.Length; i++) if ((v >> i & 1) != 0) Trigger(i); break;
            case 0x434: _sniffCtrl = v; break;
            case 0x438: _sniffData = v; break;
            case 0x444: foreach (var c in _ch.Where((_, i) => (v >> i & 1) != 0)) c.Busy = false; break;
        }
    }

    protected override void Touched() => env.UpdateLines();
}
