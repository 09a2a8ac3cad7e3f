using System.Numerics;
using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Mcu.Sketch;
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>Raspberry Pi RP2040 (Cortex-M0+): memory map, boot ROM helper stubs, clock tree, resets, GPIO and pads,
/// SIO, timer, watchdog and the APB/AHB peripherals a sketch reaches for. Blocks this model does not fill read back
/// what was written, or zero.</summary>
public sealed partial class Rp2040Soc : IArmSoc, IRpPioDmaEnv, IRpEnv
{
    public const uint XipBase = 0x10000000;
    public const uint SramBase = 0x20000000;
    public const uint XipSramBase = 0x15000000;
    public const int GpioCount = 30;
    public const double RoscHz = 6_500_000;
    public const double XoscHz = 12_000_000;

    // GPIO function selects.
    private const int FuncSpi = 1, FuncUart = 2, FuncI2c = 3, FuncPwm = 4, FuncSio = 5, FuncPio0 = 6, FuncPio1 = 7;

    // NVIC lines.
    private const int IrqTimerBase = 0, IrqPwmWrap = 4, IrqUsbCtrl = 5, IrqPio0_0 = 7, IrqPio0_1 = 8, IrqPio1_0 = 9,
        IrqPio1_1 = 10, IrqDma0 = 11, IrqDma1 = 12, IrqIoBank0 = 13, IrqSpi0 = 18, IrqSpi1 = 19, IrqUart0 = 20,
        IrqUart1 = 21, IrqAdc0 = 22, IrqI2c0 = 23, IrqI2c1 = 24;

    /// <summary>The core this model is attached to and the host that owns the board's pins.</summary>
    internal ArmCpu Cpu;
    internal IRvHost Host_;

    /// <summary>
    /// The wall-clock time that corresponds to _baseCycles; Now extrapolates from this pair at
    /// CoreHz.
    /// </summary>
    private double _baseTime;
    private ulong _baseCycles;
    /// <summary>
    /// Virtual time up to which DMA and PIO have been stepped in 1 µs intervals; it trails now only
    /// while one of them is busy.
    /// </summary>
    private double _coupledLast;
    /// <summary>
    /// NaN means Now is derived from cycles; any other value pins Now while DMA and PIO are
    /// stepped, so their register accesses see the interval's time rather than the CPU's.
    /// </summary>
    private double _nowOverride = double.NaN;

    public string Name => "Raspberry Pi RP2040"; public string Isa => "ARMv6-M";
    public uint FlashBase => XipBase; public uint RamBase => SramBase;
    public bool V7M => false; public int IrqCount => 32; public int PriorityBits => 2;
    public uint CpuId => 0x410CC601; // Cortex-M0+ r0p1
    public ArmTiming Timing => ArmTiming.CortexM0Plus;
    public double CoreHz => ClockTree.SysHz;
    /// <summary>Set by the watchdog when it expires or is triggered; the board model performs the restart.</summary>
    public bool ResetRequested { get; private set; }
    public IRvHost Host => Host_;

    /// <summary>Virtual time: the batch base plus the cycles executed since, or the pinned time while DMA and PIO are
    /// stepped.</summary>
    public double Now => double.IsNaN(_nowOverride) ? _baseTime + (Cpu.Cycles - _baseCycles) / CoreHz : _nowOverride;

    /// <summary>Re-baseline the cycle counter mapping at the given time.</summary>
    public void Rebase(double time) { _baseTime = time; _baseCycles = Cpu.Cycles; }

    // --- Bus ------------------------------------------------------------------------------------------------------
    public RvBus Bus { get; } = new();

    // --- Blocks ---------------------------------------------------------------------------------------------------
    public ClocksRegs ClockTree { get; }
    public ResetsRegs Resets { get; }
    public GpioBank Gpio { get; }
    public PadsBank Pads { get; }
    public SioRegs Sio { get; }
    public TimerRegs Timer { get; }
    public WatchdogRegs Watchdog { get; }
    public XoscRegs Xosc { get; }
    public RoscRegs Rosc { get; }
    public PllRegs PllSys { get; }
    public PllRegs PllUsb { get; }
    public RpUart[] Uarts { get; }
    public RpI2c[] I2c { get; }
    public RpSpi[] Spi { get; }
    public RpAdc Adc { get; }
    public RpPwm Pwm { get; }
    public RpPioBlock[] Pio { get; }
    public RpDmaController Dma { get; }
    public RpUsbController Usb { get; }
    public IUsbDevicePort UsbPort => Usb;

