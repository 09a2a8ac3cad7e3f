using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// The computer a Linux board runs: harts, RAM and the devices on the bus, in one of two memory
/// maps. <see cref="Rv64Platform.Virt"/> copies QEMU's riscv virt machine, which Debian kernels,
/// U-Boot and OpenSBI support as they ship; <see cref="Rv64Platform.Cv180x"/> places DesignWare
/// UART, GPIO and Ethernet where the Sophgo CV180x has them, for the kernel Milk-V ships. The
/// machine writes its own device tree, because every payload finds its devices by reading one.
/// </summary>
public sealed class Rv64Machine
{
    public const ulong RamBase = 0x8000_0000;

    /// <summary>RV64 kernels and S-mode U-Boot run from 2 MiB into RAM; M-mode firmware takes the start.</summary>
    public const ulong KernelOffset = 0x20_0000;

    /// <summary>Free room in the device tree blob for the nodes firmware and boot loaders add.</summary>
    private const int DeviceTreeRoom = 0x1_0000;

    private const ulong VirtTest = 0x10_0000, VirtRtc = 0x10_1000, VirtClint = 0x200_0000, VirtPlic = 0xC00_0000;
    private const ulong VirtUart = 0x1000_0000, VirtGpio = 0x1006_0000;
    private const uint VirtUartIrq = 10, VirtRtcIrq = 11, VirtGpioIrq = 32;

    private const ulong CvUart = 0x0414_0000, CvEthernet = 0x0407_0000, CvPlic = 0x7000_0000, CvClint = 0x7400_0000;
    private static readonly ulong[] CvGpio = { 0x0302_0000, 0x0302_1000, 0x0302_2000, 0x0302_3000, 0x0502_1000 };
    private static readonly uint[] CvGpioIrq = { 60, 61, 62, 63, 70 };
    private const uint CvUartIrq = 44, CvEthernetIrq = 31;

    /// <summary>Locally administered MACs (QEMU's 52:54:00 prefix), one per card made.</summary>
    private static int s_macCounter;

    private readonly Rv64Cpu[] _harts;
    private readonly Rv64Uart _uart;
    private readonly Rv64Gpio? _gpio;
    private readonly Rv64DwApbGpio[] _dwGpio = Array.Empty<Rv64DwApbGpio>();
    private readonly Rv64GoldfishRtc? _rtc;
    private readonly Rv64DwMac? _ethernet;
    private readonly byte[]? _ethernetMac;
    private readonly List<VirtioMmio> _virtio = new();

