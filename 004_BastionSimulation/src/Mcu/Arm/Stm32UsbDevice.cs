/*
 * Models a USB device peripheral from two sides. Firmware reads and writes its registers through
 * ReadReg and WriteReg, while the simulated host calls Setup, Out, In, BusReset and StartOfFrame.
 * Both sides share the eight endpoint registers, the control, status, address and buffer-table
 * registers, and the packet memory that holds buffer descriptors and payloads. The host gets
 * answers only after firmware clears the two low control bits and enables an address that matches.
 * Each accepted transfer sets a completion flag in the endpoint register, parks that direction at
 * status 2 and raises an event.
 */
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// Peripherique USB device STM32 (registres EPnR, CNTR, ISTR, FNR, DADDR, BTABLE et memoire PMA)
/// expose a l'hote simule via l'interface <c>IUsbDevicePort</c>
/// </summary>
public sealed class Stm32UsbDevice : Stm32Block, IUsbDevicePort
{
    const ushort CtrRx = 0x8000, DtogRx = 0x4000, SetupBit = 0x0800;
    const ushort CtrTx = 0x0080, DtogTx = 0x0040;
    readonly Stm32UsbPma _pma;
    readonly ushort[] _ep = new ushort[8];
    ushort _cntr = 0x0003;          // force-reset au demarrage
    ushort _istr, _daddr, _btable, _fnr;

    public Stm32UsbDevice(IStm32Env soc, Stm32UsbPma pma) : base(soc) { _pma = pma; }

