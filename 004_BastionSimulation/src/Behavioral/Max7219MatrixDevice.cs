using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// An 8×8 LED matrix module with a MAX7219 driver. DIN is shifted in on each rising CLK edge and
/// the last 16 bits are taken when CS (LOAD) rises: the high byte's low nibble is the register, the
/// low byte the value. Registers 1..8 hold the rows (bit 7 the left column), 0x0A the intensity,
/// 0x0B the scan limit, 0x0C shutdown (0 = off) and 0x0F the display test.
/// </summary>
public sealed class Max7219MatrixDevice : DisplayDevice, IPinListener
{
    private readonly byte[] _rows = new byte[8];
    private ushort _shift;
    private bool _clk, _din, _cs = true, _shutdown = true, _test;
    private int _intensity, _scanLimit = 7;

    public int NodeDin { get; init; } = -1;
    public int NodeClk { get; init; } = -1;
    public int NodeCs { get; init; } = -1;

    public override string Kind => "matrix";
    public override int PixelWidth => 8;
    public override int PixelHeight => 8;

    public override double Pixel(int x, int y)
    {
        if (!Powered || _shutdown && !_test || x is < 0 or > 7 || y is < 0 or > 7) return 0;
        bool on = _test || (y <= _scanLimit && (_rows[y] << x & 0x80) != 0);
        return on ? (_test ? 1.0 : (_intensity + 1) / 16.0) : 0;
    }

    protected override void PowerLost()
    {
        Array.Clear(_rows);
        _shutdown = true;
        _test = false;
        _intensity = 0;
        _scanLimit = 7;
    }

    public void OnPinLevel(int node, bool high)
    {
        if (node == NodeDin) _din = high;
        if (node == NodeClk)
        {
            if (high && !_clk) _shift = (ushort)(_shift << 1 | (_din ? 1 : 0));
            _clk = high;
        }
        if (node == NodeCs)
        {
            if (high && !_cs && Powered) Latch(_shift >> 8 & 0x0F, (byte)_shift);
            _cs = high;
        }
    }

    private void Latch(int register, byte value)
    {
        switch (register)
        {
            case >= 1 and <= 8: _rows[register - 1] = value; break;
            case 0x0A: _intensity = value & 0x0F; break;
            case 0x0B: _scanLimit = value & 7; break;
            case 0x0C: _shutdown = (value & 1) == 0; break;
            case 0x0F: _test = (value & 1) != 0; break;
        }
    }
}