    public Rv64Machine(Rv64Platform platform, ulong ramBytes, int harts = 1, LinuxPeripherals? peripherals = null, double clockHz = 100e6)
    {
        if (ramBytes < 16UL << 20 || ramBytes > 16UL << 30) throw new ArgumentException($"memory must be 16 MiB to 16 GiB, not {ramBytes} bytes");
        if (harts < 1 || harts > 8) throw new ArgumentException($"a machine has 1 to 8 harts, not {harts}");
        if (!(clockHz >= 1e6)) throw new ArgumentException($"the clock must be at least 1 MHz, not {clockHz} Hz");
        peripherals ??= LinuxPeripherals.None;
        Platform = platform;
        ClockHz = clockHz;
        Bus = new Rv64Bus(RamBase, ramBytes);
        bool virt = platform == Rv64Platform.Virt;

        // mtime runs at QEMU virt's 10 MHz or the CV180x's 25 MHz, as near as whole core cycles allow.
        double wanted = virt ? 10e6 : 25e6;
        ulong divider = Math.Max(1, (ulong)Math.Round(clockHz / wanted));
        Timebase = (ulong)(clockHz / divider);
        _harts = new Rv64Cpu[harts];
        for (int i = 0; i < harts; i++)
            _harts[i] = new Rv64Cpu(Bus) { HartId = (ulong)i, TimeDivider = divider, Smp = harts > 1, TheadQuirks = !virt };
        Clint = new Rv64Clint(_harts);
        Plic = new Rv64Plic(_harts);
        foreach (Rv64Cpu h in _harts) h.Clint = Clint;
        Sbi = new Rv64Sbi { Harts = _harts, OnConsoleOutput = b => OnConsoleByte?.Invoke(b) };

        uint uartIrq = virt ? VirtUartIrq : CvUartIrq;
        _uart = new Rv64Uart(level => Plic.SetLine((int)uartIrq, level)) { OnTransmit = b => OnConsoleByte?.Invoke(b) };
        if (virt)
        {
            Syscon = new Rv64Syscon(_harts);
            Bus.AddDevice("test", VirtTest, 0x1000, Syscon);
            _rtc = new Rv64GoldfishRtc(() => (ulong)(Cpu.Cycles / ClockHz * 1e9), level => Plic.SetLine((int)VirtRtcIrq, level));
            Bus.AddDevice("rtc", VirtRtc, 0x1000, _rtc);
            Bus.AddDevice("clint", VirtClint, 0x1_0000, Clint);
            Bus.AddDevice("plic", VirtPlic, 0x60_0000, Plic);
            Bus.AddDevice("uart0", VirtUart, 0x100, _uart);
            _gpio = new Rv64Gpio((pin, level) => Plic.SetLine((int)VirtGpioIrq + pin, level));
            Bus.AddDevice("gpio", VirtGpio, 0x1000, _gpio);
        }
        else
        {
            Bus.AddDevice("uart0", CvUart, 0x1000, new Rv64ShiftedUart(_uart));
            _dwGpio = new Rv64DwApbGpio[CvGpio.Length];
            for (int i = 0; i < CvGpio.Length; i++)
            {
                int irq = (int)CvGpioIrq[i];
                _dwGpio[i] = new Rv64DwApbGpio(level => Plic.SetLine(irq, level));
                Bus.AddDevice("gpio" + i, CvGpio[i], 0x1000, _dwGpio[i]);
            }
            Bus.AddDevice("plic", CvPlic, 0x400_0000, Plic);
            Bus.AddDevice("clint", CvClint, 0x1_0000, Clint);
            if (peripherals.Lan.Length > 0)
            {
                _ethernet = new Rv64DwMac(Bus, VirtualLan.Named(peripherals.Lan), level => Plic.SetLine((int)CvEthernetIrq, level));
                _ethernetMac = NextMac();
                Bus.AddDevice("ethernet", CvEthernet, 0x1_0000, _ethernet);
            }
        }

        if (peripherals.Disk.Length > 0)
        {
            byte[] image = peripherals.LoadDisk(out string persistPath);
            AddVirtio(new VirtioBlk(image, peripherals.DiskReadOnly, persistPath));
        }
        if (virt && peripherals.Lan.Length > 0) AddVirtio(new VirtioNet(VirtualLan.Named(peripherals.Lan), NextMac()));
        if (peripherals.Rng) AddVirtio(new VirtioRng());
        if (peripherals.Hvc) AddVirtio(new VirtioConsole());
    }

    public Rv64Platform Platform { get; }
    public Rv64Bus Bus { get; }
    public double ClockHz { get; }

    /// <summary>mtime ticks per second, as the device tree tells the guest.</summary>
    public ulong Timebase { get; }

    /// <summary>Hart 0, the one that boots.</summary>
    public Rv64Cpu Cpu => _harts[0];
    public IReadOnlyList<Rv64Cpu> Harts => _harts;
    public Rv64Clint Clint { get; }
    public Rv64Plic Plic { get; }
    public Rv64Sbi Sbi { get; }
    public Rv64Syscon? Syscon { get; }
    public IEnumerable<VirtioMmio> VirtioDevices => _virtio;

    /// <summary>Every byte the guest writes to its console: the UART and the SBI console both.</summary>
    public Action<byte>? OnConsoleByte { get; set; }

