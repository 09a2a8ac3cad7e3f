using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An RP2040 I2C controller (Synopsys DW_apb_i2c) as a master on the parts wired to its SDA/SCL pins.
/// A command written to IC_DATA_CMD runs on the board's bus at once — writes are gathered until a
/// STOP or a read and then sent as one transaction, each read fetches one byte — and its outcome
/// (the received byte, STOP_DET, an abort when no part answers) shows once the bytes would have taken
/// their nine SCL periods.
/// </summary>
public sealed class RpI2c : RvReg32Device
{
    private const uint RxUnder = 1, RxOver = 2, RxFull = 4, TxOver = 8, TxEmpty = 16, TxAbrt = 64,
        Activity = 256, StopDet = 512, StartDet = 1024;

    /// <summary>A command on its way: when it completes, and what it leaves behind.</summary>
    private readonly record struct Done(double At, int Rx, bool Stop, uint Abort);

    private readonly IRpEnv _env;
    private readonly int _unit;
    private readonly Queue<Done> _pending = new();
    private readonly Queue<byte> _rx = new();
    private readonly List<byte> _writes = new();
    private uint _con, _tar, _enable, _mask, _rxTl, _txTl, _raw, _abortSource, _ssHcnt, _ssLcnt, _fsHcnt, _fsLcnt, _dmaCr;
    private bool _inTransaction, _flushed;
    private int _sda = -1, _scl = -1;
    private double _busyUntil;

    public RpI2c(IRpEnv env, int unit) { _env = env; _unit = unit; Reset(); }

    public void Reset()
    {
        _pending.Clear(); _rx.Clear(); _writes.Clear();
        _con = 0x7F; _tar = 0x55; _enable = 0; _mask = 0x8FF; _rxTl = _txTl = 0; _raw = 0; _abortSource = 0;
        _ssHcnt = 0x28; _ssLcnt = 0x2F; _fsHcnt = 0x06; _fsLcnt = 0x0D; _dmaCr = 0;
        _inTransaction = _flushed = false;
        _busyUntil = 0;
        _sda = _scl = -1;
    }

    private double SclHz
    {
        get
        {
            uint counts = (_con >> 1 & 3) == 1 ? _ssHcnt + _ssLcnt : _fsHcnt + _fsLcnt;
            return counts == 0 ? 100_000 : _env.SysHz / counts;
        }
    }

    private uint RawStatus
    {
        get
        {
            uint raw = _raw;
            if (_rx.Count > _rxTl) raw |= RxFull;
            if (_pending.Count <= _txTl && ((_con & 0x100) == 0 || _pending.Count == 0)) raw |= TxEmpty;
            if (_pending.Count > 0) raw |= Activity;
            return raw;
        }
    }

    public bool InterruptPending => (RawStatus & _mask) != 0;

    /// <summary>The unit's pins were muxed anew (as host pin numbers, -1 for the board's default SDA/SCL).</summary>
    public void PinsChanged()
    {
        int Number(int gpio) => gpio >= 0 && _env.PinIndex(gpio) is >= 0 and var pin ? 100000 + pin : -1;
        _sda = Number(_env.PinForI2c(_unit, 0));
        _scl = Number(_env.PinForI2c(_unit, 1));
    }

    /// <summary>Both units share the host's one bus, so it is pointed at this unit's pins before each transaction.</summary>
    private void Select() => _env.Host.WireBegin(_sda, _scl);

    /// <summary>Sends the gathered write bytes; the abort source for a part that did not answer, else 0.</summary>
    private uint FlushWrites(bool stop)
    {
        var host = _env.Host;
        Select();
        host.WireBeginTransmission((int)(_tar & 0x7F));
        foreach (var b in _writes) host.WireWrite(b);
        int status = host.WireEndTransmission(stop);
        _writes.Clear();
        _flushed = true;
        return status switch { 0 => 0u, 2 => 1u, _ => 8u }; // ABRT_7B_ADDR_NOACK, ABRT_TXDATA_NOACK
    }

    private void Command(uint v)
    {
        if (_pending.Count >= 16) { _raw |= TxOver; return; }
        if (_abortSource != 0) return; // the FIFO stays flushed until CLR_TX_ABRT is read
        if (!_inTransaction) { _inTransaction = true; _flushed = false; _raw |= StartDet; }
        bool stop = (v & 0x200) != 0;
        uint abort = 0;
        int rx = -1;
        if ((v & 0x100) != 0) // a read
        {
            if (_writes.Count > 0) abort = FlushWrites(false);
            if (abort == 0)
            {
                Select();
                if (_env.Host.WireRequestFrom((int)(_tar & 0x7F), 1) == 1) rx = _env.Host.WireRead() & 0xFF;
                else abort = 1;
            }
        }
        else
        {
            _writes.Add((byte)v);
            if (stop) abort = FlushWrites(true);
        }
        if (abort != 0) { _writes.Clear(); stop = true; }
        if (stop) _inTransaction = false;
        double start = Math.Max(_busyUntil, _env.Now);
        _busyUntil = start + 9 / SclHz;
        _pending.Enqueue(new Done(_busyUntil, rx, stop, abort));
        if (abort != 0) _abortSource = abort;
    }

