/*
 * Simulates one PIO block as a register device. Advance turns elapsed virtual time into whole
 * system clocks, and on each clock gives every enabled state machine 1/Divider of its own clock,
 * calling Step when that reaches one. Step either spends a delay cycle or hands an instruction to
 * Run, which applies side-set, calls Execute and then moves the PC through Next, honouring wrap.
 * Execute works on the machine's registers and FIFOs and on the block-wide IRQ flags and pin
 * outputs, which WritePins forwards to the environment pin by pin. Once the environment has
 * started, register accesses call Advance first, so the CPU always sees machines that have caught
 * up with its time.
 */
using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// One RP2040 PIO block: 32 words of instruction memory and four state machines running the nine
/// PIO instructions (JMP, WAIT, IN, OUT, PUSH, PULL, MOV, IRQ, SET) with side-set, delays, wrap,
/// autopush/autopull, 4-deep FIFOs (8 when joined), fractional clock dividers and the eight IRQ
/// flags, on the block's own pin outputs and directions. The machines are stepped in lock-step,
/// one system clock at a time, up to the time <see cref="Advance"/> is given; a register access
/// first brings them up to the CPU's time. <paramref name="version"/> is the PIO version the debug
/// register reports (0 on the RP2040).
/// </summary>
public sealed class RpPioBlock : RvReg32Device
{
    /// <summary>
    /// Per-machine state: the configuration registers as written, the working registers, the shift
    /// counters, the fractional clock phase and the two FIFOs.
    /// </summary>
    private sealed class Machine
    {
        /// <summary>
        /// Defaults: a divider of exactly 1, wrap top 31 and bottom 0, both shift directions set to
        /// right (bits 18 and 19), and a SET pin count of 5.
        /// </summary>
        public uint ClkDiv = 1 << 16, ExecCtrl = 0x1F << 12, ShiftCtrl = 0xC0000, PinCtrl = 5 << 26;
        public uint Pc, X, Y, Isr, Osr, Instr;
        /// <summary>
        /// OsrCount starts at 32, so the OSR counts as empty: with autopull on, the first OUT pulls
        /// from TX first, and JMP !OSRE is not taken.
        /// </summary>
        public int IsrCount, OsrCount = 32, Delay;
        public double Clock;
        public bool Stalled, IrqWaiting;
        /// <summary>
        /// An instruction waiting to run in place of the next one from memory, set by OUT EXEC, MOV
        /// EXEC or a stalled INSTR write; null when there is none.
        /// </summary>
        public int? Exec;
        public readonly Queue<uint> Tx = new(), Rx = new();
        /// <summary>System clocks per state machine clock: INT + FRAC / 256, an INT of 0 meaning 65536.</summary>
        public double Divider => (ClkDiv >> 16 is 0 ? 65536 : ClkDiv >> 16) + (ClkDiv >> 8 & 0xFF) / 256.0;
        /// <summary>
        /// A threshold field of 0 means 32; a field of 8, for example, makes autopull refill after
        /// 8 bits have been shifted out.
        /// </summary>
        public int PullThreshold => (int)(ShiftCtrl >> 25 & 31) is 0 ? 32 : (int)(ShiftCtrl >> 25 & 31);
        public int PushThreshold => (int)(ShiftCtrl >> 20 & 31) is 0 ? 32 : (int)(ShiftCtrl >> 20 & 31);
        /// <summary>
        /// Joining TX (bit 30) gives TX all eight entries and RX none; joining RX (bit 31) does the
        /// reverse.
        /// </summary>
        public int TxDepth => (ShiftCtrl & 1u << 30) != 0 ? 8 : (ShiftCtrl & 1u << 31) != 0 ? 0 : 4;
        public int RxDepth => (ShiftCtrl & 1u << 31) != 0 ? 8 : (ShiftCtrl & 1u << 30) != 0 ? 0 : 4;
    }

