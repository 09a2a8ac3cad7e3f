using System.Numerics;
using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Mcu.Sketch;
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

public sealed partial class Rp2040Soc
{
    /// <summary>ATOMIC_XOR/SET/CLR are the same device at 0x1000/0x2000/0x3000 higher: the low twelve bits select the
    /// register, so decoding them to the block's base offset gives every block XOR, SET and CLR without implementing
    /// them per register.</summary>
    private sealed class AtomicAliases : IRvDevice
    {
        private readonly IRvDevice _inner;
        public AtomicAliases(IRvDevice inner) => _inner = inner;
        public uint Read(uint offset, int bytes) => _inner.Read(offset & 0xFFF, bytes);
        public void Write(uint offset, uint value, int bytes)
        {
            // Bits 12-13 select the mode: 0 normal, 1 XOR, 2 SET, 3 CLR.
            var op = (Register: offset & 0xFFF, Mode: offset >> 12 & 3);
            if (op.Mode == 0) { _inner.Write(op.Register, value, bytes); return; }
            var o = offset & 0xFFF;
            // A narrow write is shifted to its byte lane, so a byte of 0x01 at offset 0x2 sets bit
            // 16 of the word.
            var wide = bytes == 4 ? value : value << (int)(o & 3) * 8;
            var key = o & ~3u;
            // The atomic modes are a read followed by a full-word write, so a register whose read
            // has side effects sees that side effect here.
            var cur = _inner.Read(key, 4);
            _inner.Write(key, op.Mode switch { 1 => cur ^ wide, 2 => cur | wide, _ => cur & ~wide }, 4);
        }
    }

    /// <summary>Common shape of a block: word registers, with the interrupt lines re-pushed after each access.</summary>
    public abstract class Block(Rp2040Soc soc) : RvReg32Device
    {
        protected readonly Rp2040Soc Soc = soc;
        protected override void Touched() => Soc.UpdateLines();
    }

    /// <summary>Reads back what was written and returns zero otherwise — the fallback for a block this model has not
    /// modelled.</summary>
    private sealed class SparseRegs : RvReg32Device
    {
        private readonly Dictionary<uint, uint> _r = [];
        /// <summary>
        /// A register that was never written reads 0.
        /// </summary>
        protected override uint ReadReg(uint o) => _r.GetValueOrDefault(o);
        protected override void WriteReg(uint o, uint v) => _r[o] = v;
    }

    /// <summary>A block that answers a fixed set of registers and reads back what was written elsewhere — used for the
    /// handful of identification and done words whose value is part of the contract.</summary>
    private sealed class ConstRegs : RvReg32Device
    {
        private readonly Dictionary<uint, uint> _c = [];
        private readonly Dictionary<uint, uint> _w = [];
        public ConstRegs(params (uint o, uint v)[] values) { foreach (var (o, v) in values) _c[o] = v; }
        protected override uint ReadReg(uint o) => _c.TryGetValue(o, out var c) ? c : _w.GetValueOrDefault(o);
        /// <summary>
        /// Writes to a fixed register are ignored, so it keeps its constant value.
        /// </summary>
        protected override void WriteReg(uint o, uint v) { if (!_c.ContainsKey(o)) _w[o] = v; }
    }

    /// <summary>APB window router: the 0.5 MB APB space is cut into 16 KB blocks (bits 14-18), and bits 12-13 are the
    /// XOR/SET/CLR atomic aliases. Unmapped blocks read 0.</summary>
    private sealed class ApbRouter : IRvDevice
    {
        private readonly IRvDevice[] _blocks = new IRvDevice[32];
        public void Add(int block, IRvDevice device) => _blocks[block] = device;

        public uint Read(uint offset, int bytes) =>
            _blocks[(int)(offset >> 14) & 31] is { } d ? d.Read(offset & 0xFFF, bytes) : 0;

        public void Write(uint offset, uint value, int bytes)
        {
            var block = (int)(offset >> 14) & 31;
            var dev = _blocks[block];
            if (dev == null) return;
            var o = offset & 0xFFF;
            var mode = (int)(offset >> 12) & 3;
            if (mode == 0) { dev.Write(o, value, bytes); return; }
            var wide = bytes == 4 ? value : value << (int)(o & 3) * 8;
            var key = o & ~3u;
            var cur = dev.Read(key, 4);
            dev.Write(key, mode switch { 1 => cur ^ wide, 2 => cur | wide, _ => cur & ~wide }, 4);
        }
    }

    /// <summary>XOSC_CTRL/STATUS. The chip powers up on the ROSC, so XOSC doesn't run until a sketch enables it and
    /// waits for STABLE.</summary>
    public sealed class XoscRegs : Block
    {
        private uint _ctrl;
        private uint _startup = 0xC4;
        public XoscRegs(Rp2040Soc soc) : base(soc) => Reset();

        public void Reset() { _ctrl = 0x0AA0; _startup = 0xC4; }

