/*
 * Models an ESP32-C3 for an RvCpu. The constructor lays out flash and SRAM, each reachable at two
 * bus addresses, and registers GPIO, two UARTs, the system timer and the interrupt matrix as bus
 * devices. Attach ties the CPU's time source to system timer unit 0 and its interrupt choice to
 * the matrix. Each step runs BeginStep, which samples the pins, and then Advance, which polls the
 * UARTs, fires due comparators and recomputes the lines. Every register touch through a Block also
 * calls UpdateLines, which feeds each peripheral's interrupt state into the matrix and passes the
 * resulting line mask to the CPU.
 */
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// Espressif ESP32-C3 after its second-stage bootloader: flash mapped at 0x42000000 (code) and
/// 0x3C000000 (data), 400 KiB SRAM on the data bus at 0x3FC80000 and the instruction bus at
/// 0x40380000, the core at 160 MHz, GPIO, UART0/1, SYSTIMER and the interrupt matrix that routes
/// peripheral sources to the core's 31 interrupt lines. ROM functions are not provided.
/// </summary>
public sealed class Esp32C3Soc : IRvSoc
{
    public const uint IromBase = 0x4200_0000, DromBase = 0x3C00_0000, DramBase = 0x3FC8_0000, IramBase = 0x4038_0000;
    private const int SourceGpio = 16, SourceUart0 = 21, SourceUart1 = 22, SourceSystimer0 = 37;

    private RvCpu _cpu = null!;
    private double _baseTime;
    private ulong _baseCycles;

    public string Name => "Espressif ESP32-C3";
    public string Isa => "RV32IMC";
    public uint FlashBase => IromBase;
    public double CoreHz => 160e6;
    /// <summary>
    /// Time comes from CPU cycles counted from the last Rebase. Before Attach there is no CPU, so
    /// the base time is returned. Example: base 2.0 s with 160,000,000 cycles since the rebase
    /// gives 3.0 s.
    /// </summary>
    public double Now => _cpu == null ? _baseTime : _baseTime + (_cpu.Cycles - _baseCycles) / CoreHz;
    public RvBus Bus { get; } = new();
    internal IRvHost Host { get; private set; } = null!;

    internal GpioRegs Gpio { get; }
    internal UartRegs[] Uarts { get; }
    internal SystimerRegs Systimer { get; }
    internal InterruptMatrix Matrix { get; }

    public Esp32C3Soc(int flashBytes)
    {
        // The requested size is clamped to the range 1 MiB to 8 MiB, so a 512 KiB request still
        // maps 1 MiB. The drom alias views the same storage at a second base address.
        var flash = Bus.AddMemory("irom", IromBase, Math.Clamp(flashBytes, 1 << 20, 8 << 20), false, true);
        Bus.AddAlias("drom", DromBase, flash, false, false);
        var sram = Bus.AddMemory("dram", DramBase, 400 * 1024, true, false);
        Bus.AddAlias("iram", IramBase, sram, true, true);
        Gpio = new GpioRegs(this);
        Uarts = [new UartRegs(this, 0), new UartRegs(this, 1)];
        Systimer = new SystimerRegs(this);
        Matrix = new InterruptMatrix(this);
        Bus.AddDevice("uart0", 0x6000_0000, 0x1000, Uarts[0]);
        Bus.AddDevice("gpio", 0x6000_4000, 0x1000, Gpio);
        Bus.AddDevice("uart1", 0x6001_0000, 0x1000, Uarts[1]);
        Bus.AddDevice("systimer", 0x6002_3000, 0x1000, Systimer);
        Bus.AddDevice("intmatrix", 0x600C_2000, 0x1000, Matrix);
        // Clocks, IO_MUX, timers' watchdogs and the rest: set up by start-up code, not modelled.
        Bus.AddDevice("peripherals", 0x6000_0000, 0xD_0000, new RvSparseRegs());
        // The UARTs are reset here so their registers hold reset values before the first Reset.
        // Refresh only looks at the local receive queue, so no Host is needed yet.
        foreach (var u in Uarts) u.Reset();
    }

    public void Attach(RvCpu cpu, IRvHost host)
    {
        _cpu = cpu;
        Host = host;
        // CPU time reads follow the 16 MHz counter of unit 0, including any value software loads
        // into that unit.
        cpu.TimeSource = () => Systimer.Count(0);
        cpu.EnableAtomics = false; // RV32IMC: atomics trap as illegal instructions
        // The matrix, not mie, decides which line the core takes next.
        cpu.InterruptSelector = Matrix.Select;
        Gpio.BindPins();
    }