    private readonly IRpPioDmaEnv _env;
    private readonly int _index, _version;
    private readonly ushort[] _mem = new ushort[32];
    private readonly Machine[] _sm = [new(), new(), new(), new()];
    /// <summary>
    /// _irq holds the eight IRQ flags; _pinOut and _pinOe are the block's own output levels and
    /// directions, one bit per GPIO.
    /// </summary>
    private uint _ctrl, _irq, _fdebug, _pinOut, _pinOe, _syncBypass;
    private readonly uint[] _inte = new uint[2], _intf = new uint[2];
    /// <summary>
    /// _last is the virtual time already run up to; _cycles holds the fraction of a system clock
    /// not yet run.
    /// </summary>
    private double _last, _cycles;

    public RpPioBlock(IRpPioDmaEnv env, int index, int version) { _env = env; _index = index; _version = version; Reset(); }

    public void Reset()
    {
        Array.Clear(_mem);
        for (int i = 0; i < 4; i++) _sm[i] = new Machine();
        _ctrl = _irq = _fdebug = _syncBypass = 0;
        // Pins that were high or enabled before the reset are remembered, so they can be reapplied
        // at their cleared values when the block has started.
        uint oldOut = _pinOut, oldOe = _pinOe;
        _pinOut = _pinOe = 0;
        Array.Clear(_inte); Array.Clear(_intf);
        _last = _env.Started ? _env.Now : 0;
        if (_env.Started) PushPins(oldOut | oldOe);
    }

    public bool OeBit(int g) => (_pinOe >> g & 1) != 0;
    public bool OutBit(int g) => (_pinOut >> g & 1) != 0;

    /// <summary>A state machine is enabled and not stalled for good: the chip steps the block in short intervals meanwhile.</summary>
    public bool AnyRunning
    {
        get
        {
            for (int i = 0; i < 4; i++) if ((_ctrl >> i & 1) != 0 && !_sm[i].Stalled) return true;
            return false;
        }
    }

    private uint Intr
    {
        get
        {
            // Bits 0-3 are RX FIFOs not empty, bits 4-7 are TX FIFOs not full, and bits 8-11
            // mirror IRQ flags 0-3.
            uint v = _irq << 8 & 0xF00;
            for (int i = 0; i < 4; i++)
            {
                if (_sm[i].Rx.Count > 0) v |= 1u << i;
                if (_sm[i].Tx.Count < _sm[i].TxDepth) v |= 1u << (4 + i);
            }
            return v;
        }
    }

    public bool Irq0 => (Intr & _inte[0] | _intf[0]) != 0;
    public bool Irq1 => (Intr & _inte[1] | _intf[1]) != 0;

    /// <summary>DREQ 0-3 asks for TX data (FIFO not full), 4-7 offers RX data (FIFO not empty).</summary>
    public bool Dreq(int n) => n < 4 ? _sm[n].Tx.Count < _sm[n].TxDepth : _sm[n - 4].Rx.Count > 0;

    /// <summary>
    /// No exact next event is predicted: while a machine runs and some interrupt is enabled, the
    /// caller is asked to come back after one microsecond.
    /// </summary>
    public double SecondsToNextEvent(double now) => AnyRunning && (_inte[0] | _inte[1]) != 0 ? 1e-6 : double.PositiveInfinity;

