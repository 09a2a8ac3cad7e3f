using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An RP2040 SPI controller (ARM PL022) as a master: a frame written to SSPDR is exchanged with the
/// parts on its SCK/TX pins at once (a 16-bit frame as two bytes, high first), and the received frame
/// reaches the 8-entry RX FIFO once the frame's bits have taken their time at the peripheral clock
/// over CPSDVSR × (1 + SCR); until then it counts in the TX FIFO and BSY. A CSn pin muxed to the unit
/// is driven low for each frame.
/// </summary>
public sealed class RpSpi : RvReg32Device
{
    private const uint RorIm = 1, RtIm = 2, RxIm = 4, TxIm = 8;

    private readonly IRpEnv _env;
    private readonly int _unit;
    private readonly Queue<ushort> _rx = new();
    /// <summary>Frames on the wire: when each ends, and what came back.</summary>
    private readonly Queue<(double At, ushort Rx)> _inFlight = new();
    private double _busyUntil;
    private uint _cr0, _cr1, _cpsr, _imsc, _dmacr;
    private bool _overrun;
    private int _sck = -1, _miso = -1, _mosi = -1, _cs = -1;

    public RpSpi(IRpEnv env, int unit) { _env = env; _unit = unit; Reset(); }

    public void Reset()
    {
        _rx.Clear(); _inFlight.Clear();
        _busyUntil = 0;
        _cr0 = _cr1 = _cpsr = _imsc = _dmacr = 0;
        _overrun = false;
        _sck = _miso = _mosi = _cs = -1;
    }

    private uint Raw => (_overrun ? RorIm : 0) | (_rx.Count > 0 ? RtIm : 0) | (_rx.Count >= 4 ? RxIm : 0) | (_inFlight.Count <= 4 ? TxIm : 0);
    public bool InterruptPending => (Raw & _imsc) != 0;
    public bool TxDreq => (_dmacr & 2) != 0 && _inFlight.Count < 8;
    public bool RxDreq => (_dmacr & 1) != 0 && _rx.Count > 0;

    /// <summary>The unit's pins were muxed anew (as host pin numbers, -1 for the board's default SPI pins).</summary>
    public void PinsChanged()
    {
        int Number(int gpio) => gpio >= 0 && _env.PinIndex(gpio) is >= 0 and var pin ? 100000 + pin : -1;
        _miso = Number(_env.PinForSpi(_unit, 0));
        _cs = _env.PinForSpi(_unit, 1) is >= 0 and var cs ? _env.PinIndex(cs) : -1;
        _sck = Number(_env.PinForSpi(_unit, 2));
        _mosi = Number(_env.PinForSpi(_unit, 3));
        if (_cs >= 0) { _env.Host.PinMode(_cs, SketchPinMode.Output); _env.Host.DigitalWrite(_cs, true); }
    }

    private double ClockHz => _env.PeriHz / (Math.Max(2, _cpsr & 0xFE) * (1 + (_cr0 >> 8)));

    public void Advance(double now)
    {
        while (_inFlight.Count > 0 && _inFlight.Peek().At <= now)
        {
            var (_, rx) = _inFlight.Dequeue();
            if (_rx.Count >= 8) _overrun = true; else _rx.Enqueue(rx);
        }
    }

    private void Transfer(uint frame)
    {
        if (_inFlight.Count >= 8) return; // a full TX FIFO drops the frame
        var host = _env.Host;
        int bits = (int)(_cr0 & 15) + 1;
        // The host has one SPI bus, so it is pointed at this unit's pins and clock for each frame.
        host.SpiBegin(_sck, _miso, _mosi);
        host.SpiConfigure((long)ClockHz, 1, (int)(_cr0 >> 6 & 3));
        uint rx;
        if ((_cr1 & 1) != 0) rx = frame; // loopback
        else
        {
            if (_cs >= 0) host.DigitalWrite(_cs, false);
            rx = bits > 8 ? (uint)(host.SpiTransfer((int)(frame >> 8 & 0xFF)) & 0xFF) << 8 | (uint)(host.SpiTransfer((int)(frame & 0xFF)) & 0xFF)
                          : (uint)host.SpiTransfer((int)frame);
            if (_cs >= 0) host.DigitalWrite(_cs, true);
        }
        _busyUntil = Math.Max(_busyUntil, _env.Now) + bits / ClockHz;
        _inFlight.Enqueue((_busyUntil, (ushort)(rx & ((1u << bits) - 1))));
    }

    protected override uint ReadReg(uint o)
    {
        if (_env.Started) Advance(_env.Now);
        return Registers(o);
    }

    private uint Registers(uint o) => o switch
    {
        0x000 => _cr0,
        0x004 => _cr1,
        0x008 => _rx.Count > 0 ? _rx.Dequeue() : 0u,
        0x00C => (_inFlight.Count == 0 ? 1u : 0) | (_inFlight.Count < 8 ? 2u : 0) | (_rx.Count > 0 ? 4u : 0) | (_rx.Count >= 8 ? 8u : 0)
               | (_inFlight.Count > 0 ? 16u : 0), // SSPSR: TFE, TNF, RNE, RFF, BSY
        0x010 => _cpsr,
        0x014 => _imsc,
        0x018 => Raw,
        0x01C => Raw & _imsc,
        0x024 => _dmacr,
        >= 0xFE0 and <= 0xFFC => ((uint[])[0x22, 0x10, 0x34, 0x00, 0x0D, 0xF0, 0x05, 0xB1])[(o - 0xFE0) / 4],
        _ => 0,
    };

    protected override uint ReadRegForMerge(uint o) => o == 8 ? 0 : ReadReg(o);

    protected override void WriteReg(uint o, uint v)
    {
        switch (o)
        {
            case 0x000: _cr0 = v & 0xFFFF; break;
            case 0x004: _cr1 = v & 0xF; break;
            case 0x008: if ((_cr1 & 2) != 0) Transfer(v & 0xFFFF); break; // only while SSE is set
            case 0x010: _cpsr = v & 0xFF; break;
            case 0x014: _imsc = v & 0xF; break;
            case 0x020: if ((v & RorIm) != 0) _overrun = false; break;
            case 0x024: _dmacr = v & 3; break;
        }
    }

    protected override void Touched() => _env.UpdateLines();
}