    /// <summary>
    /// The flash size is clamped to 1..16 MB; for example 512 KB becomes 1 MB and 32 MB becomes 16
    /// MB.
    /// </summary>
    public Rp2040Soc(int flashBytes = 2 << 20)
    {
        flashBytes = Math.Clamp(flashBytes, 1 << 20, 16 << 20);
        // The ROM must be built before any block exists, because BuildRom only writes bytes into
        // the array and needs no other state.
        var rom = Bus.AddMemory("rom", 0x00000000, 16 * 1024, false, true);
        BuildRom(rom);
        Bus.AddMemory("xip", XipBase, flashBytes, false, true);
        Bus.AddMemory("xip-sram", XipSramBase, 16 * 1024, true, true);
        var sram = Bus.AddMemory("sram", SramBase, 264 * 1024, true, true);
        // The unstriped alias maps the same bytes; bank striping is not modelled.
        Bus.AddAlias("sram-unstriped", 0x21000000, sram, true, true);

        ClockTree = new ClocksRegs(this);
        Resets = new ResetsRegs(this);
        Gpio = new GpioBank(this);
        Pads = new PadsBank(this);
        Sio = new SioRegs(this);
        Timer = new TimerRegs(this);
        Watchdog = new WatchdogRegs(this);
        Xosc = new XoscRegs(this);
        Rosc = new RoscRegs(this);
        PllSys = new PllRegs(this);
        PllUsb = new PllRegs(this);
        Uarts = [new RpUart(this, 0), new RpUart(this, 1)];
        I2c = [new RpI2c(this, 0), new RpI2c(this, 1)];
        Spi = [new RpSpi(this, 0), new RpSpi(this, 1)];
        Adc = new RpAdc(this, false);
        Pwm = new RpPwm(this);
        Pio = [new RpPioBlock(this, 0, 0), new RpPioBlock(this, 1, 0)];
        Dma = new RpDmaController(this, 0);
        // The USB dual-port RAM is plain memory on the bus, and the controller is handed the same
        // array so both sides see one copy.
        var usbDpram = Bus.AddMemory("usb-dpram", 0x50100000, 4096, true, true);
        Usb = new RpUsbController(this, usbDpram);

        // Every APB block is its own device; a hole in the APB space reads 0.
        var apb = new ApbRouter();
        // Block n sits at 0x40000000 + n * 0x4000, so block 0 maps at 0x40000000 and block 21
        // (TIMER) at 0x40054000.
        apb.Add(0, new ConstRegs((0x0000, 0x10002927), (0x0004, 2), (0x0040, 0))); // SYSINFO
        apb.Add(1, new SparseRegs());
        apb.Add(2, ClockTree);
        apb.Add(3, Resets);
        // Index 4 covers 0x40010000; the word at 0x0C reads every one of the 17 low bits set, so a
        // poll for completion returns at once.
        apb.Add(4, new ConstRegs((0x000C, 0x0001FFFF))); // a DONE word that reads all-done
        apb.Add(5, Gpio);
        apb.Add(6, new SparseRegs()); // IO_QSPI — rarely used by a sketch
        apb.Add(7, Pads);
        apb.Add(8, new SparseRegs()); // PADS_QSPI
        apb.Add(9, Xosc);
        apb.Add(10, PllSys);
        apb.Add(11, PllUsb);
        apb.Add(12, new SparseRegs()); // BUSCTRL — bus priorities; no timing effect here
        apb.Add(13, Uarts[0]);
        apb.Add(14, Uarts[1]);
        apb.Add(15, Spi[0]);
        apb.Add(16, Spi[1]);
        apb.Add(17, I2c[0]);
        apb.Add(18, I2c[1]);
        apb.Add(19, Adc);
        apb.Add(20, Pwm);
        apb.Add(21, Timer);
        apb.Add(22, Watchdog);
        apb.Add(23, new SparseRegs()); // RTC
        apb.Add(24, Rosc);
        apb.Add(25, new ConstRegs((0x0000, 0x10B1), (0x0004, 0))); // VREG_AND_CHIP_RESET
        // Block 26 is left out, so that window reads 0 and drops writes.
        apb.Add(27, new ConstRegs((0x0000, 0x0002))); // TBMAN
        Bus.AddDevice("apb", 0x40000000, 0x80000, apb);

        Bus.AddDevice("sio", 0xD0000000, 0x1000, Sio);
        Bus.AddDevice("xip-ctrl", 0x14000000, 0x100000, new SparseRegs());
        Bus.AddDevice("xip-ssi", 0x18000000, 0x100000, new SparseRegs());
        // DMA is mapped before the wide "ahb" catch-all that also begins at 0x50000000; the
        // narrower windows must keep taking priority over it.
        Bus.AddDevice("dma", 0x50000000, 0x4000, new AtomicAliases(Dma));
        Bus.AddDevice("pio0", 0x50200000, 0x4000, new AtomicAliases(Pio[0]));
        Bus.AddDevice("pio1", 0x50300000, 0x4000, new AtomicAliases(Pio[1]));
        Bus.AddDevice("usb", 0x50110000, 0x4000, new AtomicAliases(Usb));
        // The catch-all spans 16 MB from 0x50000000 and takes any AHB address that the devices
        // above leave unmapped.
        Bus.AddDevice("ahb", 0x50000000, 0x1000000, new SparseRegs());
    }