    public void Advance(double now)
    {
        if (now <= _last) return;
        // Whole system clocks are run; the fraction left carries over to the next call.
        _cycles = Math.Min(_cycles + (now - _last) * _env.SysHz, 10_000_000);
        _last = now;
        long n = (long)_cycles;
        _cycles -= n;
        // With no machine enabled the elapsed clocks are still consumed, so a machine enabled
        // later starts from the current time instead of replaying the gap.
        if ((_ctrl & 15) == 0) return;
        for (long c = 0; c < n; c++)
        {
            // live becomes true if any enabled machine can still change state by itself on this
            // clock; when none can, the loop stops and the clocks left in this call are dropped,
            // not carried over.
            bool live = false;
            for (int i = 0; i < 4; i++)
            {
                if ((_ctrl >> i & 1) == 0) continue;
                var m = _sm[i];
                m.Clock += 1 / m.Divider;
                // A machine between its own clocks keeps the block live unless it is stalled, so a
                // slow divider is not cut short; a divider of 2.5 adds 0.4 per system clock and
                // steps on about two of every five.
                if (m.Clock < 1) { live |= !m.Stalled; continue; }
                m.Clock -= 1;
                Step(i, m);
                live |= !m.Stalled || m.Delay > 0;
            }
            if (!live) break; // every machine waits on the CPU or DMA, which cannot act until this call returns
        }
    }

    /// <summary>One clock of a state machine: a delay cycle, or its next instruction (or the one handed to it to execute).</summary>
    private void Step(int i, Machine m)
    {
        // A pending delay uses up the clock before any instruction runs, including one waiting in
        // Exec.
        if (m.Delay > 0) { m.Delay--; return; }
        if (m.Exec is int exec) { m.Exec = null; Run(i, m, (uint)exec, true); }
        else Run(i, m, _mem[m.Pc], false);
    }

    /// <summary>Side-set, the instruction, then the PC moves on (unless it jumped, or the instruction came from
    /// EXEC) and the delay starts; a stalled instruction is tried again on the next clock.</summary>
    private void Run(int i, Machine m, uint instr, bool executed)
    {
        m.Instr = instr;
        SideSet(m, instr);
        bool done = Execute(i, m, instr, out bool jumped);
        m.Stalled = !done;
        // A stalled instruction leaves the PC unchanged, so Step fetches it again next clock; one
        // that came from Exec is put back there unless another already waits. The delay is set
        // only on completion, from the delay bits that side-set leaves: with two side-set bits,
        // the mask 31 >> 2 keeps the low three.
        if (!done) { if (executed) m.Exec ??= (int)instr; return; }
        if (!jumped && !executed) Next(m);
        // OUT EXEC and MOV EXEC ignore their own delay; the instruction they hand on may have one.
        m.Delay = m.Exec != null && !executed ? 0 : (int)(instr >> 8 & 31 & (31u >> (int)(m.PinCtrl >> 29)));
    }

    private static void Next(Machine m)
    {
        // At the wrap top the PC goes to the wrap bottom; otherwise it counts on modulo 32. With
        // top 5 and bottom 2, PC 5 goes to 2.
        uint top = m.ExecCtrl >> 12 & 31, bottom = m.ExecCtrl >> 7 & 31;
        m.Pc = m.Pc == top ? bottom : (m.Pc + 1) & 31;
    }

    private void SideSet(Machine m, uint instr)
    {
        // The side-set count in PinCtrl bits 29-31 takes the top bits of the five-bit
        // delay/side-set field; with ExecCtrl bit 30 set, the topmost of those bits only flags
        // whether this instruction side-sets.
        int count = (int)(m.PinCtrl >> 29);
        if (count == 0) return;
        uint field = instr >> 8 & 31;
        bool optional = (m.ExecCtrl & 1u << 30) != 0;
        if (optional && (field & 0x10) == 0) return;
        int bits = optional ? count - 1 : count;
        // With count 2, not optional, and field 0b10110: shifting right by 3 gives 0b10, so the
        // base pin goes low and the next pin high. ExecCtrl bit 29 sends the value to the
        // directions instead.
        uint value = field >> (5 - count) & ((1u << bits) - 1);
        WritePins(m.PinCtrl >> 10 & 31, bits, value, (m.ExecCtrl & 1u << 29) != 0);
    }

