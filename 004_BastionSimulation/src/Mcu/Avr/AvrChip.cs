using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// What the ATmega328P, 2560 and 32U4 share around their <see cref="AvrCpu"/>: flash, SRAM and
/// EEPROM, the register map of the I/O space (each block maps the registers it owns; the rest read
/// back what was written), the interrupt sources in vector order, the clock (the board's crystal
/// through CLKPR) and the tie of executed cycles to simulated time (Now = base time + cycles since
/// the base / CoreHz). The blocks are timed lazily: each catches up with the cycle count when its
/// registers are touched, and the CPU calls <see cref="Sync"/> at the earliest cycle one of them
/// could raise a flag. The subclasses lay out the ports, timers, serial blocks and vectors.
/// </summary>
public abstract class AvrChip : IAvrChip
{
    private readonly Func<byte>?[] _reads;
    private readonly Action<byte>?[] _writes;
    private readonly bool[] _oneBitWrites;
    private readonly List<(int Vector, Func<bool> Active, Action? Taken)> _sources = new();
    private readonly List<Block> _blocks = new();
    private readonly Dictionary<char, AvrPort> _ports = new();
    private double _baseTime;
    private ulong _baseCycles, _clockChangeUntil;
    private int _clockDivider;

    protected AvrChip(string name, double clockHz, int flashBytes, int ramEnd, int ioEnd, int eepromBytes,
        int pageWords, int bootStartWord, byte[] signature, int spmVector)
    {
        Name = name;
        ClockHz = clockHz;
        Cpu = new AvrCpu(this, flashBytes, ioEnd, ramEnd, flashBytes > 0x20000);
        _reads = new Func<byte>?[ioEnd + 1];
        _writes = new Action<byte>?[ioEnd + 1];
        _oneBitWrites = new bool[ioEnd + 1];
        SelfProgramming = new AvrSelfProgramming(this, pageWords, bootStartWord, signature);
        Eeprom = Add(new AvrEeprom(this, eepromBytes));
        Watchdog = Add(new AvrWatchdog(this));
        Map(0x57, () => SelfProgramming.Read(Cpu.Cycles), v => SelfProgramming.Write(v, Cpu.Cycles));
        Source(spmVector, () => SelfProgramming.Interrupt);
        Map(0x55, null, v =>
        {
            // IVSEL moves the vector table to the start of the boot section.
            Cpu.Data[0x55] = v;
            Cpu.VectorBase = (v & 2) != 0 ? SelfProgramming.BootStartWord : 0;
        });
        Map(0x61, null, v =>
        {
            // CLKPR: CLKPCE, then within four cycles the new divider.
            if ((v & 0x80) != 0) { _clockChangeUntil = Cpu.Cycles + 4; return; }
            if (Cpu.Cycles > _clockChangeUntil) return;
            double t = Now;
            _clockDivider = Math.Min(v & 0x0F, 8);
            Cpu.Data[0x61] = (byte)_clockDivider;
            Rebase(t);
        });
    }

    public string Name { get; }
    public AvrCpu Cpu { get; }
    public AvrSelfProgramming SelfProgramming { get; }
    internal AvrEeprom Eeprom { get; }
    internal AvrWatchdog Watchdog { get; }
    internal IRvHost Host { get; private set; } = null!;

    /// <summary>The board's crystal.</summary>
    public double ClockHz { get; }
    public double CoreHz => ClockHz / (1 << _clockDivider);
    public double Now => _baseTime + (Cpu.Cycles - _baseCycles) / CoreHz;

    /// <summary>Puts the chip on its board: the ports and bus blocks find their pads.</summary>
    public void Attach(IRvHost host)
    {
        Host = host;
        foreach (var b in _blocks) b.Attach();
    }

    public void Rebase(double time) { _baseTime = time; _baseCycles = Cpu.Cycles; }

    /// <summary>Power-on (or watchdog) reset of the chip and its core; the flash and EEPROM keep their contents.</summary>
    public void Reset(double now, byte resetFlags = 0x01)
    {
        Rebase(now);
        for (int a = 0x20; a < _reads.Length; a++) Cpu.Data[a] = 0;
        Cpu.Data[0x54] = resetFlags;
        _clockDivider = 0;
        SelfProgramming.Reset();
        foreach (var b in _blocks) b.Reset();
        Cpu.Reset();
        Changed();
    }

    /// <summary>Before a run: the board's levels, then catch up.</summary>
    public void BeginStep()
    {
        foreach (var b in _blocks) b.BeginStep();
        Sync();
    }

    // ---- Register map, blocks and interrupt sources --------------------------------------------

    internal void Map(int address, Func<byte>? read, Action<byte>? write)
    {
        if (read != null) _reads[address] = read;
        if (write != null) _writes[address] = write;
    }