    /// <summary>GPIO lines: the SiFive block's 32 on virt, five DesignWare ports of 32 on the CV180x.</summary>
    public int GpioLines => Platform == Rv64Platform.Virt ? Rv64Gpio.Pins : CvGpio.Length * Rv64DwApbGpio.Pins;

    /// <summary>The device tree of the last boot, and where it sits in RAM.</summary>
    public byte[] DeviceTree { get; private set; } = Array.Empty<byte>();
    public ulong DeviceTreeAddress { get; private set; }

    private static byte[] NextMac()
    {
        int n = Interlocked.Increment(ref s_macCounter);
        return new byte[] { 0x52, 0x54, 0x00, 0x12, (byte)(n >> 8), (byte)n };
    }

    private void AddVirtio(IVirtioDevice device)
    {
        int slot = _virtio.Count;
        ulong at = VirtioMmio.SlotBase + (ulong)slot * VirtioMmio.SlotSize;
        int irq = VirtioMmio.FirstIrq + slot;
        var transport = new VirtioMmio(Bus, device, at, irq, level => Plic.SetLine(irq, level));
        Bus.AddDevice("virtio" + slot, at, VirtioMmio.SlotSize, transport);
        if (device is VirtioNet net) net.Attach(transport);
        if (device is VirtioConsole console) console.Attach(transport);
        _virtio.Add(transport);
    }

    /// <summary>
    /// Loads what the machine starts from and points the harts at it. Without firmware the
    /// kernel (a Linux Image or anything booted the same way, such as S-mode U-Boot) starts in
    /// S-mode on hart 0 with <see cref="Sbi"/> standing in for M-mode, and the other harts wait
    /// for an SBI hart_start. With M-mode firmware (OpenSBI's fw_jump or fw_dynamic) every hart
    /// starts it at the base of RAM, and the kernel waits 2 MiB in as its next stage.
    /// </summary>
    public void Boot(byte[]? kernel, byte[]? initrd = null, string bootargs = "", byte[]? firmware = null)
    {
        if (kernel is null && firmware is null) throw new ArgumentException("nothing to boot: give a kernel or a firmware image");
        if (firmware is not null && (ulong)firmware.Length > KernelOffset) throw new ArgumentException("the M-mode firmware is larger than the 2 MiB below the kernel");
        ulong kernelAt = RamBase + KernelOffset;
        ulong kernelEnd = kernelAt + (kernel is null ? 0 : Math.Max((ulong)kernel.Length, ImageSize(kernel)));
        // QEMU's place for the tree: the last 2 MiB boundary below the top of (the first 3 GiB of) RAM.
        ulong top = RamBase + Math.Min(Bus.RamSize, 3UL << 30);
        ulong treeAt = (top - DeviceTreeRoom) & ~((2UL << 20) - 1);
        if (kernelEnd > treeAt) throw new ArgumentException("the kernel does not fit in the machine's memory");
        ulong initrdStart = 0, initrdEnd = 0;
        if (initrd is not null && initrd.Length > 0)
        {
            // Halfway up RAM (at most 128 MiB in), clear of the kernel: where QEMU puts it.
            initrdStart = Math.Max(RamBase + Math.Min(Bus.RamSize / 2, 128UL << 20), (kernelEnd + 0x1F_FFFF) & ~0x1F_FFFFUL);
            initrdEnd = initrdStart + (ulong)initrd.Length;
            if (initrdEnd > treeAt) throw new ArgumentException("the kernel and RAM disk do not fit in the machine's memory");
            Bus.Load(initrdStart, initrd);
        }
        DeviceTree = WriteDeviceTree(bootargs, initrdStart, initrdEnd);
        DeviceTreeAddress = treeAt;
        Bus.Load(treeAt, DeviceTree);
        if (kernel is not null) Bus.Load(kernelAt, kernel);

        if (firmware is null)
        {
            foreach (Rv64Cpu h in _harts) h.Stopped = h.HartId != 0;
            Cpu.StartSupervisor(kernelAt, treeAt, Sbi);
            return;
        }
        Bus.Load(RamBase, firmware);
        // fw_dynamic reads struct fw_dynamic_info from a2: magic "OSBI", version 2, the next
        // stage's address and mode (1 = S), options, boot hart. fw_jump ignores it.
        ulong info = treeAt - 64;
        ulong[] fields = { 0x4942534F, 2, kernelAt, 1, 0, 0 };
        for (int i = 0; i < fields.Length; i++) Bus.Write(info + (ulong)(8 * i), 8, fields[i]);
        foreach (Rv64Cpu h in _harts)
        {
            h.Reset(RamBase);
            h.Stopped = false;
            h.X[10] = h.HartId;
            h.X[11] = treeAt;
            h.X[12] = info;
        }
    }