    /// <summary>Binds the core and the host: virtual time as the CPU's time source, the ROM trap handler, and the
    /// GPIO-to-host pin mapping.</summary>
    public void Attach(ArmCpu cpu, IRvHost host)
    {
        Cpu = cpu;
        Host_ = host;
        // Negative virtual time is clamped to 0 before the cast to nanoseconds, because casting a
        // negative double to ulong has no useful result.
        cpu.TimeSource = () => (ulong)Math.Max(0, Now * 1e9);
        cpu.RomHook = RomCall;
        Gpio.BindPins();
    }

    /// <summary>Where the ROM keeps its function table, its data table and the routine stubs.</summary>
    private const uint RomFunctionTable = 0x0100, RomDataTable = 0x0180, RomStubs = 0x0200;

    private void BuildRom(byte[] rom)
    {
        void U16(uint at, uint v) { rom[at] = (byte)v; rom[at + 1] = (byte)(v >> 8); }
        // "Mu" magic and ROM version 1.
        rom[0x10] = (byte)'M'; rom[0x11] = (byte)'u'; rom[0x12] = 1;
        // Bit 0 is set on the stub pointer so that a branch to it stays in Thumb state.
        U16(0x14, RomFunctionTable); U16(0x16, RomDataTable); U16(0x18, RomStubs | 1);

        // One `bkpt` per routine: the trap is 0xBExx, where xx is 0xE0 plus the routine's number.
        for (var b = 0; b < RomFunctions.Length; b++)
        {
            var stub = RomStubs + (uint)(4 * b);
            U16(stub, (uint)(0xBE00 | (0xE0 + b))); U16(stub + 2, 0x4770); // bx lr
            if (b != 0) // the lookup routine itself is not listed in the table
            {
                // The tag is packed low byte first; for example ('P','3') gives 0x3350, the same
                // value a caller passes in r1 to the lookup routine.
                U16(RomFunctionTable + 4 * (uint)(b - 1), (uint)(RomFunctions[b].a | (RomFunctions[b].b << 8)));
                // Entry b sits at 0x100 + 4 * (b - 1), because routine 0 takes no slot; routine 1
                // uses 0x100..0x103.
                U16(RomFunctionTable + 4 * (uint)(b - 1) + 2, stub | 1);
            }
        }
    }
    public uint VectorTableOf(RvImage image)
    {
        // A segment shorter than 256 bytes cannot hold boot2 and its checksum, so it is never
        // passed to Boot2Valid.
        var seg = image.Segments.FirstOrDefault(s => s.Address == XipBase && s.Data.Length >= 256);
        // A flash image that starts with a valid 256-byte second-stage bootloader carries its vector table right after it.
        if (seg != null && Boot2Valid(seg.Data)) return XipBase + 0x100;
        // Flash without a valid boot2 is taken to hold its vector table at the very start.
        if (image.Segments.Any(s => s.Address == XipBase)) return XipBase;
        // An image with no flash segment but one at SRAM boots from SRAM; with neither, flash is
        // assumed.
        return image.Segments.Any(s => s.Address == SramBase) ? SramBase : XipBase;
    }

    /// <summary>The RP2040 boot2 checksum — CRC32/MPEG-2 (poly 0x04C11DB7, init 0xFFFFFFFF) over the first 252 bytes
    /// must match bytes 252..255.</summary>
    public static bool Boot2Valid(byte[] data)
    {
        uint crc = 0xFFFFFFFFu;
        for (var i = 0; i < 252; i++)
        {
            // The CRC is MSB-first: each byte is XORed into the top byte and shifted out high bit
            // first, with no final XOR.
            crc ^= (uint)data[i] << 24;
            for (var b = 0; b < 8; b++) crc = (crc & 0x80000000u) != 0 ? (crc << 1) ^ 0x04C11DB7u : crc << 1;
        }
        // The stored checksum is read little-endian from bytes 252..255.
        return crc == BitConverter.ToUInt32(data, 252);
    }

