namespace Bastion.Simulation.Usb;

/// <summary>
/// The virtual USB host a microcontroller's device controller (an <see cref="IUsbDevicePort"/>) is
/// plugged into, as a PC with a terminal open on the board's serial port: it waits out the connect
/// debounce, resets the bus, enumerates the device with the standard requests, opens its CDC ACM
/// port (line coding, then DTR and RTS) and from then on carries bytes both ways on the CDC bulk
/// endpoints. One full-speed device; its owner calls <see cref="Frame"/> once per simulated millisecond.
/// </summary>
public sealed class UsbCore
{
    private const int DebounceFrames = 100, ResetFrames = 10, RecoveryFrames = 10, TransactionsPerFrame = 32;
    private const int AssignedAddress = 1;

    /// <summary>A control transfer: its SETUP packet, the data of an OUT data stage, what to do with the reply.</summary>
    private sealed record Request(byte[] Setup, byte[]? Data, Action<byte[]>? Done, bool MayStall = false);

    private IUsbDevicePort? _port;
    private readonly Queue<Request> _requests = new();
    private readonly List<byte> _reply = new();
    private readonly List<byte> _tx = new();
    private Request? _current;
    private int _stage, _sent, _wait, _frame, _address, _maxPacket0 = 8;
    private bool _toggle, _outToggle;
    private int _bulkIn = -1, _bulkOut = -1, _bulkInSize = 64, _bulkOutSize = 64, _commInterface;

    public UsbHostState State { get; private set; }

    /// <summary>Why enumeration stopped, while <see cref="State"/> is Error.</summary>
    public string? Error { get; private set; }

    /// <summary>Bytes the device sent on its CDC bulk IN endpoint, one packet at a time.</summary>
    public event Action<byte[]>? Received;

    /// <summary>Plugs a device in; enumeration starts over.</summary>
    public void Attach(IUsbDevicePort port)
    {
        _port = port;
        Reset();
    }

    /// <summary>Back to no device seen: the host starts again from the connect debounce.</summary>
    public void Reset()
    {
        State = UsbHostState.Detached;
        Error = null;
        _requests.Clear();
        _tx.Clear();
        _current = null;
        _address = 0;
        _maxPacket0 = 8;
        _bulkIn = _bulkOut = -1;
    }

    /// <summary>Bytes for the device's CDC bulk OUT endpoint (what is typed into the terminal).</summary>
    public void Send(ReadOnlySpan<byte> data)
    {
        foreach (byte b in data) _tx.Add(b);
    }

    /// <summary>
    /// One 1 ms frame: the bus state moves on, a start-of-frame goes out once the device is out of
    /// reset, then transactions run until the device NAKs. True when a transaction completed.
    /// </summary>
    public bool Frame()
    {
        if (_port is null) return false;
        if (!_port.Attached)
        {
            if (State != UsbHostState.Detached) Reset();
            return false;
        }
        switch (State)
        {
            case UsbHostState.Detached:
                State = UsbHostState.Debounce; _wait = DebounceFrames;
                return false;
            case UsbHostState.Debounce:
                if (--_wait <= 0) { State = UsbHostState.Reset; _wait = ResetFrames; }
                return false;
            case UsbHostState.Reset:
                if (--_wait > 0) return false;
                _port.BusReset();
                _address = 0;
                State = UsbHostState.Recovery; _wait = RecoveryFrames;
                return false;
            case UsbHostState.Error:
                return false;
        }
        _frame = (_frame + 1) & 0x7FF;
        _port.StartOfFrame(_frame);
        if (State == UsbHostState.Recovery)
        {
            if (--_wait <= 0) BeginEnumeration();
            return false;
        }
        bool completed = false;
        for (int n = 0; n < TransactionsPerFrame && State != UsbHostState.Error; n++)
        {
            UsbResult? result = _current != null || _requests.Count > 0 ? ControlStep() : State == UsbHostState.Configured && _bulkIn >= 0 ? BulkStep() : null;
            if (result is null or UsbResult.Nak or UsbResult.NoDevice) break;
            completed = true;
        }
        if (State == UsbHostState.Enumerating && _current == null && _requests.Count == 0) State = UsbHostState.Configured;
        return completed;
    }

    private static byte[] SetupPacket(int requestType, int request, int value, int index, int length)
        => [(byte)requestType, (byte)request, (byte)value, (byte)(value >> 8), (byte)index, (byte)(index >> 8), (byte)length, (byte)(length >> 8)];

    /// <summary>
    /// The standard sequence: the first 8 bytes of the device descriptor (for endpoint 0's packet
    /// size), SET_ADDRESS, the whole device descriptor, the configuration descriptor's header and then
    /// all of it, SET_CONFIGURATION, and for a CDC ACM function the port opened.
    /// </summary>
    private void BeginEnumeration()
    {
        State = UsbHostState.Enumerating;
        _requests.Enqueue(new Request(SetupPacket(0x80, 6, 0x0100, 0, 8), null, d =>
        {
            if (d.Length < 8 || d[1] != 1) Fail("the device descriptor is malformed");
            else _maxPacket0 = d[7];
        }));
        _requests.Enqueue(new Request(SetupPacket(0x00, 5, AssignedAddress, 0, 0), null, _ => _address = AssignedAddress));
        _requests.Enqueue(new Request(SetupPacket(0x80, 6, 0x0100, 0, 18), null, null));
        _requests.Enqueue(new Request(SetupPacket(0x80, 6, 0x0200, 0, 9), null, d =>
        {
            if (d.Length < 4) { Fail("the configuration descriptor is malformed"); return; }
            _requests.Enqueue(new Request(SetupPacket(0x80, 6, 0x0200, 0, d[2] | d[3] << 8), null, Configure));
        }));
    }