    /// <summary>
    /// Returns to the power-on state, with the control register back at 0x0003, so the device is
    /// detached again.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_ep);
        _cntr = 0x0003;
        _istr = _daddr = _btable = _fnr = 0;
    }

    /// <summary>
    /// True only once firmware has written both low control bits to zero.
    /// </summary>
    public bool Attached => (_cntr & 0x0003) == 0;
    bool Enabled => (_daddr & 0x0080) != 0;
    int DeviceAddress => _daddr & 0x7F;

    /// <summary>
    /// Reads the two-bit status field at bits 4–5 for TX or bits 12–13 for RX. Receive and In treat
    /// 0 as disabled, 1 as stall and 2 as NAK.
    /// </summary>
    int Stat(int ep, bool tx) => (_ep[ep] >> (tx ? 4 : 12)) & 3;
    void SetStat(int ep, bool tx, int value) =>
        _ep[ep] = (ushort)((_ep[ep] & ~(3 << (tx ? 4 : 12))) | (value << (tx ? 4 : 12)));
    bool Dtog(int ep, bool tx) => (_ep[ep] & (tx ? DtogTx : DtogRx)) != 0;
    void SetDtog(int ep, bool tx, bool value)
    {
        var mask = (ushort)(tx ? DtogTx : DtogRx);
        _ep[ep] = value ? (ushort)(_ep[ep] | mask) : (ushort)(_ep[ep] & ~mask);
    }

    /// <summary>
    /// Each endpoint owns four 16-bit descriptor words starting at the buffer table, which is
    /// aligned down to 8. For example, table 0x40, endpoint 2, index 3 gives 0x40 + 16 + 6 = 0x56.
    /// </summary>
    int Descriptor(int ep, int index) => (_btable & 0xFFF8) + 8 * ep + 2 * index;
    ushort AddrTx(int ep) => _pma.Word(Descriptor(ep, 0));
    ushort CountTx(int ep) => _pma.Word(Descriptor(ep, 1));
    ushort AddrRx(int ep) => _pma.Word(Descriptor(ep, 2));
    /// <summary>
    /// Decodes the receive size. Count word 0x8400 has bit 15 set and one block, giving 32 × 2 = 64
    /// bytes. Count word 0x0800 has two blocks without bit 15, giving 4 bytes.
    /// </summary>
    int RxCapacity(int ep)
    {
        var count = _pma.Word(Descriptor(ep, 3));
        int blocks = (count >> 10) & 0x1F;
        return (count & 0x8000) != 0 ? 32 * (blocks + 1) : 2 * blocks;
    }

    void Event()
    {
        _istr |= 0x8000;
        Soc.UpdateLines();
    }

    /// <summary>
    /// Clears every endpoint register and the address, so the device stops responding until
    /// firmware re-enables it.
    /// </summary>
    public void BusReset()
    {
        Array.Clear(_ep);
        _daddr = 0;
        _istr |= 0x0400;
        Soc.UpdateLines();
    }

    /// <summary>
    /// Keeps 11 bits of the frame number, so frame 2050 is stored as 2.
    /// </summary>
    public void StartOfFrame(int frame)
    {
        _fnr = (ushort)(frame & 0x7FF);
        _istr |= 0x0200;
        Soc.UpdateLines();
    }

    bool Responds(int address) => Attached && Enabled && address == DeviceAddress;

    UsbResult Receive(int address, int ep, byte[] data, bool data1, bool setup)
    {
        if (!Responds(address) || ep < 0 || ep > 7) return UsbResult.NoDevice;
        int type = (_ep[ep] >> 9) & 3;
        // The endpoint register's low four bits must hold its own index, or the endpoint is
        // treated as absent.
        if ((_ep[ep] & 0xF) != ep) return UsbResult.NoDevice;
        int stat = Stat(ep, false);
        if (stat == 0) return UsbResult.NoDevice;
        if (setup && type != 1) return UsbResult.Stall;
        if (!setup && stat == 1) return UsbResult.Stall;
        if (!setup && stat == 2) return UsbResult.Nak;
        // A packet whose toggle differs from the expected one is acknowledged but not stored, and
        // no state changes.
        if (!setup && data1 != Dtog(ep, false)) return UsbResult.Ack;

        int capacity = RxCapacity(ep);
        // Longer payloads are truncated to the buffer capacity, and the stored count reflects the
        // truncated length.
        int length = Math.Min(data.Length, capacity);
        int addr = AddrRx(ep) & 0xFFFE;
        // The buffer address is forced even, and packet memory addresses wrap at 512 bytes.
        for (int i = 0; i < length; ++i) _pma.Data[(addr + i) & 0x1FF] = data[i];
        var count = _pma.Word(Descriptor(ep, 3));
        // Keeps the six block-configuration bits and replaces the 10-bit received count.
        _pma.SetWord(Descriptor(ep, 3), (ushort)((count & 0xFC00) | (length & 0x3FF)));

        _ep[ep] |= CtrRx;
        // A SETUP sets both toggles so the next data stage expects DATA1, and holds TX at NAK
        // until firmware re-arms it.
        if (setup)
        {
            _ep[ep] |= SetupBit;
            SetDtog(ep, false, true);
            SetDtog(ep, true, true);
            SetStat(ep, true, 2);
        }
        else _ep[ep] = (ushort)(_ep[ep] & ~SetupBit);
        if (!setup) SetDtog(ep, false, !Dtog(ep, false));
        // Receiving stays at NAK until firmware makes the endpoint valid again.
        SetStat(ep, false, 2);
        Event();
        return UsbResult.Ack;
    }

    public UsbResult Setup(int address, byte[] packet) => Receive(address, 0, packet, false, true);

    public UsbResult Out(int address, int endpoint, byte[] data, bool data1) =>
        Receive(address, endpoint, data, data1, false);

    public UsbResult In(int address, int endpoint, int maxLength, out byte[] data, out bool data1)
    {
        data = [];
        data1 = false;
        if (!Responds(address) || endpoint < 0 || endpoint > 7) return UsbResult.NoDevice;
        if ((_ep[endpoint] & 0xF) != endpoint) return UsbResult.NoDevice;
        int stat = Stat(endpoint, true);
        if (stat == 0) return UsbResult.NoDevice;
        if (stat == 1) return UsbResult.Stall;
        if (stat == 2) return UsbResult.Nak;
        // Sends the low 10 bits of the TX count from the descriptor. It reports the current toggle
        // and then flips it for the next packet.
        int length = CountTx(endpoint) & 0x3FF;
        int addr = AddrTx(endpoint) & 0xFFFE;
        data = new byte[length];
        for (int i = 0; i < length; ++i) data[i] = _pma.Data[(addr + i) & 0x1FF];
        data1 = Dtog(endpoint, true);
        SetDtog(endpoint, true, !data1);
        _ep[endpoint] |= CtrTx;
        SetStat(endpoint, true, 2);
        Event();
        return UsbResult.Ack;
    }

    ushort Istr()
    {
        // The CTR bit, direction and endpoint fields are dropped and recomputed from the endpoint
        // registers: the lowest endpoint with a CTR bit, DIR set while its CTR_RX is.
        var value = (ushort)(_istr & 0x7F00);
        for (int e = 0; e < 8; ++e)
            if ((_ep[e] & (CtrTx | CtrRx)) != 0)
                return (ushort)(value | 0x8000 | ((_ep[e] & CtrRx) != 0 ? 0x10 : 0) | e);
        return value;
    }

    /// <summary>
    /// An interrupt is pending when an upper-byte status flag has its matching control bit set. For
    /// example, reset flag 0x0400 needs control bit 0x0400.
    /// </summary>
    public bool InterruptPending => (Istr() & _cntr & 0xFF00) != 0;

    protected override uint ReadReg(uint o)
    {
        // The eight endpoint registers sit 4 bytes apart at offsets 0 to 0x1C.
        if (o < 0x20)
            return _ep[o / 4];
        return o switch
        {
            0x40 => _cntr,
            0x44 => Istr(),
            0x48 => (uint)(_fnr | 0x6000),
            0x4C => _daddr,
            0x50 => _btable,
            _ => 0
        };
    }

    protected override void WriteReg(uint o, uint v)
    {
        if (o < 0x20)
        {
            // CTR_TX/CTR_RX ecrites 0 sont effacees, 1 sont preservees, SETUP preserve,
            // champs d'etat/DTOG bascules par les bits ecrits a 1
            int ep = (int)(o / 4);
            ushort old = _ep[ep];
            var value = (ushort)v;
            ushort result = (ushort)(value & 0x070F);
            result |= (ushort)(old & SetupBit);
            // For example, an RX status of 2 becomes 3 when firmware writes 1 in that field,
            // because 2 XOR 1 = 3. Writing 0 leaves the field unchanged.
            result |= (ushort)((old ^ value) & 0x7070);
            result |= (ushort)(old & value & (CtrTx | CtrRx));
            _ep[ep] = result;
            return;
        }
        switch (o)
        {
            case 0x40: _cntr = (ushort)v; break;
            // Status bits written as 0 are cleared and bits written as 1 are kept.
            case 0x44: _istr &= (ushort)(v | 0x8000); break; // seuls les bits non-CTR
            // Keeps the enable bit and the 7-bit address.
            case 0x4C: _daddr = (ushort)(v & 0xFF); break;
            case 0x50: _btable = (ushort)(v & 0xFFF8); break;
        }
    }
}
