namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The TWI as an I2C master. TWCR starts, stops and moves bytes; TWINT rises after the bus time of
/// the step (a bit for a START, nine for a byte at the TWBR/TWPS rate) with the status codes of the
/// master transmitter and receiver in TWSR. On the board side the bytes go to the parts on the
/// SDA/SCL nets as the host's transactions: SLA+W is acknowledged when a part answers the address,
/// the data bytes of a write are handed on at the STOP or repeated START, and each byte read is
/// fetched from the part as the master asks for it.
/// </summary>
internal sealed class AvrTwi : AvrChip.Block
{
    private enum Phase { Idle, Started, Writing, Reading }

    private readonly (char Port, int Bit) _sda, _scl;
    private readonly List<byte> _buffer = new();
    private int _twbr, _twps, _twar, _twcr, _status;
    private byte _twdr, _next;
    private bool _twint, _busy, _begun, _haveByte;
    private ulong _done;
    private Phase _phase;
    private int _address;

    public AvrTwi(AvrChip soc, int vector, (char, int) sda, (char, int) scl) : base(soc)
    {
        _sda = sda;
        _scl = scl;
        soc.Map(0xB8, () => (byte)_twbr, v => _twbr = v);
        soc.Map(0xB9, () => (byte)(_status | _twps), v => _twps = v & 3);
        soc.Map(0xBA, () => (byte)_twar, v => _twar = v);
        soc.Map(0xBB, () => _twdr, v => { Sync(Cycles); if (_twint) _twdr = v; else _twcr |= 0x08; });
        soc.Map(0xBC, () => { Sync(Cycles); return (byte)((_twint ? 0x80 : 0) | _twcr); }, Control);
        soc.Source(vector, () => _twint && (_twcr & 1) != 0);
    }

    private ulong BitCycles => (ulong)(16 + 2 * _twbr * (1 << (2 * _twps)));

    public override void Reset()
    {
        _twbr = _twps = _twcr = 0;
        _twar = 0xFE;
        _twdr = 0xFF;
        _status = 0xF8;
        _twint = _busy = _haveByte = false;
        _phase = Phase.Idle;
        _buffer.Clear();
    }

    private void Control(byte v)
    {
        Sync(Cycles);
        _twcr = v & 0x75;
        if ((v & 0x04) == 0) { _phase = Phase.Idle; _twint = false; Soc.Changed(); return; }
        if (!_begun)
        {
            _begun = true;
            Soc.Host.WireBegin(Soc.Pin(_sda.Port, _sda.Bit).Number, Soc.Pin(_scl.Port, _scl.Bit).Number);
        }
        if ((v & 0x80) == 0) { Soc.Changed(); return; }
        _twint = false;
        bool start = (v & 0x20) != 0, stop = (v & 0x10) != 0;
        if (stop)
        {
            Flush(true);
            _phase = Phase.Idle;
            _twcr &= ~0x10;
            _status = 0xF8;
            if (!start) { Soc.Changed(); return; }
        }
        if (start)
        {
            Flush(false);
            _status = _phase == Phase.Idle ? 0x08 : 0x10;
            _phase = Phase.Started;
            Finish(1);
            return;
        }
        var host = Soc.Host;
        switch (_phase)
        {
            case Phase.Started:
                _address = _twdr >> 1;
                _buffer.Clear();
                if ((_twdr & 1) == 0)
                {
                    host.WireBeginTransmission(_address);
                    bool ack = host.WireEndTransmission(false) == 0;
                    _status = ack ? 0x18 : 0x20;
                    _phase = ack ? Phase.Writing : Phase.Idle;
                }
                else
                {
                    _haveByte = host.WireRequestFrom(_address, 1) == 1;
                    if (_haveByte) _next = (byte)host.WireRead();
                    _status = _haveByte ? 0x40 : 0x48;
                    _phase = _haveByte ? Phase.Reading : Phase.Idle;
                }
                break;
            case Phase.Writing:
                _buffer.Add(_twdr);
                _status = 0x28;
                break;
            case Phase.Reading:
                if (!_haveByte) _next = host.WireRequestFrom(_address, 1) == 1 ? (byte)host.WireRead() : (byte)0xFF;
                _haveByte = false;
                _twdr = _next;
                _status = (v & 0x40) != 0 ? 0x50 : 0x58;
                break;
            default:
                return;
        }
        Finish(9);
    }

    /// <summary>The bytes of a write go to the part, ending with a STOP or held for a repeated START.</summary>
    private void Flush(bool stop)
    {
        if (_phase != Phase.Writing) return;
        var host = Soc.Host;
        host.WireBeginTransmission(_address);
        foreach (byte b in _buffer) host.WireWrite(b);
        host.WireEndTransmission(stop);
        _buffer.Clear();
    }

    private void Finish(int bits)
    {
        _busy = true;
        _done = Cycles + (ulong)bits * BitCycles;
        Soc.Changed();
    }

    public override void Sync(ulong now)
    {
        if (!_busy || now < _done) return;
        _busy = false;
        _twint = true;
    }

    public override ulong NextEvent => _busy ? _done : ulong.MaxValue;
}
