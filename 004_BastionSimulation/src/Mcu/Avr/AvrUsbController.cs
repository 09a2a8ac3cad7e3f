using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The 32U4's full-speed USB device controller as the host sees it through
/// <see cref="IUsbDevicePort"/>, plugged into a <see cref="UsbCore"/> that stands for the PC: the
/// PLL (PLLCSR), USBCON/UDCON (attached once the controller is enabled, its clock running and
/// DETACH cleared), the device interrupts of UDINT (SOF every millisecond, end of bus reset), the
/// address of UDADDR and seven endpoints selected by UENUM. An endpoint has UECONX/UECFGnX, the
/// flags of UEINTX (TXINI, RXOUTI, RXSTPI, NAK and STALL flags, FIFOCON, RWAL), its FIFO at UEDATX
/// with the byte count in UEBCLX, and one or two banks. The CDC data the host reads goes to the
/// board's serial monitor, and what is typed there goes out to the device.
/// </summary>
internal sealed class AvrUsbController : AvrChip.Block, IUsbDevicePort
{
    private const int Txini = 0x01, Stalledi = 0x02, Rxouti = 0x04, Rxstpi = 0x08, Nakouti = 0x10, Nakini = 0x40, Fifocon = 0x80, Rwal = 0x20;
    private const int Sofi = 0x04, Eorsti = 0x08;

    private sealed class Endpoint
    {
        public bool Enabled, Allocated, Stall;
        public int Config0, Config1, Flags, Enables, Size = 8, Banks = 1, ReadAt;
        public readonly List<byte> Fill = new();
        /// <summary>IN: banks handed to the host; OUT and control: the packets received, oldest first.</summary>
        public readonly Queue<byte[]> Packets = new();
        /// <summary>Control endpoint: the IN packet released by clearing TXINI.</summary>
        public byte[]? Armed;

        public bool Control => Config0 >> 6 == 0;
        public bool In => (Config0 & 1) != 0;

        public void Clear()
        {
            Fill.Clear();
            Packets.Clear();
            Armed = null;
            ReadAt = 0;
            Stall = false;
            Flags = !Control && In ? Txini : 0;
        }
    }

    private readonly Endpoint[] _endpoints = new Endpoint[7];
    private readonly UsbCore _pc = new();
    private int _usbcon, _udcon, _udint, _udien, _udaddr, _uenum, _pllcsr, _frame;
    private ulong _nextFrame;

    public AvrUsbController(AvrChip soc, int generalVector, int endpointVector) : base(soc)
    {
        for (int i = 0; i < _endpoints.Length; i++) _endpoints[i] = new Endpoint();
        soc.Map(0x49, () => (byte)(_pllcsr | ((_pllcsr & 2) != 0 ? 1 : 0)), v => _pllcsr = v & 0x12);
        soc.Map(0xD8, () => (byte)_usbcon, v => { _usbcon = v; if ((v & 0x80) == 0) ClearEndpoints(); Soc.Changed(); });
        soc.Map(0xD9, () => 0x01, null);   // VBUS present: the board is plugged in
        soc.Map(0xE0, () => (byte)_udcon, v => _udcon = v);
        soc.Map(0xE1, () => (byte)_udint, v => { _udint &= v; Soc.Changed(); });
        soc.Map(0xE2, () => (byte)_udien, v => { _udien = v; Soc.Changed(); });
        soc.Map(0xE3, () => (byte)_udaddr, v => _udaddr = v);
        soc.Map(0xE4, () => (byte)_frame, null);
        soc.Map(0xE5, () => (byte)(_frame >> 8), null);
        soc.Map(0xE8, ReadFlags, WriteFlags);
        soc.Map(0xE9, () => (byte)_uenum, v => _uenum = Math.Min(v & 7, 6));
        soc.Map(0xEA, null, v => { for (int i = 0; i < 7; i++) if ((v >> i & 1) != 0) _endpoints[i].Clear(); Soc.Changed(); });
        soc.Map(0xEB, () => (byte)((Selected.Enabled ? 1 : 0) | (Selected.Stall ? 0x20 : 0)), Control);
        soc.Map(0xEC, () => (byte)Selected.Config0, v => Selected.Config0 = v);
        soc.Map(0xED, () => (byte)Selected.Config1, Configure);
        soc.Map(0xEE, () => (byte)(Selected.Allocated ? 0x80 : 0), null);
        soc.Map(0xF0, () => (byte)Selected.Enables, v => { Selected.Enables = v; Soc.Changed(); });
        soc.Map(0xF1, ReadData, WriteData);
        soc.Map(0xF2, () => (byte)ByteCount(Selected), null);
        soc.Map(0xF4, () => (byte)Enumerable.Range(0, 7).Sum(i => Interrupting(_endpoints[i]) ? 1 << i : 0), null);
        soc.Source(generalVector, () => (_udint & _udien & 0x7F) != 0);
        soc.Source(endpointVector, () => _endpoints.Any(Interrupting));
        _pc.Attach(this);
        _pc.Received += data =>
        {
            foreach (byte b in data) Soc.Host.UartWrite(0, b);
            Soc.Host.SerialPrint(System.Text.Encoding.Latin1.GetString(data));
        };
    }

