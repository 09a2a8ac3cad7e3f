using System.Buffers.Binary;
using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The STM32F103 (Cortex-M3; medium density, as on the Blue Pill): 128 KB of flash at 0x08000000,
/// aliased at 0 where it boots, 20 KB of SRAM, the RCC (the 8 MHz HSI and HSE, the PLL and the bus
/// prescalers), the flash interface (wait states, unlocking, page and mass erase, half-word
/// programming), GPIO A–C with the AFIO remaps and EXTI, USART1–3, TIM1–4, ADC1, SPI1, I2C1 and the
/// USB device block, which the program plugs into the simulated PC. A peripheral
/// reads 0 and drops writes while its clock is off in the RCC. The blocks this model does not fill
/// (DMA, RTC, watchdogs, CAN, SPI2, I2C2, ADC2) read back what was written.
/// </summary>
public sealed partial class Stm32F103Soc : IArmSoc, IStm32Env
{
    public const uint FlashBase = 0x08000000, SramBase = 0x20000000;
    private const int FlashBytes = 128 * 1024, SramBytes = 20 * 1024, PageBytes = 1024;

    // NVIC lines.
    private const int IrqExti0 = 6, IrqAdc = 18, IrqUsbLowPriority = 20, IrqExti9To5 = 23, IrqTim1Update = 25,
        IrqTim1Compare = 27, IrqTim2 = 28, IrqI2c1Event = 31, IrqI2c1Error = 32, IrqSpi1 = 35, IrqUsart1 = 37,
        IrqExti15To10 = 40;

    private ArmCpu _cpu = null!;
    private double _baseTime;
    private ulong _baseCycles;
    private readonly int[] _pins = new int[48];
    private uint _extiLevels;

    public string Name => "STMicroelectronics STM32F103"; public string Isa => "ARMv7-M";
    public bool V7M => true; public int IrqCount => 43; public int PriorityBits => 4;
    public uint CpuId => 0x411FC231; // Cortex-M3 r1p1
    public ArmTiming Timing => ArmTiming.CortexM3;
    public double CoreHz => Rcc.HclkHz;
    public bool ResetRequested => false;
    public double Now => _cpu == null ? _baseTime : _baseTime + (_cpu.Cycles - _baseCycles) / CoreHz;
    public RvBus Bus { get; } = new();
    public IRvHost Host { get; private set; } = null!;

    internal RccRegs Rcc { get; }
    internal FlashRegs FlashInterface { get; }
    internal AfioRegs Afio { get; }
    internal ExtiRegs Exti { get; }
    public Stm32Gpio[] Gpio { get; }
    public Stm32Usart[] Usarts { get; }
    /// <summary>TIM1 to TIM4 at indices 0 to 3.</summary>
    public Stm32Timer[] Timers { get; }
    public Stm32Adc Adc { get; }
    public Stm32Spi Spi { get; }
    public Stm32I2c I2c { get; }
    public Stm32UsbPma Pma { get; } = new();
    public Stm32UsbDevice Usb { get; }
    public IUsbDevicePort UsbPort => Usb;

    public Stm32F103Soc()
    {
        Rcc = new RccRegs(this);
        FlashInterface = new FlashRegs(this);
        Afio = new AfioRegs(this);
        Exti = new ExtiRegs(this);
        Gpio = [new Stm32Gpio(this, 0), new Stm32Gpio(this, 1), new Stm32Gpio(this, 2)];
        Usarts = [new Stm32Usart(this, 1), new Stm32Usart(this, 2), new Stm32Usart(this, 3)];
        Timers = [new Stm32Timer(this, 1), new Stm32Timer(this, 2), new Stm32Timer(this, 3), new Stm32Timer(this, 4)];
        Adc = new Stm32Adc(this);
        Spi = new Stm32Spi(this, 1);
        I2c = new Stm32I2c(this, 1);
        Usb = new Stm32UsbDevice(this, Pma);

        // Data accesses to flash meet the flash interface first, which programs what is written while PG is set;
        // instruction fetches and the loader find the memory behind it.
        Bus.AddDevice("flash", FlashBase, FlashBytes, FlashInterface.Window);
        Bus.AddAlias("flash-memory", FlashBase, FlashInterface.Memory, false, true);
        Bus.AddAlias("boot", 0, FlashInterface.Memory, false, true);
        Bus.AddMemory("sram", SramBase, SramBytes, true, true);
        // The flash size in KB and the 96-bit unique id, in the system memory.
        var system = Bus.AddMemory("system", 0x1FFFF000, 0x800, false, false);
        BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(0x7E0), FlashBytes / 1024);
        BinaryPrimitives.WriteUInt32LittleEndian(system.AsSpan(0x7E8), 0x0657FF48);
        BinaryPrimitives.WriteUInt32LittleEndian(system.AsSpan(0x7EC), 0x51708453);
        BinaryPrimitives.WriteUInt32LittleEndian(system.AsSpan(0x7F0), 0x87180843);