    /// <summary>Registers whose bits are flags cleared by writing one, or PIN toggles: SBI/CBI write only their bit.</summary>
    internal void OneBitWrites(int address) => _oneBitWrites[address] = true;

    internal void Source(int vector, Func<bool> active, Action? taken = null)
    {
        int i = _sources.FindIndex(s => s.Vector > vector);
        _sources.Insert(i < 0 ? _sources.Count : i, (vector, active, taken));
    }

    internal T Add<T>(T block) where T : Block
    {
        _blocks.Add(block);
        return block;
    }

    internal AvrPort Port(char letter) => _ports[letter];

    /// <summary>A port with its PIN, DDR and PORT registers at pin, pin + 1 and pin + 2.</summary>
    protected void AddPort(char letter, int pinAddress) => _ports[letter] = Add(new AvrPort(this, letter, pinAddress));

    /// <summary>The pin-change and INTn block, told when outputs move and before each run.</summary>
    internal AvrExternalInterrupts? PinWatch { get; set; }

    internal void PinsMoved() => PinWatch?.Check();

    /// <summary>A DDR changed: the timers' compare outputs drive only output pins.</summary>
    internal void DirectionsChanged()
    {
        foreach (var b in _blocks) b.DirectionsChanged();
    }

    /// <summary>Port bits 0 to count − 1 of a port, as a pin-change group's pins.</summary>
    protected static (char, int)?[] Bits(char port, int count)
    {
        var pins = new (char, int)?[8];
        for (int bit = 0; bit < count; bit++) pins[bit] = (port, bit);
        return pins;
    }

    /// <summary>A flag or enable changed: the next event and the interrupt lines are worked out again.</summary>
    internal void Changed()
    {
        ulong next = ulong.MaxValue;
        foreach (var b in _blocks) next = Math.Min(next, b.NextEvent);
        Cpu.NextEvent = Math.Max(next, Cpu.Cycles + 1);
        UpdatePending();
    }

    /// <summary>Seconds to a number of core cycles at the clock now.</summary>
    internal ulong CyclesFor(double seconds) => (ulong)Math.Max(1, Math.Round(seconds * CoreHz));

    /// <summary>The board pad of port bit "PB5" (−1 when the board has none) and the number the host knows it by.</summary>
    internal (int Pad, long Number) Pin(char port, int bit)
    {
        long number = Host.ResolvePinName($"P{port}{bit}");
        return (number < 0 ? -1 : Host.ResolvePin(number), number);
    }

    // ---- IAvrChip ------------------------------------------------------------------------------

    public void UpdatePending()
    {
        int vector = 0;
        foreach (var (v, active, _) in _sources)
            if (active()) { vector = v; break; }
        Cpu.Pending = vector;
    }

    public byte ReadIo(int address) => _reads[address] is { } read ? read() : Cpu.Data[address];

    public void WriteIo(int address, byte value)
    {
        if (_writes[address] is { } write) write(value);
        else Cpu.Data[address] = value;
    }

    public void WriteIoBit(int address, int bit, bool set)
    {
        int mask = 1 << bit;
        if (_oneBitWrites[address]) WriteIo(address, (byte)(set ? mask : 0));
        else
        {
            int old = _reads[address] is { } read ? read() : Cpu.Data[address];
            WriteIo(address, (byte)(set ? old | mask : old & ~mask));
        }
    }

    public void Sync()
    {
        ulong now = Cpu.Cycles;
        foreach (var b in _blocks) b.Sync(now);
        Changed();
    }

    public void Acknowledge(int vector)
    {
        foreach (var (v, _, taken) in _sources)
            if (v == vector) taken?.Invoke();
        Changed();
    }

    public bool Sleep() => (Cpu.Data[0x53] & 1) != 0;

    public void WatchdogReset() => Watchdog.Restart();

    public void Spm(AvrCpu cpu) => SelfProgramming.Execute(cpu);

    public bool TryLpm(int z, out byte value) => SelfProgramming.TryLpm(z, Cpu.Cycles, out value);

    /// <summary>
    /// A part of the chip with registers in the I/O space. Attach runs once the board is known,
    /// Sync brings it up to a cycle count, NextEvent is the earliest cycle it could raise a flag.
    /// </summary>
    internal abstract class Block(AvrChip soc)
    {
        protected readonly AvrChip Soc = soc;
        protected ulong Cycles => Soc.Cpu.Cycles;
        public virtual void Attach() { }
        public virtual void Reset() { }
        public virtual void BeginStep() { }
        public virtual void Sync(ulong now) { }
        public virtual ulong NextEvent => ulong.MaxValue;
        public virtual void DirectionsChanged() { }
    }
}