    private Endpoint Selected => _endpoints[_uenum];

    private static bool Interrupting(Endpoint e) => e.Enabled && (e.Flags & e.Enables & 0x5F) != 0;

    public override void Reset()
    {
        _usbcon = 0x20;
        _udcon = 1;
        _udint = _udien = _udaddr = _uenum = _pllcsr = 0;
        ClearEndpoints();
        _nextFrame = Cycles + Soc.CyclesFor(1e-3);
    }

    private void ClearEndpoints()
    {
        foreach (var e in _endpoints)
        {
            e.Enabled = e.Allocated = false;
            e.Config0 = e.Config1 = e.Enables = 0;
            e.Clear();
        }
    }

    // ---- Frames: the host's millisecond ---------------------------------------------------------

    public override void Sync(ulong now)
    {
        while (now >= _nextFrame)
        {
            _nextFrame += Soc.CyclesFor(1e-3);
            var typed = new List<byte>();
            while (Soc.Host.UartAvailable(0) > 0) typed.Add((byte)Soc.Host.UartRead(0));
            _pc.Send(typed.ToArray());
            _pc.Frame();
        }
    }

    public override ulong NextEvent => _nextFrame;

    // ---- Registers -----------------------------------------------------------------------------

    private void Control(byte v)
    {
        var e = Selected;
        e.Enabled = (v & 1) != 0;
        if ((v & 0x20) != 0) e.Stall = true;
        if ((v & 0x10) != 0) e.Stall = false;
    }

    private void Configure(byte v)
    {
        var e = Selected;
        e.Config1 = v;
        e.Allocated = (v & 2) != 0;
        e.Size = 8 << ((v >> 4) & 7);
        e.Banks = ((v >> 2) & 3) == 1 ? 2 : 1;
        e.Clear();
        Soc.Changed();
    }

    private static int ByteCount(Endpoint e)
    {
        if (e.Control ? (e.Flags & (Rxstpi | Rxouti)) == 0 : e.In) return e.Fill.Count;
        return e.Packets.TryPeek(out var bank) ? bank.Length - e.ReadAt : 0;
    }

    private byte ReadFlags()
    {
        var e = Selected;
        int v = e.Flags;
        if (e.Control) return (byte)v;
        bool current = e.In ? e.Packets.Count < e.Banks : e.Packets.Count > 0;
        if (current) v |= Fifocon;
        if (current && (e.In ? e.Fill.Count < e.Size : ByteCount(e) > 0)) v |= Rwal;
        return (byte)v;
    }

    /// <summary>
    /// Flags clear by writing zero (a one leaves them). On the control endpoint clearing RXSTPI or
    /// RXOUTI frees the bank (and after a SETUP, TXINI rises for the reply), clearing TXINI sends
    /// what was written; on the others clearing FIFOCON sends the IN bank or frees the OUT bank.
    /// </summary>
    private void WriteFlags(byte v)
    {
        var e = Selected;
        int cleared = e.Flags & ~v & (Txini | Stalledi | Rxouti | Rxstpi | Nakouti | Nakini);
        e.Flags &= ~cleared;
        if (e.Control)
        {
            if ((cleared & (Rxstpi | Rxouti)) != 0) { e.Packets.Clear(); e.ReadAt = 0; }
            if ((cleared & Rxstpi) != 0) e.Flags |= Txini;
            if ((cleared & Txini) != 0) { e.Armed = e.Fill.ToArray(); e.Fill.Clear(); }
        }
        else if ((v & Fifocon) == 0)
        {
            if (e.In && e.Packets.Count < e.Banks)
            {
                e.Packets.Enqueue(e.Fill.ToArray());
                e.Fill.Clear();
            }
            else if (!e.In && e.Packets.Count > 0)
            {
                e.Packets.Dequeue();
                e.ReadAt = 0;
                if (e.Packets.Count > 0) e.Flags |= Rxouti;
            }
        }
        Soc.Changed();
    }

