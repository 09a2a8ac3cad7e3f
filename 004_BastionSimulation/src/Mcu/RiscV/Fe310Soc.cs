/*
 * Models a RISC-V system on chip around one core: memories and register blocks on a bus, plus the
 * conversion of executed cycles to simulated seconds. The constructor maps everything, and Attach
 * then binds the core and the board, resolving GPIO pins and giving the core the CLINT counter as
 * its time source. Each block's Touched hook calls UpdateLines, which feeds UART and GPIO
 * interrupt state into the PLIC and sets the hart's software, timer and external lines. Before a
 * run, BeginStep samples the pins and then advances; after a run, Advance polls UART receive and
 * refreshes the lines. A clock change in PRCI rebases time, so cycles already run keep their old
 * rate.
 */
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// SiFive FE310-G002 as on the HiFive1 Rev B: QSPI flash at 0x20000000, 16 KiB DTIM at
/// 0x80000000, 8 KiB ITIM, CLINT (mtime at 32.768 kHz), PLIC, PRCI clock tree (the core starts on
/// the ring oscillator at about 14.4 MHz and firmware may switch to the PLL), GPIO and UART0/1.
/// Other peripheral blocks read back what was written.
/// </summary>
public sealed class Fe310Soc : IRvSoc
{
    public const uint FlashStart = 0x2000_0000, DtimBase = 0x8000_0000, ItimBase = 0x0800_0000;
    /// <summary>
    /// PLIC source numbers; GPIO g feeds source PlicGpio0 + g, so GPIO 31 is source 39.
    /// </summary>
    private const int PlicUart0 = 3, PlicUart1 = 4, PlicGpio0 = 8;
    // The Arduino IO number wired to each GPIO on the HiFive1 header (-1: not on the header).
    private static readonly int[] IoOfGpio =
        [8, 9, 10, 11, 12, 13, -1, -1, 14, 15, 16, 17, 18, 19, -1, -1, 0, 1, 2, 3, 4, 5, 6, 7, -1, -1, -1, -1, -1, -1, -1, -1];

    /// <summary>
    /// Stays null until Attach; Now, UpdateLines and PrciRegs.Retime test for null before using it.
    /// </summary>
    private RvCpu _cpu = null!;
    /// <summary>
    /// The time and cycle count at the last Rebase, which together anchor Now.
    /// </summary>
    private double _baseTime;
    private ulong _baseCycles;

    public string Name => "SiFive FE310-G002";
    public string Isa => "RV32IMAC";
    public uint FlashBase => FlashStart;
    public double CoreHz => Prci.CoreHz;
    /// <summary>
    /// Example: a base of 1.0 s and 14.4e6 cycles since the base at 14.4 MHz give 2.0 s.
    /// </summary>
    public double Now => _cpu == null ? _baseTime : _baseTime + (_cpu.Cycles - _baseCycles) / CoreHz;
    public RvBus Bus { get; } = new();
    internal IRvHost Host { get; private set; } = null!;

    internal ClintRegs Clint { get; }
    internal PlicRegs Plic { get; }
    internal PrciRegs Prci { get; }
    internal GpioRegs Gpio { get; }
    internal UartRegs[] Uarts { get; }