    /// <summary>Writes <paramref name="count"/> bits to the pin outputs (or directions) from <paramref name="base"/>, wrapping at 32.</summary>
    private void WritePins(uint @base, int count, uint value, bool directions)
    {
        uint mask = 0, bits = 0;
        for (int b = 0; b < count; b++)
        {
            // Pin numbers wrap past 31, so base 30 with count 3 touches GPIOs 30, 31 and 0.
            int g = (int)((@base + b) & 31);
            mask |= 1u << g;
            if ((value >> b & 1) != 0) bits |= 1u << g;
        }
        // The ref selects which register is updated; only bits that actually change are passed on,
        // so unchanged pins are not reapplied.
        ref uint reg = ref directions ? ref _pinOe : ref _pinOut;
        uint changed = (reg ^ bits) & mask;
        reg = reg & ~mask | bits;
        PushPins(changed);
    }

    private void PushPins(uint changed)
    {
        // Only GPIOs below the environment's pin count are forwarded; higher bits stay in the
        // registers only.
        for (int g = 0; g < _env.PinCount; g++)
            if ((changed >> g & 1) != 0) _env.ApplyPin(g);
    }

    private uint ReadPins(uint @base)
    {
        uint v = 0;
        // Reads 32 pins from the base with wrap-around, with bit 0 being the base pin; pins at or
        // above the pin count read low.
        for (int b = 0; b < 32; b++)
        {
            int g = (int)((@base + b) & 31);
            if (g < _env.PinCount && _env.PadLevel(g)) v |= 1u << b;
        }
        return v;
    }

    /// <summary>
    /// n = 32 is handled separately because C# masks a 32-bit shift count to five bits: 1u &lt;&lt;
    /// 32 would give 1, and the mask would be 0.
    /// </summary>
    private static uint Mask(int n) => n >= 32 ? uint.MaxValue : (1u << n) - 1;

    /// <summary>
    /// With bit 4 set the index is relative: the machine number is added to the low two bits modulo
    /// 4 and bit 2 is kept. Machine 3 with index 0x11 uses flag 0, and machine 1 with 0x16 uses
    /// flag 7. Otherwise the low three bits name the flag.
    /// </summary>
    private int IrqIndex(int sm, uint index) => (index & 0x10) != 0 ? (int)(index & 4 | (index + (uint)sm) & 3) : (int)(index & 7);