    /// <summary>Finds the CDC interfaces and bulk endpoints in the configuration, then selects it.</summary>
    private void Configure(byte[] config)
    {
        int interfaceClass = -1;
        for (int i = 0; i + 1 < config.Length && config[i] > 0; i += config[i])
        {
            int type = config[i + 1];
            if (type == 4 && i + 5 < config.Length)
            {
                interfaceClass = config[i + 5];
                if (interfaceClass == 2) _commInterface = config[i + 2];
            }
            else if (type == 5 && i + 5 < config.Length && interfaceClass == 0x0A && (config[i + 3] & 3) == 2)
            {
                int size = config[i + 4] | config[i + 5] << 8;
                if ((config[i + 2] & 0x80) != 0) { _bulkIn = config[i + 2] & 0x0F; _bulkInSize = size; }
                else { _bulkOut = config[i + 2] & 0x0F; _bulkOutSize = size; }
            }
        }
        _requests.Enqueue(new Request(SetupPacket(0x00, 9, config.Length > 5 ? config[5] : 1, 0, 0), null, _ => _outToggle = false));
        if (_bulkIn < 0 || _bulkOut < 0) return;
        // SET_LINE_CODING 115200 8N1, then SET_CONTROL_LINE_STATE with DTR and RTS: the port is open.
        _requests.Enqueue(new Request(SetupPacket(0x21, 0x20, 0, _commInterface, 7), [0x00, 0xC2, 0x01, 0x00, 0, 0, 8], null, true));
        _requests.Enqueue(new Request(SetupPacket(0x21, 0x22, 3, _commInterface, 0), null, null, true));
    }

    private void Fail(string why)
    {
        State = UsbHostState.Error;
        Error = why;
        _requests.Clear();
        _current = null;
    }

    /// <summary>One transaction of the control transfer in hand: SETUP, a data packet, or the status stage.</summary>
    private UsbResult ControlStep()
    {
        if (_current == null) { _current = _requests.Dequeue(); _stage = 0; _sent = 0; _reply.Clear(); }
        var r = _current;
        int length = r.Setup[6] | r.Setup[7] << 8;
        bool toHost = (r.Setup[0] & 0x80) != 0;
        UsbResult result;
        switch (_stage)
        {
            case 0:
                result = _port!.Setup(_address, r.Setup);
                if (result == UsbResult.Ack) { _toggle = true; _stage = length == 0 ? 2 : 1; }
                break;
            case 1 when toHost:
                result = _port!.In(_address, 0, _maxPacket0, out var data, out _);
                if (result == UsbResult.Ack)
                {
                    _reply.AddRange(data);
                    if (data.Length < _maxPacket0 || _reply.Count >= length) _stage = 2;
                }
                break;
            case 1:
                var chunk = r.Data!.AsSpan(_sent, Math.Min(_maxPacket0, r.Data!.Length - _sent)).ToArray();
                result = _port!.Out(_address, 0, chunk, _toggle);
                if (result == UsbResult.Ack)
                {
                    _toggle = !_toggle;
                    _sent += chunk.Length;
                    if (_sent >= r.Data.Length) _stage = 2;
                }
                break;
            default:
                // The status stage goes the other way, a zero-length DATA1 packet.
                result = toHost ? _port!.Out(_address, 0, [], true) : _port!.In(_address, 0, 0, out _, out _);
                if (result == UsbResult.Ack)
                {
                    _current = null;
                    r.Done?.Invoke(_reply.Take(length).ToArray());
                }
                break;
        }
        if (result == UsbResult.Stall)
        {
            if (r.MayStall) _current = null;
            else Fail($"the device stalled request {r.Setup[1]} (value 0x{r.Setup[2] | r.Setup[3] << 8:X4})");
        }
        else if (result == UsbResult.NoDevice) Fail($"no device answers at address {_address}");
        return result;
    }

    /// <summary>One bulk transaction: what waits to go out first, else a poll of the IN endpoint.</summary>
    private UsbResult BulkStep()
    {
        if (_tx.Count > 0)
        {
            var chunk = _tx.Take(_bulkOutSize).ToArray();
            var result = _port!.Out(_address, _bulkOut, chunk, _outToggle);
            if (result == UsbResult.Ack) { _outToggle = !_outToggle; _tx.RemoveRange(0, chunk.Length); }
            if (result != UsbResult.Nak) return result;
        }
        var r = _port!.In(_address, _bulkIn, _bulkInSize, out var data, out _);
        if (r == UsbResult.Ack && data.Length > 0) Received?.Invoke(data);
        return r;
    }
}