    public Fe310Soc(int flashBytes)
    {
        // Flash is clamped to 1 MiB through 256 MiB, so a request for 4096 bytes still maps 1 MiB;
        // it is mapped read-only and executable.
        Bus.AddMemory("flash", FlashStart, Math.Clamp(flashBytes, 1 << 20, 256 << 20), false, true);
        Bus.AddMemory("dtim", DtimBase, 16 * 1024, true, true);
        Bus.AddMemory("itim", ItimBase, 8 * 1024, true, true);
        Clint = new ClintRegs(this);
        Plic = new PlicRegs(this);
        Prci = new PrciRegs(this);
        Gpio = new GpioRegs(this);
        Uarts = [new UartRegs(this, 0, PlicUart0), new UartRegs(this, 1, PlicUart1)];
        Bus.AddDevice("clint", 0x0200_0000, 0x10000, Clint);
        Bus.AddDevice("plic", 0x0C00_0000, 0x400_0000, Plic);
        Bus.AddDevice("prci", 0x1000_8000, 0x1000, Prci);
        Bus.AddDevice("gpio", 0x1001_2000, 0x1000, Gpio);
        Bus.AddDevice("uart0", 0x1001_3000, 0x1000, Uarts[0]);
        // These windows lie inside the catch-all added below and must come first, because the bus
        // uses the first region that holds an access.
        Bus.AddDevice("uart1", 0x1002_3000, 0x1000, Uarts[1]);
        // AON, PWM, SPI, I2C and OTP control: set up by start-up code, not modelled.
        Bus.AddDevice("peripherals", 0x1000_0000, 0x10_0000, new RvSparseRegs());
        // Before Attach, Now is the base time, so the CLINT offset starts from it; PLIC and GPIO
        // begin zeroed from their field initialisers.
        Prci.Reset(); Clint.Reset();
        foreach (var u in Uarts) u.Reset();
    }

    public void Attach(RvCpu cpu, IRvHost host)
    {
        _cpu = cpu;
        Host = host;
        cpu.TimeSource = () => Clint.Mtime;
        // BindPins resolves names through Host, so it has to follow the assignment above.
        Gpio.BindPins();
    }

    /// <summary>
    /// From here on, Now counts cycles past this point at the current CoreHz.
    /// </summary>
    public void Rebase(double time) { _baseTime = time; _baseCycles = _cpu.Cycles; }

    public void Reset(double now)
    {
        // Rebasing first lets Clint.Reset take its offset from the new time, so mtime reads 0
        // right after the reset.
        Rebase(now);
        Prci.Reset(); Clint.Reset(); Plic.Reset(); Gpio.Reset();
        foreach (var u in Uarts) u.Reset();
        // Pushes the cleared interrupt state to the hart at once.
        UpdateLines();
    }

    public void BeginStep(double now)
    {
        // Sampling comes first so that newly latched GPIO pendings reach the PLIC in the same
        // UpdateLines.
        Gpio.SampleInputs();
        Advance(now);
    }

    public void Advance(double now)
    {
        foreach (var u in Uarts) u.Poll();
        UpdateLines();
    }

    /// <summary>
    /// Only the CLINT compare is reported; UART and GPIO activity does not count as a scheduled
    /// event.
    /// </summary>
    public double SecondsToNextEvent(double now) => Clint.SecondsToCompare(now);

    /// <summary>Pushes every block's interrupt state through the PLIC to the hart's lines.</summary>
    internal void UpdateLines()
    {
        if (_cpu == null) return;
        Plic.SetSource(PlicUart0, Uarts[0].Irq);
        Plic.SetSource(PlicUart1, Uarts[1].Irq);
        uint gpio = Gpio.Pending;
        // GPIO pending bits 0 to 31 become PLIC sources 8 to 39.
        for (int g = 0; g < 32; g++) Plic.SetSource(PlicGpio0 + g, (gpio >> g & 1) != 0);
        uint lines = 0;
        if (Clint.Msip) lines |= RvCpu.IrqSoftware;
        // The timer line is a level that stays high while mtime is at or past mtimecmp; the reset
        // compare of ulong.MaxValue keeps it low.
        if (Clint.Mtime >= Clint.Mtimecmp) lines |= RvCpu.IrqTimer;
        if (Plic.Asserted) lines |= RvCpu.IrqExternal;
        _cpu.HartIrqLines = lines;
    }

    internal abstract class Block(Fe310Soc soc) : RvReg32Device
    {
        protected readonly Fe310Soc Soc = soc;
        protected override void Touched() => Soc.UpdateLines();
    }

    /// <summary>Core-local interruptor: software interrupt, mtime at 32.768 kHz and its compare.</summary>
    internal sealed class ClintRegs(Fe310Soc soc) : Block(soc)
    {
        public const double TickHz = 32768;
        /// <summary>
        /// A tick offset added to the time-derived count; firmware writes to mtime and Reset both
        /// move it.
        /// </summary>
        private long _adjust;
        public bool Msip;
        public ulong Mtimecmp = ulong.MaxValue;

