using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A character LCD module with an HD44780 controller, driven either through a PCF8574 I2C backpack
/// (each byte written sets the expander's port: RS bit 0, RW bit 1, EN bit 2, backlight bit 3, data
/// on bits 4..7) or straight on its RS, EN and D4..D7 (or D0..D7) pins. Either way the controller
/// takes its data when EN falls. The dot surface is Columns·6 × Rows·9, a gap column and row
/// around each 5×8 cell.
/// </summary>
public sealed class LcdHd44780Device : DisplayDevice, II2CDevice, II2cWired, IPinListener
{
    private byte _port;
    private readonly Dictionary<int, bool> _levels = new();

    public LcdHd44780Device(int columns, int rows)
    {
        Columns = columns;
        Rows = rows;
        Controller = new Hd44780Controller(rows);
    }

    public int Columns { get; }
    public int Rows { get; }
    public Hd44780Controller Controller { get; }

    /// <summary>The backpack's 7-bit address; 0 for a module wired in parallel.</summary>
    public byte I2cAddress { get; init; }
    public int NodeSda { get; init; } = -1;
    public int NodeScl { get; init; } = -1;

    /// <summary>Parallel wiring: RS, EN and the data lines, lowest first (4 for D4..D7, 8 for D0..D7).</summary>
    public int NodeRs { get; init; } = -1;
    public int NodeEn { get; init; } = -1;
    public int[] NodeData { get; init; } = [];

    /// <summary>Backpack modules switch the backlight with port bit 3; a parallel module's is wired on.</summary>
    public bool BacklightOn { get; private set; }

    /// <summary>The blinking cursor's phase, about 2.5 Hz in simulated time.</summary>
    public bool BlinkPhase { get; private set; }

    public override string Kind => "lcd";
    public override int PixelWidth => Columns * 6;
    public override int PixelHeight => Rows * 9;

    public override double Pixel(int x, int y)
    {
        if (!Controller.DisplayOn || x < 0 || y < 0 || x >= PixelWidth || y >= PixelHeight) return 0;
        int dx = x % 6, dy = y % 9;
        if (dx == 5 || dy == 8) return 0;
        var rows = Controller.CellRows(y / 9, x / 6, true);
        if (Controller.BlinkOn && BlinkPhase && Controller.TryGetCursor(out int r, out int c) && r == y / 9 && c == x / 6) return 1;
        return (rows[dy] & (0x10 >> dx)) != 0 ? 1 : 0;
    }

    public override IReadOnlyList<string> TextLines
    {
        get
        {
            var lines = new List<string>(Rows);
            for (int r = 0; r < Rows; r++)
            {
                var chars = new char[Columns];
                for (int c = 0; c < Columns; c++) chars[c] = Controller.DisplayOn ? DotFont.RomToChar(Controller.RawAt(r, c)) : ' ';
                lines.Add(new string(chars));
            }
            return lines;
        }
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        BlinkPhase = (long)(Now / 0.4) % 2 == 0;
        if (I2cAddress == 0) BacklightOn = Powered;
    }

    protected override void PowerLost()
    {
        Controller.Reset();
        _port = 0;
        BacklightOn = false;
    }

    public void OnStart() { }

    public void OnStop() { }

    /// <summary>A byte to the expander: its pins follow, and EN going low hands the nibble on D4..D7 to the controller.</summary>
    public bool OnWrite(byte data)
    {
        if (!Powered) return false;
        bool fell = (_port & 0x04) != 0 && (data & 0x04) == 0;
        if (fell) Controller.Strobe((_port & 0x01) != 0, (byte)(_port & 0xF0));
        _port = data;
        BacklightOn = (data & 0x08) != 0;
        return true;
    }

    public byte OnRead() => _port;

    public void OnPinLevel(int node, bool high)
    {
        if (node <= 0 || I2cAddress != 0) return;
        bool wasHigh = _levels.GetValueOrDefault(node);
        _levels[node] = high;
        if (node != NodeEn || !wasHigh || high || !Powered) return;
        int data = 0;
        for (int i = 0; i < NodeData.Length; i++)
            if (_levels.GetValueOrDefault(NodeData[i])) data |= 1 << i;
        Controller.Strobe(_levels.GetValueOrDefault(NodeRs), (byte)(NodeData.Length == 4 ? data << 4 : data));
    }
}