        /// <summary>
        /// ENABLE is bits 12..23; only the magic value 0xFAB runs XOSC, so the reset value 0xAA0
        /// leaves it stopped.
        /// </summary>
        public bool Running => Field(_ctrl, 12, 12) == 0xFAB; // ENABLE

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _ctrl,
            0x04 => (Running ? 0x80001000u : 0) | (_ctrl & 3), // STABLE | ENABLED | FREQ_RANGE
            0x0C => _startup,
            0x1C => 0, // COUNT
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            // Now is read before the write and re-based after it, because a clock change alters
            // CoreHz and with it how Now turns cycles into time.
            var t = Soc.Now;
            switch (o)
            {
                case 0x00: _ctrl = v & 0x00FFFFFF; break;
                case 0x0C: _startup = v & 0x3FFF; break;
            }
            Soc.Rebase(t);
        }
    }

    /// <summary>ROSC — the chip's own ring oscillator the core runs on after power-up, taken as 6.5 MHz. RANDOMBIT is a
    /// small LFSR.</summary>
    public sealed class RoscRegs : Block
    {
        private uint _freqA, _freqB;
        private uint _ctrl = 0x0AA0, _div = 0xAA2, _phase = 0xAA, _lfsr = 0xACE1;
        public RoscRegs(Rp2040Soc soc) : base(soc) { }

        public void Reset()
        {
            _ctrl = 0x0AA0; _div = 0xAA2; _freqA = _freqB = 0; _phase = 0xAA;
        }

        /// <summary>
        /// Any ENABLE field except 0xD1E leaves ROSC running, so the reset value keeps it on.
        /// </summary>
        public bool Running => Field(_ctrl, 12, 12) != 0xD1E;

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _ctrl,
            0x04 => _freqA,
            0x08 => _freqB,
            0x10 => _div,
            0x14 => _phase,
            0x18 => (Running ? 0x80001000u : 0) | 0x00010000, // STABLE | ENABLED | DIV_RUNNING
            0x1C => LfsrStep(),
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            var t = Soc.Now;
            switch (o)
            {
                case 0x00: _ctrl = v & 0x00FFFFFF; break;
                case 0x04: _freqA = v; break;
                case 0x08: _freqB = v; break;
                case 0x10: _div = v; break;
                case 0x14: _phase = v; break;
            }
            Soc.Rebase(t);
        }

        /// <summary>RANDOMBIT: each read shifts the LFSR once; bit 0 is the random output.</summary>
        private uint LfsrStep()
        {
            // This is a Galois shift right with taps 0xB400; the state never reaches 0 from a
            // non-zero seed, and Reset keeps the state.
            _lfsr = (_lfsr >> 1) ^ ((_lfsr & 1) != 0 ? 0xB400u : 0);
            return _lfsr & 1;
        }
    }

    /// <summary>PLL_SYS / PLL_USB: CS, PWR, FBDIV_INT and PRIM. With the PLL powered and the VCO running the output is
    /// reference / REFDIV × FBDIV / (POSTDIV1 × POSTDIV2); BYPASS passes the reference through.</summary>
    public sealed class PllRegs : Block
    {
        private uint _fbdiv, _cs = 0x1, _pwr = 0x2D, _prim = 0x77000;
        public PllRegs(Rp2040Soc soc) : base(soc) { }

        public void Reset() { _cs = 0x1; _pwr = 0x2D; _fbdiv = 0; _prim = 0x77000; }

        /// <summary>
        /// 0x21 covers PD (bit 0) and VCOPD (bit 5); both must be clear for the VCO to run.
        /// </summary>
        private bool VcoOn => (_pwr & 0x21) == 0; // PD | VCOPD

        /// <summary>Output frequency given the reference and the XOSC state.</summary>
        public double OutputHz(double refHz)
        {
            if (!Soc.Xosc.Running && refHz <= 0) return 0;
            if ((_pwr & 0x01) != 0) return 0; // PD (powerdown) — the whole block off
            if ((_cs & 0x100) != 0) return refHz; // BYPASS — the reference on its own
            if (!VcoOn || (_pwr & 0x08) != 0) return 0; // POSTDIVPD
            var refdiv = Math.Max(1u, _cs & 0x3F);
            var fbdiv = _fbdiv & 0xFFF;
            var pd1 = Math.Max(1u, Field(_prim, 16, 3));
            var pd2 = Math.Max(1u, Field(_prim, 12, 3));
            // For example 12 MHz with REFDIV 1, FBDIV 125 and post-dividers 6 and 2 gives 125 MHz;
            // an FBDIV of 0 gives 0.
            return refHz / refdiv * fbdiv / (pd1 * pd2);
        }

        public double SysOutputHz => OutputHz(Soc.Xosc.Running ? XoscHz : 0);

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => (_cs & 0x13F) | (VcoOn && Soc.Xosc.Running ? 0x80000000u : 0),
            0x04 => _pwr,
            0x08 => _fbdiv,
            0x0C => _prim,
            _ => 0,
        };
        protected override void WriteReg(uint o, uint v)
        {
            var t = Soc.Now;
            switch (o)
            {
                case 0x00: _cs = v & 0x13F; break; // BYPASS | REFDIV
                case 0x04: _pwr = v & 0x2D; break;
                case 0x08: _fbdiv = v & 0xFFF; break;
                case 0x0C: _prim = v & 0x77000; break;
            }
            Soc.Rebase(t);
        }
    }

    /// <summary>CLOCKS — the subset of the clock generators a sketch's frequency-dependent peripherals read: REF, SYS
    /// (through its divider) and PERI. Other registers are stored verbatim so firmware read-modify-write round-trips.</summary>
    public sealed class ClocksRegs : Block
    {
        public ClocksRegs(Rp2040Soc soc) : base(soc) { }

        public void Reset()
        {
            // Boots on the ring oscillator, undivided.
            _refCtrl = 0; _refDiv = 0x100;
            _sysCtrl = 0; _sysDiv = 0x100;
            _periCtrl = 0;
            _other.Clear();
        }

        private uint _refCtrl, _sysCtrl, _periCtrl;
        private uint _refDiv = 0x100, _sysDiv = 0x100;
        private readonly Dictionary<uint, uint> _other = [];

        private double Source(int aux, bool sys) => aux switch
        {
            0 => Soc.PllSys.SysOutputHz,
            1 => Soc.PllUsb.SysOutputHz,
            2 => Soc.Rosc.Running ? RoscHz : 0,
            3 => Soc.Xosc.Running ? XoscHz : 0,
            _ => 0,
        };

        public double RefHz
        {
            get
            {
                var src = (_refCtrl & 3) switch
                {
                    0 => Soc.Rosc.Running ? RoscHz : 0,
                    1 => Soc.PllUsb.SysOutputHz,
                    2 => Soc.Xosc.Running ? XoscHz : 0,
                    _ => 0.0,
                };
                // Only the integer divider bits 8-9 are used, and a value of 0 counts as 1.
                var div = Math.Max(1u, (_refDiv >> 8) & 3);
                return src / div;
            }
        }

        public double SysHz
        {
            get
            {
                var src = (_sysCtrl & 1) == 0 ? RefHz : Source((int)Field(_sysCtrl, 5, 3), true);
                // Integer part 0 means divide by 65536; bits 0-7 are a fraction in 256ths, so
                // 0x180 divides by 1.5.
                var div = _sysDiv >> 8 == 0 ? 65536 : (_sysDiv >> 8) + (_sysDiv & 0xFF) / 256.0;
                var hz = src / div;
                // A source of 1 kHz or less, such as a stopped clock, falls back to the ROSC rate
                // so that CoreHz is never 0 and Now never divides by 0.
                return hz <= 1000 ? RoscHz : hz;
            }
        }

        public double PeriHz
        {
            get
            {
                // PERI does not fall back the way SYS does, so 0 Hz is possible when its source is
                // stopped.
                if ((_periCtrl & 0x800) == 0) return SysHz; // ENABLE
                var src = Field(_periCtrl, 5, 3);
                return src switch
                {
                    0 => SysHz,
                    1 => Soc.PllSys.SysOutputHz,
                    2 => Soc.PllUsb.SysOutputHz,
                    3 => RoscHz,
                    4 => XoscHz,
                    _ => SysHz,
                };
            }
        }

        /// <summary>ADC_CLK is taken as a fixed 48 MHz.</summary>
        public double AdcHz => 48_000_000;

        protected override uint ReadReg(uint o) => o switch
        {
            0x30 => _refCtrl,            // CLK_REF_CTRL
            0x34 => _refDiv,
            0x38 => 1u << (int)(_refCtrl & 3),           // CLK_REF_SELECTED (one-hot)
            0x3c => _sysCtrl,
            0x40 => _sysDiv,
            0x44 => 1u << (int)(_sysCtrl & 1),            // CLK_SYS_SELECTED (one-hot)
            0x48 => _periCtrl,
            0x50 => 1u,                                  // CLK_PERI_SELECTED
            0x5c or 0x68 or 0x74 => 1u,                  // the other clocks' SELECTED
            0x7c => 0u,
            0xb0 or 0xb4 => 0xFFFFFFFFu,
            _ => _other.TryGetValue(o, out var v) ? v : (o is 0xa0 or 0xa4 or 0xa8 or 0xac ? 0xFFFFFFFFu : 0u),
        };

        protected override void WriteReg(uint o, uint v)
        {
            var t = Soc.Now;
            switch (o)
            {
                case 0x30: _refCtrl = v & 0x7F; break;
                case 0x34: _refDiv = v & 0x300; break;
                case 0x3c: _sysCtrl = v & 0xE1; break;
                case 0x40: _sysDiv = v; break;
                case 0x48: _periCtrl = v & 0xCE0; break; // ENABLE/KILL | AUXSRC
                default: _other[o] = v; break;
            }
            Soc.Rebase(t);
        }
    }

    /// <summary>RESETS controller. Peripheral-reset bits count as instantaneous RESET_DONE: a block taken out of reset
    /// is reset at that write, and RESET_DONE is simply the inverse of RESET.</summary>
    public sealed class ResetsRegs : Block
    {
        private const uint All = (1 << 25) - 1;
        private uint _reset = All, _wdsel;

        public ResetsRegs(Rp2040Soc soc) : base(soc) { }
        public void Reset() { _reset = All; _wdsel = 0; } // power-on: everything in reset until started

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _reset,
            0x04 => _wdsel,
            0x08 => ~_reset & All, // RESET_DONE
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            if (o == 0x04) { _wdsel = v & All; return; } // WDSEL is stored only
            if (o != 0x00) return;
            // Only bits that go from 1 to 0 reset their block; a bit left at 0 resets nothing.
            var cleared = ~_reset & v & All; // bits cleared by this write come out of reset now
            _reset = v & All;
            // Blocks are reset in ascending bit order; bits with no case below only change the
            // register.
            foreach (var bit in Enumerable.Range(0, 25))
                if ((cleared >> bit & 1) != 0) PeripheralReset(bit);
        }

        private void PeripheralReset(int bit)
        {
            switch (bit)
            {
                case 0: Soc.Adc.Reset(); break;
                case 2: Soc.Dma.Reset(); break;
                case 3: Soc.I2c[0].Reset(); break;
                case 4: Soc.I2c[1].Reset(); break;
                case 5: Soc.Gpio.Reset(); break;
                case 8: Soc.Pads.Reset(); break;
                case 10: Soc.Pio[0].Reset(); break;
                case 11: Soc.Pio[1].Reset(); break;
                case 14: Soc.Pwm.Reset(); break;
                case 16: Soc.Spi[0].Reset(); break;
                case 17: Soc.Spi[1].Reset(); break;
                case 21: Soc.Timer.Reset(); break;
                case 22: Soc.Uarts[0].Reset(); break;
                case 23: Soc.Uarts[1].Reset(); break;
                case 24: Soc.Usb.Reset(); break;
            }
        }
    }

    /// <summary>TIMER — 64-bit microsecond counter derived from virtual time, four alarms, INTR/INTE/INTF/INTS. Reading
    /// TIMELR latches the high word for TIMEHR.</summary>
    public sealed class TimerRegs : Block
    {
        private readonly uint[] _alarm = new uint[4];
        private uint _armed, _intr, _inte, _intf, _timeHighLatch;
        private ulong _offsetUs; // added to the microsecond count so a write to TIMEHW/TIMELW can rebase the counter
        private uint _last32;
        private bool _paused;
        public TimerRegs(Rp2040Soc soc) : base(soc) { }

        public void Reset()
        {
            Array.Clear(_alarm);
            _armed = _intr = _inte = _intf = 0;
            _offsetUs = 0;
            // This runs from the constructor before Attach, when Cpu is null and Now cannot be
            // computed.
            _last32 = (uint)Us(Soc.Cpu == null ? 0 : Soc.Now);
        }

        /// <summary>
        /// The 1e-6 nudge absorbs floating-point error, so that t = 3e-6 yields 3 rather than 2.
        /// </summary>
        private ulong Us(double t) => (ulong)(Math.Max(0, t) * 1e6 + 1e-6) + _offsetUs;
        public bool IntStatus(int a) => ((_intr & _inte | _intf) >> a & 1) != 0;

        public void Advance(double now)
        {
            var us = (uint)Us(now);
            var new32 = us - _last32;
            if (new32 != 0)
                for (var i = 0; i < 4; i++)
                    if ((_armed >> i & 1) != 0 && _alarm[i] - _last32 is >= 1 and var d && d <= new32)
                    { _armed &= ~(1u << i); _intr |= 1u << i; }
            _last32 = us;
        }

        public double SecondsToNextAlarm(double now)
        {
            var best = double.PositiveInfinity;
            var nowUs = (uint)Us(now);
            for (var i = 0; i < 4; i++)
                if ((_armed >> i & 1) != 0) { var d = _alarm[i] - nowUs; if (d == 0) d = 1; best = Math.Min(best, d * 1e-6); }
            return best;
        }

        protected override uint ReadReg(uint o)
        {
            Advance(Soc.Now);
            var us = Us(Soc.Now);
            return o switch
            {
                0x08 => _timeHighLatch,
                0x0C => (_timeHighLatch = (uint)(us >> 32), (uint)us).Item2,
                0x10 or 0x14 or 0x18 or 0x1C => _alarm[(int)(o - 0x10) / 4],
                0x20 => _armed,
                0x24 => (uint)(us >> 32),
                0x28 => (uint)us,
                0x2C => 0x7,
                0x30 => (uint)(_paused ? 1 : 0),
                0x34 => _intr,
                0x38 => _inte,
                0x3C => _intf,
                0x40 => _intr & _inte | _intf,
                _ => 0,
            };
        }

        protected override void WriteReg(uint o, uint v)
        {
            Advance(Soc.Now);
            switch (o)
            {
                case 0x00: // TIMEHW: write high 32, keep the low half
                    var low = Us(Soc.Now);
                    var newUs = (ulong)v << 32 | (low & 0xFFFFFFFF);
                    // The offset grows by the change in the counter; ulong wraparound also handles
                    // a step backwards.
                    _offsetUs += newUs - low;
                    _last32 = (uint)Us(Soc.Now);
                    break;
                case 0x04: // TIMELW: write low 32, keep the high half
                    var oldUs = Us(Soc.Now);
                    var newUs2 = (oldUs & 0xFFFFFFFF00000000) | (ulong)v;
                    _offsetUs += newUs2 - oldUs;
                    _last32 = (uint)Us(Soc.Now);
                    break;
                case 0x10 or 0x14 or 0x18 or 0x1C:
                    // Writing an alarm arms it again even if it has already fired.
                    var n = (int)(o - 0x10) / 4; _alarm[n] = v; _armed |= 1u << n; break;
                case 0x20: _armed &= ~v; break;
                case 0x30: _paused = (v & 1) != 0; break;
                // INTR is write-1-to-clear.
                case 0x34: _intr &= ~v; break;
                case 0x38: _inte = v & 0xF; break;
                case 0x3C: _intf = v & 0xF; break;
            }
        }
    }

    /// <summary>WATCHDOG — CTRL, LOAD, REASON, eight scratch registers that survive a watchdog reset, and TICK. The
    /// counter runs down from LOAD at 2 MHz; expiry or a TRIGGER write requests a chip reset.</summary>
    public sealed class WatchdogRegs : Block
    {
        private uint _ctrl;
        private uint _load;
        private uint _reason;     // bit 0 timer, bit 1 forced
        private readonly uint[] _scratch = new uint[8]; // SCRATCH0..7 — survive a watchdog reset
        private uint _tick = 0x200; // TICK.ENABLE
        private double _deadline = double.PositiveInfinity;

        public WatchdogRegs(Rp2040Soc soc) : base(soc) { }

        public void Reset()
        {
            _ctrl = 0x07000000; _load = 0; _tick = 0x200;
            _deadline = double.PositiveInfinity;
        }

        /// <summary>Advance the model to <paramref name="now"/>: on expiry the watchdog disables itself, records a timer
        /// reason and requests the reset.</summary>
        public void Advance(double now)
        {
            if (now >= _deadline)
            {
                _deadline = double.PositiveInfinity;
                _reason = 1;
                _ctrl &= ~0x40000000u;
                Soc.RequestReset();
            }
        }

        public double SecondsToTimeout(double now)
        {
            if (double.IsPositiveInfinity(_deadline)) return double.PositiveInfinity;
            return Math.Max(0, _deadline - now);
        }

        protected override uint ReadReg(uint o)
        {
            if (o is >= 0x0C and < 0x2C)
                return _scratch[(int)(o - 0x0C) / 4];
            switch (o)
            {
                case 0x00:
                    // While running, the count is the time left at 2 MHz, clamped to 24 bits;
                    // while stopped, it reads LOAD back.
                    var count = double.IsPositiveInfinity(_deadline) ? _load : (uint)Math.Clamp((_deadline - Soc.Now) * 2e6, 0, 0xFFFFFF);
                    return _ctrl & 0xFF000000 | count & 0xFFFFFF;
                case 0x08: return _reason;
                case 0x2C: return _tick & 0x3FF | ((_tick & 0x200) != 0 ? 0x400u : 0); // RUNNING follows ENABLE
                default: return 0;
            }
        }

        protected override void WriteReg(uint o, uint v)
        {
            if (o is >= 0x0C and < 0x2C) { _scratch[(int)(o - 0x0C) / 4] = v; return; }
            switch (o)
            {
                case 0x00:
                    _ctrl = v & 0x47000000; // ENABLE | PAUSE_DBG1 | PAUSE_DBG0 | PAUSE_JTAG
                    // TRIGGER records reason 2 and requests a reset at once, whatever ENABLE says.
                    if ((v & 0x80000000) != 0) { _reason = 2; Soc.RequestReset(); } // TRIGGER
                    // Every CTRL write restarts the countdown from LOAD; for example LOAD =
                    // 2,000,000 expires 1 s later.
                    _deadline = (_ctrl & 0x40000000) != 0 ? Soc.Now + _load / 2e6 : double.PositiveInfinity;
                    break;
                case 0x04:
                    _load = v & 0xFFFFFF;
                    // Writing LOAD while the watchdog is enabled restarts the countdown.
                    if ((_ctrl & 0x40000000) != 0) _deadline = Soc.Now + _load / 2e6;
                    break;
                case 0x2C: _tick = v & 0x3FF; break;
            }
        }
    }

    /// <summary>PADS_BANK0: one pad control word per GPIO (pull-up, pull-down, input enable, output disable); a write
    /// re-applies the pin.</summary>
    public sealed class PadsBank : Block
    {
        public readonly uint[] Gpio = new uint[GpioCount];

        public PadsBank(Rp2040Soc soc) : base(soc) => Reset();

        public void Reset()
        {
            // The reset value 0x56 has input enable (bit 6) and pull-down (bit 2) set.
            for (var g = 0; g < GpioCount; g++) Gpio[g] = 0x56;
        }

        protected override uint ReadReg(uint o)
        {
            if (o == 0) return 1; // VOLTAGE_SELECT
            if (o < 0x04 || o >= 0x7C) return 0;
            // Offsets 0x04..0x78 are the 30 GPIO pad words.
            return Gpio[(o - 0x04) / 4];
        }

        protected override void WriteReg(uint o, uint v)
        {
            if (o is >= 0x04 and < 0x7C)
            {
                var g = (int)((o - 0x04) / 4);
                Gpio[g] = v & 0xFF;
                Soc.Gpio.Apply(g);
            }
        }
    }

    /// <summary>IO_BANK0: per-pin STATUS/CTRL, edge and level interrupts for processor 0, and the binding of GPIO numbers
    /// to the host's pins. The CTRL output and output-enable overrides are honoured for SIO-driven pins.</summary>
    public sealed class GpioBank : Block
    {
        private uint _sampled;
        private bool _haveSample;
        /// <summary>
        /// The pin table has 32 entries so that PinIndex may index up to 31; GPIO 30 and 31 are
        /// always -1.
        /// </summary>
        private readonly int[] _pin = new int[32];
        private readonly uint[] _ctrl = new uint[GpioCount];
        private readonly uint[] _edge = new uint[4];
        private readonly uint[] _inte = new uint[4];
        private readonly uint[] _intf = new uint[4];

        public GpioBank(Rp2040Soc soc) : base(soc)
        {
            Array.Fill(_pin, -1);
            Reset();
        }

        public void Reset()
        {
            for (var g = 0; g < GpioCount; g++) _ctrl[g] = 0x1F; // FUNCSEL = NULL
            Array.Clear(_edge);
            Array.Clear(_inte);
            Array.Clear(_intf);
            _haveSample = false;
        }

        /// <summary>Looks up the host pin named GPn for every GPIO; unresolved GPIOs stay unbound.</summary>
        public void BindPins()
        {
            for (var g = 0; g < 32; g++)
            {
                _pin[g] = -1;
                if (g >= GpioCount) continue;
                var id = Soc.Host.ResolvePinName($"GP{g}");
                // Only ids of 100000 and above are GPIO pins, and the pin index is the id minus
                // 100000.
                if (id >= 100000) _pin[g] = (int)(id - 100000);
            }
        }

        public int PinIndex(int gpio) => gpio < 0 || gpio >= 32 ? -1 : _pin[gpio];

        public int FuncSel(int gpio) => (int)_ctrl[gpio] & 0x1F;

        public int PinForUart(int uart, int role)
        {
            for (var g = 0; g < GpioCount; g++)
                if (FuncSel(g) == FuncUart && (g & 3) == role && ((((g >> 2) + 1) >> 1) & 1) == uart && (g < 28 || uart == 0))
                    return g;
            return -1;
        }

        public int PinForI2c(int unit, int role)
        {
            for (var g = 0; g < GpioCount; g++)
                if (FuncSel(g) == FuncI2c && (g & 1) == role && (g >> 1 & 1) == unit)
                    return g;
            return -1;
        }

        public int PinForSpi(int unit, int role)
        {
            for (var g = 0; g < GpioCount; g++)
                if (FuncSel(g) == FuncSpi && (g & 3) == role && (g >> 3 & 1) == unit)
                    return g;
            return -1;
        }

        public IEnumerable<int> PinsForPwm(int slice, int channel)
        {
            for (var g = 0; g < GpioCount; g++)
                if (FuncSel(g) == FuncPwm && (g >> 1 & 7) == slice && (g & 1) == channel)
                    yield return g;
        }

        /// <summary>Host levels of the bound pins whose pad input is enabled.</summary>
        private uint ReadInputs()
        {
            uint inputs = 0;
            for (var g = 0; g < GpioCount; g++)
                if (_pin[g] >= 0 && (Soc.Pads.Gpio[g] >> 6 & 1) != 0 && Soc.Host.DigitalRead(_pin[g]))
                    inputs |= 1u << g;
            return inputs;
        }

        public uint Inputs() => ReadInputs();

        /// <summary>Samples the inputs and latches falling (EDGE_LOW) and rising (EDGE_HIGH) edges since the last sample.</summary>
        public void SamplePins()
        {
            var now = ReadInputs();
            // The first sample after a reset only sets a baseline, so the startup level latches no
            // edge.
            if (_haveSample)
            {
                var rose = now & ~_sampled;
                var fell = ~now & _sampled;
                for (var g = 0; g < GpioCount; g++)
                {
                    var bit = 1u << g;
                    // Each GPIO has four INTR bits: LEVEL_LOW, LEVEL_HIGH, EDGE_LOW (4) and
                    // EDGE_HIGH (8); GPIO g uses nibble g mod 8 of register g / 8.
                    if ((fell & bit) != 0) _edge[g / 8] |= 4u << g % 8 * 4;
                    if ((rose & bit) != 0) _edge[g / 8] |= 8u << g % 8 * 4;
                }
            }
            _sampled = now;
            _haveSample = true;
        }

        /// <summary>Latched edges plus the current LEVEL_LOW / LEVEL_HIGH bits for one INTR register.</summary>
        private uint LiveIntr(int reg)
        {
            var intr = _edge[reg];
            for (var b = 0; b < 8; b++)
            {
                var g = reg * 8 + b;
                if (g >= GpioCount) break;
                var high = (_sampled >> g & 1) != 0;
                // The level bits are live and not latched, so they follow the last sample and
                // cannot be cleared.
                intr |= (uint)((high ? 2 : 1) << b * 4);
            }
            return intr;
        }

        public bool IrqPending
        {
            get
            {
                for (var r = 0; r < 4; r++)
                    if ((LiveIntr(r) & _inte[r] | _intf[r]) != 0) return true;
                return false;
            }
        }

        /// <summary>Pushes one GPIO's drive to the host pin: SIO or PIO output when enabled and not disabled at the pad,
        /// otherwise an input with the pad's pull. Pins owned by UART/I2C/SPI/PWM are left to those blocks.</summary>
        public void Apply(int g)
        {
            if (g < 0 || g >= GpioCount || _pin[g] < 0 || Soc.Host == null) return;
            var pin = _pin[g];
            var pad = Soc.Pads.Gpio[g];
            var ctrl = _ctrl[g];
            var func = (int)ctrl & 0x1F;
            var inputMode = (pad >> 3 & 1) != 0 ? SketchPinMode.InputPullUp
                          : (pad >> 2 & 1) != 0 ? SketchPinMode.InputPullDown
                          : SketchPinMode.Input;
            var outputDisabled = (pad >> 7 & 1) != 0; // OD
            if (func == FuncSio)
            {
                var level = Soc.Sio.OutBit(g);
                var drive = Soc.Sio.OeBit(g) && !outputDisabled;
                switch (ctrl >> 8 & 3) // OUTOVER
                {
                    case 1: level = !level; break;
                    case 2: level = false; break;
                    case 3: level = true; break;
                }
                switch (ctrl >> 12 & 3) // OEOVER
                {
                    // OEOVER invert uses the raw SIO enable and ignores the pad's output-disable
                    // bit.
                    case 1: drive = !Soc.Sio.OeBit(g); break;
                    case 2: drive = false; break;
                    case 3: drive = true; break;
                }
                if (drive)
                {
                    Soc.Host.PinMode(pin, SketchPinMode.Output);
                    Soc.Host.DigitalWrite(pin, level);
                }
                else Soc.Host.PinMode(pin, inputMode);
                // Every push marks the pins dirty, so a GPIO_IN read then stalls until the host
                // has taken the change.
                Soc.PinsDirty = true;
                return;
            }
            if (func is FuncPio0 or FuncPio1)
            {
                var pio = Soc.Pio[func - FuncPio0];
                if (pio.OeBit(g) && !outputDisabled)
                {
                    Soc.Host.PinMode(pin, SketchPinMode.Output);
                    Soc.Host.DigitalWrite(pin, pio.OutBit(g));
                }
                else Soc.Host.PinMode(pin, inputMode);
                Soc.PinsDirty = true;
                return;
            }
            // Functions 1-4 are UART, SPI, I2C and PWM, which drive the pin themselves; NULL and
            // the other functions fall to input mode below.
            if (func is >= FuncSpi and <= FuncPwm) return; // the peripheral drives the pin itself
            Soc.Host.PinMode(pin, inputMode);
            Soc.PinsDirty = true;
        }

        public void ApplyAll(uint mask)
        {
            for (var g = 0; g < GpioCount; g++)
                if ((mask >> g & 1) != 0) Apply(g);
        }

        /// <summary>GPIO STATUS: OUTTOPAD, OETOPAD, INFROMPAD and INTOPERI.</summary>
        private uint Status(int g)
        {
            var input = (_sampled >> g & 1) != 0;
            var output = Soc.Sio.OutBit(g);
            var enable = Soc.Sio.OeBit(g);
            // INFROMPAD and INTOPERI both follow the last sample (bits 17 and 19).
            return (uint)((output ? 0x200 : 0) | (enable ? 0x2000 : 0) | (input ? 0xA0000 : 0));
        }

        protected override uint ReadReg(uint o)
        {
            // Each GPIO has STATUS at 8g and CTRL at 8g+4.
            if (o < 0xF0) return (o & 4) != 0 ? _ctrl[o / 8] : Status((int)(o / 8));
            if (o is >= 0xF0 and < 0x100) return LiveIntr((int)((o - 0xF0) / 4));       // INTR0..3
            if (o is >= 0x100 and < 0x110) return _inte[(o - 0x100) / 4];               // PROC0_INTE0..3
            if (o is >= 0x110 and < 0x120) return _intf[(o - 0x110) / 4];               // PROC0_INTF0..3
            if (o is >= 0x120 and < 0x130)                                              // PROC0_INTS0..3
            {
                var r = (int)((o - 0x120) / 4);
                return LiveIntr(r) & _inte[r] | _intf[r];
            }
            return 0;
        }

        protected override void WriteReg(uint o, uint v)
        {
            if (o < 0xF0 && (o & 4) != 0)
            {
                var g = (int)(o / 8);
                var oldFunc = FuncSel(g);
                // The mask keeps FUNCSEL, OUTOVER, OEOVER, INOVER and IRQOVER; the other bits are
                // dropped.
                _ctrl[g] = v & 0x3003331F;
                // Apply runs before the function-change notice, so the pin mode is settled before
                // the UART, I2C, SPI and PWM blocks re-resolve their pins.
                Apply(g);
                if (FuncSel(g) != oldFunc) Soc.OnFunctionChanged(g);
            }
            else if (o is >= 0xF0 and < 0x100) _edge[(o - 0xF0) / 4] &= ~(v & 0xCCCCCCCC); // edge bits are write-1-to-clear
            else if (o is >= 0x100 and < 0x110) _inte[(o - 0x100) / 4] = v;
            else if (o is >= 0x110 and < 0x120) _intf[(o - 0x110) / 4] = v;
        }
    }

    /// <summary>SIO: GPIO output and output-enable with their SET/CLR/XOR aliases, the hardware divider, the 32
    /// spinlocks, and single-core answers for CPUID and the inter-core FIFO. Other registers read back what was written.</summary>
    public sealed class SioRegs : Block
    {
        private const uint GpioMask = 0x3FFFFFFF;
        private uint _out, _oe, _spin;
        private uint _udividend, _udivisor, _sdividend, _sdivisor, _quotient, _remainder;
        private bool _dirty;
        private readonly Dictionary<uint, uint> _interp = [];

        public SioRegs(Rp2040Soc soc) : base(soc) { }

        public void Reset()
        {
            _out = _oe = 0;
            _spin = 0;
            _dirty = false;
        }

        public bool OutBit(int g) => (_out >> g & 1) != 0;
        public bool OeBit(int g) => (_oe >> g & 1) != 0;

        private void Divide(bool signed)
        {
            if (signed)
            {
                var dividend = (int)_sdividend;
                var divisor = (int)_sdivisor;
                if (divisor == 0)
                {
                    // A division by zero gives a quotient of 1 or -1 opposite to the dividend's
                    // sign, and the remainder is the dividend.
                    _quotient = (uint)(dividend < 0 ? 1 : -1);
                    _remainder = (uint)dividend;
                }
                else if (dividend == int.MinValue && divisor == -1)
                {
                    // int.MinValue / -1 would throw an OverflowException in C#, so this case is
                    // answered directly: quotient 0x80000000, remainder 0.
                    _quotient = 0x80000000;
                    _remainder = 0;
                }
                else
                {
                    _quotient = (uint)(dividend / divisor);
                    _remainder = (uint)(dividend % divisor);
                }
            }
            else if (_udivisor == 0)
            {
                // An unsigned division by zero gives all ones and leaves the dividend as the
                // remainder.
                _quotient = 0xFFFFFFFF;
                _remainder = _udividend;
            }
            else
            {
                _quotient = _udividend / _udivisor;
                _remainder = _udividend % _udivisor;
            }
            _dirty = true;
        }

        protected override uint ReadReg(uint o)
        {
            switch (o)
            {
                case 0x00: return 0; // CPUID: core 0
                case 0x04: // GPIO_IN: a pin change not yet pushed to the host stalls the read
                    // A stalled read returns 0 and sets StallRequested; the instruction is
                    // expected to run again after the host has taken the change.
                    if (Soc.PinsDirty) { Soc.Bus.StallRequested = true; return 0; }
                    return Soc.Gpio.Inputs();
                case 0x08: return 0; // GPIO_HI_IN
                case 0x10: return _out;
                case 0x20: return _oe;
                case 0x50: return 2; // FIFO_ST: ready
                case 0x58: return 0; // FIFO_RD
                case 0x5C: return _spin; // SPINLOCK_ST
                case 0x60: return _udividend;
                case 0x64: return _udivisor;
                case 0x68: return _sdividend;
                case 0x6C: return _sdivisor;
                // Reading the quotient clears DIRTY, as the CSR reports.
                case 0x70: _dirty = false; return _quotient;
                case 0x74: return _remainder;
                case 0x78: return (uint)(1 | (_dirty ? 2 : 0)); // DIV_CSR: READY | DIRTY
                default:
                    // Reading a free lock claims it and returns its bit, which is non-zero; a lock
                    // that is already held returns 0.
                    if (o is >= 0x100 and < 0x180) // SPINLOCK0..31: a read claims the lock
                    {
                        var bit = 1u << (int)((o - 0x100) / 4);
                        if ((_spin & bit) != 0) return 0;
                        _spin |= bit;
                        return bit;
                    }
                    return _interp.GetValueOrDefault(o);
            }
        }

        protected override void WriteReg(uint o, uint v)
        {
            uint old;
            switch (o)
            {
                // Only the pins whose bit changed are re-pushed to the host.
                case 0x10: old = _out; _out = v & GpioMask; Soc.Gpio.ApplyAll(old ^ _out); break;
                case 0x14: old = _out; _out |= v & GpioMask; Soc.Gpio.ApplyAll(old ^ _out); break;
                // The CLR aliases do not apply GpioMask, which has no effect because the stored
                // value is already masked.
                case 0x18: old = _out; _out &= ~v; Soc.Gpio.ApplyAll(old ^ _out); break;
                case 0x1C: old = _out; _out ^= v & GpioMask; Soc.Gpio.ApplyAll(old ^ _out); break;
                case 0x20: old = _oe; _oe = v & GpioMask; Soc.Gpio.ApplyAll(old ^ _oe); break;
                case 0x24: old = _oe; _oe |= v & GpioMask; Soc.Gpio.ApplyAll(old ^ _oe); break;
                case 0x28: old = _oe; _oe &= ~v; Soc.Gpio.ApplyAll(old ^ _oe); break;
                case 0x2C: old = _oe; _oe ^= v & GpioMask; Soc.Gpio.ApplyAll(old ^ _oe); break;
                case 0x60: _udividend = v; Divide(false); break;
                case 0x64: _udivisor = v; Divide(false); break;
                case 0x68: _sdividend = v; Divide(true); break;
                case 0x6C: _sdivisor = v; Divide(true); break;
                case 0x70: _quotient = v; break;
                case 0x74: _remainder = v; break;
                default:
                    if (o is >= 0x100 and < 0x180) { _spin &= ~(1u << (int)((o - 0x100) / 4)); break; } // a write releases the lock
                    _interp[o] = v;
                    break;
            }
        }
    }
}