    /// <summary>Runs one instruction; false when it stalls and must be tried again next cycle.</summary>
    private bool Execute(int i, Machine m, uint instr, out bool jumped)
    {
        jumped = false;
        uint arg = instr & 0xFF;
        switch (instr >> 13)
        {
            case 0: // JMP
            {
                // Conditions 2 and 4 test the old value, then decrement X or Y whether or not the
                // jump is taken. Condition 6 reads the pad named by ExecCtrl bits 24-28, and
                // condition 7 jumps while the OSR is below the pull threshold.
                bool take = (arg >> 5) switch
                {
                    0 => true,
                    1 => m.X == 0,
                    2 => m.X-- != 0,
                    3 => m.Y == 0,
                    4 => m.Y-- != 0,
                    5 => m.X != m.Y,
                    6 => _env.PadLevel((int)(m.ExecCtrl >> 24 & 31)),
                    _ => m.OsrCount < m.PullThreshold,
                };
                if (take) { m.Pc = arg & 31; jumped = true; }
                return true;
            }
            case 1: // WAIT
            {
                // Bit 7 is the level or flag state awaited. Source 0 names a GPIO directly, 1
                // counts from the IN base in PinCtrl bits 15-19, and 2 or 3 wait on an IRQ flag.
                bool polarity = (arg & 0x80) != 0;
                uint index = arg & 31;
                switch (arg >> 5 & 3)
                {
                    case 0: return _env.PadLevel((int)index) == polarity;
                    case 1: return _env.PadLevel((int)((m.PinCtrl >> 15 & 31) + index & 31)) == polarity;
                    default:
                    {
                        int flag = IrqIndex(i, index);
                        bool set = (_irq >> flag & 1) != 0;
                        if (set != polarity) return false;
                        // The first machine whose WAIT sees the flag set clears it, so machines
                        // stepped after it on the same clock keep stalling.
                        if (polarity) _irq &= ~(1u << flag);
                        return true;
                    }
                }
            }
            case 2: // IN
            {
                // A full ISR that could not be autopushed earlier stalls this IN before any bits
                // are shifted.
                if (PushPending(m)) return false;
                int n = (int)(arg & 31) is 0 ? 32 : (int)(arg & 31);
                uint data = (arg >> 5) switch
                {
                    0 => ReadPins(m.PinCtrl >> 15 & 31),
                    1 => m.X, 2 => m.Y, 6 => m.Isr, 7 => m.Osr,
                    _ => 0,
                } & Mask(n);
                // Shifting right, new bits enter at the top: IN of 8 bits of 0xAB puts 0xAB in
                // bits 24-31 and moves the old ISR down by 8. Shifting left, they enter at bit 0.
                // A count of 32 replaces the ISR outright.
                if ((m.ShiftCtrl & 1u << 18) != 0) m.Isr = n == 32 ? data : m.Isr >> n | data << (32 - n);
                else m.Isr = n == 32 ? data : m.Isr << n | data;
                // The count saturates at 32, and autopush fires as soon as it reaches the push
                // threshold.
                m.IsrCount = Math.Min(32, m.IsrCount + n);
                if ((m.ShiftCtrl & 1u << 16) != 0 && m.IsrCount >= m.PushThreshold) PushIsr(m);
                return true;
            }
            case 3: // OUT
            {
                bool autopull = (m.ShiftCtrl & 1u << 17) != 0;
                // Autopull refills before shifting when the OSR is at the threshold; with an empty
                // TX FIFO the OUT stalls and shifts nothing.
                if (autopull && m.OsrCount >= m.PullThreshold)
                {
                    if (m.Tx.Count == 0) return false;
                    m.Osr = m.Tx.Dequeue(); m.OsrCount = 0;
                }
                int n = (int)(arg & 31) is 0 ? 32 : (int)(arg & 31);
                uint data;
                // Shifting right takes the low n bits; shifting left takes the top n bits, so OUT
                // of 4 bits from 0xA0000000 yields 0xA.
                if ((m.ShiftCtrl & 1u << 19) != 0) { data = m.Osr & Mask(n); m.Osr = n == 32 ? 0 : m.Osr >> n; }
                else { data = n == 32 ? m.Osr : m.Osr >> (32 - n); m.Osr = n == 32 ? 0 : m.Osr << n; }
                m.OsrCount = Math.Min(32, m.OsrCount + n);
                switch (arg >> 5)
                {
                    case 0: WritePins(m.PinCtrl & 31, (int)(m.PinCtrl >> 20 & 63), data, false); break;
                    case 1: m.X = data; break;
                    case 2: m.Y = data; break;
                    case 4: WritePins(m.PinCtrl & 31, (int)(m.PinCtrl >> 20 & 63), data, true); break;
                    case 5: m.Pc = data & 31; jumped = true; break;
                    // Destination 3 matches no case, so its bits are discarded; OUT ISR sets the
                    // ISR count to the number of bits moved.
                    case 6: m.Isr = data; m.IsrCount = n; break;
                    case 7: m.Exec = (int)(data & 0xFFFF); break;
                }
                // A second autopull after the shift refills the OSR early if data is there, but it
                // never stalls.
                if (autopull && m.OsrCount >= m.PullThreshold && m.Tx.Count > 0) { m.Osr = m.Tx.Dequeue(); m.OsrCount = 0; }
                return true;
            }
            case 4:
            {
                bool ifFlag = (arg & 0x40) != 0, block = (arg & 0x20) != 0;
                if ((arg & 0x80) == 0) // PUSH
                {
                    // PUSH IfFull does nothing until the ISR has reached the push threshold.
                    if (ifFlag && m.IsrCount < m.PushThreshold) return true;
                    // A non-blocking PUSH onto a full RX FIFO sets FDEBUG bit i and leaves the ISR
                    // as it was.
                    if (m.Rx.Count >= m.RxDepth) { if (block) return false; _fdebug |= 1u << i; return true; }
                    m.Rx.Enqueue(m.Isr); m.Isr = 0; m.IsrCount = 0;
                    return true;
                }
                // PULL
                if (ifFlag && m.OsrCount < m.PullThreshold) return true;
                // A non-blocking PULL from an empty TX FIFO loads X into the OSR instead.
                if (m.Tx.Count == 0)
                {
                    if (block) return false;
                    m.Osr = m.X; m.OsrCount = 0;
                    return true;
                }
                m.Osr = m.Tx.Dequeue(); m.OsrCount = 0;
                return true;
            }
            case 5: // MOV
            {
                // Source 5 is all ones when the FIFO chosen by ExecCtrl bit 4 (RX if set, TX if
                // not) holds fewer entries than ExecCtrl bits 0-3, and zero otherwise; sources 3
                // and 4 read as zero.
                uint src = (arg & 7) switch
                {
                    0 => ReadPins(m.PinCtrl >> 15 & 31),
                    1 => m.X, 2 => m.Y,
                    5 => ((m.ExecCtrl & 16) != 0 ? m.Rx.Count : m.Tx.Count) < (int)(m.ExecCtrl & 15) ? uint.MaxValue : 0,
                    6 => m.Isr, 7 => m.Osr,
                    _ => 0,
                };
                // Operation 1 inverts every bit and operation 2 reverses the bit order before the
                // value is stored.
                src = (arg >> 3 & 3) switch { 1 => ~src, 2 => Reverse(src), _ => src };
                switch (arg >> 5)
                {
                    case 0: WritePins(m.PinCtrl & 31, (int)(m.PinCtrl >> 20 & 63), src, false); break;
                    case 1: m.X = src; break;
                    case 2: m.Y = src; break;
                    case 4: m.Exec = (int)(src & 0xFFFF); break;
                    case 5: m.Pc = src & 31; jumped = true; break;
                    // MOV to ISR empties its shift count and MOV to OSR marks it full; destination
                    // 3 stores nothing.
                    case 6: m.Isr = src; m.IsrCount = 0; break;
                    case 7: m.Osr = src; m.OsrCount = 0; break;
                }
                return true;
            }
            case 6: // IRQ
            {
                int flag = IrqIndex(i, arg & 31);
                if ((arg & 0x40) != 0) { _irq &= ~(1u << flag); return true; }
                // The flag is set only on the first attempt; IrqWaiting stops a waiting IRQ from
                // setting it again on each clock while it waits for someone else to clear it.
                if (!m.IrqWaiting)
                {
                    _irq |= 1u << flag;
                    if ((arg & 0x20) == 0) return true;
                    m.IrqWaiting = true;
                }
                if ((_irq >> flag & 1) != 0) return false;
                m.IrqWaiting = false;
                return true;
            }
            default: // SET
            {
                uint data = arg & 31;
                // SET writes up to five literal bits to as many pins as PinCtrl bits 26-28 give,
                // starting at the base in bits 5-9.
                int count = (int)(m.PinCtrl >> 26 & 7);
                switch (arg >> 5)
                {
                    case 0: WritePins(m.PinCtrl >> 5 & 31, count, data, false); break;
                    case 1: m.X = data; break;
                    case 2: m.Y = data; break;
                    case 4: WritePins(m.PinCtrl >> 5 & 31, count, data, true); break;
                }
                return true;
            }
        }
    }