    public void Reset(double now)
    {
        // The cycle mapping is re-based first, so the block resets below that read Now, such as
        // Timer, see the reset time.
        _baseTime = now; _baseCycles = Cpu.Cycles;
        ResetRequested = false;
        PinsDirty = false;
        ClockTree.Reset(); Resets.Reset(); Gpio.Reset(); Pads.Reset(); Sio.Reset(); Timer.Reset(); Watchdog.Reset();
        Xosc.Reset(); Rosc.Reset(); PllSys.Reset(); PllUsb.Reset();
        foreach (var u in Uarts) u.Reset();
        foreach (var i in I2c) i.Reset();
        foreach (var s in Spi) s.Reset();
        Adc.Reset(); Pwm.Reset(); Dma.Reset(); Usb.Reset();
        foreach (var p in Pio) p.Reset();
        // The lines are re-pushed after every block has reset, so the NVIC drops anything that was
        // pending before.
        UpdateLines();
    }

    // --- Sketch-facing Soc state ----------------------------------------------------------------------------------

    /// <summary>Set when firmware changes a pin's drive, so the simulation can re-push the affected pins to the host.</summary>
    public bool PinsDirty { get; set; }

    public void BeginStep(double now)
    {
        // Sample pads before executing instructions, so the first GPIO read sees the real level.
        PinsDirty = false;
        Gpio.SamplePins();
        Advance(now);
    }

    public void Advance(double now)
    {
        Timer.Advance(now);
        Watchdog.Advance(now);
        Pwm.Advance(now);
        foreach (var u in Uarts) u.Advance(now);
        foreach (var i in I2c) i.Advance(now);
        foreach (var s in Spi) s.Advance(now);
        AdvanceDmaAndPio(now);
        // The NVIC reference tick divider is recomputed each advance, since firmware may have
        // changed the clocks; for example 125 MHz gives 125, and anything under 1.5 MHz gives 1.
        Cpu.Sys.RefDivider = Math.Max(1, (int)Math.Round(CoreHz / 1_000_000)); // reference tick of about 1 MHz
        // The lines are pushed last, after every block has advanced, so the interrupts the blocks
        // raised are visible before the next instruction.
        UpdateLines();
    }

    public double SecondsToNextEvent(double now)
    {
        // Blocks with no pending event return infinity, so the minimum is infinity when nothing is
        // scheduled.
        var d = Timer.SecondsToNextAlarm(now);
        d = Math.Min(d, Pwm.SecondsToNextWrap(now));
        d = Math.Min(d, Watchdog.SecondsToTimeout(now));
        d = Math.Min(d, Dma.SecondsToNextEvent(now));
        foreach (var p in Pio) d = Math.Min(d, p.SecondsToNextEvent(now));
        foreach (var i in I2c) d = Math.Min(d, i.SecondsToNextEvent(now));
        foreach (var u in Uarts) d = Math.Min(d, u.SecondsToNextEvent(now));
        return d;
    }

    /// <summary>The watchdog asked for a restart.</summary>
    internal void RequestReset() => ResetRequested = true;

    /// <summary>While DMA or a PIO state machine is busy, both are stepped in 1 µs intervals with virtual time pinned to
    /// each interval, then brought up to <paramref name="now"/>.</summary>
    private void AdvanceDmaAndPio(double now)
    {
        // When nothing is busy, or time ran backwards, the stepping cursor jumps straight to now
        // and the loop below does nothing.
        if (!(Dma.AnyBusy || Pio[0].AnyRunning || Pio[1].AnyRunning) || now < _coupledLast) _coupledLast = now;
        var guard = 0;
        // The guard caps the catch-up at 100,000 intervals, that is 0.1 s of simulated time in a
        // single call.
        while (_coupledLast + 1e-6 < now && guard++ < 100_000)
        {
            _coupledLast += 1e-6;
            _nowOverride = _coupledLast;
            // PIO is stepped before DMA within an interval, so DMA sees the FIFO data PIO produced
            // in that same interval.
            foreach (var p in Pio) p.Advance(_coupledLast);
            Dma.Advance(_coupledLast);
            _nowOverride = double.NaN;
            // Once both have gone idle, stepping in 1 µs intervals stops and the final pass below
            // covers the rest.
            if (!Dma.AnyBusy && !Pio[0].AnyRunning && !Pio[1].AnyRunning) break;
        }
        // Both are always stepped once more at exactly now, so the catch-up ends on now even when
        // the loop stopped early or hit its guard.
        _nowOverride = now;
        foreach (var p in Pio) p.Advance(now);
        Dma.Advance(now);
        _nowOverride = double.NaN;
        _coupledLast = now;
    }

