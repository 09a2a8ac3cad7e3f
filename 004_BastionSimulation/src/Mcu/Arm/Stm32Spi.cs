namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An STM32 SPI as the bus master of the board: once SPE is set it takes its SCK/MISO/MOSI pins and
/// tells the board the clock (the bus clock over BR) and mode; each frame written to DR (8 bits, or
/// 16 with DFF, most or least significant bit first) goes to the parts on the bus at once and what
/// they return waits in DR (RXNE). Chip selects are GPIO pins the program drives. Interrupts for
/// RXNE and TXE as CR2 enables them.
/// </summary>
public sealed class Stm32Spi : Stm32Block
{
    private const uint Rxne = 1, Txe = 2;

    private readonly int _unit, _bus;
    private uint _cr1, _cr2, _sr, _dr, _crcpr;

    public Stm32Spi(IStm32Env soc, int unit) : base(soc)
    {
        _unit = unit;
        _bus = unit == 1 ? 2 : 1;
    }

    public void Reset()
    {
        _cr1 = _cr2 = _dr = 0;
        _sr = Txe;
        _crcpr = 7;
    }

    public bool InterruptPending => (_cr2 >> 6 & _sr & (Rxne | Txe)) != 0;

    private bool LsbFirst => (_cr1 & 0x80) != 0;

    /// <summary>One byte each way; the board's parts take the most significant bit first, so an LSB-first byte is mirrored both ways.</summary>
    private int Transfer(int b)
    {
        static int Mirror(int v) { int r = 0; for (int i = 0; i < 8; i++) r |= (v >> i & 1) << (7 - i); return r; }
        if (LsbFirst) b = Mirror(b);
        int received = Soc.Host.SpiTransfer(b) & 0xFF;
        return LsbFirst ? Mirror(received) : received;
    }

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0x00: return _cr1;
            case 0x04: return _cr2;
            case 0x08: return _sr;
            case 0x0C: _sr &= ~Rxne; return _dr;
            case 0x10: return _crcpr;
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o == 0x0C ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x00:
            {
                bool starting = (v & 0x40) != 0 && (_cr1 & 0x40) == 0;
                _cr1 = v & 0xFFFF;
                if (starting) Begin();
                break;
            }
            case 0x04: _cr2 = v & 0xF7; break;
            case 0x08: _sr &= v | ~0x10u; break; // CRCERR clears when written 0
            case 0x0C:
                if ((_cr1 & 0x44) != 0x44) break; // SPE and MSTR
                _dr = (_cr1 & 0x800) != 0 ? (uint)(Transfer((int)(v >> 8 & 0xFF)) << 8 | Transfer((int)(v & 0xFF))) : (uint)Transfer((int)(v & 0xFF));
                _sr |= Rxne | Txe;
                break;
            case 0x10: _crcpr = v & 0xFFFF; break;
        }
    }

    private void Begin()
    {
        long Number(string signal) => Soc.PinIndex(Soc.SignalPin($"SPI{_unit}_{signal}")) is >= 0 and var pin ? 100000 + pin : -1;
        var host = Soc.Host;
        host.SpiBegin(Number("SCK"), Number("MISO"), Number("MOSI"));
        host.SpiConfigure((long)(Soc.ApbHz(_bus) / (2 << (int)(_cr1 >> 3 & 7))), LsbFirst ? 0 : 1, (int)(_cr1 & 3));
    }
}
