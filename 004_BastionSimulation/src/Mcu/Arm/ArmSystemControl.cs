using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The core's System Control Space on its private bus (0xE000E000): SysTick, the NVIC (enables,
/// pending bits and priorities of the SoC's interrupt lines) and the SCB (CPUID, ICSR, VTOR, AIRCR,
/// SCR, CCR, the system handler priorities). It holds the pending state of every exception;
/// <see cref="ArmCpu"/> picks the one to take. SysTick counts core cycles, or reference ticks of
/// <see cref="RefDivider"/> cycles each, computed from the cycle count rather than stepped.
/// </summary>
public sealed class ArmSystemControl : RvReg32Device
{
    private const uint CountFlag = 1u << 16;

    private readonly ArmCpu _cpu;
    private readonly int _irqs;
    private readonly uint _cpuId;
    private readonly byte _priorityMask;
    private readonly bool[] _pending, _enabled, _line;
    /// <summary>Priority by exception number: SVCall 11, PendSV 14, SysTick 15 and the IRQs from 16.</summary>
    private readonly byte[] _priority;
    private int _pendingCount;
    private uint _scr;
    private uint _stCsr, _stReload, _stValue;
    private int _refDivider = 1;

    public ArmSystemControl(ArmCpu cpu, int irqCount, int priorityBits, uint cpuId)
    {
        _cpu = cpu;
        _irqs = irqCount;
        _cpuId = cpuId;
        _priorityMask = (byte)(0xFF << (8 - priorityBits));
        _pending = new bool[16 + irqCount];
        _enabled = new bool[irqCount];
        _line = new bool[irqCount];
        _priority = new byte[16 + irqCount];
    }

    public uint Vtor { get; private set; }
    /// <summary>AIRCR.SYSRESETREQ was written: the program restarts the chip.</summary>
    public bool ResetRequested { get; set; }
    public bool SleepOnExit => (_scr & 2) != 0;
    /// <summary>The cycle count at which SysTick next counts down to 0; ulong.MaxValue while it does not.</summary>
    public ulong SysTickDue { get; private set; } = ulong.MaxValue;

    /// <summary>Core cycles per SysTick reference tick (the reference clock of CLKSOURCE = 0).</summary>
    public int RefDivider
    {
        get => _refDivider;
        set
        {
            if (value == _refDivider || value < 1) return;
            uint count = CurrentValue();
            _refDivider = value;
            if ((_stCsr & 1) != 0) Schedule(count);
        }
    }

    public void Reset(uint vectorTable)
    {
        Array.Clear(_pending); Array.Clear(_enabled); Array.Clear(_priority);
        _pendingCount = 0;
        Vtor = vectorTable;
        _scr = 0;
        _stCsr = _stReload = _stValue = 0;
        SysTickDue = ulong.MaxValue;
        ResetRequested = false;
        for (int i = 0; i < _irqs; i++) if (_line[i]) Pend(16 + i);
    }

    // ---- Interrupt lines and pending state -------------------------------------------------

    /// <summary>The level of interrupt line <paramref name="irq"/>; a rising line makes it pending. Idempotent.</summary>
    public void SetLine(int irq, bool level)
    {
        if ((uint)irq >= (uint)_irqs || _line[irq] == level) return;
        _line[irq] = level;
        if (level && !_cpu.IsActive(16 + irq)) Pend(16 + irq);
    }

    internal void Pend(int exc)
    {
        if (_pending[exc]) return;
        _pending[exc] = true;
        _pendingCount++;
        _cpu.IrqCheck = true;
    }

    internal void Unpend(int exc)
    {
        if (!_pending[exc]) return;
        _pending[exc] = false;
        _pendingCount--;
    }

    /// <summary>A handler returned: a level line still asserted makes its interrupt pending again.</summary>
    internal void Exited(int exc)
    {
        if (exc >= 16 && _line[exc - 16]) Pend(exc);
    }

    /// <summary>Priority of an exception: Reset, NMI and HardFault are fixed below 0; a lower number is more urgent.</summary>
    public int PriorityOf(int exc) => exc switch { 1 => -3, 2 => -2, 3 => -1, _ => _priority[exc] };

    /// <summary>The enabled pending exception of the highest priority (the lowest number on a tie), or -1.</summary>
    internal int BestPending(out int priority)
    {
        priority = int.MaxValue;
        if (_pendingCount == 0) return -1;
        int best = -1;
        for (int e = 2; e < _pending.Length; e++)
        {
            if (!_pending[e] || (e >= 16 && !_enabled[e - 16])) continue;
            int p = PriorityOf(e);
            if (p < priority) { priority = p; best = e; }
        }
        return best;
    }

    // ---- SysTick ---------------------------------------------------------------------------

    private ulong TickCycles => (_stCsr & 4) != 0 ? 1ul : (ulong)_refDivider;

    private uint CurrentValue()
    {
        if ((_stCsr & 1) == 0 || SysTickDue == ulong.MaxValue) return _stValue;
        ulong d = TickCycles, remaining = SysTickDue > _cpu.Cycles ? SysTickDue - _cpu.Cycles : 0;
        return (uint)((remaining + d - 1) / d % (_stReload + 1));
    }

    /// <summary>Counting from <paramref name="count"/>: it reaches 0 after that many ticks, or after a reload when it is 0.</summary>
    private void Schedule(uint count)
    {
        ulong ticks = count != 0 ? count : _stReload + 1ul;
        SysTickDue = count == 0 && _stReload == 0 ? ulong.MaxValue : _cpu.Cycles + ticks * TickCycles;
    }