    public void Advance(double now)
    {
        while (_pending.Count > 0 && _pending.Peek().At <= now)
        {
            var d = _pending.Dequeue();
            if (d.Rx >= 0) { if (_rx.Count < 16) _rx.Enqueue((byte)d.Rx); else _raw |= RxOver; }
            if (d.Abort != 0) { _raw |= TxAbrt; _pending.Clear(); }
            if (d.Stop) _raw |= StopDet;
        }
    }

    public double SecondsToNextEvent(double now) => _pending.Count > 0 ? Math.Max(0, _pending.Peek().At - now) : double.PositiveInfinity;

    private uint Clear(uint bits) { _raw &= ~bits; return 0; }

    protected override uint ReadReg(uint o)
    {
        if (_env.Started) Advance(_env.Now);
        switch (o)
        {
            case 0x00: return _con;
            case 0x04: return _tar;
            case 0x10:
                if (_rx.Count == 0) { _raw |= RxUnder; return 0; }
                return _rx.Dequeue();
            case 0x14: return _ssHcnt;
            case 0x18: return _ssLcnt;
            case 0x1C: return _fsHcnt;
            case 0x20: return _fsLcnt;
            case 0x2C: return RawStatus & _mask;
            case 0x30: return _mask;
            case 0x34: return RawStatus;
            case 0x38: return _rxTl;
            case 0x3C: return _txTl;
            case 0x40: _abortSource = 0; return Clear(RxUnder | RxOver | TxOver | TxAbrt | Activity | StopDet | StartDet);
            case 0x44: return Clear(RxUnder);
            case 0x48: return Clear(RxOver);
            case 0x4C: return Clear(TxOver);
            case 0x54: _abortSource = 0; return Clear(TxAbrt);
            case 0x5C: return Clear(Activity);
            case 0x60: return Clear(StopDet);
            case 0x64: return Clear(StartDet);
            case 0x6C: return _enable;
            case 0x70: // IC_STATUS: ACTIVITY, TFNF, TFE, RFNE, RFF, MST_ACTIVITY
                return (_pending.Count > 0 ? 0x21u : 0) | (_pending.Count < 16 ? 2u : 0) | (_pending.Count == 0 ? 4u : 0)
                     | (_rx.Count > 0 ? 8u : 0) | (_rx.Count >= 16 ? 16u : 0);
            case 0x74: return (uint)_pending.Count;
            case 0x78: return (uint)_rx.Count;
            case 0x80: return _abortSource;
            case 0x88: return _dmaCr;
            case 0x9C: return _enable & 1;
            case 0xF4: return 0x000F0FEE; // COMP_PARAM_1: 16-deep FIFOs, fast mode
            case 0xF8: return 0x3230312A;
            case 0xFC: return 0x44570140;
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o == 0x10 || o >= 0x40 && o <= 0x68 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x00: _con = v & 0x7FF; break;
            case 0x04: _tar = v & 0xFFF; break;
            case 0x10: if ((_enable & 1) != 0) Command(v); break;
            case 0x14: _ssHcnt = v & 0xFFFF; break;
            case 0x18: _ssLcnt = v & 0xFFFF; break;
            case 0x1C: _fsHcnt = v & 0xFFFF; break;
            case 0x20: _fsLcnt = v & 0xFFFF; break;
            case 0x30: _mask = v & 0x1FFF; break;
            case 0x38: _rxTl = v & 0xFF; break;
            case 0x3C: _txTl = v & 0xFF; break;
            case 0x6C:
                // Disabling ends what was half sent, and empties the FIFOs.
                if ((v & 1) == 0 && (_enable & 1) != 0)
                {
                    if (_inTransaction && !_flushed && _writes.Count > 0) FlushWrites(true);
                    _writes.Clear(); _pending.Clear(); _rx.Clear(); _inTransaction = false;
                }
                _enable = v & 3;
                break;
            case 0x88: _dmaCr = v & 3; break;
        }
    }

    protected override void Touched() => _env.UpdateLines();
}