    /// <summary>Pushes every shared line into the NVIC bank the CPU reads. SetLine is idempotent.</summary>
    public void UpdateLines()
    {
        // Cpu is null until Attach, so lines cannot be pushed before then.
        var nvic = Cpu?.Sys;
        if (nvic == null) return;
        // The four timer alarms use lines 0..3.
        for (int a = 0; a < 4; a++) nvic.SetLine(IrqTimerBase + a, Timer.IntStatus(a));
        nvic.SetLine(IrqPwmWrap, Pwm.IntStatus != 0);
        nvic.SetLine(IrqPio0_0, Pio[0].Irq0);
        nvic.SetLine(IrqPio0_1, Pio[0].Irq1);
        nvic.SetLine(IrqPio1_0, Pio[1].Irq0);
        nvic.SetLine(IrqPio1_1, Pio[1].Irq1);
        nvic.SetLine(IrqDma0, Dma.Irq0);
        nvic.SetLine(IrqDma1, Dma.Irq1);
        nvic.SetLine(IrqUsbCtrl, Usb.Irq);
        nvic.SetLine(IrqIoBank0, Gpio.IrqPending);
        nvic.SetLine(IrqSpi0, Spi[0].InterruptPending);
        nvic.SetLine(IrqSpi1, Spi[1].InterruptPending);
        nvic.SetLine(IrqUart0, Uarts[0].InterruptPending);
        nvic.SetLine(IrqUart1, Uarts[1].InterruptPending);
        nvic.SetLine(IrqAdc0, Adc.InterruptPending);
        nvic.SetLine(IrqI2c0, I2c[0].InterruptPending);
        nvic.SetLine(IrqI2c1, I2c[1].InterruptPending);
    }

    /// <summary>A pad function change: the MUX-driven blocks re-resolve their pins. GpioBank.Apply alone would miss a UART
    /// or a PWM slice entirely.</summary>
    internal void OnFunctionChanged(int gpio)
    {
        foreach (var u in Uarts) u.PinsChanged();
        foreach (var i in I2c) i.PinsChanged();
        foreach (var s in Spi) s.PinsChanged();
        Pwm.PinsChanged();
    }

    /// <summary>
    /// The bits argument must be below 32; for example Field(0x0000FAB0, 4, 12) gives 0xFAB.
    /// </summary>
    internal static uint Field(uint v, int lo, int bits) => (v >> lo) & ((1u << bits) - 1);

    // --- Pad read-back --------------------------------------------------------------------------------------------

    /// <summary>The pad's current level: SIO's own OUT when it drives, the PIO's when a PIO-mapped pin drives, otherwise
    /// the host's pin.</summary>
    public bool PadLevel(int g)
    {
        // A GPIO number out of range reads low rather than throwing.
        if (g < 0 || g >= GpioCount) return false;
        var fs = Gpio.FuncSel(g);
        if (fs == FuncSio && Sio.OeBit(g)) return Sio.OutBit(g);
        // Function 6 selects PIO0 and 7 selects PIO1, so fs - FuncPio0 is the block index.
        if (fs is >= FuncPio0 and <= FuncPio1 && Pio[fs - FuncPio0].OeBit(g)) return Pio[fs - FuncPio0].OutBit(g);
        var pin = Gpio.PinIndex(g);
        // An unbound GPIO, whose pin is -1, reads low.
        return pin >= 0 && Host.DigitalRead(pin);
    }

    // --- IArmSoc --------------------------------------------------------------------------------------------------

    public bool Started => Cpu != null;
    public int PinCount => GpioCount;
    public void ApplyPin(int gpio) => Gpio.Apply(gpio);
    public double PeriHz => ClockTree.PeriHz;
    public double SysHz => ClockTree.SysHz;
    public int PinIndex(int gpio) => Gpio.PinIndex(gpio);

    public int PinForUart(int uart, int role) => Gpio.PinForUart(uart, role);

    public int PinForI2c(int unit, int role) => Gpio.PinForI2c(unit, role);

    public int PinForSpi(int unit, int role) => Gpio.PinForSpi(unit, role);

    public IEnumerable<int> PinsForPwm(int slice, int channel) => Gpio.PinsForPwm(slice, channel);
}