    /// <summary>
    /// Reads the CPU's cycle count, so it needs Attach first. From then on Now continues from the
    /// given time.
    /// </summary>
    public void Rebase(double time) { _baseTime = time; _baseCycles = _cpu.Cycles; }

    public void Reset(double now)
    {
        Rebase(now);
        Gpio.Reset(); Systimer.Reset(); Matrix.Reset();
        foreach (var u in Uarts) u.Reset();
        // Recomputes the lines so that none stay raised from before the reset.
        UpdateLines();
    }

    public void BeginStep(double now)
    {
        // Inputs are sampled first so that edges latched here reach the lines Advance computes in
        // the same step.
        Gpio.SampleInputs();
        Advance(now);
    }

    public void Advance(double now)
    {
        foreach (var u in Uarts) u.Poll();
        Systimer.Advance();
        UpdateLines();
    }

    /// <summary>
    /// Only armed system timer alarms count, and now is not used. The result is infinity when no
    /// comparator is armed, and UART input does not shorten the wait.
    /// </summary>
    public double SecondsToNextEvent(double now) => Systimer.SecondsToNextAlarm();

    internal void UpdateLines()
    {
        // The blocks can be touched before Attach, and there is no CPU to update yet.
        if (_cpu == null) return;
        Matrix.SetSource(SourceGpio, Gpio.Irq);
        Matrix.SetSource(SourceUart0, Uarts[0].Irq);
        Matrix.SetSource(SourceUart1, Uarts[1].Irq);
        // Comparators 0 to 2 drive consecutive sources 37, 38 and 39 from bits 0 to 2 of IntSt.
        for (int t = 0; t < 3; t++) Matrix.SetSource(SourceSystimer0 + t, (Systimer.IntSt >> t & 1) != 0);
        // The CPU gets the routed lines without the enable mask; Select applies the enable,
        // priority and threshold.
        _cpu.HartIrqLines = Matrix.Lines;
    }

    internal abstract class Block(Esp32C3Soc soc) : RvReg32Device
    {
        protected readonly Esp32C3Soc Soc = soc;
        /// <summary>
        /// Recomputes the core's lines whenever the base device reports a touch, so flag and enable
        /// writes take effect at once.
        /// </summary>
        protected override void Touched() => Soc.UpdateLines();
    }

    /// <summary>GPIO matrix outputs and inputs for GPIO0-21, with per-pin edge and level interrupts.</summary>
    internal sealed class GpioRegs(Esp32C3Soc soc) : Block(soc)
    {
        public const int Count = 22;
        private const uint Mask = (1u << Count) - 1;
        private readonly int[] _pin = new int[Count];
        private readonly uint[] _pinCfg = new uint[Count];
        private uint _out, _enable, _in, _status, _pushedOut, _pushedEnable;

        public void Reset() { _out = _enable = _in = _status = _pushedOut = _pushedEnable = 0; Array.Clear(_pinCfg); }

        public void BindPins()
        {
            for (int g = 0; g < Count; g++)
            {
                // Ids of 100000 and above become board pin id minus 100000, so 100005 gives pin 5.
                // Any other id gives -1, and that GPIO is then skipped for both input and output.
                long id = Soc.Host.ResolvePinName($"GPIO{g}");
                _pin[g] = id >= 100000 ? (int)(id - 100000) : -1;
            }
        }

        /// <summary>A pin interrupts when its type is set and its CPU enable bits are on.</summary>
        public bool Irq
        {
            get
            {
                for (int g = 0; g < Count; g++)
                    if ((_status >> g & 1) != 0 && (_pinCfg[g] >> 13 & 0x1F) != 0) return true;
                return false;
            }
        }

        public void SampleInputs()
        {
            uint levels = 0;
            for (int g = 0; g < Count; g++)
                if (_pin[g] >= 0 && Soc.Host.DigitalRead(_pin[g])) levels |= 1u << g;
            // Output-enabled pins read back their own driven level, not the board. Example: enable
            // and out both set on bit 3 make level bit 3 a one.
            levels = (levels & ~_enable) | (_out & _enable);
            uint rose = levels & ~_in, fell = _in & ~levels;
            _in = levels;
            for (int g = 0; g < Count; g++)
            {
                // Bits 7 to 9 of the config pick the trigger: 1 rising, 2 falling, 3 either edge,
                // 4 low, 5 high. Level types re-latch status on every sample while the level
                // holds. Status stays set until software clears it.
                bool hit = (_pinCfg[g] >> 7 & 7) switch
                {
                    1 => (rose >> g & 1) != 0,
                    2 => (fell >> g & 1) != 0,
                    3 => ((rose | fell) >> g & 1) != 0,
                    4 => (levels >> g & 1) == 0,
                    5 => (levels >> g & 1) != 0,
                    _ => false,
                };
                if (hit) _status |= 1u << g;
            }
        }

