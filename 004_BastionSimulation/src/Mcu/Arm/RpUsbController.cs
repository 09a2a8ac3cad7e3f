using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The RP2040 USB controller in device mode, as the port a USB host talks to: SETUP packets land in
/// the DPRAM's first 8 bytes, IN and OUT transactions move the single buffer each endpoint's buffer
/// control word (DPRAM 0x80 on) hands over with AVAILABLE, at the address its endpoint control word
/// gives (EP0's at 0x100), with STALL, the data PID and BUFF_STATUS; the bus reset, SOF, SETUP and
/// buffer events make its interrupt. Attached while the controller is enabled with its pull-up on.
/// </summary>
public sealed class RpUsbController(IRpEnv env, byte[] dpram) : RvReg32Device, IUsbDevicePort
{
    private const uint SetupRec = 1u << 17, BusResetBit = 1u << 19;
    private const int Full = 1 << 15, Pid = 1 << 13, Stall = 1 << 11, Available = 1 << 10;

    private uint _addrEndp, _mainCtrl, _sieCtrl, _sieStatus, _buffStatus, _stallArm, _inte, _intf, _sof, _usbPwr;
    private bool _sofEvent;

    public void Reset()
    {
        _addrEndp = _mainCtrl = _sieCtrl = _sieStatus = _buffStatus = _stallArm = _inte = _intf = _sof = _usbPwr = 0;
        _sofEvent = false;
    }

    private uint Intr =>
        (_buffStatus != 0 ? 1u << 4 : 0) | ((_sieStatus & BusResetBit) != 0 ? 1u << 12 : 0)
        | ((_sieStatus & SetupRec) != 0 ? 1u << 16 : 0) | (_sofEvent ? 1u << 17 : 0);

    public bool Irq => (Intr & _inte | _intf) != 0;

    public bool Attached => (_mainCtrl & 3) == 1 && (_sieCtrl & 1u << 16) != 0;

    private bool Responds(int address) => Attached && address == (_addrEndp & 0x7F);

    private int Word(int at) => dpram[at] | dpram[at + 1] << 8 | dpram[at + 2] << 16 | dpram[at + 3] << 24;

    private void SetBufferControl(int at, int bc) { dpram[at] = (byte)bc; dpram[at + 1] = (byte)(bc >> 8); }

    /// <summary>Where an endpoint's buffer sits in the DPRAM, or -1 while the endpoint is not enabled.</summary>
    private int BufferOf(int endpoint, bool @in)
    {
        if (endpoint == 0) return 0x100;
        int ctrl = Word(0x08 + (endpoint - 1) * 8 + (@in ? 0 : 4));
        return ctrl < 0 ? ctrl & 0xFFC0 : -1;
    }

    public void BusReset()
    {
        _addrEndp = 0;
        _sieStatus |= BusResetBit;
        env.UpdateLines();
    }

    public void StartOfFrame(int frame)
    {
        _sof = (uint)frame & 0x7FF;
        _sofEvent = true;
        env.UpdateLines();
    }

    public UsbResult Setup(int address, byte[] packet)
    {
        if (!Responds(address)) return UsbResult.NoDevice;
        Array.Copy(packet, dpram, Math.Min(8, packet.Length));
        _stallArm = 0; // a SETUP clears EP0's stall
        _sieStatus |= SetupRec;
        env.UpdateLines();
        return UsbResult.Ack;
    }

    public UsbResult In(int address, int endpoint, int maxLength, out byte[] data, out bool data1)
    {
        data = []; data1 = false;
        if (!Responds(address) || endpoint is < 0 or > 15) return UsbResult.NoDevice;
        int at = 0x80 + endpoint * 8, bc = Word(at) & 0xFFFF, buffer = BufferOf(endpoint, true);
        if (buffer < 0) return UsbResult.Nak;
        if ((bc & Stall) != 0 && (endpoint != 0 || (_stallArm & 1) != 0)) return UsbResult.Stall;
        if ((bc & Available) == 0) return UsbResult.Nak;
        int length = Math.Min(bc & 0x3FF, Math.Max(0, Math.Min(maxLength, dpram.Length - buffer)));
        data = dpram.AsSpan(buffer, length).ToArray();
        data1 = (bc & Pid) != 0;
        SetBufferControl(at, bc & ~(Available | Full));
        _buffStatus |= 1u << (2 * endpoint);
        env.UpdateLines();
        return UsbResult.Ack;
    }

    public UsbResult Out(int address, int endpoint, byte[] data, bool data1)
    {
        if (!Responds(address) || endpoint is < 0 or > 15) return UsbResult.NoDevice;
        int at = 0x84 + endpoint * 8, bc = Word(at) & 0xFFFF, buffer = BufferOf(endpoint, false);
        if (buffer < 0) return UsbResult.Nak;
        if ((bc & Stall) != 0 && (endpoint != 0 || (_stallArm & 2) != 0)) return UsbResult.Stall;
        if ((bc & Available) == 0) return UsbResult.Nak;
        int length = Math.Min(data.Length, Math.Min(bc & 0x3FF, dpram.Length - buffer));
        Array.Copy(data, 0, dpram, buffer, length);
        SetBufferControl(at, bc & ~(Available | Pid | 0x3FF) | Full | (data1 ? Pid : 0) | length);
        _buffStatus |= 1u << (2 * endpoint + 1);
        env.UpdateLines();
        return UsbResult.Ack;
    }

    protected override uint ReadReg(uint o)
    {
        switch (o)
        {
            case 0x00: return _addrEndp;
            case 0x40: return _mainCtrl;
            case 0x48: _sofEvent = false; return _sof;
            case 0x4C: return _sieCtrl;
            // VBUS is there and the device is connected once it is attached.
            case 0x50: return _sieStatus | 1 | (Attached ? 1u << 16 : 0);
            case 0x58: return _buffStatus;
            case 0x5C: return 0;
            case 0x68: return _stallArm;
            case 0x78: return _usbPwr;
            case 0x8C: return Intr;
            case 0x90: return _inte;
            case 0x94: return _intf;
            case 0x98: return Intr & _inte | _intf;
            default: return 0;
        }
    }

    protected override uint ReadRegForMerge(uint o) => o is 0x48 or 0x50 or 0x58 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x00: _addrEndp = v & 0xF007F; break;
            case 0x40: _mainCtrl = v & 0x80000003; break;
            case 0x4C: _sieCtrl = v; break;
            case 0x50: _sieStatus &= ~v; break; // the event bits are write-1-to-clear
            case 0x58: _buffStatus &= ~v; break;
            case 0x68: _stallArm = v & 3; break;
            case 0x78: _usbPwr = v & 0x3F; break;
            case 0x90: _inte = v & 0xFFFFF; break;
            case 0x94: _intf = v & 0xFFFFF; break;
        }
    }

    protected override void Touched() => env.UpdateLines();
}