    /// <summary>The counter reached 0: COUNTFLAG, the SysTick exception when TICKINT is set, and the next period from the reload.</summary>
    public void SysTickElapsed()
    {
        if (SysTickDue == ulong.MaxValue) return;
        _stCsr |= CountFlag;
        if ((_stCsr & 2) != 0) Pend(15);
        if (_stReload == 0) { SysTickDue = ulong.MaxValue; _stValue = 0; return; }
        ulong period = (_stReload + 1ul) * TickCycles;
        SysTickDue += ((_cpu.Cycles - SysTickDue) / period + 1) * period;
    }

    // ---- Registers -------------------------------------------------------------------------

    private uint Bits(bool[] set, uint o, int offset)
    {
        uint v = 0;
        for (int b = 0; b < 32; b++)
        {
            int i = (int)(o * 32) + b;
            if (i < _irqs && set[i + offset]) v |= 1u << b;
        }
        return v;
    }

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0xE010: { uint v = _stCsr; _stCsr &= ~CountFlag; return v; }
            case 0xE014: return _stReload;
            case 0xE018: return CurrentValue();
            case 0xE01C: return 0; // SYST_CALIB: no calibration value
            case 0xED00: return _cpuId;
            case 0xED04:
            {
                int vect = BestPending(out _);
                bool irqPending = false;
                for (int i = 16; i < _pending.Length; i++) irqPending |= _pending[i];
                return (_pending[2] ? 1u << 31 : 0) | (_pending[14] ? 1u << 28 : 0) | (_pending[15] ? 1u << 26 : 0)
                    | (irqPending ? 1u << 22 : 0) | (uint)Math.Max(vect, 0) << 12 | (uint)_cpu.Ipsr;
            }
            case 0xED08: return Vtor;
            case 0xED0C: return 0xFA050000;
            case 0xED10: return _scr;
            case 0xED14: return 0x208; // CCR: STKALIGN, UNALIGN_TRP
            case 0xED1C: return (uint)_priority[11] << 24;
            case 0xED20: return (uint)_priority[14] << 16 | (uint)_priority[15] << 24;
            case 0xED24: return _pending[11] ? 1u << 15 : 0;
        }
        if (o is >= 0xE100 and < 0xE180) return Bits(_enabled, (o - 0xE100) / 4, 0);
        if (o is >= 0xE180 and < 0xE200) return Bits(_enabled, (o - 0xE180) / 4, 0);
        if (o is >= 0xE200 and < 0xE300) return Bits(_pending, (o & 0x7F) / 4, 16);
        if (o >= 0xE400 && o < 0xE400 + _irqs)
        {
            uint v = 0;
            for (int b = 0; b < 4; b++)
                if (o - 0xE400 + b < _irqs) v |= (uint)_priority[16 + o - 0xE400 + b] << (8 * b);
            return v;
        }
        return 0;
    }

    /// <summary>The set/clear registers act only on the bits written as 1, so a narrow write must not merge what they read.</summary>
    protected override uint ReadRegForMerge(uint o) => o is (>= 0xE100 and < 0xE300) or 0xED04 or 0xE010 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0xE010:
            {
                uint count = CurrentValue();
                _stCsr = (_stCsr & CountFlag) | (v & 7);
                if ((_stCsr & 1) != 0) Schedule(count); else { _stValue = count; SysTickDue = ulong.MaxValue; }
                return;
            }
            case 0xE014:
                _stReload = v & 0xFFFFFF;
                if ((_stCsr & 1) != 0 && SysTickDue == ulong.MaxValue) Schedule(0);
                return;
            case 0xE018: // any write clears the counter and COUNTFLAG
                _stValue = 0;
                _stCsr &= ~CountFlag;
                if ((_stCsr & 1) != 0) Schedule(0);
                return;
            case 0xED04:
                if ((v & 1u << 31) != 0) Pend(2);
                if ((v & 1u << 28) != 0) Pend(14);
                if ((v & 1u << 27) != 0) Unpend(14);
                if ((v & 1u << 26) != 0) Pend(15);
                if ((v & 1u << 25) != 0) Unpend(15);
                return;
            case 0xED08: Vtor = v & 0xFFFFFF80; return;
            case 0xED0C:
                if (v >> 16 == 0x05FA && (v & 4) != 0) ResetRequested = true;
                return;
            case 0xED10: _scr = v & 0x16; return;
            case 0xED1C: _priority[11] = (byte)(v >> 24 & _priorityMask); _cpu.IrqCheck = true; return;
            case 0xED20:
                _priority[14] = (byte)(v >> 16 & _priorityMask);
                _priority[15] = (byte)(v >> 24 & _priorityMask);
                _cpu.IrqCheck = true;
                return;
        }
        if (o is >= 0xE100 and < 0xE300)
        {
            int first = (int)((o & 0x7F) / 4 * 32);
            for (int b = 0; b < 32 && first + b < _irqs; b++)
            {
                if ((v >> b & 1) == 0) continue;
                int irq = first + b;
                switch (o >> 7)
                {
                    case 0x1C2: _enabled[irq] = true; break;   // ISER
                    case 0x1C3: _enabled[irq] = false; break;  // ICER
                    case 0x1C4: Pend(16 + irq); break;          // ISPR
                    default: // ICPR: a line still asserted keeps its interrupt pending
                        Unpend(16 + irq);
                        if (_line[irq] && !_cpu.IsActive(16 + irq)) Pend(16 + irq);
                        break;
                }
            }
            _cpu.IrqCheck = true;
            return;
        }
        if (o >= 0xE400 && o < 0xE400 + _irqs)
        {
            for (int b = 0; b < 4; b++)
                if (o - 0xE400 + b < _irqs) _priority[16 + o - 0xE400 + b] = (byte)(v >> (8 * b) & _priorityMask);
            _cpu.IrqCheck = true;
        }
    }
}