        // The peripherals sit in 1 KB slots of one bus region.
        var peripherals = new Peripherals();
        peripherals.Map(0x40000000, Timers[1], () => Rcc.Enabled(1, 0));
        peripherals.Map(0x40000400, Timers[2], () => Rcc.Enabled(1, 1));
        peripherals.Map(0x40000800, Timers[3], () => Rcc.Enabled(1, 2));
        peripherals.Map(0x40004400, Usarts[1], () => Rcc.Enabled(1, 17));
        peripherals.Map(0x40004800, Usarts[2], () => Rcc.Enabled(1, 18));
        peripherals.Map(0x40005400, I2c, () => Rcc.Enabled(1, 21));
        peripherals.Map(0x40005C00, Usb, () => Rcc.Enabled(1, 23));
        peripherals.Map(0x40006000, Pma, () => Rcc.Enabled(1, 23));
        peripherals.Map(0x40010000, Afio, () => Rcc.Enabled(2, 0));
        peripherals.Map(0x40010400, Exti, null);
        peripherals.Map(0x40010800, Gpio[0], () => Rcc.Enabled(2, 2));
        peripherals.Map(0x40010C00, Gpio[1], () => Rcc.Enabled(2, 3));
        peripherals.Map(0x40011000, Gpio[2], () => Rcc.Enabled(2, 4));
        peripherals.Map(0x40012400, Adc, () => Rcc.Enabled(2, 9));
        peripherals.Map(0x40012C00, Timers[0], () => Rcc.Enabled(2, 11));
        peripherals.Map(0x40013000, Spi, () => Rcc.Enabled(2, 12));
        peripherals.Map(0x40013800, Usarts[0], () => Rcc.Enabled(2, 14));
        peripherals.Map(0x40021000, Rcc, null);
        peripherals.Map(0x40022000, FlashInterface, null);
        Bus.AddDevice("peripherals", Peripherals.Base, Peripherals.Size, peripherals);
    }

    /// <summary>
    /// The APB and AHB peripherals, one per 1 KB slot, each behind its clock enable: while the clock is
    /// off it reads 0 and drops writes. A slot no block fills reads back what was written.
    /// </summary>
    private sealed class Peripherals : IRvDevice
    {
        public const uint Base = 0x40000000, Size = 0x30000;
        private readonly (IRvDevice? Device, Func<bool>? On)[] _slots = new (IRvDevice?, Func<bool>?)[Size >> 10];
        private readonly RvSparseRegs _rest = new();

        public void Map(uint at, IRvDevice device, Func<bool>? on) => _slots[(at - Base) >> 10] = (device, on);

        public uint Read(uint offset, int bytes)
        {
            var (device, on) = _slots[offset >> 10];
            if (device == null) return _rest.Read(offset, bytes);
            return on == null || on() ? device.Read(offset & 0x3FF, bytes) : 0;
        }

        public void Write(uint offset, uint value, int bytes)
        {
            var (device, on) = _slots[offset >> 10];
            if (device == null) _rest.Write(offset, value, bytes);
            else if (on == null || on()) device.Write(offset & 0x3FF, value, bytes);
        }
    }

    public void Attach(ArmCpu cpu, IRvHost host)
    {
        _cpu = cpu;
        Host = host;
        cpu.TimeSource = () => (ulong)Math.Max(0, Now * 1e9);
        for (int g = 0; g < _pins.Length; g++)
        {
            long id = host.ResolvePinName($"P{(char)('A' + g / 16)}{g % 16}");
            _pins[g] = id >= 100000 ? (int)(id - 100000) : -1;
        }
    }

    /// <summary>The vector table sits at address 0, the flash's alias; a program linked for SRAM alone starts from there.</summary>
    public uint VectorTableOf(RvImage image)
    {
        bool flash = image.Segments.Any(s => s.Address < FlashBytes || s.Address - FlashBase < FlashBytes);
        return !flash && image.Segments.Any(s => s.Address - SramBase < SramBytes) ? SramBase : 0;
    }

    public void Rebase(double time) { _baseTime = time; _baseCycles = _cpu.Cycles; }

    public void Reset(double now)
    {
        Rcc.Reset();
        Rebase(now);
        // SysTick's reference clock is HCLK / 8.
        _cpu.Sys.RefDivider = 8;
        FlashInterface.Reset(); Afio.Reset(); Exti.Reset();
        foreach (var u in Usarts) u.Reset();
        foreach (var t in Timers) t.Reset();
        Adc.Reset(); Spi.Reset(); I2c.Reset(); Usb.Reset();
        foreach (var g in Gpio) g.Reset();
        _extiLevels = ExtiInputs();
        UpdateLines();
    }

    /// <summary>The clock is about to change: time so far is counted at the old rate.</summary>
    private void ClockChanging()
    {
        if (_cpu == null) return;
        double now = Now;
        foreach (var t in Timers) t.Advance(now);
        foreach (var u in Usarts) u.Advance(now);
        Rebase(now);
    }

    public void BeginStep(double now)
    {
        // Edges on the pins the EXTI lines watch, since the last step.
        uint levels = ExtiInputs();
        Exti.Edges(levels & ~_extiLevels, _extiLevels & ~levels);
        _extiLevels = levels;
        Advance(now);
    }

    private uint ExtiInputs()
    {
        uint levels = 0;
        for (int line = 0; line < 16; line++)
        {
            int port = Afio.ExtiPort(line);
            if (port < Gpio.Length && Gpio[port].Level(line)) levels |= 1u << line;
        }
        return levels;
    }

    public void Advance(double now)
    {
        foreach (var t in Timers) t.Advance(now);
        foreach (var u in Usarts) u.Advance(now);
        UpdateLines();
    }

    public double SecondsToNextEvent(double now)
    {
        double next = double.PositiveInfinity;
        foreach (var t in Timers) next = Math.Min(next, t.SecondsToNextEvent(now));
        foreach (var u in Usarts) next = Math.Min(next, u.SecondsToNextEvent(now));
        return next;
    }

    public void UpdateLines()
    {
        var nvic = _cpu?.Sys;
        if (nvic == null) return;
        uint pending = Exti.Pending;
        for (int line = 0; line < 5; line++) nvic.SetLine(IrqExti0 + line, (pending >> line & 1) != 0);
        nvic.SetLine(IrqExti9To5, (pending & 0x03E0) != 0);
        nvic.SetLine(IrqExti15To10, (pending & 0xFC00) != 0);
        nvic.SetLine(IrqAdc, Adc.InterruptPending);
        nvic.SetLine(IrqUsbLowPriority, Usb.InterruptPending);
        nvic.SetLine(IrqTim1Update, Timers[0].UpdatePending);
        nvic.SetLine(IrqTim1Compare, Timers[0].ComparePending);
        for (int t = 1; t < 4; t++) nvic.SetLine(IrqTim2 + t - 1, Timers[t].UpdatePending || Timers[t].ComparePending);
        nvic.SetLine(IrqI2c1Event, I2c.EventPending);
        nvic.SetLine(IrqI2c1Error, I2c.ErrorPending);
        nvic.SetLine(IrqSpi1, Spi.InterruptPending);
        for (int u = 0; u < 3; u++) nvic.SetLine(IrqUsart1 + u, Usarts[u].InterruptPending);
    }

    // ---- IStm32Env -----------------------------------------------------------------------

    public double ApbHz(int bus) => bus == 2 ? Rcc.Pclk2Hz : Rcc.Pclk1Hz;

    public double TimerHz(int bus) => ApbHz(bus) * (Rcc.ApbDivided(bus) ? 2 : 1);

    public int PinIndex(int gpio) => gpio >= 0 && gpio < _pins.Length ? _pins[gpio] : -1;

    public int SignalPin(string signal)
    {
        const int A = 0, B = 16, C = 32;
        uint map = Afio.Mapr;
        bool usart1 = (map & 4) != 0, i2c1 = (map & 2) != 0, spi1 = (map & 1) != 0;
        uint tim2 = map >> 8 & 3, tim3 = map >> 10 & 3;
        if (signal.StartsWith("ADC_IN", StringComparison.Ordinal))
        {
            int channel = int.Parse(signal[6..], System.Globalization.CultureInfo.InvariantCulture);
            return channel < 8 ? A + channel : channel < 10 ? B + channel - 8 : channel < 16 ? C + channel - 10 : -1;
        }
        return signal switch
        {
            "USART1_TX" => usart1 ? B + 6 : A + 9,
            "USART1_RX" => usart1 ? B + 7 : A + 10,
            "USART2_TX" => A + 2,
            "USART2_RX" => A + 3,
            "USART3_TX" => B + 10,
            "USART3_RX" => B + 11,
            "I2C1_SCL" => i2c1 ? B + 8 : B + 6,
            "I2C1_SDA" => i2c1 ? B + 9 : B + 7,
            "SPI1_SCK" => spi1 ? B + 3 : A + 5,
            "SPI1_MISO" => spi1 ? B + 4 : A + 6,
            "SPI1_MOSI" => spi1 ? B + 5 : A + 7,
            "TIM1_CH1" => A + 8, "TIM1_CH2" => A + 9, "TIM1_CH3" => A + 10, "TIM1_CH4" => A + 11,
            "TIM2_CH1" => (tim2 & 1) != 0 ? A + 15 : A + 0,
            "TIM2_CH2" => (tim2 & 1) != 0 ? B + 3 : A + 1,
            "TIM2_CH3" => (tim2 & 2) != 0 ? B + 10 : A + 2,
            "TIM2_CH4" => (tim2 & 2) != 0 ? B + 11 : A + 3,
            "TIM3_CH1" => tim3 == 2 ? B + 4 : A + 6,
            "TIM3_CH2" => tim3 == 2 ? B + 5 : A + 7,
            "TIM3_CH3" => B + 0, "TIM3_CH4" => B + 1,
            "TIM4_CH1" => B + 6, "TIM4_CH2" => B + 7, "TIM4_CH3" => B + 8, "TIM4_CH4" => B + 9,
            _ => -1,
        };
    }

    public double AltLevel(int gpio)
    {
        for (int t = 0; t < Timers.Length; t++)
            for (int ch = 0; ch < 4; ch++)
                if (SignalPin($"TIM{t + 1}_CH{ch + 1}") == gpio && Timers[t].ChannelLevel(ch) is >= 0 and var level) return level;
        return 1;
    }

    public void PinsChanged()
    {
        foreach (var port in Gpio)
            for (int bit = 0; bit < 16; bit++)
                if (port.Alternate(bit)) port.Apply(bit);
    }

    // ---- Blocks of this chip -------------------------------------------------------------

    /// <summary>
    /// Reset and clock control: HSI (8 MHz) and HSE (the Blue Pill's 8 MHz crystal) are ready as soon
    /// as they are turned on, the PLL (HSI / 2 or HSE, halved or not, times 2-16) too; SYSCLK follows
    /// SW when its source is ready, and the AHB, APB1, APB2 and ADC prescalers divide it. The enable
    /// registers gate the peripherals' clocks.
    /// </summary>
    internal sealed class RccRegs(Stm32F103Soc soc) : Stm32Block(soc)
    {
        private const double HsiHz = 8e6, HseHz = 8e6;
        private uint _cr, _cfgr, _cir, _apb2rstr, _apb1rstr, _ahbenr, _apb2enr, _apb1enr, _bdcr, _csr;

        public void Reset()
        {
            _cr = 0x83;
            _cfgr = _cir = _apb2rstr = _apb1rstr = _apb2enr = _apb1enr = _bdcr = 0;
            _ahbenr = 0x14;
            _csr = 0x0C000000;
        }

        public bool Enabled(int bus, int bit) => ((bus == 2 ? _apb2enr : _apb1enr) >> bit & 1) != 0;

        private double PllHz
        {
            get
            {
                double input = (_cfgr & 1 << 16) == 0 ? HsiHz / 2 : (_cfgr & 1 << 17) != 0 ? HseHz / 2 : HseHz;
                return input * Math.Min(16, (_cfgr >> 18 & 15) + 2);
            }
        }

        private double SysHz => (_cfgr >> 2 & 3) switch { 1 => HseHz, 2 => PllHz, _ => HsiHz };

        /// <summary>HPRE 0xxx divides by 1, 1000-1011 by 2-16, 1100-1111 by 64-512.</summary>
        public double HclkHz => (int)(_cfgr >> 4 & 15) is var hpre && hpre < 8 ? SysHz : SysHz / (1 << (hpre - 7 + (hpre >= 12 ? 1 : 0)));

        /// <summary>PPRE 0xx divides by 1, 100-111 by 2-16.</summary>
        private int ApbShift(int bus) => (int)(_cfgr >> (bus == 2 ? 11 : 8) & 7) is var p && p >= 4 ? p - 3 : 0;

        public bool ApbDivided(int bus) => ApbShift(bus) != 0;

        public double Pclk1Hz => HclkHz / (1 << ApbShift(1));
        public double Pclk2Hz => HclkHz / (1 << ApbShift(2));

        /// <summary>A source is ready once it is on: HSIRDY, HSERDY and PLLRDY follow HSION, HSEON and PLLON.</summary>
        private bool Ready(uint source) => source switch { 0 => (_cr & 1) != 0, 1 => (_cr & 1 << 16) != 0, 2 => (_cr & 1 << 24) != 0, _ => false };

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _cr | (_cr & 1) << 1 | (_cr & 1 << 16) << 1 | (_cr & 1 << 24) << 1,
            0x04 => _cfgr,
            0x08 => _cir,
            0x0C => _apb2rstr,
            0x10 => _apb1rstr,
            0x14 => _ahbenr,
            0x18 => _apb2enr,
            0x1C => _apb1enr,
            0x20 => _bdcr,
            0x24 => _csr,
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case 0x00:
                {
                    // The source SYSCLK runs from cannot be turned off.
                    uint inUse = (_cfgr >> 2 & 3) switch { 0 => 1u, 1 => 1u << 16, _ => 1u << 24 };
                    _cr = (v & 0x010D00F9) | (_cr & inUse);
                    break;
                }
                case 0x04:
                {
                    uint sw = v & 3;
                    uint sws = Ready(sw) ? sw : _cfgr >> 2 & 3;
                    uint cfgr = (v & 0x077FFFF3) | sws << 2;
                    if (cfgr != _cfgr) soc.ClockChanging();
                    _cfgr = cfgr;
                    break;
                }
                case 0x08: _cir = v & 0x1F00; break;
                case 0x0C: _apb2rstr = v; break;
                case 0x10: _apb1rstr = v; break;
                case 0x14: _ahbenr = v; break;
                case 0x18: _apb2enr = v; break;
                case 0x1C: _apb1enr = v; break;
                case 0x20: _bdcr = v; break;
                case 0x24: _csr = v & 1 | ((v & 1 << 24) != 0 ? 0 : _csr & 0xFC000000); break; // RMVF clears the reset flags
            }
        }
    }

    /// <summary>
    /// The flash interface: ACR (wait states, the prefetch buffer whose status follows its enable),
    /// KEYR unlocking CR with the two keys, page erase (PER, AR, STRT) and mass erase (MER) to 0xFF,
    /// and half-word programming while PG is set, which only clears bits (PGERR otherwise); EOP
    /// reports the end of each. The flash array itself is <see cref="Memory"/>.
    /// </summary>
    internal sealed class FlashRegs : Stm32Block
    {
        private const uint Lock = 1 << 7, Eop = 1 << 5, PgErr = 1 << 2;
        private uint _acr, _sr, _cr, _ar;
        private int _keys;

        public byte[] Memory { get; } = new byte[FlashBytes];
        /// <summary>The flash as the data bus sees it: reads, and the writes that program it.</summary>
        public IRvDevice Window { get; }

        public FlashRegs(Stm32F103Soc soc) : base(soc)
        {
            Array.Fill(Memory, (byte)0xFF);
            Window = new FlashWindow(this);
        }

        public void Reset()
        {
            _acr = 0x30;
            _sr = _ar = 0;
            _cr = Lock;
            _keys = 0;
        }

        private sealed class FlashWindow(FlashRegs flash) : IRvDevice
        {
            public uint Read(uint offset, int bytes)
            {
                var at = flash.Memory.AsSpan((int)offset);
                return bytes switch { 1 => at[0], 2 => BinaryPrimitives.ReadUInt16LittleEndian(at), _ => BinaryPrimitives.ReadUInt32LittleEndian(at) };
            }

            public void Write(uint offset, uint value, int bytes) => flash.Program(offset, value, bytes);
        }

        private void Program(uint offset, uint value, int bytes)
        {
            if ((_cr & (Lock | 1)) != 1) return;
            if (bytes == 1) { _sr |= PgErr; return; }
            for (int half = 0; half < bytes / 2; half++, offset += 2, value >>= 16)
            {
                var at = Memory.AsSpan((int)offset);
                ushort old = BinaryPrimitives.ReadUInt16LittleEndian(at);
                if (old != 0xFFFF && (ushort)value != 0) { _sr |= PgErr; return; }
                BinaryPrimitives.WriteUInt16LittleEndian(at, (ushort)(old & value));
            }
            _sr |= Eop;
        }

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _acr | (_acr & 0x10) << 1,
            0x0C => _sr,
            0x10 => _cr,
            0x14 => _ar,
            0x1C => 0x03FFFFFC,
            0x20 => 0xFFFFFFFF,
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case 0x00: _acr = v & 0x1F; break;
                case 0x04:
                    // The first key, then the second, unlock CR; anything else locks it until reset.
                    _keys = v == 0x45670123 && _keys == 0 ? 1 : v == 0xCDEF89AB && _keys == 1 ? 2 : 3;
                    if (_keys == 2) _cr &= ~Lock;
                    break;
                case 0x0C: _sr &= ~(v & 0x34); break;
                case 0x10:
                    if ((_cr & Lock) != 0) break;
                    _cr = v & 0x1657;
                    if ((_cr & Lock) != 0) _keys = 0;
                    if ((_cr & 1 << 6) != 0 && (_cr & 6) != 0)
                    {
                        // STRT: a page erase at AR (PER), or the whole array (MER).
                        if ((_cr & 4) != 0) Array.Fill(Memory, (byte)0xFF);
                        else if (_ar - FlashBase < FlashBytes) Array.Fill(Memory, (byte)0xFF, (int)((_ar - FlashBase) & ~(uint)(PageBytes - 1)), PageBytes);
                        _cr &= ~(1u << 6);
                        _sr |= Eop;
                    }
                    break;
                case 0x14: _ar = v; break;
            }
        }
    }

    /// <summary>AFIO: the remaps of MAPR and EXTICR1-4, which choose the port each EXTI line watches.</summary>
    internal sealed class AfioRegs(Stm32F103Soc soc) : Stm32Block(soc)
    {
        private uint _evcr, _mapr, _mapr2;
        private readonly uint[] _exticr = new uint[4];

        public uint Mapr => _mapr;

        public void Reset() { _evcr = _mapr = _mapr2 = 0; Array.Clear(_exticr); }

        public int ExtiPort(int line) => (int)(_exticr[line / 4] >> 4 * (line % 4) & 15);

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _evcr,
            0x04 => _mapr,
            >= 0x08 and <= 0x14 => _exticr[(o - 0x08) / 4],
            0x1C => _mapr2,
            _ => 0,
        };

        protected override void WriteReg(uint o, uint v)
        {
            switch (o)
            {
                case 0x00: _evcr = v & 0xFF; break;
                case 0x04: _mapr = v & 0x001FFFFF; soc.PinsChanged(); break; // SWJ_CFG is write-only
                case >= 0x08 and <= 0x14: _exticr[(o - 0x08) / 4] = v & 0xFFFF; break;
                case 0x1C: _mapr2 = v; break;
            }
        }
    }

    /// <summary>EXTI lines 0-15: a rising or falling edge (RTSR, FTSR) or a software request sets the line's pending bit, which interrupts when IMR unmasks it.</summary>
    internal sealed class ExtiRegs(Stm32F103Soc soc) : Stm32Block(soc)
    {
        private uint _imr, _emr, _rtsr, _ftsr, _pr;

        public uint Pending => _pr & _imr;

        public void Reset() => _imr = _emr = _rtsr = _ftsr = _pr = 0;

        public void Edges(uint rising, uint falling) => _pr |= rising & _rtsr | falling & _ftsr;

        protected override uint ReadReg(uint o) => o switch
        {
            0x00 => _imr,
            0x04 => _emr,
            0x08 => _rtsr,
            0x0C => _ftsr,
            0x14 => _pr,
            _ => 0,
        };

        protected override uint ReadRegForMerge(uint o) => o == 0x14 ? 0 : ReadReg(o);

        protected override void WriteReg(uint o, uint v)
        {
            v &= 0x7FFFF;
            switch (o)
            {
                case 0x00: _imr = v; break;
                case 0x04: _emr = v; break;
                case 0x08: _rtsr = v; break;
                case 0x0C: _ftsr = v; break;
                case 0x10: _pr |= v & _imr; break;
                case 0x14: _pr &= ~v; break;
            }
        }
    }
}