    /// <summary>
    /// The memory a RISC-V Linux Image says it needs (bss included) from its header, or 0 for
    /// anything without the header's "RSC\x05" magic.
    /// </summary>
    private static ulong ImageSize(byte[] kernel) =>
        kernel.Length >= 64 && BitConverter.ToUInt32(kernel, 56) == 0x05435352 ? BitConverter.ToUInt64(kernel, 16) : 0;

    /// <summary>Describes this machine as a device tree blob, with the chosen node a boot needs.</summary>
    public byte[] WriteDeviceTree(string bootargs = "", ulong initrdStart = 0, ulong initrdEnd = 0)
    {
        bool virt = Platform == Rv64Platform.Virt;
        const uint PlicHandle = 0x100, GpioHandle = 0x101, TestHandle = 0x102;
        var w = new FdtWriter();
        w.BeginNode("");
        w.Cells("#address-cells", 2);
        w.Cells("#size-cells", 2);
        w.Property("compatible", virt ? new[] { "riscv-virtio" } : new[] { "milkv,duo", "cvitek,cv180x" });
        w.Property("model", virt ? "riscv-virtio,qemu" : "Milk-V Duo (CV180x)");

        ulong uartAt = virt ? VirtUart : CvUart;
        w.BeginNode("chosen");
        if (!string.IsNullOrWhiteSpace(bootargs)) w.Property("bootargs", bootargs.Trim());
        w.Property("stdout-path", $"/soc/serial@{uartAt:x}");
        if (initrdEnd > initrdStart)
        {
            w.Cells64("linux,initrd-start", initrdStart);
            w.Cells64("linux,initrd-end", initrdEnd);
        }
        w.EndNode();

        w.BeginNode($"memory@{RamBase:x}");
        w.Property("device_type", "memory");
        w.Cells64("reg", RamBase, Bus.RamSize);
        w.EndNode();

        w.BeginNode("cpus");
        w.Cells("#address-cells", 1);
        w.Cells("#size-cells", 0);
        w.Cells("timebase-frequency", (uint)Timebase);
        foreach (Rv64Cpu h in _harts)
        {
            w.BeginNode($"cpu@{h.HartId}");
            w.Property("device_type", "cpu");
            w.Cells("reg", (uint)h.HartId);
            w.Property("status", "okay");
            w.Property("compatible", virt ? new[] { "riscv" } : new[] { "thead,c906", "riscv" });
            w.Property("riscv,isa", "rv64imafdc");
            w.Property("mmu-type", "riscv,sv39");
            w.BeginNode("interrupt-controller");
            w.Cells("#interrupt-cells", 1);
            w.Property("interrupt-controller");
            w.Property("compatible", "riscv,cpu-intc");
            w.Cells("phandle", IntcHandle(h));
            w.EndNode();
            w.EndNode();
        }
        w.EndNode();

        w.BeginNode("soc");
        w.Cells("#address-cells", 2);
        w.Cells("#size-cells", 2);
        w.Property("compatible", "simple-bus");
        w.Property("ranges");

        w.BeginNode($"clint@{(virt ? VirtClint : CvClint):x}");
        w.Property("compatible", virt ? new[] { "sifive,clint0", "riscv,clint0" } : new[] { "thead,c900-clint", "riscv,clint0" });
        w.Cells64("reg", virt ? VirtClint : CvClint, 0x1_0000);
        // Machine software (3) and timer (7) interrupts of each hart.
        w.Cells("interrupts-extended", _harts.SelectMany(h => new[] { IntcHandle(h), 3u, IntcHandle(h), 7u }).ToArray());
        w.EndNode();

        w.BeginNode($"plic@{(virt ? VirtPlic : CvPlic):x}");
        w.Property("compatible", virt ? new[] { "sifive,plic-1.0.0", "riscv,plic0" } : new[] { "thead,c900-plic", "riscv,plic0" });
        w.Cells64("reg", virt ? VirtPlic : CvPlic, virt ? 0x60_0000UL : 0x400_0000UL);
        w.Cells("#address-cells", 0);
        w.Cells("#interrupt-cells", 1);
        w.Property("interrupt-controller");
        // Context 2h is hart h's M-mode external interrupt (11), 2h+1 its S-mode one (9).
        w.Cells("interrupts-extended", _harts.SelectMany(h => new[] { IntcHandle(h), 11u, IntcHandle(h), 9u }).ToArray());
        w.Cells("riscv,ndev", Rv64Plic.Sources - 1);
        w.Cells("phandle", PlicHandle);
        w.EndNode();

        w.BeginNode($"serial@{uartAt:x}");
        w.Property("compatible", virt ? "ns16550a" : "snps,dw-apb-uart");
        w.Cells64("reg", uartAt, virt ? 0x100UL : 0x1000UL);
        w.Cells("clock-frequency", virt ? 3_686_400u : 25_000_000u);
        if (!virt)
        {
            w.Cells("reg-shift", 2);
            w.Cells("reg-io-width", 4);
        }
        Interrupts(w, PlicHandle, virt ? VirtUartIrq : CvUartIrq);
        w.EndNode();

        if (virt)
        {
            w.BeginNode($"test@{VirtTest:x}");
            w.Property("compatible", "sifive,test1", "sifive,test0", "syscon");
            w.Cells64("reg", VirtTest, 0x1000);
            w.Cells("phandle", TestHandle);
            w.EndNode();

            w.BeginNode($"rtc@{VirtRtc:x}");
            w.Property("compatible", "google,goldfish-rtc");
            w.Cells64("reg", VirtRtc, 0x1000);
            Interrupts(w, PlicHandle, VirtRtcIrq);
            w.EndNode();

            w.BeginNode($"gpio@{VirtGpio:x}");
            w.Property("compatible", "sifive,gpio0");
            w.Cells64("reg", VirtGpio, 0x1000);
            // One interrupt per line is how the SiFive binding gives the line count.
            Interrupts(w, PlicHandle, Enumerable.Range(0, Rv64Gpio.Pins).Select(i => VirtGpioIrq + (uint)i).ToArray());
            w.Property("gpio-controller");
            w.Cells("#gpio-cells", 2);
            w.Property("interrupt-controller");
            w.Cells("#interrupt-cells", 2);
            w.Cells("phandle", GpioHandle);
            w.EndNode();
        }
        else
        {
            for (int i = 0; i < CvGpio.Length; i++)
            {
                w.BeginNode($"gpio@{CvGpio[i]:x}");
                w.Property("compatible", "snps,dw-apb-gpio");
                w.Cells64("reg", CvGpio[i], 0x1000);
                w.Cells("#address-cells", 1);
                w.Cells("#size-cells", 0);
                w.BeginNode("gpio-controller@0");
                w.Property("compatible", "snps,dw-apb-gpio-port");
                w.Property("gpio-controller");
                w.Cells("#gpio-cells", 2);
                w.Cells("snps,nr-gpios", Rv64DwApbGpio.Pins);
                w.Cells("reg", 0);
                w.Property("interrupt-controller");
                w.Cells("#interrupt-cells", 2);
                Interrupts(w, PlicHandle, CvGpioIrq[i]);
                w.EndNode();
                w.EndNode();
            }
            if (_ethernet is not null)
            {
                w.BeginNode($"ethernet@{CvEthernet:x}");
                w.Property("compatible", "snps,dwmac-3.70a");
                w.Cells64("reg", CvEthernet, 0x1_0000);
                Interrupts(w, PlicHandle, CvEthernetIrq);
                w.Property("interrupt-names", "macirq");
                w.Property("phy-mode", "rmii");
                w.Property("local-mac-address", _ethernetMac!);
                w.EndNode();
            }
        }

        foreach (VirtioMmio v in _virtio)
        {
            w.BeginNode($"virtio_mmio@{v.Base:x}");
            w.Property("compatible", "virtio,mmio");
            w.Cells64("reg", v.Base, VirtioMmio.SlotSize);
            Interrupts(w, PlicHandle, (uint)v.Irq);
            w.EndNode();
        }
        w.EndNode(); // soc

        if (virt)
        {
            foreach (var (name, value) in new[] { ("poweroff", 0x5555u), ("reboot", 0x7777u) })
            {
                w.BeginNode(name);
                w.Property("compatible", "syscon-" + name);
                w.Cells("regmap", TestHandle);
                w.Cells("offset", 0);
                w.Cells("value", value);
                w.EndNode();
            }
        }
        w.EndNode(); // root
        return w.Finish(0, DeviceTreeRoom);
    }