        protected override uint ReadReg(uint o) => o switch
        {
            0x04 => _out,
            0x20 => _enable,
            0x3C => _in,
            0x44 => _status,
            >= 0x74 and < 0x74 + 4 * Count => _pinCfg[(o - 0x74) / 4],
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                // Each of out, enable and status has a plain write, a write-one-to-set and a
                // write-one-to-clear register.
                case 0x04: _out = v & Mask; break;
                case 0x08: _out |= v & Mask; break;
                case 0x0C: _out &= ~v; break;
                case 0x20: _enable = v & Mask; break;
                case 0x24: _enable |= v & Mask; break;
                case 0x28: _enable &= ~v; break;
                case 0x44: _status = v & Mask; break;
                case 0x48: _status |= v & Mask; break;
                case 0x4C: _status &= ~v; break;
                case >= 0x74 and < 0x74 + 4 * Count: _pinCfg[(o - 0x74) / 4] = v; break;
            }
            // Runs on every write, but only changed pins are pushed to the board.
            PushOutputs();
        }

        private void PushOutputs()
        {
            // A pin counts as changed when its enable flipped, or when its out bit changed while
            // enabled. Out changes on a disabled pin wait and are pushed, with the current level,
            // when the pin is enabled.
            uint changed = (_enable ^ _pushedEnable) | ((_out ^ _pushedOut) & _enable);
            _pushedEnable = _enable; _pushedOut = _out;
            for (int g = 0; g < Count; g++)
            {
                if ((changed >> g & 1) == 0 || _pin[g] < 0) continue;
                if ((_enable >> g & 1) != 0)
                {
                    Soc.Host.PinMode(_pin[g], SketchPinMode.Output);
                    Soc.Host.DigitalWrite(_pin[g], (_out >> g & 1) != 0);
                }
                else Soc.Host.PinMode(_pin[g], SketchPinMode.Input);
            }
        }
    }

    /// <summary>UART: a write to FIFO sends the byte to the board at once; received bytes fill a
    /// 128-byte FIFO; RXFIFO_FULL and TXFIFO_EMPTY interrupts against their thresholds.</summary>
    internal sealed class UartRegs(Esp32C3Soc soc, int index) : Block(soc)
    {
        private readonly Queue<byte> _rx = new();
        private uint _raw, _ena, _conf1, _clkdiv;

        /// <summary>
        /// The low 9 bits of conf1 are the receive threshold, 96 after reset.
        /// </summary>
        public void Reset() { _rx.Clear(); _raw = _ena = 0; _conf1 = 0x60 | 0x60 << 9; _clkdiv = 694; Refresh(); }

        public bool Irq => (_raw & _ena) != 0;

        private void Refresh()
        {
            // With the threshold at 0, count ≥ 0 always holds, so the flag rises on every refresh.
            if (_rx.Count >= (_conf1 & 0x1FF)) _raw |= 1;   // RXFIFO_FULL
            // Clearing this flag through 0x10 re-raises it in the same write, so an enabled TX
            // interrupt stays asserted until _ena drops it.
            _raw |= 2;                                      // TXFIFO_EMPTY: bytes leave at once
        }

        public void Poll()
        {
            while (_rx.Count < 128 && Soc.Host.UartAvailable(index) > 0) _rx.Enqueue((byte)Soc.Host.UartRead(index));
            Refresh();
        }

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _rx.Count > 0 ? _rx.Dequeue() : 0u,
            0x04 => _raw,
            0x08 => _raw & _ena,
            0x0C => _ena,
            0x14 => _clkdiv,
            0x1C => (uint)_rx.Count,                        // txfifo_cnt stays 0
            0x24 => _conf1,
            _ => 0,
        };

        /// <summary>
        /// Merge reads return 0 at the FIFO address instead of dequeuing, so only real loads
        /// consume received bytes.
        /// </summary>
        protected override uint ReadRegForMerge(uint o) => o == 0x00 ? 0 : ReadReg(o);

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case 0x00:
                    byte b = (byte)v;
                    // UART0 is the devkit's USB serial port, so its bytes also reach the serial monitor.
                    if (index == 0) Soc.Host.SerialPrint(((char)b).ToString());
                    Soc.Host.UartWrite(index, b);
                    break;
                case 0x0C: _ena = v; break;
                case 0x10: _raw &= ~v; Refresh(); break;
                case 0x14: _clkdiv = v; break;
                case 0x24: _conf1 = v; Refresh(); break;
            }
        }
    }

    /// <summary>The 52-bit system timer at 16 MHz: two counter units and three comparators
    /// (one-shot or periodic) raising SYSTIMER_TARGET0-2.</summary>
    internal sealed class SystimerRegs(Esp32C3Soc soc) : Block(soc)
    {
        private const double TickHz = 16e6;
        private readonly long[] _offset = new long[2];
        private readonly uint[] _snapHi = new uint[2], _snapLo = new uint[2], _loadHi = new uint[2], _loadLo = new uint[2];
        private readonly uint[] _targetHi = new uint[3], _targetLo = new uint[3], _targetConf = new uint[3];
        private readonly ulong[] _alarm = new ulong[3];
        private readonly bool[] _armed = new bool[3];
        private uint _conf, _intEna, _intRaw;

        public uint IntSt => _intRaw & _intEna;

        public void Reset()
        {
            Array.Clear(_offset); Array.Clear(_targetHi); Array.Clear(_targetLo); Array.Clear(_targetConf); Array.Clear(_armed);
            _conf = 0x4600_0000; _intEna = _intRaw = 0;
            // Both units are set to count from zero at the current time. Example: Now 0.5 s gives
            // start 8,000,000 and offset −8,000,000, so Count is 0.
            long start = (long)(Math.Max(0, Soc.Now) * TickHz);
            _offset[0] = _offset[1] = -start;
        }

        /// <summary>
        /// Ticks since time zero plus the unit's offset, wrapped to 52 bits. A negative Now is
        /// clamped to 0.
        /// </summary>
        public ulong Count(int unit) => (ulong)((long)(Math.Max(0, Soc.Now) * TickHz) + _offset[unit]) & ((1ul << 52) - 1);

        /// <summary>
        /// Bit 31 of the comparator config selects counter unit 0 or 1.
        /// </summary>
        private int UnitOf(int t) => (int)(_targetConf[t] >> 31);

        public void Advance()
        {
            for (int t = 0; t < 3; t++)
            {
                // Each comparator needs its work bit in _conf: bit 24 for comparator 0, 23 for 1
                // and 22 for 2.
                if (!_armed[t] || (_conf >> (24 - t) & 1) == 0) continue;
                ulong now = Count(UnitOf(t));
                if (now < _alarm[t]) continue;
                _intRaw |= 1u << t;
                ulong period = _targetConf[t] & 0x3FFFFFF;
                // Periodic alarms skip every missed period, and only one interrupt is raised for
                // them. Example: alarm 100, period 40 and now 185 give 100 + 40 × (85/40 + 1) =
                // 220. One-shot alarms, and periodic ones with period 0, disarm.
                if ((_targetConf[t] >> 30 & 1) != 0 && period > 0) _alarm[t] += period * ((now - _alarm[t]) / period + 1);
                else _armed[t] = false;
            }
        }

        public double SecondsToNextAlarm()
        {
            double best = double.PositiveInfinity;
            for (int t = 0; t < 3; t++)
            {
                if (!_armed[t] || (_conf >> (24 - t) & 1) == 0) continue;
                ulong now = Count(UnitOf(t));
                // Alarms already due are left out; Advance fires them on its next run.
                if (_alarm[t] > now) best = Math.Min(best, (_alarm[t] - now) / TickHz);
            }
            return best;
        }

        protected override uint ReadReg(uint o)
        {
            switch (o)
            {
                case 0x00: return _conf;
                // Writing bit 30 takes a snapshot, and reading always shows bit 29 set.
                case 0x04: case 0x08: return 1u << 29;     // value_valid: a snapshot is always ready
                // Load registers run 0x0C to 0x18, with the unit at offset/8 and the high word
                // first. For example, 0x14 is unit 1 high.
                case >= 0x0C and <= 0x18: return ((o - 0x0C) & 4) == 0 ? _loadHi[(o - 0x0C) / 8] : _loadLo[(o - 0x0C) / 8];
                // Targets run 0x1C to 0x30 in the same high/low pairs, one pair for each of the
                // three comparators.
                case >= 0x1C and <= 0x30: return ((o - 0x1C) & 4) == 0 ? _targetHi[(o - 0x1C) / 8] : _targetLo[(o - 0x1C) / 8];
                case >= 0x34 and <= 0x3C: return _targetConf[(o - 0x34) / 4];
                case >= 0x40 and <= 0x4C: return ((o - 0x40) & 4) == 0 ? _snapHi[(o - 0x40) / 8] : _snapLo[(o - 0x40) / 8];
                case 0x64: return _intEna;
                case 0x68: return _intRaw;
                case 0x70: return IntSt;
                default: return 0;
            }
        }

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case 0x00: _conf = v; break;
                case 0x04: case 0x08:
                    if ((v >> 30 & 1) != 0)
                    {
                        int u = (int)(o - 0x04) / 4;
                        ulong c = Count(u);
                        _snapHi[u] = (uint)(c >> 32) & 0xFFFFF; _snapLo[u] = (uint)c;
                    }
                    break;
                case >= 0x0C and <= 0x18:
                    if (((o - 0x0C) & 4) == 0) _loadHi[(o - 0x0C) / 8] = v & 0xFFFFF; else _loadLo[(o - 0x0C) / 8] = v;
                    break;
                case >= 0x1C and <= 0x30:
                    if (((o - 0x1C) & 4) == 0) _targetHi[(o - 0x1C) / 8] = v & 0xFFFFF; else _targetLo[(o - 0x1C) / 8] = v;
                    break;
                // The mask keeps the unit bit 31, the periodic bit 30 and the 26-bit period.
                case >= 0x34 and <= 0x3C: _targetConf[(o - 0x34) / 4] = v & 0xC3FF_FFFF; break;
                case >= 0x50 and <= 0x58:
                    if ((v & 1) != 0)
                    {
                        // COMPn_LOAD: the comparator takes its target, or counts a period from now.
                        int t = (int)(o - 0x50) / 4;
                        bool periodic = (_targetConf[t] >> 30 & 1) != 0;
                        // A periodic comparator counts one period from now. A one-shot comparator
                        // takes the absolute 52-bit target from its high and low words.
                        _alarm[t] = periodic ? Count(UnitOf(t)) + (_targetConf[t] & 0x3FFFFFF) : (ulong)_targetHi[t] << 32 | _targetLo[t];
                        _armed[t] = true;
                    }
                    break;
                case 0x5C: case 0x60:
                    if ((v & 1) != 0)
                    {
                        int u = (int)(o - 0x5C) / 4;
                        ulong wanted = (ulong)_loadHi[u] << 32 | _loadLo[u];
                        // Shifts the offset so the unit reads exactly the loaded value now and
                        // counts on from it. Armed alarms are not recomputed.
                        _offset[u] += (long)wanted - (long)Count(u);
                    }
                    break;
                case 0x64: _intEna = v & 7; break;
                case 0x6C: _intRaw &= ~v; break;
            }
            // A newly armed target that is already past fires at once.
            Advance();
        }
    }

    /// <summary>Routes peripheral sources to CPU interrupt lines 1-31, each with an enable and a
    /// priority; a line is taken when its priority reaches the threshold.</summary>
    internal sealed class InterruptMatrix(Esp32C3Soc soc) : Block(soc)
    {
        private const int Sources = 62;
        private readonly uint[] _map = new uint[Sources];
        private readonly uint[] _priority = new uint[32];
        private ulong _active;
        private uint _enable, _threshold;

        public void Reset() { Array.Clear(_map); Array.Clear(_priority); _active = 0; _enable = 0; _threshold = 0; }

        public void SetSource(int source, bool high)
        {
            // Sources 0 to 61 are held in one 64-bit mask.
            if (high) _active |= 1ul << source; else _active &= ~(1ul << source);
        }

        /// <summary>CPU lines with an active source mapped to them.</summary>
        public uint Lines
        {
            get
            {
                uint lines = 0;
                for (int s = 0; s < Sources; s++)
                    if ((_active >> s & 1) != 0 && _map[s] != 0) lines |= 1u << (int)_map[s];
                return lines;
            }
        }

        /// <summary>The line the core takes next: enabled, priority at least the threshold, highest first.</summary>
        public int Select()
        {
            uint pending = Lines & _enable;
            int best = -1;
            for (int line = 1; line < 32; line++)
                if ((pending >> line & 1) != 0 && _priority[line] != 0 && _priority[line] >= _threshold
                    && (best < 0 || _priority[line] > _priority[best])) best = line;
            return best;
        }

        protected override uint ReadReg(uint o) => o switch
        {
            < 4 * Sources => _map[o / 4],
            0x104 => _enable,
            0x110 => Lines,
            >= 0x114 and < 0x194 => _priority[(o - 0x114) / 4],
            0x194 => _threshold,
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case < 4 * Sources: _map[o / 4] = v & 31; break;
                case 0x104: _enable = v & ~1u; break;
                case >= 0x114 and < 0x194: _priority[(o - 0x114) / 4] = v & 15; break;
                case 0x194: _threshold = v & 15; break;
            }
        }
    }
}
