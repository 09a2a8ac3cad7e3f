using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An RP2040 UART (ARM PL011): the baud rate from the peripheral clock and IBRD/FBRD, 32-entry FIFOs
/// (1 with FEN clear), frames shifted out at that rate, loopback, and the RX, RX-timeout and TX
/// interrupts. Its TX and RX pins are the board's serial line: what UART0 sends reaches the serial
/// monitor, and what the host has received for the unit fills the RX FIFO.
/// </summary>
public sealed class RpUart : RvReg32Device
{
    private const uint UartEn = 1, Lbe = 1 << 7, Txe = 1 << 8, Rxe = 1 << 9;
    private const uint RxIm = 1 << 4, TxIm = 1 << 5, RtIm = 1 << 6;

    private readonly IRpEnv _env;
    private readonly int _unit;
    private readonly Queue<byte> _tx = new(), _rx = new();
    private uint _ibrd, _fbrd, _lcrH, _cr, _ifls, _imsc, _dmacr;
    private bool _rtCleared;
    private double _txDone = double.NaN, _lastRx;

    public RpUart(IRpEnv env, int unit) { _env = env; _unit = unit; Reset(); }

    public void Reset()
    {
        _tx.Clear(); _rx.Clear();
        _ibrd = _fbrd = _lcrH = _imsc = _dmacr = 0;
        _rtCleared = false;
        _cr = Txe | Rxe;
        _ifls = 0x12;
        _txDone = double.NaN;
    }

    private int Depth => (_lcrH & 0x10) != 0 ? 32 : 1;
    private bool On(uint bit) => (_cr & UartEn) != 0 && (_cr & bit) != 0;
    public double Baud => _ibrd == 0 ? 0 : _env.PeriHz * 4 / (64 * _ibrd + _fbrd);
    private double FrameSeconds => (1 + 5 + (_lcrH >> 5 & 3) + ((_lcrH & 2) != 0 ? 1 : 0) + ((_lcrH & 8) != 0 ? 2 : 1)) / Math.Max(1, Baud);

    /// <summary>The FIFO trigger level, in entries, that IFLS selects (1/8 up to 7/8 of 32).</summary>
    private static int Trigger(uint sel) => (int)Math.Min(sel, 4) switch { 0 => 4, 1 => 8, 2 => 16, 3 => 24, _ => 28 };

    private uint Raw
    {
        get
        {
            uint ris = 0;
            if (Depth == 1 ? _rx.Count > 0 : _rx.Count >= Trigger(_ifls >> 3 & 7)) ris |= RxIm;
            if (Depth == 1 ? _tx.Count == 0 : _tx.Count <= Trigger(_ifls & 7)) ris |= TxIm;
            if (_rx.Count > 0 && !_rtCleared && _env.Started && _env.Now - _lastRx >= 32 / Math.Max(1, Baud)) ris |= RtIm;
            return ris;
        }
    }

    public bool InterruptPending => (Raw & _imsc) != 0;
    public bool TxDreq => (_dmacr & 2) != 0 && _tx.Count < Depth;
    public bool RxDreq => (_dmacr & 1) != 0 && _rx.Count > 0;

    /// <summary>The unit's pins were muxed anew: the host's serial line follows them and the baud rate.</summary>
    public void PinsChanged()
    {
        int Number(int gpio) => gpio >= 0 && _env.PinIndex(gpio) is >= 0 and var pin ? 100000 + pin : -1;
        _env.Host.UartBegin(_unit, (long)Baud, Number(_env.PinForUart(_unit, 1)), Number(_env.PinForUart(_unit, 0)));
    }

    public void Advance(double now)
    {
        if (On(Rxe) && (_cr & Lbe) == 0)
            while (_rx.Count < Depth && _env.Host.UartAvailable(_unit) > 0)
            {
                _rx.Enqueue((byte)_env.Host.UartRead(_unit));
                _lastRx = now; _rtCleared = false;
            }
        if (!On(Txe)) { _txDone = double.NaN; return; }
        while (_tx.Count > 0)
        {
            if (double.IsNaN(_txDone)) _txDone = now + FrameSeconds;
            if (now < _txDone - 1e-12) break;
            Send(_tx.Dequeue());
            _txDone = _tx.Count > 0 ? _txDone + FrameSeconds : double.NaN;
        }
    }

    public double SecondsToNextEvent(double now)
    {
        double d = double.IsNaN(_txDone) ? double.PositiveInfinity : Math.Max(0, _txDone - now);
        double timeout = _lastRx + 32 / Math.Max(1, Baud);
        if (_rx.Count > 0 && !_rtCleared && (_imsc & RtIm) != 0 && timeout > now) d = Math.Min(d, timeout - now);
        return d;
    }

    private void Send(byte b)
    {
        if ((_cr & Lbe) != 0) { if (_rx.Count < Depth) { _rx.Enqueue(b); _lastRx = _env.Now; _rtCleared = false; } return; }
        if (_unit == 0) _env.Host.SerialPrint(((char)b).ToString());
        _env.Host.UartWrite(_unit, b);
    }

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0x000:
                if (_rx.Count == 0) return 0;
                _rtCleared = false;
                return _rx.Dequeue();
            case 0x018: // FR: TXFE, RXFF, TXFF, RXFE, BUSY
                return (_tx.Count == 0 ? 0x80u : 0) | (_rx.Count >= Depth ? 0x40u : 0) | (_tx.Count >= Depth ? 0x20u : 0)
                     | (_rx.Count == 0 ? 0x10u : 0) | (_tx.Count > 0 ? 0x08u : 0);
            case 0x024: return _ibrd;
            case 0x028: return _fbrd;
            case 0x02C: return _lcrH;
            case 0x030: return _cr;
            case 0x034: return _ifls;
            case 0x038: return _imsc;
            case 0x03C: return Raw;
            case 0x040: return Raw & _imsc;
            case 0x048: return _dmacr;
            case >= 0xFE0 and <= 0xFFC: return ((uint[])[0x11, 0x10, 0x34, 0x00, 0x0D, 0xF0, 0x05, 0xB1])[(o - 0xFE0) / 4];
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o == 0 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x000:
                if (_tx.Count >= Depth) return; // a full FIFO drops the byte (overrun)
                if (_tx.Count == 0 && double.IsNaN(_txDone) && On(Txe) && _env.Started) _txDone = _env.Now + FrameSeconds;
                _tx.Enqueue((byte)v);
                break;
            case 0x024: _ibrd = v & 0xFFFF; break;
            case 0x028: _fbrd = v & 0x3F; break;
            case 0x02C: // writing LCR_H latches the divisor
                if (((_lcrH ^ v) & 0x10) != 0) { _tx.Clear(); _rx.Clear(); }
                _lcrH = v & 0xFF;
                PinsChanged();
                break;
            case 0x030:
                bool enabling = (_cr & UartEn) == 0 && (v & UartEn) != 0;
                _cr = v & 0xFF87;
                if (enabling) PinsChanged();
                break;
            case 0x034: _ifls = v & 0x3F; break;
            case 0x038: _imsc = v & 0x7FF; break;
            case 0x044: if ((v & RtIm) != 0) _rtCleared = true; break; // ICR: RX and TX follow the FIFO levels
            case 0x048: _dmacr = v & 7; break;
        }
    }

    protected override void Touched() => _env.UpdateLines();
}