        /// <summary>
        /// Example: with Now at 2.5 s and no offset, mtime is 81920; a negative Now is treated as
        /// 0.
        /// </summary>
        public ulong Mtime => (ulong)((long)Math.Floor(Math.Max(0, Soc.Now) * TickHz) + _adjust);

        /// <summary>
        /// Cancels the ticks counted so far, so mtime restarts at 0.
        /// </summary>
        public void Reset() { Msip = false; Mtimecmp = ulong.MaxValue; _adjust = -(long)Math.Floor(Math.Max(0, Soc.Now) * TickHz); }

        public double SecondsToCompare(double now)
        {
            ulong time = Mtime;
            // Infinity is returned when the line is already high or the compare still holds its
            // disabled reset value.
            if (Mtimecmp <= time || Mtimecmp == ulong.MaxValue) return double.PositiveInfinity;
            // mtime reaches the compare once Now is at least (cmp - adjust) / TickHz; with cmp
            // 32768, no offset and now at 0.25 s, this gives 0.75 s.
            return Math.Max(0, (Mtimecmp - (double)_adjust) / TickHz - now);
        }

        protected override uint ReadReg(uint o) => o switch
        {
            0x0000 => Msip ? 1u : 0u,
            0x4000 => (uint)Mtimecmp,
            0x4004 => (uint)(Mtimecmp >> 32),
            0xBFF8 => (uint)Mtime,
            0xBFFC => (uint)(Mtime >> 32),
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case 0x0000: Msip = (v & 1) != 0; break;
                // The 64-bit compare is written one 32-bit half at a time, and each write keeps
                // the other half.
                case 0x4000: Mtimecmp = (Mtimecmp & 0xFFFFFFFF00000000ul) | v; break;
                case 0x4004: Mtimecmp = (Mtimecmp & 0xFFFFFFFFul) | (ulong)v << 32; break;
                // The offset moves by the gap between the current and the wanted count, so mtime
                // reads back the written half; with mtime 0x1_0000_0005 and a write of 0, the
                // offset drops by 5.
                case 0xBFF8: _adjust += (long)(((Mtime & 0xFFFFFFFF00000000ul) | v) - Mtime); break;
                case 0xBFFC: _adjust += (long)(((Mtime & 0xFFFFFFFFul) | (ulong)v << 32) - Mtime); break;
            }
        }
    }

    /// <summary>Platform-level interrupt controller for hart 0 in M-mode: 52 level sources with
    /// priorities 0-7, a threshold, and claim/complete.</summary>
    internal sealed class PlicRegs(Fe310Soc soc) : Block(soc)
    {
        /// <summary>
        /// Source 0 means none, so the real sources are 1 to 52.
        /// </summary>
        private const int Sources = 53;
        private readonly uint[] _priority = new uint[Sources];
        /// <summary>
        /// Bit masks indexed by source number: the current level, the enable and the
        /// claimed-but-not-completed flag.
        /// </summary>
        private ulong _level, _enable, _claimed;
        private uint _threshold;

        public void Reset() { Array.Clear(_priority); _level = _enable = _claimed = 0; _threshold = 0; }

        public void SetSource(int source, bool high)
        {
            if (high) _level |= 1ul << source; else _level &= ~(1ul << source);
        }

        /// <summary>
        /// Bit 0 is masked off, and a claimed source stays hidden until firmware completes it.
        /// </summary>
        private ulong Pending => _level & ~_claimed & ~1ul;

        /// <summary>The enabled pending source of highest priority above the threshold; 0 for none.</summary>
        private int Best()
        {
            int best = 0;
            ulong candidates = Pending & _enable;
            for (int s = 1; s < Sources; s++)
                if ((candidates >> s & 1) != 0 && _priority[s] > _threshold && _priority[s] > _priority[best]) best = s;
            return best;
        }

        public bool Asserted => Best() != 0;

        protected override uint ReadReg(uint o)
        {
            // Priority registers sit at 4 bytes per source, starting from offset 0.
            if (o < 4 * Sources) return _priority[o / 4];
            if (o == 0x1000) return (uint)Pending;
            if (o == 0x1004) return (uint)(Pending >> 32);
            if (o == 0x2000) return (uint)_enable;
            if (o == 0x2004) return (uint)(_enable >> 32);
            if (o == 0x200000) return _threshold;
            if (o == 0x200004)
            {
                int s = Best();
                // A claim read marks the winner claimed, so the same interrupt is not returned
                // again before completion.
                if (s != 0) _claimed |= 1ul << s;
                return (uint)s;
            }
            return 0;
        }

        /// <summary>
        /// The claim register has a side effect on read, so this path gives 0 for it instead of
        /// calling ReadReg.
        /// </summary>
        protected override uint ReadRegForMerge(uint o) => o == 0x200004 ? 0 : ReadReg(o);

        protected override void WriteReg(uint o, uint v)
        {
            // Priority 0 for source 0 cannot be changed; the others keep 3 bits.
            if (o < 4 * Sources) { if (o != 0) _priority[o / 4] = v & 7; }
            else if (o == 0x2000) _enable = (_enable & 0xFFFFFFFF00000000ul) | v;
            else if (o == 0x2004) _enable = (_enable & 0xFFFFFFFFul) | (ulong)(v & 0x1FFFFF) << 32;
            else if (o == 0x200000) _threshold = v & 7;
            else if (o == 0x200004 && v < Sources) _claimed &= ~(1ul << (int)v);
        }
    }

    /// <summary>Power, reset, clock and interrupt block: ring oscillator, crystal and PLL.</summary>
    internal sealed class PrciRegs(Fe310Soc soc) : Block(soc)
    {
        /// <summary>
        /// At reset, dividing the ring oscillator by 5 gives the starting 14.4 MHz.
        /// </summary>
        private const double RingHz = 72e6, CrystalHz = 16e6;
        private uint _hfrosc, _hfxosc, _pll, _outdiv;
        public double CoreHz { get; private set; } = RingHz / 5;

        public void Reset()
        {
            _hfrosc = 0x4010_0004; // enabled, trim 16, divide by 5
            _hfxosc = 0x4000_0000;
            _pll = 0x0006_0DF1;    // bypassed, crystal reference, not selected
            _outdiv = 0x100;       // divide by 1
            Retime();
        }

        private void Retime()
        {
            // The low 6 bits of the ring register divide 72 MHz by one more than their value.
            double ring = RingHz / ((_hfrosc & 0x3F) + 1);
            double hz = ring;
            // PLL select bit; when it is clear, the core runs on the ring oscillator alone.
            if ((_pll >> 16 & 1) != 0)
            {
                double reference = (_pll >> 17 & 1) != 0 ? CrystalHz : ring;
                double r = (_pll & 7) + 1, f = 2 * ((_pll >> 4 & 0x3F) + 1), q = 1 << (int)(_pll >> 10 & 3);
                // Bypass bit 18 passes the reference through unchanged. Example with the crystal
                // and fields 1, 31 and 1: 16 MHz / 2 * 64 / 2 = 256 MHz.
                hz = (_pll >> 18 & 1) != 0 ? reference : reference / r * f / q;
                // When bit 8 is set the output divider passes the clock straight through;
                // otherwise it divides by 2 * (field + 1).
                if ((_outdiv >> 8 & 1) == 0) hz /= 2 * ((_outdiv & 0x3F) + 1);
            }
            // Time so far was counted at the old clock; the new one applies from here on.
            if (hz != CoreHz && Soc._cpu != null) { double t = Soc.Now; CoreHz = hz; Soc.Rebase(t); }
            else CoreHz = hz;
        }

        protected override uint ReadReg(uint o) => o switch
        {
            0x0 => _hfrosc | 0x8000_0000,  // ready
            0x4 => _hfxosc | 0x8000_0000,  // ready
            0x8 => _pll | 0x8000_0000,     // locked
            0xC => _outdiv,
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                // Bit 31 is dropped on a write because ReadReg always reports it as ready or
                // locked.
                case 0x0: _hfrosc = v & 0x7FFF_FFFF; break;
                case 0x4: _hfxosc = v & 0x7FFF_FFFF; break;
                case 0x8: _pll = v & 0x7FFF_FFFF; break;
                // Keeps the divide-by-one bit and the 6-bit divider.
                case 0xC: _outdiv = v & 0x13F; break;
                // Other offsets leave the clock unchanged and skip the retime.
                default: return;
            }
            Retime();
        }
    }

    /// <summary>GPIO: direction, output value and inversion, pulls, I/O function select and
    /// rise/fall/high/low interrupts. Outputs go to the board's pins as they change.</summary>
    internal sealed class GpioRegs(Fe310Soc soc) : Block(soc)
    {
        /// <summary>
        /// Seventeen word registers at offsets 0 to 0x40, indexed by the constants below.
        /// </summary>
        private readonly uint[] _r = new uint[0x44 / 4];
        private readonly int[] _pin = new int[32];
        /// <summary>
        /// _inputs holds the last sampled levels; _driven and _enabled hold what was last pushed to
        /// the board, for change detection.
        /// </summary>
        private uint _inputs, _driven, _enabled;
        private const int InVal = 0, InputEn = 1, OutputEn = 2, OutputVal = 3, Pue = 4, RiseIe = 6, RiseIp = 7,
            FallIe = 8, FallIp = 9, HighIe = 10, HighIp = 11, LowIe = 12, LowIp = 13, IofEn = 14, OutXor = 16;

        public void Reset() { Array.Clear(_r); _inputs = 0; _driven = 0; _enabled = 0; }

        public void BindPins()
        {
            for (int g = 0; g < 32; g++)
            {
                _pin[g] = -1;
                if (IoOfGpio[g] < 0) continue;
                long id = Soc.Host.ResolvePinName($"IO{IoOfGpio[g]}");
                // Only ids of 100000 and above are pin handles; any other result leaves the GPIO
                // unconnected.
                if (id >= 100000) _pin[g] = (int)(id - 100000);
            }
        }

        public uint Pending =>
            (_r[RiseIp] & _r[RiseIe]) | (_r[FallIp] & _r[FallIe]) | (_r[HighIp] & _r[HighIe]) | (_r[LowIp] & _r[LowIe]);

        /// <summary>
        /// Output value XOR inversion, limited to pins that are output-enabled and not handed to an
        /// I/O function.
        /// </summary>
        private uint Driven => (_r[OutputVal] ^ _r[OutXor]) & _r[OutputEn] & ~_r[IofEn];

        /// <summary>Reads the board's levels into input_val and latches edges and levels.</summary>
        public void SampleInputs()
        {
            uint levels = 0;
            for (int g = 0; g < 32; g++)
                if (_pin[g] >= 0 && (_r[InputEn] >> g & 1) != 0 && Soc.Host.DigitalRead(_pin[g])) levels |= 1u << g;
            // An enabled output reads back the level it drives.
            levels = (levels & ~_r[OutputEn]) | (Driven & _r[OutputEn] & _r[InputEn]);
            uint before = _inputs;
            _inputs = levels;
            // Edges are found against the previous sample, and the pending bits stay set until
            // firmware writes 1 to clear them.
            _r[RiseIp] |= levels & ~before;
            _r[FallIp] |= before & ~levels;
            _r[HighIp] |= levels;
            // Low-pending is limited to input-enabled pins, because every other bit of levels is
            // 0.
            _r[LowIp] |= ~levels & _r[InputEn];
        }

        /// <summary>
        /// Offset 0 returns the sampled levels instead of the stored word.
        /// </summary>
        protected override uint ReadReg(uint o) => o == 0 ? _inputs : o / 4 < _r.Length ? _r[o / 4] : 0;

        protected override void WriteReg(uint o, uint v)
        {
            int i = (int)(o / 4);
            // input_val cannot be written, and offsets past the register file are ignored.
            if (i == InVal || i >= _r.Length) return;
            // Interrupt-pending bits clear where a 1 is written.
            if (i is RiseIp or FallIp or HighIp or LowIp) _r[i] &= ~v; else _r[i] = v;
            // Runs after every write, clears of pending bits included; only pins that changed
            // reach the board.
            PushOutputs();
        }

        /// <summary>Hands every pin whose drive or direction changed to the board.</summary>
        private void PushOutputs()
        {
            uint enabled = _r[OutputEn] & ~_r[IofEn], driven = Driven;
            // A pin counts as changed if its direction or its driven level differs from the last
            // push.
            uint changed = (enabled ^ _enabled) | (driven ^ _driven);
            _enabled = enabled; _driven = driven;
            for (int g = 0; g < 32; g++)
            {
                if ((changed >> g & 1) == 0 || _pin[g] < 0) continue;
                // A pin that is disabled or handed to an I/O function goes back to input, with a
                // pull-up where its pue bit is set.
                if ((enabled >> g & 1) != 0)
                {
                    Soc.Host.PinMode(_pin[g], SketchPinMode.Output);
                    Soc.Host.DigitalWrite(_pin[g], (driven >> g & 1) != 0);
                }
                else Soc.Host.PinMode(_pin[g], (_r[Pue] >> g & 1) != 0 ? SketchPinMode.InputPullUp : SketchPinMode.Input);
            }
        }
    }

    /// <summary>SiFive UART: transmit goes to the board at once (the FIFO never fills); receive
    /// takes the board's bytes into an 8-byte FIFO; watermark interrupts.</summary>
    internal sealed class UartRegs(Fe310Soc soc, int index, int plicSource) : Block(soc)
    {
        /// <summary>
        /// Holds at most 8 bytes, because Poll stops at 8.
        /// </summary>
        private readonly Queue<byte> _rx = new();
        private uint _txctrl, _rxctrl, _ie, _div;
        public int PlicSource => plicSource;

        public void Reset() { _rx.Clear(); _txctrl = _rxctrl = _ie = 0; _div = 138; }

        /// <summary>
        /// The transmit FIFO is always empty, so any nonzero txcnt counts as above the level; for
        /// example, txcnt 1 means 0 &lt; 1.
        /// </summary>
        private bool TxWatermark => (_txctrl >> 16 & 7) > 0;
        /// <summary>
        /// Pending once the FIFO holds more bytes than rxcnt; with rxcnt 0, a single byte is
        /// enough.
        /// </summary>
        private bool RxWatermark => _rx.Count > (_rxctrl >> 16 & 7);
        public bool Irq => ((_ie & 1) != 0 && TxWatermark) || ((_ie & 2) != 0 && RxWatermark);

        public void Poll()
        {
            // While receive is disabled, bytes stay with the host.
            if ((_rxctrl & 1) == 0) return;
            while (_rx.Count < 8 && Soc.Host.UartAvailable(index) > 0) _rx.Enqueue((byte)Soc.Host.UartRead(index));
        }

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => 0,                                                      // never full
            0x04 => _rx.Count > 0 ? _rx.Dequeue() : 0x8000_0000u,           // empty flag
            0x08 => _txctrl,
            0x0C => _rxctrl,
            0x10 => _ie,
            0x14 => (TxWatermark ? 1u : 0) | (RxWatermark ? 2u : 0),
            0x18 => _div,
            _ => 0,
        };

        /// <summary>
        /// This path avoids popping a receive byte, which a normal read would do.
        /// </summary>
        protected override uint ReadRegForMerge(uint o) => o == 0x04 ? 0 : ReadReg(o);

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case 0x00:
                    // Only the low 8 bits of the written word are sent.
                    byte b = (byte)v;
                    // UART0 is the board's USB serial port, so its bytes also reach the serial monitor.
                    if (index == 0) Soc.Host.SerialPrint(((char)b).ToString());
                    Soc.Host.UartWrite(index, b);
                    break;
                // Keeps the two low control bits and txcnt in bits 16 to 18.
                case 0x08: _txctrl = v & 0x7_0003; break;
                // Polls at once, so enabling receive fills the FIFO without waiting for the next
                // Advance.
                case 0x0C: _rxctrl = v & 0x7_0001; Poll(); break;
                case 0x10: _ie = v & 3; break;
                case 0x18: _div = v & 0xFFFF; break;
            }
        }
    }
}