    /// <summary>An autopush that found the RX FIFO full holds the next IN until there is room.</summary>
    private static bool PushPending(Machine m)
    {
        // Returns true only to stall, which happens when autopush is on, the ISR is at the
        // threshold and RX is full; at the threshold with room, the held word is pushed now.
        if ((m.ShiftCtrl & 1u << 16) == 0 || m.IsrCount < m.PushThreshold) return false;
        if (m.Rx.Count >= m.RxDepth) return true;
        PushIsr(m);
        return false;
    }

    private static void PushIsr(Machine m)
    {
        // With a full FIFO the word stays in the ISR, and PushPending stalls the next IN until
        // there is room.
        if (m.Rx.Count >= m.RxDepth) return;
        m.Rx.Enqueue(m.Isr); m.Isr = 0; m.IsrCount = 0;
    }

    private static uint Reverse(uint v)
    {
        uint r = 0;
        // Bit 0 ends up in bit 31, so 1 becomes 0x80000000.
        for (int b = 0; b < 32; b++) { r = r << 1 | (v & 1); v >>= 1; }
        return r;
    }

    // ---- Registers -------------------------------------------------------------------------

    protected override uint ReadReg(uint o)
    {
        if (_env.Started) Advance(_env.Now);
        // The four machine register groups lie 0x18 bytes apart from 0x0C8; offset 4 reports bit
        // 31 while the machine is stalled on an instruction held in Exec.
        if (o is >= 0x0C8 and < 0x128)
        {
            var m = _sm[(o - 0x0C8) / 0x18];
            return ((o - 0x0C8) % 0x18) switch
            {
                0 => m.ClkDiv,
                4 => m.ExecCtrl | (m.Stalled && m.Exec != null ? 1u << 31 : 0),
                8 => m.ShiftCtrl,
                12 => m.Pc,
                16 => m.Instr,
                _ => m.PinCtrl,
            };
        }
        switch (o)
        {
            case 0x000: return _ctrl & 15;
            // One bit per machine: bits 0-3 RX full, 8-11 RX empty, 16-19 TX full, 24-27 TX empty.
            case 0x004:
            {
                uint v = 0;
                for (int i = 0; i < 4; i++)
                {
                    var m = _sm[i];
                    if (m.Rx.Count >= m.RxDepth) v |= 1u << i;
                    if (m.Rx.Count == 0) v |= 1u << (8 + i);
                    if (m.Tx.Count >= m.TxDepth) v |= 1u << (16 + i);
                    if (m.Tx.Count == 0) v |= 1u << (24 + i);
                }
                return v;
            }
            case 0x008: return _fdebug;
            case 0x00C:
            {
                uint v = 0;
                // Each machine takes one byte: the TX level in the low four bits and the RX level
                // in the high four.
                for (int i = 0; i < 4; i++) v |= (uint)(_sm[i].Tx.Count | _sm[i].Rx.Count << 4) << (8 * i);
                return v;
            }
            case >= 0x020 and < 0x030:
            {
                var m = _sm[(o - 0x020) / 4];
                // Reading an empty RX FIFO returns 0 and sets FDEBUG bit 8 plus the machine
                // number.
                if (m.Rx.Count == 0) { _fdebug |= 1u << (8 + (int)(o - 0x020) / 4); return 0; }
                return m.Rx.Dequeue();
            }
            case 0x030: return _irq;
            case 0x038: return _syncBypass;
            case 0x03C: return _pinOut;
            case 0x040: return _pinOe;
            case 0x044: return (uint)_version << 28 | 32u << 16 | 4u << 8 | 4u; // DBG_CFGINFO
            case 0x128: return Intr;
            case 0x12C: return _inte[0];
            case 0x130: return _intf[0];
            case 0x134: return Intr & _inte[0] | _intf[0];
            case 0x138: return _inte[1];
            case 0x13C: return _intf[1];
            case 0x140: return Intr & _inte[1] | _intf[1];
            default: return 0;
        }
    }