    private static uint IntcHandle(Rv64Cpu hart) => 1 + (uint)hart.HartId;

    private static void Interrupts(FdtWriter w, uint parent, params uint[] irqs)
    {
        w.Cells("interrupt-parent", parent);
        w.Cells("interrupts", irqs);
    }

    /// <summary>A byte typed at the console, offered to the UART and to the SBI console alike.</summary>
    public void Input(byte b)
    {
        _uart.Receive(b);
        Sbi.ConsoleInput(b);
    }

    /// <summary>Input levels, one bit per GPIO line (line 32·w + b in word w, bit b).</summary>
    public void SetGpioInputs(uint[] levels)
    {
        if (_gpio is not null) _gpio.SetInputs(levels.Length > 0 ? levels[0] : 0);
        for (int i = 0; i < _dwGpio.Length; i++) _dwGpio[i].SetInputs(i < levels.Length ? levels[i] : 0);
    }

    /// <summary>Which lines the guest drives, and to what level, in the same layout as the inputs.</summary>
    public void GetGpioOutputs(uint[] enable, uint[] levels)
    {
        if (_gpio is not null && enable.Length > 0)
        {
            enable[0] = _gpio.OutputEnable;
            levels[0] = _gpio.DrivenLevels;
        }
        for (int i = 0; i < _dwGpio.Length && i < enable.Length; i++)
        {
            enable[i] = _dwGpio[i].OutputEnable;
            levels[i] = _dwGpio[i].DrivenLevels;
        }
    }

    /// <summary>
    /// Runs every hart for the given simulated time. Harts take turns in 100 µs slices, so they
    /// share one timeline and a hart waiting on another's lock waits at most one slice.
    /// </summary>
    public void Run(double seconds)
    {
        if (!(seconds > 0)) return;
        ulong end = Cpu.Cycles + (ulong)(seconds * ClockHz);
        ulong slice = Math.Max(1, (ulong)(ClockHz / 10_000));
        while (Cpu.Cycles < end && !Cpu.Halted)
        {
            ulong next = Math.Min(end, Cpu.Cycles + slice);
            foreach (Rv64Cpu h in _harts)
                if (!h.Halted) h.Run(next);
            _rtc?.Poll();
            foreach (VirtioMmio v in _virtio)
                if (v.Device is VirtioNet net) net.Poll();
        }
    }
}
