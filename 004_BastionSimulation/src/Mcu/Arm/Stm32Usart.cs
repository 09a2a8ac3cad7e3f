namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An STM32 USART as a serial line of the board (USARTn is the host's UART n-1, and USART1 is the
/// board's Serial, so what it sends also reaches the Serial tab). BRR divides the bus clock into
/// the baud rate; a byte written to DR leaves at once when the line is free, else waits in DR (TXE
/// clear) for the frame on the line to end; TC sets when the line goes idle. Bytes the board sends
/// arrive in DR one at a time (RXNE) as the chip advances. Interrupts for TXE, TC, RXNE and IDLE as
/// CR1 enables them.
/// </summary>
public sealed class Stm32Usart : Stm32Block
{
    private const uint Rxne = 1 << 5, Tc = 1 << 6, Txe = 1 << 7, Ue = 1 << 13, Te = 1 << 3, Re = 1 << 2;

    private readonly int _unit, _bus;
    private uint _sr, _dr, _brr, _cr1, _cr2, _cr3, _gtpr;
    private int _waiting = -1;
    private bool _sending;
    private double _lineFreeAt;

    public Stm32Usart(IStm32Env soc, int unit) : base(soc)
    {
        _unit = unit;
        _bus = unit == 1 ? 2 : 1;
    }

    private int Uart => _unit - 1;

    private double Baud => _brr == 0 ? 9600 : Soc.ApbHz(_bus) / _brr;

    /// <summary>Start, 8 or 9 data bits (M) and a stop bit.</summary>
    private double FrameSeconds => ((_cr1 & 1 << 12) != 0 ? 11 : 10) / Baud;

    public void Reset()
    {
        _sr = Tc | Txe;
        _dr = _brr = _cr1 = _cr2 = _cr3 = _gtpr = 0;
        _waiting = -1;
        _sending = false;
        _lineFreeAt = 0;
    }

    public bool InterruptPending => (_sr & _cr1 & (Txe | Tc | Rxne | 1 << 4)) != 0 || (_cr1 & Rxne) != 0 && (_sr & 1 << 3) != 0;

    private void Send(byte b, double at)
    {
        if (_unit == 1) Soc.Host.SerialPrint(((char)b).ToString());
        Soc.Host.UartWrite(Uart, b);
        _sending = true;
        _lineFreeAt = at + FrameSeconds;
    }

    /// <summary>The line up to now: the frame in flight ends and the waiting byte follows; a received byte fills an empty DR.</summary>
    public void Advance(double now)
    {
        Transmit(now);
        if ((_cr1 & (Ue | Re)) == (Ue | Re) && (_sr & Rxne) == 0 && Soc.Host.UartAvailable(Uart) > 0)
        {
            _dr = (uint)Soc.Host.UartRead(Uart) & 0xFF;
            _sr |= Rxne;
        }
    }

    /// <summary>The transmit side up to now: what a program polling SR waits on.</summary>
    private void Transmit(double now)
    {
        while (_sending && now >= _lineFreeAt)
        {
            if (_waiting >= 0) { Send((byte)_waiting, _lineFreeAt); _waiting = -1; _sr |= Txe; }
            else { _sending = false; _sr |= Tc; }
        }
    }

    public double SecondsToNextEvent(double now) => _sending ? Math.Max(0, _lineFreeAt - now) : double.PositiveInfinity;

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0x00: Transmit(Soc.Now); return _sr;
            case 0x04:
                _sr &= ~(Rxne | 1 << 3);
                return _dr;
            case 0x08: return _brr;
            case 0x0C: return _cr1;
            case 0x10: return _cr2;
            case 0x14: return _cr3;
            case 0x18: return _gtpr;
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o is 0x00 or 0x04 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x00: _sr &= v | ~(Rxne | Tc); break; // RXNE and TC clear when written 0
            case 0x04:
            {
                if ((_cr1 & (Ue | Te)) != (Ue | Te)) break;
                double now = Soc.Now;
                Transmit(now);
                _sr &= ~Tc;
                if (!_sending) Send((byte)v, now);
                else { _waiting = (byte)v; _sr &= ~Txe; }
                break;
            }
            case 0x08: _brr = v & 0xFFFF; Begin(); break;
            case 0x0C: _cr1 = v & 0x3FFF; Begin(); break;
            case 0x10: _cr2 = v & 0x7F7F; break;
            case 0x14: _cr3 = v & 0x7FF; break;
            case 0x18: _gtpr = v & 0xFFFF; break;
        }
    }

    /// <summary>Tells the board the line's baud rate and pins once the USART is on.</summary>
    private void Begin()
    {
        if ((_cr1 & Ue) == 0) return;
        long Number(string signal) => Soc.PinIndex(Soc.SignalPin(signal)) is >= 0 and var pin ? 100000 + pin : -1;
        Soc.Host.UartBegin(Uart, (long)Math.Round(Baud), Number($"USART{_unit}_RX"), Number($"USART{_unit}_TX"));
    }
}