    /// <summary>
    /// The FIFO registers, where an RX read removes a word, and the IRQ and FDEBUG registers, which
    /// writes clear bit by bit, yield 0 here rather than going through ReadReg.
    /// </summary>
    protected override uint ReadRegForMerge(uint o) => o is >= 0x010 and < 0x030 or 0x030 or 0x008 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        // Writes also bring the machines up to now first, so a change to configuration or a FIFO
        // takes effect from the current CPU time.
        if (_env.Started) Advance(_env.Now);
        // The 32 instruction words sit at 0x048-0x0C4, four bytes apart, and only the low 16 bits
        // of each are stored.
        if (o is >= 0x048 and < 0x0C8) { _mem[(o - 0x048) / 4] = (ushort)v; return; }
        if (o is >= 0x0C8 and < 0x128)
        {
            int i = (int)((o - 0x0C8) / 0x18);
            var m = _sm[i];
            switch ((o - 0x0C8) % 0x18)
            {
                // The low byte of CLKDIV is not kept.
                case 0: m.ClkDiv = v & 0xFFFFFF00; break;
                // Bit 31, which reads back from the stall state, and bits 5-6 are not kept.
                case 4: m.ExecCtrl = v & 0x7FFFFF9F; break;
                case 8:
                    // Toggling either join bit empties both FIFOs of that machine.
                    if (((m.ShiftCtrl ^ v) & 0xC0000000) != 0) { m.Tx.Clear(); m.Rx.Clear(); } // joining flushes the FIFOs
                    m.ShiftCtrl = v & 0xFFFF0000;
                    break;
                case 12: break; // ADDR is read-only
                // The written instruction runs with its side-set and delay outside the clock
                // stepping; if it stalls, it waits in Exec.
                case 16: Run(i, m, v & 0xFFFF, true); break; // INSTR: executed at once
                default: m.PinCtrl = v; break;
            }
            return;
        }
        switch (o)
        {
            // Restart bits 4-7 clear the shift counts, delay, stall and IRQ wait and drop a
            // pending Exec, leaving the PC, X and Y untouched; bits 8-11 reset the clock phase;
            // the enable bits 0-3 also clear the stall.
            case 0x000:
                for (int i = 0; i < 4; i++)
                {
                    var m = _sm[i];
                    if ((v >> (4 + i) & 1) != 0) { m.IsrCount = 0; m.OsrCount = 32; m.Delay = 0; m.Stalled = m.IrqWaiting = false; m.Exec = null; }
                    if ((v >> (8 + i) & 1) != 0) m.Clock = 0;
                    if ((v >> i & 1) != 0) m.Stalled = false;
                }
                _ctrl = v & 15;
                break;
            case 0x008: _fdebug &= ~v; break;
            case >= 0x010 and < 0x020:
            {
                var m = _sm[(o - 0x010) / 4];
                // A write to a full TX FIFO is dropped and sets FDEBUG bit 16 plus the machine
                // number; an accepted word clears the stall, so Advance does not stop on that
                // machine.
                if (m.Tx.Count >= m.TxDepth) { _fdebug |= 1u << (16 + (int)(o - 0x010) / 4); break; }
                m.Tx.Enqueue(v);
                m.Stalled = false;
                break;
            }
            // Writing 0x030 clears the flags whose bits are set, and 0x034 sets them; either can
            // release a WAIT or a waiting IRQ, so every machine is woken.
            case 0x030: _irq &= ~(v & 0xFF); Wake(); break;
            case 0x034: _irq |= v & 0xFF; Wake(); break;
            case 0x038: _syncBypass = v; break;
            case 0x12C: _inte[0] = v & 0xFFF; break;
            case 0x130: _intf[0] = v & 0xFFF; break;
            case 0x138: _inte[1] = v & 0xFFF; break;
            case 0x13C: _intf[1] = v & 0xFFF; break;
        }
    }

    /// <summary>What the CPU changed may let a stalled machine go on: it is tried again.</summary>
    private void Wake()
    {
        // Clearing Stalled does not change what runs, since a stalled instruction is retried
        // anyway; it makes AnyRunning true and keeps the next Advance from stopping early.
        foreach (var m in _sm) m.Stalled = false;
    }

    protected override void Touched() => _env.UpdateLines();
}
