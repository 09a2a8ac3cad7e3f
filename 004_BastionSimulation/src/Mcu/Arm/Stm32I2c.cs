namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An STM32F1 I2C as the bus master of the board, byte by byte as the program drives it. START
/// raises SB; the address byte written to DR is answered at once by the parts wired to the unit's
/// SDA/SCL (ADDR, or AF when none answers). Writing, each DR byte joins the transfer (TXE and BTF
/// stay set) and STOP or a repeated START sends it. Reading, each read of DR fetches one byte from
/// the part, until the next START, so the program gets as many as it reads whether it sets STOP
/// before its last reads or after them (RXNE and BTF stay set meanwhile). ADDR clears when SR2 is
/// read. Event, buffer and error interrupts as CR2 enables them.
/// </summary>
public sealed class Stm32I2c : Stm32Block
{
    private const uint Sb = 1, Addr = 2, Btf = 4, Rxne = 1 << 6, Txe = 1 << 7, Af = 1 << 10;
    private const uint Start = 1 << 8, Stop = 1 << 9;

    private readonly int _unit;
    private uint _cr1, _cr2, _oar1, _oar2, _sr1, _sr2, _ccr, _trise;
    private int _address;
    private bool _writing, _reading;

    public Stm32I2c(IStm32Env soc, int unit) : base(soc) { _unit = unit; }

    public void Reset()
    {
        _cr1 = _cr2 = _oar1 = _oar2 = _ccr = 0;
        _trise = 2;
        Idle();
    }

    private void Idle()
    {
        _sr1 = _sr2 = 0;
        _writing = _reading = false;
    }

    public bool EventPending => (_cr2 & 1 << 9) != 0 && ((_sr1 & (Sb | Addr | Btf)) != 0 || (_cr2 & 1 << 10) != 0 && (_sr1 & (Rxne | Txe)) != 0);
    public bool ErrorPending => (_cr2 & 1 << 8) != 0 && (_sr1 & 0xDF00) != 0;

    private long Number(string signal) => Soc.PinIndex(Soc.SignalPin($"I2C{_unit}_{signal}")) is >= 0 and var pin ? 100000 + pin : -1;

    /// <summary>Sends what the program wrote since the address, ending with a stop or leaving the bus to a repeated start.</summary>
    private void Finish(bool stop)
    {
        if (_writing && Soc.Host.WireEndTransmission(stop) != 0) _sr1 |= Af;
        _writing = false;
    }

    private void Address(uint v)
    {
        var host = Soc.Host;
        _address = (int)(v >> 1 & 0x7F);
        _sr1 &= ~Sb;
        _reading = false;
        // An empty transfer asks whether a part answers, as a scanner does.
        host.WireBeginTransmission(_address);
        if (host.WireEndTransmission(true) != 0) { _sr1 |= Af; return; }
        _sr1 |= Addr;
        if ((v & 1) != 0) { _reading = true; _sr2 &= ~4u; return; }
        host.WireBeginTransmission(_address);
        _writing = true;
        _sr1 |= Txe;
        _sr2 |= 4;
    }

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0x00: return _cr1;
            case 0x04: return _cr2;
            case 0x08: return _oar1;
            case 0x0C: return _oar2;
            case 0x10:
                if (!_reading || (_sr1 & Addr) != 0) return 0;
                return Soc.Host.WireRequestFrom(_address, 1) == 1 ? (uint)Soc.Host.WireRead() & 0xFF : 0xFF;
            case 0x14: return _sr1 | (_reading && (_sr1 & Addr) == 0 ? Rxne | Btf : 0);
            case 0x18:
            {
                uint v = _sr2;
                _sr1 &= ~Addr;
                return v;
            }
            case 0x1C: return _ccr;
            case 0x20: return _trise;
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o is 0x10 or 0x18 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x00:
                _cr1 = v & 0xBFFB;
                if ((_cr1 & 1 << 15) != 0) { Reset(); _cr1 = 1 << 15; break; }
                if ((_cr1 & 1) == 0) { Idle(); break; }
                if ((_cr1 & Start) != 0)
                {
                    Finish(false);
                    Soc.Host.WireBegin(Number("SDA"), Number("SCL"));
                    _cr1 &= ~Start;
                    _sr1 |= Sb;
                    _sr2 |= 3; // MSL, BUSY
                }
                if ((_cr1 & Stop) != 0)
                {
                    Finish(true);
                    _cr1 &= ~Stop;
                    _sr2 &= ~7u;
                }
                break;
            case 0x04: _cr2 = v & 0x1F3F; break;
            case 0x08: _oar1 = v; break;
            case 0x0C: _oar2 = v; break;
            case 0x10:
                if ((_sr1 & Sb) != 0) Address(v);
                else if (_writing) { Soc.Host.WireWrite((byte)v); _sr1 |= Txe | Btf; }
                break;
            case 0x14: _sr1 &= v | 0xFF; break; // the error flags clear when written 0
            case 0x1C: _ccr = v & 0xCFFF; break;
            case 0x20: _trise = v & 0x3F; break;
        }
    }
}
