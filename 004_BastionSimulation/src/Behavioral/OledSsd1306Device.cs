using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A monochrome OLED module with an SSD1306 controller on I2C. Each transfer starts with a control
/// byte: 0x00 makes the rest commands, 0x40 the rest display data, and with bit 7 (Co) set only the
/// next byte is taken before another control byte. Commands set the addressing mode and windows,
/// page and column, contrast, remapping, inversion, the charge pump and display on/off; data
/// bytes land in the graphic RAM, one byte a column of eight dots of a page.
/// </summary>
public sealed class OledSsd1306Device : DisplayDevice, II2CDevice, II2cWired
{
    private const int RamColumns = 128;
    private readonly byte[] _ram;
    private readonly int _width, _height;
    private bool _expectControl, _data, _single;
    private byte _command;
    private readonly List<byte> _args = new();
    private int _needed;
    private int _mode = 2, _page, _column, _colStart, _colEnd = RamColumns - 1, _pageStart, _pageEnd = 7;
    private bool _segRemap, _comDecreasing, _inverse, _allOn;
    private int _startLine, _contrast = 0x7F;

    public OledSsd1306Device(int width, int height)
    {
        _width = Math.Min(width, RamColumns);
        _height = height;
        _ram = new byte[RamColumns * 8];
    }

    public byte I2cAddress { get; init; } = 0x3C;
    public int NodeSda { get; init; } = -1;
    public int NodeScl { get; init; } = -1;

    public bool DisplayOn { get; private set; }
    public bool ChargePump { get; private set; }

    /// <summary>The panel glows only with the display on and its charge pump (0x8D, 0x14) running.</summary>
    public bool PanelLit => Powered && DisplayOn && ChargePump;

    public override string Kind => "oled";
    public override int PixelWidth => _width;
    public override int PixelHeight => _height;

    /// <summary>Module wiring puts SEG127 and COM63 at the top left, so the usual A1/C8 set-up shows RAM column 0, row 0 there.</summary>
    public override double Pixel(int x, int y)
    {
        if (!PanelLit || x < 0 || y < 0 || x >= _width || y >= _height) return 0;
        int col = _segRemap ? x : RamColumns - 1 - x;
        int line = ((_comDecreasing ? y : _height - 1 - y) + _startLine) % 64;
        bool on = _allOn || (_ram[(line / 8) * RamColumns + col] >> (line & 7) & 1) != 0;
        return on != _inverse ? 0.3 + 0.7 * _contrast / 255.0 : 0;
    }

    protected override void PowerLost()
    {
        Array.Clear(_ram);
        DisplayOn = ChargePump = _segRemap = _comDecreasing = _inverse = _allOn = false;
        _mode = 2;
        _startLine = _page = _column = 0;
        _contrast = 0x7F;
    }

    /// <summary>A new transfer starts with a control byte; a command still waiting for arguments takes them from the next transfers, as the Adafruit library sends one byte a transfer.</summary>
    public void OnStart() => _expectControl = true;

    public void OnStop() { }

    public bool OnWrite(byte b)
    {
        if (!Powered) return false;
        if (_expectControl)
        {
            _data = (b & 0x40) != 0;
            _single = (b & 0x80) != 0;
            _expectControl = false;
            return true;
        }
        if (_data) Data(b);
        else Command(b);
        if (_single) _expectControl = true;
        return true;
    }

    public byte OnRead() => (byte)(DisplayOn ? 0x00 : 0x40);

    private void Data(byte b)
    {
        if (_page < 8 && _column < RamColumns) _ram[_page * RamColumns + _column] = b;
        switch (_mode)
        {
            case 0:
                if (++_column > _colEnd) { _column = _colStart; if (++_page > _pageEnd) _page = _pageStart; }
                break;
            case 1:
                if (++_page > _pageEnd) { _page = _pageStart; if (++_column > _colEnd) _column = _colStart; }
                break;
            default:
                if (_column < RamColumns - 1) _column++;
                break;
        }
    }

    private void Command(byte b)
    {
        if (_needed > 0)
        {
            _args.Add(b);
            if (--_needed == 0) Apply(_command, _args);
            return;
        }
        _command = b;
        _args.Clear();
        _needed = b switch
        {
            0x81 or 0x20 or 0xA8 or 0xD3 or 0xD5 or 0xD9 or 0xDA or 0xDB or 0x8D => 1,
            0x21 or 0x22 or 0xA3 => 2,
            0x29 or 0x2A => 5,
            0x26 or 0x27 => 6,
            _ => 0,
        };
        if (_needed == 0) Apply(b, _args);
    }

    private void Apply(byte c, List<byte> a)
    {
        switch (c)
        {
            case 0x81: _contrast = a[0]; break;
            case 0x20: _mode = a[0] & 3; break;
            case 0x21: _colStart = _column = a[0] & 0x7F; _colEnd = a[1] & 0x7F; break;
            case 0x22: _pageStart = _page = a[0] & 7; _pageEnd = a[1] & 7; break;
            case 0x8D: ChargePump = (a[0] & 0x04) != 0; break;
            case 0xAE: DisplayOn = false; break;
            case 0xAF: DisplayOn = true; break;
            case 0xA4: _allOn = false; break;
            case 0xA5: _allOn = true; break;
            case 0xA6: _inverse = false; break;
            case 0xA7: _inverse = true; break;
            case 0xA0: _segRemap = false; break;
            case 0xA1: _segRemap = true; break;
            case 0xC0: _comDecreasing = false; break;
            case 0xC8: _comDecreasing = true; break;
            case >= 0x40 and <= 0x7F: _startLine = c & 0x3F; break;
            case >= 0xB0 and <= 0xB7: _page = c & 7; break;
            case <= 0x0F: _column = (_column & 0xF0) | c; break;
            case >= 0x10 and <= 0x1F: _column = (_column & 0x0F) | (c & 0x0F) << 4; break;
        }
    }
}
