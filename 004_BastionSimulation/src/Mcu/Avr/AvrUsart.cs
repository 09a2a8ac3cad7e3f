using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// A USART in asynchronous mode: UDRn with its one-byte transmit buffer in front of the shift
/// register, each frame taking (1 + data + parity + stop bits) × (UBRRn + 1) × 16 (8 with U2X)
/// cycles; the RX, UDRE and TX interrupts. Transmitted bytes go to the board's UART of the same
/// number (and, for the one behind the board's USB serial, to the serial monitor); received bytes
/// come from it into the two-byte receive FIFO at the line's pace.
/// </summary>
internal sealed class AvrUsart : AvrChip.Block
{
    private readonly int _index;
    private readonly bool _monitor;
    private readonly (char Port, int Bit) _rxPin, _txPin;
    private readonly Queue<byte> _rx = new();
    private int _a, _b, _c, _ubrr;
    private byte _udr;
    private bool _udrFull, _shifting, _txc, _txDriven, _hostHasData;
    private ulong _shiftEnd, _rxReady, _rxLook;

    /// <param name="index">The USART's number, which is the board's UART index.</param>
    /// <param name="monitor">True for the USART wired to the board's USB serial (the serial monitor).</param>
    public AvrUsart(AvrChip soc, int index, int baseAddress, int rxVector, (char, int) rxPin, (char, int) txPin, bool monitor) : base(soc)
    {
        _index = index;
        _monitor = monitor;
        _rxPin = rxPin;
        _txPin = txPin;
        soc.Map(baseAddress, ReadStatus, v => { Sync(Cycles); if ((v & 0x40) != 0) _txc = false; _a = v & 3; Soc.Changed(); });
        soc.Map(baseAddress + 1, () => (byte)_b, v => { Sync(Cycles); _b = v; Begin(); Soc.Changed(); });
        soc.Map(baseAddress + 2, () => (byte)_c, v => { _c = v; Begin(); });
        soc.Map(baseAddress + 4, () => (byte)_ubrr, v => { _ubrr = (_ubrr & 0xF00) | v; Begin(); });
        soc.Map(baseAddress + 5, () => (byte)(_ubrr >> 8), v => _ubrr = (_ubrr & 0xFF) | (v & 0x0F) << 8);
        soc.Map(baseAddress + 6, ReadData, Transmit);
        soc.Source(rxVector, () => (_b & 0x80) != 0 && _rx.Count > 0);
        soc.Source(rxVector + 1, () => (_b & 0x20) != 0 && !_udrFull);
        soc.Source(rxVector + 2, () => (_b & 0x40) != 0 && _txc, () => _txc = false);
    }

    private bool RxEnabled => (_b & 0x10) != 0;
    private bool TxEnabled => (_b & 0x08) != 0;

    private int FrameBits
    {
        get
        {
            int data = 5 + ((_c >> 1) & 3) + ((_b & 4) != 0 ? 4 : 0);
            return 1 + Math.Min(data, 9) + ((_c & 0x20) != 0 ? 1 : 0) + ((_c & 8) != 0 ? 2 : 1);
        }
    }

    private ulong FrameCycles => (ulong)((_ubrr + 1) * ((_a & 2) != 0 ? 8 : 16) * FrameBits);

    public override void Reset()
    {
        _rx.Clear();
        _a = 0; _b = 0; _c = 0x06; _ubrr = 0;
        _udrFull = _shifting = _txc = _hostHasData = false;
        _rxReady = _rxLook = 0;
        if (_txDriven) { Soc.Port(_txPin.Port).Override(_txPin.Bit, false); _txDriven = false; }
    }

    /// <summary>Tells the board the line's speed and pins once the USART is on; TXD idles high while the transmitter is enabled.</summary>
    private void Begin()
    {
        if (TxEnabled != _txDriven)
        {
            _txDriven = TxEnabled;
            var port = Soc.Port(_txPin.Port);
            port.Override(_txPin.Bit, _txDriven);
            int pad = port.PadOf(_txPin.Bit);
            if (_txDriven && pad >= 0) { Soc.Host.PinMode(pad, SketchPinMode.Output); Soc.Host.DigitalWrite(pad, true); }
        }
        if (!RxEnabled && !TxEnabled) return;
        double baud = Soc.CoreHz / (((_a & 2) != 0 ? 8 : 16) * (_ubrr + 1.0));
        Soc.Host.UartBegin(_index, (long)Math.Round(baud), Soc.Pin(_rxPin.Port, _rxPin.Bit).Number, Soc.Pin(_txPin.Port, _txPin.Bit).Number);
    }

    private byte ReadStatus()
    {
        Sync(Cycles);
        int v = (_rx.Count > 0 ? 0x80 : 0) | (_txc ? 0x40 : 0) | (_udrFull ? 0 : 0x20) | _a;
        return (byte)v;
    }

    private byte ReadData()
    {
        Sync(Cycles);
        if (!_rx.TryDequeue(out byte b)) return 0;
        Soc.Changed();
        return b;
    }

    private void Transmit(byte b)
    {
        Sync(Cycles);
        if (!TxEnabled) return;
        if (!_shifting)
        {
            Emit(b);
            _shifting = true;
            _shiftEnd = Cycles + FrameCycles;
        }
        else if (!_udrFull)
        {
            _udr = b;
            _udrFull = true;
        }
        Soc.Changed();
    }

    private void Emit(byte b)
    {
        Soc.Host.UartWrite(_index, b);
        if (_monitor) Soc.Host.SerialPrint(((char)b).ToString());
    }

    /// <summary>Bytes waiting on the board's side are looked for before a run (at most once a character time) and, while some wait, at the line's pace.</summary>
    public override void BeginStep() => Receive(Cycles, true);

    private void Receive(ulong now, bool poll)
    {
        if (!RxEnabled || _rx.Count >= 2 || now < _rxReady || !(poll ? now >= _rxLook : _hostHasData)) return;
        _rxLook = now + FrameCycles;
        if (Soc.Host.UartAvailable(_index) > 0)
        {
            _rx.Enqueue((byte)Soc.Host.UartRead(_index));
            _rxReady = now + FrameCycles;
        }
        _hostHasData = Soc.Host.UartAvailable(_index) > 0;
    }

    public override void Sync(ulong now)
    {
        while (_shifting && now >= _shiftEnd)
        {
            if (_udrFull)
            {
                Emit(_udr);
                _udrFull = false;
                _shiftEnd += FrameCycles;
            }
            else
            {
                _shifting = false;
                _txc = true;
            }
        }
        Receive(now, false);
    }

    public override ulong NextEvent
    {
        get
        {
            ulong next = _shifting ? _shiftEnd : ulong.MaxValue;
            if (_hostHasData && RxEnabled && _rx.Count < 2) next = Math.Min(next, _rxReady);
            return next;
        }
    }
}
