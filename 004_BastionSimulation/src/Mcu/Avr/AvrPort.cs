using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// One GPIO port: PINx reads the board's levels (writing a one toggles the PORTx bit), DDRx sets
/// the direction and PORTx the output level or, on an input, the pull-up. Changes go to the board's
/// pads at once. A bit a timer or serial block drives (PWM, tone, the USART's TXD) is overridden
/// and left to that block until it lets go.
/// </summary>
internal sealed class AvrPort : AvrChip.Block
{
    private readonly int[] _pads = new int[8];
    private byte _ddr, _port, _pushedDdr, _pushedPort, _override;

    public AvrPort(AvrChip soc, char letter, int pinAddress) : base(soc)
    {
        Letter = letter;
        Array.Fill(_pads, -1);
        soc.Map(pinAddress, Read, v => Write(_ddr, (byte)(_port ^ v)));
        soc.OneBitWrites(pinAddress);
        soc.Map(pinAddress + 1, () => _ddr, v => Write(v, _port));
        soc.Map(pinAddress + 2, () => _port, v => Write(_ddr, v));
    }

    public char Letter { get; }
    public byte Ddr => _ddr;

    public override void Attach()
    {
        for (int bit = 0; bit < 8; bit++) _pads[bit] = Soc.Pin(Letter, bit).Pad;
    }

    public override void Reset()
    {
        _ddr = _port = _override = 0;
        _pushedDdr = _pushedPort = 0xFF;
        Push();
    }

    /// <summary>The level on a bit: the board's pad, or without one the latch (an output, or an input's pull-up).</summary>
    public bool Level(int bit)
    {
        int pad = _pads[bit];
        return pad >= 0 ? Soc.Host.DigitalRead(pad) : (_port >> bit & 1) != 0;
    }

    private byte Read()
    {
        int v = 0;
        for (int bit = 0; bit < 8; bit++)
            if (Level(bit)) v |= 1 << bit;
        return (byte)v;
    }

    private void Write(byte ddr, byte port)
    {
        bool directions = ddr != _ddr;
        _ddr = ddr;
        _port = port;
        Push();
        if (directions) Soc.DirectionsChanged();
        Soc.PinsMoved();
    }

    /// <summary>Hands the bits whose direction or level changed to the board.</summary>
    private void Push()
    {
        int changed = ((_ddr ^ _pushedDdr) | (_port ^ _pushedPort)) & ~_override;
        _pushedDdr = _ddr;
        _pushedPort = _port;
        for (int bit = 0; bit < 8; bit++)
            if ((changed >> bit & 1) != 0) Apply(bit);
    }

    private void Apply(int bit)
    {
        int pad = _pads[bit];
        if (pad < 0) return;
        var host = Soc.Host;
        bool high = (_port >> bit & 1) != 0;
        if ((_ddr >> bit & 1) != 0)
        {
            host.PinMode(pad, SketchPinMode.Output);
            host.DigitalWrite(pad, high);
        }
        else host.PinMode(pad, high && (Soc.Cpu.Data[0x55] & 0x10) == 0 ? SketchPinMode.InputPullUp : SketchPinMode.Input);
    }

    /// <summary>A block takes a bit over (true) or gives it back to the port (false), which drives it again.</summary>
    public void Override(int bit, bool taken)
    {
        if (taken) { _override |= (byte)(1 << bit); return; }
        if ((_override >> bit & 1) == 0) return;
        _override &= (byte)~(1 << bit);
        Apply(bit);
    }

    public int PadOf(int bit) => _pads[bit];
}