    private byte ReadData()
    {
        var e = Selected;
        if (!e.Packets.TryPeek(out var bank) || (e.In && !e.Control) || e.ReadAt >= bank.Length) return 0;
        return bank[e.ReadAt++];
    }

    private void WriteData(byte v)
    {
        var e = Selected;
        if ((e.Control || e.In) && e.Fill.Count < e.Size) e.Fill.Add(v);
    }

    // ---- IUsbDevicePort ------------------------------------------------------------------------

    public bool Attached => (_usbcon & 0xA0) == 0x80 && (_udcon & 1) == 0 && (_pllcsr & 2) != 0;

    private int Address => (_udaddr & 0x80) != 0 ? _udaddr & 0x7F : 0;

    /// <summary>The endpoint a transaction reaches, null when the device is not there at that address.</summary>
    private Endpoint? Target(int address, int endpoint, out UsbResult result)
    {
        result = UsbResult.NoDevice;
        if (!Attached || address != Address) return null;
        result = UsbResult.Nak;
        if (endpoint is < 0 or > 6 || !_endpoints[endpoint].Enabled || !_endpoints[endpoint].Allocated) return null;
        var e = _endpoints[endpoint];
        if (e.Stall) { e.Flags |= Stalledi; result = UsbResult.Stall; Soc.Changed(); return null; }
        return e;
    }

    public void BusReset()
    {
        _udaddr = 0;
        for (int i = 1; i < _endpoints.Length; i++) _endpoints[i].Enabled = _endpoints[i].Allocated = false;
        foreach (var e in _endpoints) e.Clear();
        _udint |= Eorsti;
        Soc.Changed();
    }

    public void StartOfFrame(int frame)
    {
        _frame = frame & 0x7FF;
        _udint |= Sofi;
        Soc.Changed();
    }

    public UsbResult Setup(int address, byte[] packet)
    {
        if (!Attached || address != Address) return UsbResult.NoDevice;
        var e = _endpoints[0];
        if (!e.Enabled || !e.Allocated) return UsbResult.Nak;
        e.Clear();
        e.Packets.Enqueue(packet);
        e.Flags = Rxstpi;
        Soc.Changed();
        return UsbResult.Ack;
    }

    public UsbResult In(int address, int endpoint, int maxLength, out byte[] data, out bool data1)
    {
        data = [];
        data1 = false;
        if (Target(address, endpoint, out var result) is not { } e) return result;
        if (e.Control)
        {
            if (e.Armed is null) { e.Flags |= Nakini; Soc.Changed(); return UsbResult.Nak; }
            data = e.Armed;
            e.Armed = null;
        }
        else if (!e.In || !e.Packets.TryDequeue(out data!))
        {
            data = [];
            e.Flags |= Nakini;
            Soc.Changed();
            return UsbResult.Nak;
        }
        e.Flags |= Txini;
        Soc.Changed();
        return UsbResult.Ack;
    }

    public UsbResult Out(int address, int endpoint, byte[] data, bool data1)
    {
        if (Target(address, endpoint, out var result) is not { } e) return result;
        bool full = e.Control ? (e.Flags & (Rxouti | Rxstpi)) != 0 : e.In || e.Packets.Count >= e.Banks;
        if (full) { e.Flags |= Nakouti; Soc.Changed(); return UsbResult.Nak; }
        e.Packets.Enqueue(data);
        if (e.Control || e.Packets.Count == 1) { e.ReadAt = 0; e.Flags |= Rxouti; }
        Soc.Changed();
        return UsbResult.Ack;
    }
}
