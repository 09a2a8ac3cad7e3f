namespace Bastion.Simulation.Behavioral;

/// <summary>
/// The HD44780 character controller: display RAM, the 64-byte character generator RAM and the
/// instruction set, fed one bus write (8-bit) or one nibble (4-bit) at a time. It starts in
/// 8-bit mode, as the chip powers up, so the usual 0x3, 0x3, 0x3, 0x2 reset sequence brings it
/// into 4-bit mode.
/// </summary>
public sealed class Hd44780Controller
{
    private readonly byte[] _ddram = new byte[128];
    private readonly byte[] _cgram = new byte[64];
    private readonly int _rows;
    private bool _fourBit, _highNibbleDone, _inCgram, _increment = true, _shiftDisplay;
    private byte _high;
    private int _address, _shift;

    public Hd44780Controller(int rows) { _rows = rows; Reset(); }

    public bool DisplayOn { get; private set; }
    public bool CursorOn { get; private set; }
    public bool BlinkOn { get; private set; }
    public bool TwoLines { get; private set; }

    public void Reset()
    {
        Array.Fill(_ddram, (byte)0x20);
        Array.Clear(_cgram);
        _fourBit = _highNibbleDone = _inCgram = _shiftDisplay = false;
        _increment = true;
        _address = _shift = 0;
        DisplayOn = CursorOn = BlinkOn = false;
    }

    /// <summary>DDRAM address of the first column of a row: 20×4 panels continue lines 0 and 1 at 0x14 and 0x54.</summary>
    private static int RowBase(int row) => row switch { 0 => 0x00, 1 => 0x40, 2 => 0x14, _ => 0x54 };

    private int Address(int row, int col)
    {
        int lineLength = TwoLines || _rows > 1 ? 40 : 80;
        int offset = ((col + _shift) % lineLength + lineLength) % lineLength;
        return (RowBase(row) + offset) & 0x7F;
    }

    /// <summary>The character code shown at a row and column.</summary>
    public byte RawAt(int row, int col) => _ddram[Address(row, col)];

    public bool TryGetCursor(out int row, out int col)
    {
        row = col = 0;
        if (_inCgram) return false;
        for (int r = 0; r < Math.Max(_rows, 1); r++)
        {
            int rel = _address - RowBase(r);
            if (rel < 0 || rel >= 40) continue;
            row = r;
            col = ((rel - _shift) % 40 + 40) % 40;
            return true;
        }
        return false;
    }

    /// <summary>The dots of one cell as eight rows of five bits (0x10 the left column); with the cursor, its underline on row 7.</summary>
    public byte[] CellRows(int row, int col, bool withCursor)
    {
        byte code = RawAt(row, col);
        var rows = code < 0x10 ? _cgram.AsSpan((code & 7) * 8, 8).ToArray() : DotFont.RomRows(code);
        for (int i = 0; i < 8; i++) rows[i] &= 0x1F;
        if (withCursor && CursorOn && TryGetCursor(out int r, out int c) && r == row && c == col) rows[7] = 0x1F;
        return rows;
    }

    /// <summary>One enable pulse on the data lines: a whole byte in 8-bit mode, half of one in 4-bit mode (high half first).</summary>
    public void Strobe(bool rs, byte data)
    {
        if (!_fourBit)
        {
            Execute(rs, data);
            return;
        }
        if (!_highNibbleDone)
        {
            _high = (byte)(data & 0xF0);
            _highNibbleDone = true;
            return;
        }
        _highNibbleDone = false;
        Execute(rs, (byte)(_high | (data >> 4)));
    }

    private void Execute(bool rs, byte v)
    {
        if (rs)
        {
            if (_inCgram) _cgram[_address & 0x3F] = v;
            else _ddram[_address & 0x7F] = v;
            Advance();
            if (_shiftDisplay && !_inCgram) _shift += _increment ? 1 : -1;
            return;
        }
        if ((v & 0x80) != 0) { _inCgram = false; _address = v & 0x7F; }
        else if ((v & 0x40) != 0) { _inCgram = true; _address = v & 0x3F; }
        else if ((v & 0x20) != 0)
        {
            _fourBit = (v & 0x10) == 0;
            _highNibbleDone = false;
            TwoLines = (v & 0x08) != 0;
        }
        else if ((v & 0x10) != 0)
        {
            int dir = (v & 0x04) != 0 ? 1 : -1;
            if ((v & 0x08) != 0) _shift -= dir; // the display moves, so the window onto the RAM moves the other way
            else _address = (_address + dir) & 0x7F;
        }
        else if ((v & 0x08) != 0) { DisplayOn = (v & 4) != 0; CursorOn = (v & 2) != 0; BlinkOn = (v & 1) != 0; }
        else if ((v & 0x04) != 0) { _increment = (v & 2) != 0; _shiftDisplay = (v & 1) != 0; }
        else if ((v & 0x02) != 0) { _address = 0; _shift = 0; _inCgram = false; }
        else if (v == 0x01) { Array.Fill(_ddram, (byte)0x20); _address = 0; _shift = 0; _increment = true; _inCgram = false; }
    }

    private void Advance()
    {
        if (_inCgram) _address = (_address + (_increment ? 1 : -1)) & 0x3F;
        else
        {
            _address = (_address + (_increment ? 1 : -1)) & 0x7F;
            if (TwoLines && _address == 0x28) _address = 0x40;
            else if (TwoLines && _address == 0x68) _address = 0x00;
        }
    }
}
