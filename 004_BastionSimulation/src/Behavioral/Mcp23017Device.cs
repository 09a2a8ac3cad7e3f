namespace Bastion.Simulation.Behavioral;

/// <summary>
/// An MCP23017 I/O expander on I2C (0x20 + A2 A1 A0). Two
/// 8-bit ports A and B, each with IODIR (1 = input, the reset state), IPOL (inverts an input's
/// reading), GPINTEN, DEFVAL, INTCON (compare with DEFVAL, else with the last level), GPPU (100 kΩ
/// pull-ups), INTF, INTCAP, GPIO (reads the pins, writes the latch) and OLAT; IOCON is shared (BANK
/// register layout, MIRROR, SEQOP, ODR, INTPOL). An output pin drives its latch into the circuit,
/// an input pin is read from it. The first enabled change on a port sets INTF and captures the port
/// in INTCAP; reading GPIO or INTCAP of that port clears it. INTA/INTB show the port's interrupt
/// (active low push-pull, unless INTPOL or ODR say otherwise); /RST low holds the reset state.
/// </summary>
public sealed class Mcp23017Device : I2cRegisterDevice
{
    private const int IoDir = 0, IPol = 1, GpIntEn = 2, DefVal = 3, IntCon = 4, IoCon = 5, GpPu = 6, IntF = 7, IntCap = 8, Gpio = 9, OLat = 10;

    private readonly byte[][] _regs = [new byte[11], new byte[11]];
    private readonly int[] _levels = new int[2];
    private bool _a0, _a1, _a2;

    /// <summary>The nodes of GPA0..GPA7 and GPB0..GPB7 (−1 where unconnected).</summary>
    public int[] NodePorts { get; init; } = [];
    public int NodeIntA { get; init; } = -1;
    public int NodeIntB { get; init; } = -1;
    public int NodeReset { get; init; } = -1;
    public int NodeA0 { get; init; } = -1;
    public int NodeA1 { get; init; } = -1;
    public int NodeA2 { get; init; } = -1;

    public override byte I2cAddress => (byte)(0x20 | (_a2 ? 4 : 0) | (_a1 ? 2 : 0) | (_a0 ? 1 : 0));

    private bool Bank1 => (_regs[0][IoCon] & 0x80) != 0;

    protected override void PowerOn()
    {
        foreach (var port in _regs) Array.Clear(port);
        _regs[0][IoDir] = _regs[1][IoDir] = 0xFF;
        Pointer = 0;
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        base.Stamp(A, b, dt);
        if (!Powered) return;
        for (int i = 0; i < NodePorts.Length; i++)
        {
            int node = NodePorts[i];
            byte[] port = _regs[i / 8];
            int bit = 1 << (i % 8);
            if ((port[IoDir] & bit) == 0) StampDrive(A, b, node, (port[OLat] & bit) != 0, 50);
            else if ((port[GpPu] & bit) != 0 && node > 0) StampSeriesDrop(A, b, node, NodeGnd, Supply, 1 / 100e3);
        }
        byte iocon = _regs[0][IoCon];
        bool mirror = (iocon & 0x40) != 0;
        for (int p = 0; p < 2; p++)
        {
            bool active = mirror ? (_regs[0][IntF] | _regs[1][IntF]) != 0 : _regs[p][IntF] != 0;
            int node = p == 0 ? NodeIntA : NodeIntB;
            if ((iocon & 0x04) != 0) { if (active && node > 0) StampConductance(A, node, NodeGnd, 1 / 50.0); }
            else StampDrive(A, b, node, active == ((iocon & 0x02) != 0), 50);
        }
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (!Powered) return;
        _a0 = IsHigh(solution, NodeA0);
        _a1 = IsHigh(solution, NodeA1);
        _a2 = IsHigh(solution, NodeA2);
        if (NodeReset > 0 && !IsHigh(solution, NodeReset)) { PowerOn(); return; }
        for (int p = 0; p < 2; p++)
        {
            int levels = 0;
            for (int i = 0; i < 8 && 8 * p + i < NodePorts.Length; i++)
                if (IsHigh(solution, NodePorts[8 * p + i])) levels |= 1 << i;
            byte[] port = _regs[p];
            int reference = port[DefVal] & port[IntCon] | _levels[p] & ~port[IntCon];
            int fired = (levels ^ reference) & port[GpIntEn];
            if (fired != 0 && port[IntF] == 0)
            {
                port[IntF] = (byte)fired;
                port[IntCap] = (byte)levels;
            }
            _levels[p] = levels;
        }
    }

    /// <summary>The register kind and port an address names in the present BANK layout; kind −1 for none.</summary>
    private (int Kind, int Port) Decode(int address)
    {
        if (Bank1) return (address & 0x0F) <= OLat && address >> 4 <= 1 ? (address & 0x0F, address >> 4) : (-1, 0);
        return address <= 0x15 ? (address >> 1, address & 1) : (-1, 0);
    }

    protected override byte ReadRegister(int register)
    {
        var (kind, p) = Decode(register);
        if (kind < 0) return 0;
        byte[] port = _regs[p];
        if (kind is Gpio or IntCap) port[IntF] = 0;
        return kind == Gpio ? (byte)(_levels[p] ^ port[IPol] & port[IoDir]) : port[kind];
    }

    protected override void WriteRegister(int register, byte value)
    {
        var (kind, p) = Decode(register);
        switch (kind)
        {
            case IoCon: _regs[0][IoCon] = _regs[1][IoCon] = value; break;
            case Gpio or OLat: _regs[p][OLat] = value; break;
            case >= 0 and not (IntF or IntCap): _regs[p][kind] = value; break;
        }
    }

    /// <summary>Sequential mode steps through the registers; byte mode (SEQOP) toggles between a port pair, or stays with BANK = 1.</summary>
    protected override int NextRegister(int register)
    {
        bool byteMode = (_regs[0][IoCon] & 0x20) != 0;
        if (Bank1) return byteMode ? register : register == 0x0A ? 0x10 : register >= 0x1A ? 0 : register + 1;
        return byteMode ? register ^ 1 : register >= 0x15 ? 0 : register + 1;
    }
}
