using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A colour TFT module (ST7735, ILI9341, ST7789) on a 4-wire SPI bus. A byte with the D/C line low
/// is a MIPI DCS command, with it high a parameter or pixel data; the D/C level is the one the
/// microcontroller drives when the byte is clocked. CASET and RASET set the address window, RAMWR
/// streams RGB565 (or 18-bit) pixels into it, MADCTL swaps and mirrors the addressing, and
/// SLPOUT/DISPON light the panel. A low RESET line restarts the controller.
/// </summary>
public sealed class TftDisplayDevice : DisplayDevice, ISPIDevice, ISpiWired, IPinListener, IColorDisplaySurface
{
    private readonly ushort[] _gram;
    private bool _selected, _dcHigh = true;
    private byte _command;
    private int _argIndex;
    private readonly byte[] _args = new byte[4];
    private int _xs, _xe, _ys, _ye, _x, _y;
    private byte _madctl;
    private bool _eighteenBit, _inverted, _asleep = true;
    private int _pixelBytes;
    private readonly byte[] _pixel = new byte[3];

    public TftDisplayDevice(string controller, int width, int height)
    {
        Controller = controller;
        PanelWidth = width;
        PanelHeight = height;
        _gram = new ushort[width * height];
        _xe = width - 1;
        _ye = height - 1;
    }

    public string Controller { get; }
    public int PanelWidth { get; }
    public int PanelHeight { get; }

    public int NodeSck { get; init; } = -1;
    public int NodeMosi { get; init; } = -1;
    public int NodeCs { get; init; } = -1;
    public int NodeDc { get; init; } = -1;
    public int NodeReset { get; init; } = -1;

    /// <summary>The backlight pin; −1 when unconnected, which the module's own pull-up leaves on.</summary>
    public int NodeLed { get; init; } = -1;

    public SpiMode Mode => SpiMode.Mode0;
    public bool DisplayOn { get; private set; }
    public bool Backlight { get; private set; }
    public bool Lit => Powered && DisplayOn && !_asleep;

    public override string Kind => "tft";
    public override int PixelWidth => PanelWidth;
    public override int PixelHeight => PanelHeight;

    public uint PixelRgb(int x, int y)
    {
        if (!Lit || !Backlight || x < 0 || y < 0 || x >= PanelWidth || y >= PanelHeight) return 0;
        int c = _gram[y * PanelWidth + x];
        if (_inverted) c ^= 0xFFFF;
        if ((_madctl & 0x08) != 0) c = (c & 0x07E0) | (c >> 11) | (c & 0x1F) << 11; // BGR panel order
        uint r = (uint)(c >> 11) * 255 / 31, g = (uint)(c >> 5 & 0x3F) * 255 / 63, b = (uint)(c & 0x1F) * 255 / 31;
        return r << 16 | g << 8 | b;
    }

    public override double Pixel(int x, int y)
    {
        uint rgb = PixelRgb(x, y);
        return ((rgb >> 16) + (rgb >> 8 & 0xFF) + (rgb & 0xFF)) / 765.0;
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        Backlight = NodeLed < 0 || Volt(solution, NodeLed) - Volt(solution, NodeGnd) > 1.5;
    }

    protected override void PowerLost() => ResetController();

    private void ResetController()
    {
        Array.Clear(_gram);
        DisplayOn = _inverted = _eighteenBit = false;
        _asleep = true;
        _madctl = 0;
        _xs = _ys = _x = _y = 0;
        _xe = PanelWidth - 1;
        _ye = PanelHeight - 1;
        _command = 0;
    }

    public void Select(bool active)
    {
        _selected = active;
        _pixelBytes = 0;
    }

    public void OnPinLevel(int node, bool high)
    {
        if (node == NodeDc) _dcHigh = high;
        if (node == NodeReset && !high) ResetController();
        if (node == NodeCs) Select(!high);
    }

    public byte TransferByte(byte mosi)
    {
        if (!Powered || (NodeCs >= 0 && !_selected)) return 0xFF;
        if (!_dcHigh)
        {
            _command = mosi;
            _argIndex = 0;
            _pixelBytes = 0;
            switch (mosi)
            {
                case 0x01: ResetController(); break;
                case 0x10: _asleep = true; break;
                case 0x11: _asleep = false; break;
                case 0x20: _inverted = false; break;
                case 0x21: _inverted = true; break;
                case 0x28: DisplayOn = false; break;
                case 0x29: DisplayOn = true; break;
                case 0x2C: _x = _xs; _y = _ys; break;
            }
            return 0;
        }
        switch (_command)
        {
            case 0x2A or 0x2B when _argIndex < 4:
                _args[_argIndex++] = mosi;
                if (_argIndex == 4)
                {
                    int a = _args[0] << 8 | _args[1], b = _args[2] << 8 | _args[3];
                    if (_command == 0x2A) { _xs = a; _xe = b; } else { _ys = a; _ye = b; }
                }
                break;
            case 0x36: _madctl = mosi; break;
            case 0x3A: _eighteenBit = (mosi & 0x07) == 0x06; break;
            case 0x2C:
                _pixel[_pixelBytes++] = mosi;
                if (_pixelBytes == (_eighteenBit ? 3 : 2))
                {
                    _pixelBytes = 0;
                    ushort c = _eighteenBit
                        ? (ushort)((_pixel[0] >> 3) << 11 | (_pixel[1] >> 2) << 5 | _pixel[2] >> 3)
                        : (ushort)(_pixel[0] << 8 | _pixel[1]);
                    Store(c);
                }
                break;
        }
        return 0;
    }

    /// <summary>One pixel at the write pointer, placed through MADCTL's exchange (MV) and mirror (MX, MY) bits, then the pointer moves on.</summary>
    private void Store(ushort color)
    {
        int px = _x, py = _y;
        if ((_madctl & 0x20) != 0) (px, py) = (py, px);
        if ((_madctl & 0x40) != 0) px = PanelWidth - 1 - px;
        if ((_madctl & 0x80) != 0) py = PanelHeight - 1 - py;
        if (px >= 0 && py >= 0 && px < PanelWidth && py < PanelHeight) _gram[py * PanelWidth + px] = color;
        if (++_x > _xe)
        {
            _x = _xs;
            if (++_y > _ye) _y = _ys;
        }
    }
}
