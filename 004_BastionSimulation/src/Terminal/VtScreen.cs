/*
 * Emulates a terminal screen fed by raw console bytes. Write passes each byte through Feed, a
 * state machine that sorts control bytes, escape and CSI sequences, OSC and ignored strings, and
 * UTF-8 runs; decoded characters reach Print, which writes them into the active grid (main or
 * alternate) at the cursor with the current colours and attributes. CSI final bytes go through Csi
 * to cursor moves, erases, scrolls inside the scroll region, SGR and mode changes, and the queries
 * it answers are raised on Response while Write is still running. Lines scrolled off row 0 of the
 * main screen go into a bounded scrollback, which the text and word lookups number ahead of the
 * screen rows. KeyBytes encodes keys for the host, using the application-cursor mode that the host
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Bastion.Simulation.Terminal;

/// <summary>
/// A VT100/xterm screen: the grid of cells a byte stream from a serial console paints. It covers
/// what a Linux shell and its full-screen programs send (UTF-8, cursor moves, erases, scroll
/// regions, the alternate screen, 16/256/truecolor SGR, OSC titles) and answers the queries they
/// make (device attributes, cursor position) through <see cref="Response"/>, because programs
/// such as resize, vi and the kernel's own console probe the terminal and wait for the reply.
/// Lines that scroll off the top of the main screen are kept as scrollback.
/// </summary>
public sealed class VtScreen
{
    /// <summary>
    /// Parser states. Charset consumes the one byte after a designation escape, and the Ignore pair
    /// swallows DCS, SOS, PM and APC strings until they end.
    /// </summary>
    private enum State { Ground, Escape, Charset, Csi, Osc, OscEscape, Ignore, IgnoreEscape }

    private readonly List<VtCell[]> _scrollback = new();
    private readonly int _scrollbackLimit;
    private VtCell[] _main, _alt;
    private bool _onAlt;
    private int _x, _y;
    /// <summary>
    /// Set when a character lands in the last column. The wrap is put off until the next printable
    /// character, so a line that exactly fills the width does not scroll early.
    /// </summary>
    private bool _wrapPending;
    /// <summary>
    /// Inclusive rows of the scroll region. Line feeds, reverse index and CSI S/T/L/M scroll only
    /// inside it.
    /// </summary>
    private int _top, _bottom;
    private int _fg = VtCell.DefaultColor, _bg = VtCell.DefaultColor;
    private VtAttr _attr;
    private bool _autoWrap = true, _originMode, _insertMode, _appCursor, _lineDrawing, _designatingG0;
    /// <summary>
    /// State for ESC 7 / CSI s and the 1048/1049 modes. The colours, attributes, origin mode and
    /// line-drawing flag are kept together with the position.
    /// </summary>
    private (int X, int Y, int Fg, int Bg, VtAttr Attr, bool Origin, bool LineDrawing) _saved;

    private State _state;
    private readonly List<int> _params = new();
    /// <summary>
    /// -1 marks a parameter with no digits, so P can tell "absent" from an explicit 0.
    /// </summary>
    private int _param = -1;
    private char _marker;
    private readonly StringBuilder _osc = new();
    /// <summary>
    /// Continuation bytes still expected, and the code point built up so far.
    /// </summary>
    private int _utf8Left, _utf8Code;

    public VtScreen(int columns, int rows, int scrollback = 1000)
    {
        // Sizes are clamped to at least 1, so the row arithmetic never works on an empty grid.
        Columns = Math.Max(1, columns);
        Rows = Math.Max(1, rows);
        _scrollbackLimit = Math.Max(0, scrollback);
        _main = NewGrid(Columns, Rows);
        _alt = NewGrid(Columns, Rows);
        _bottom = Rows - 1;
        _saved = (0, 0, VtCell.DefaultColor, VtCell.DefaultColor, VtAttr.None, false, false);
    }

    public int Columns { get; private set; }
    public int Rows { get; private set; }

    /// <summary>Moves on with every change, so a view redraws only when there is something new.</summary>
    public long Version { get; private set; }

    public int ScrollbackCount => _scrollback.Count;
    public bool CursorVisible { get; private set; } = true;
    public int CursorX => _x;
    public int CursorY => _y;
    public bool BracketedPaste { get; private set; }
    public string Title { get; private set; } = "";

    /// <summary>Bytes the terminal sends back to the host: device attributes and status reports.</summary>
    public event Action<byte[]>? Response;

    private VtCell[] Cells => _onAlt ? _alt : _main;

    /// <summary>A line of scrollback, oldest first.</summary>
    public VtCell[]? GetScrollbackLine(int index) => index >= 0 && index < _scrollback.Count ? _scrollback[index] : null;

    /// <summary>
    /// Coordinates outside the grid read as a default blank instead of throwing.
    /// </summary>
    public VtCell GetCell(int x, int row) =>
        x >= 0 && x < Columns && row >= 0 && row < Rows ? Cells[row * Columns + x] : Blank(VtCell.DefaultColor);

    public void Write(string text) => Write(Encoding.UTF8.GetBytes(text));

    public void Write(byte[] data)
    {
        foreach (byte b in data) Feed(b);
        // Version moves once per call, not once per byte, and it also moves for an empty array.
        Version++;
    }

    private static VtCell Blank(int bg) => new() { Rune = ' ', Fg = VtCell.DefaultColor, Bg = bg };

    private static VtCell[] NewGrid(int columns, int rows)
    {
        var grid = new VtCell[columns * rows];
        Array.Fill(grid, Blank(VtCell.DefaultColor));
        return grid;
    }

    /// <summary>
    /// ESC, CAN and SUB arriving in the middle of a CSI take effect at once, so a broken sequence
    /// is dropped instead of swallowing text.
    /// </summary>
    private void Feed(byte b)
    {
        // Control bytes act inside escape sequences too, except in strings (OSC) that they end.
        if (_state is State.Osc or State.OscEscape or State.Ignore or State.IgnoreEscape) { StringByte(b); return; }
        if (b < 0x20 || b == 0x7F) { Control(b); return; }
        switch (_state)
        {
            case State.Ground: Utf8(b); break;
            case State.Escape: Escape(b); break;
            // With ESC ( , '0' selects the line-drawing set and any other byte, such as 'B',
            // selects ASCII again. Designations of other sets only consume the byte.
            case State.Charset: if (_designatingG0) _lineDrawing = b == '0'; _state = State.Ground; break;
            case State.Csi: CsiByte(b); break;
        }
    }

    private void Control(byte b)
    {
        switch (b)
        {
            case 0x08: if (_x > 0) _x--; _wrapPending = false; break;
            case 0x09: _x = Math.Min(Columns - 1, (_x / 8 + 1) * 8); _wrapPending = false; break;
            case 0x0A: case 0x0B: case 0x0C: LineFeed(); break;
            case 0x0D: _x = 0; _wrapPending = false; break;
            // CAN and SUB abort any escape sequence in progress.
            case 0x18: case 0x1A: _state = State.Ground; break;
            case 0x1B: _state = State.Escape; break;
        }
    }

    private void Utf8(byte b)
    {
        if (b < 0x80) { _utf8Left = 0; Print(b); return; }
        if (b < 0xC0)
        {
            // A stray continuation byte is printed as U+FFFD.
            if (_utf8Left == 0) { Print(0xFFFD); return; }
            _utf8Code = (_utf8Code << 6) | (b & 0x3F);
            // Code points above U+10FFFF and surrogate halves decode to U+FFFD.
            if (--_utf8Left == 0) Print(_utf8Code is > 0x10FFFF or (>= 0xD800 and <= 0xDFFF) ? 0xFFFD : _utf8Code);
            return;
        }
        // A new lead byte that arrives mid-sequence replaces the cut-off character with U+FFFD
        // before it starts the next one.
        if (_utf8Left > 0) Print(0xFFFD);
        (_utf8Left, _utf8Code) = b < 0xE0 ? (1, b & 0x1F) : b < 0xF0 ? (2, b & 0x0F) : b < 0xF8 ? (3, b & 0x07) : (0, 0);
        // Bytes 0xF8 and above are not valid lead bytes, so each one prints U+FFFD.
        if (_utf8Left == 0) Print(0xFFFD);
    }

    // The DEC special graphics set for j..x: the box-drawing characters curses draws with.
    private const string LineDrawingChars = "┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│";

    private void Print(int rune)
    {
        // Maps 'j'..'x' by offset into LineDrawingChars. For example, 'q' (offset 7) becomes the
        // horizontal line.
        if (_lineDrawing && rune >= 'j' && rune <= 'x') rune = LineDrawingChars[rune - 'j'];
        if (_wrapPending)
        {
            _wrapPending = false;
            if (_autoWrap) { _x = 0; LineFeed(); }
        }
        var cells = Cells;
        int row = _y * Columns;
        // Insert mode shifts the rest of the row right by one cell, and the cell pushed past the
        // last column is lost.
        if (_insertMode) Array.Copy(cells, row + _x, cells, row + _x + 1, Columns - _x - 1);
        cells[row + _x] = new VtCell { Rune = rune, Fg = _fg, Bg = _bg, Attr = _attr };
        if (_x == Columns - 1) _wrapPending = true;
        else _x++;
    }

    private void Escape(byte b)
    {
        _state = State.Ground;
        switch ((char)b)
        {
            // A new CSI starts with an empty parameter list, no pending digit and no private
            // marker.
            case '[': _state = State.Csi; _params.Clear(); _param = -1; _marker = '\0'; break;
            case ']': _state = State.Osc; _osc.Clear(); break;
            case 'P': case 'X': case '^': case '_': _state = State.Ignore; break;
            // ESC ( picks the G0 set; the other designations (and ESC # 8) take one more byte that changes nothing here.
            case '(': case ')': case '*': case '+': case '#': case '%': _state = State.Charset; _designatingG0 = b == '('; break;
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': LineFeed(); break;
            case 'E': _x = 0; LineFeed(); break;
            case 'M': ReverseIndex(); break;
            case 'c': FullReset(); break;
        }
    }

    private void StringByte(byte b)
    {
        switch (_state)
        {
            // BEL or ESC ends an OSC. The text is capped at 4096 bytes, and each byte is stored as
            // one char.
            case State.Osc when b == 0x07: EndOsc(); break;
            case State.Osc when b == 0x1B: _state = State.OscEscape; break;
            case State.Osc: if (_osc.Length < 4096) _osc.Append((char)b); break;
            // After ESC inside an OSC, any byte (normally '\\' of ST) completes it.
            case State.OscEscape: EndOsc(); break;
            case State.Ignore: if (b == 0x1B) _state = State.IgnoreEscape; else if (b == 0x07) _state = State.Ground; break;
            // Handles IgnoreEscape: the byte after ESC in an ignored string returns the parser to
            // ground.
            default: _state = State.Ground; break;
        }
    }

    private void EndOsc()
    {
        _state = State.Ground;
        // OSC 0 and 2 set the window title; the text arrives as UTF-8.
        string s = _osc.ToString();
        int semicolon = s.IndexOf(';');
        // OSC bytes were stored one char per byte, so Latin1 recovers the raw bytes for UTF-8
        // decoding. For example, 0xC3 0xA9 becomes "é".
        if (semicolon > 0 && s[..semicolon] is "0" or "2")
            Title = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(s[(semicolon + 1)..]));
    }

    private void CsiByte(byte b)
    {
        char c = (char)b;
        // Digits build the pending parameter, capped at 99999 so a long run cannot overflow.
        if (c >= '0' && c <= '9') { _param = Math.Min(99999, (_param < 0 ? 0 : _param * 10) + (c - '0')); return; }
        // Colon sub-parameters are split the same way as semicolons.
        if (c == ';' || c == ':') { _params.Add(_param); _param = -1; return; }
        if (c is '?' or '>' or '<' or '=') { _marker = c; return; }
        if (c < 0x40) return; // intermediates such as space or '!' change nothing handled here
        // The final byte closes the last parameter. For example, "ESC[12;5H" gives [12, 5] and
        // "ESC[H" gives [-1].
        _params.Add(_param);
        _state = State.Ground;
        Csi(c);
    }

    /// <summary>
    /// Counts and positions treat an absent or zero parameter as the fallback, as VT does: "ESC[0A"
    /// moves up one.
    /// </summary>
    private int P(int i, int fallback = 1) => i < _params.Count && _params[i] > 0 ? _params[i] : fallback;
    /// <summary>
    /// Erase modes take an absent parameter as 0.
    /// </summary>
    private int P0(int i) => i < _params.Count && _params[i] >= 0 ? _params[i] : 0;

    private void Csi(char final)
    {
        if (_marker == '?' && final is 'h' or 'l') { PrivateMode(final == 'h'); return; }
        if (_marker == '>' && final == 'c') { Reply("\x1b[>0;10;1c"); return; }
        // Sequences with any other private marker are consumed without effect.
        if (_marker != '\0') return;
        _wrapPending = false;
        switch (final)
        {
            case '@': InsertCells(P(0)); break;
            // Inside the region the cursor stops at the top margin. For example, with region 5..20
            // and y=7, "ESC[10A" gives max(5, -3) = 5.
            case 'A': _y = Math.Max(_y < _top ? 0 : _top, _y - P(0)); break;
            // Below the region the limit is the last row; otherwise it is the bottom margin.
            case 'B': case 'e': _y = Math.Min(_y > _bottom ? Rows - 1 : _bottom, _y + P(0)); break;
            case 'C': case 'a': _x = Math.Min(Columns - 1, _x + P(0)); break;
            case 'D': _x = Math.Max(0, _x - P(0)); break;
            case 'E': _x = 0; _y = Math.Min(_bottom, _y + P(0)); break;
            case 'F': _x = 0; _y = Math.Max(_top, _y - P(0)); break;
            case 'G': case '`': _x = Math.Clamp(P(0) - 1, 0, Columns - 1); break;
            // CSI row;col H is 1-based, so P(1) is the column and P(0) is the row.
            case 'H': case 'f': MoveTo(P(1) - 1, P(0) - 1); break;
            case 'd': MoveTo(_x, P(0) - 1); break;
            case 'J': EraseDisplay(P0(0)); break;
            case 'K': EraseLine(P0(0)); break;
            case 'L': if (_y >= _top && _y <= _bottom) ScrollDown(_y, _bottom, P(0)); break;
            case 'M': if (_y >= _top && _y <= _bottom) ScrollUp(_y, _bottom, P(0), false); break;
            case 'P': DeleteCells(P(0)); break;
            case 'S': ScrollUp(_top, _bottom, P(0), true); break;
            case 'T': ScrollDown(_top, _bottom, P(0)); break;
            case 'X': Fill(_y, _x, Math.Min(Columns, _x + P(0))); break;
            case 'Z': _x = Math.Max(0, (_x - 1) / 8 * 8); break;
            case 'h': case 'l': if (P0(0) == 4) _insertMode = final == 'h'; break;
            case 'm': Sgr(); break;
            case 'n':
                if (P0(0) == 5) Reply("\x1b[0n");
                else if (P0(0) == 6) Reply($"\x1b[{(_originMode ? _y - _top : _y) + 1};{_x + 1}R");
                break;
            case 'c': if (P0(0) == 0) Reply("\x1b[?62;22c"); break;
            case 'r':
                // The bottom defaults to the last row. For example, "ESC[2;10r" gives rows 1..9; a
                // region with top not above bottom, or one past the screen, is ignored.
                int top = P(0) - 1, bottom = P(1, Rows) - 1;
                if (top < bottom && bottom < Rows) { _top = top; _bottom = bottom; MoveTo(0, 0); }
                break;
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
        }
    }

    private void PrivateMode(bool on)
    {
        // Every listed mode is applied, so "ESC[?1049;2004h" switches both. An absent parameter
        // (-1) matches no case.
        foreach (int mode in _params)
            switch (mode)
            {
                case 1: _appCursor = on; break;
                case 6: _originMode = on; MoveTo(0, 0); break;
                case 7: _autoWrap = on; break;
                case 25: CursorVisible = on; break;
                case 47: case 1047: SwitchScreen(on, false); break;
                case 1048: if (on) SaveCursor(); else RestoreCursor(); break;
                case 1049: SwitchScreen(on, true); break;
                case 2004: BracketedPaste = on; break;
            }
    }

    private void SwitchScreen(bool alt, bool saveCursor)
    {
        // Asking for the screen already shown does nothing, so the saved cursor is not
        // overwritten.
        if (alt == _onAlt) return;
        if (alt)
        {
            if (saveCursor) SaveCursor();
            _onAlt = true;
            // The alternate screen is cleared on each entry. The main grid stays as it was and
            // reappears on exit.
            Array.Fill(_alt, Blank(VtCell.DefaultColor));
        }
        else
        {
            _onAlt = false;
            if (saveCursor) RestoreCursor();
        }
        _wrapPending = false;
    }

    private void Sgr()
    {
        for (int i = 0; i < _params.Count; i++)
        {
            // An absent parameter counts as 0, so a bare "ESC[m" resets everything.
            int p = Math.Max(0, _params[i]);
            switch (p)
            {
                case 0: _fg = _bg = VtCell.DefaultColor; _attr = VtAttr.None; break;
                case 1: _attr |= VtAttr.Bold; break;
                case 2: _attr |= VtAttr.Dim; break;
                case 3: _attr |= VtAttr.Italic; break;
                case 4: _attr |= VtAttr.Underline; break;
                case 7: _attr |= VtAttr.Reverse; break;
                case 9: _attr |= VtAttr.Strike; break;
                case 22: _attr &= ~(VtAttr.Bold | VtAttr.Dim); break;
                case 23: _attr &= ~VtAttr.Italic; break;
                case 24: _attr &= ~VtAttr.Underline; break;
                case 27: _attr &= ~VtAttr.Reverse; break;
                case 29: _attr &= ~VtAttr.Strike; break;
                case >= 30 and <= 37: _fg = p - 30; break;
                case 39: _fg = VtCell.DefaultColor; break;
                case >= 40 and <= 47: _bg = p - 40; break;
                case 49: _bg = VtCell.DefaultColor; break;
                // Bright colours 90–97 and 100–107 map to palette indices 8–15.
                case >= 90 and <= 97: _fg = p - 90 + 8; break;
                case >= 100 and <= 107: _bg = p - 100 + 8; break;
                case 38: case 48:
                    int colour = ExtendedColour(ref i);
                    // int.MinValue signals a malformed extended colour, which leaves both colours
                    // as they are.
                    if (colour != int.MinValue) { if (p == 38) _fg = colour; else _bg = colour; }
                    break;
            }
        }
    }

    /// <summary>38/48;5;n (palette) or 38/48;2;r;g;b (truecolor, stored as 0x1000000 | rgb).</summary>
    private int ExtendedColour(ref int i)
    {
        // Advances i past the consumed sub-parameters, so the caller's loop resumes after them.
        // For example, "38;2;255;128;0" yields 0x1FF8000.
        int at = i;
        int P(int k) => Math.Clamp(_params[at + k], 0, 255);
        if (i + 2 < _params.Count && _params[i + 1] == 5) { i += 2; return P(2); }
        if (i + 4 < _params.Count && _params[i + 1] == 2)
        {
            int rgb = 0x1000000 | P(2) << 16 | P(3) << 8 | P(4);
            i += 4;
            return rgb;
        }
        // A malformed form consumes the rest of the list, so its stray numbers are not read as
        // further SGR codes.
        i = _params.Count;
        return int.MinValue;
    }

    private void Reply(string text) => Response?.Invoke(Encoding.ASCII.GetBytes(text));

    private void MoveTo(int x, int y)
    {
        _wrapPending = false;
        _x = Math.Clamp(x, 0, Columns - 1);
        // In origin mode, row 0 is the region top and the cursor cannot leave the region.
        _y = _originMode ? Math.Clamp(y + _top, _top, _bottom) : Math.Clamp(y, 0, Rows - 1);
    }

    private void LineFeed()
    {
        _wrapPending = false;
        // Only the bottom margin scrolls. A cursor below the region moves down to the last row
        // without scrolling.
        if (_y == _bottom) ScrollUp(_top, _bottom, 1, true);
        else if (_y < Rows - 1) _y++;
    }

    private void ReverseIndex()
    {
        _wrapPending = false;
        if (_y == _top) ScrollDown(_top, _bottom, 1);
        else if (_y > 0) _y--;
    }

    /// <summary>
    /// Moves rows top..bottom up by n. Lines leaving the top of a main screen region that starts
    /// at row 0 go to the scrollback, as an xterm keeps them.
    /// </summary>
    private void ScrollUp(int top, int bottom, int n, bool keep)
    {
        var cells = Cells;
        // n is capped at the region height, so the copy length never goes negative.
        n = Math.Min(n, bottom - top + 1);
        // Lines are saved only for scrolls that keep history (keep is false for CSI M), only on
        // the main screen, and only for regions starting at row 0.
        if (keep && !_onAlt && top == 0 && _scrollbackLimit > 0)
            for (int r = 0; r < n; r++)
            {
                _scrollback.Add(cells.AsSpan(r * Columns, Columns).ToArray());
                // Once the limit is reached, the oldest line is dropped for each one added.
                if (_scrollback.Count > _scrollbackLimit) _scrollback.RemoveAt(0);
            }
        Array.Copy(cells, (top + n) * Columns, cells, top * Columns, (bottom - top + 1 - n) * Columns);
        // Rows freed at the bottom are blanked in the current background colour.
        for (int r = bottom - n + 1; r <= bottom; r++) Fill(r, 0, Columns);
    }

    private void ScrollDown(int top, int bottom, int n)
    {
        var cells = Cells;
        n = Math.Min(n, bottom - top + 1);
        Array.Copy(cells, top * Columns, cells, (top + n) * Columns, (bottom - top + 1 - n) * Columns);
        for (int r = top; r < top + n; r++) Fill(r, 0, Columns);
    }

    /// <summary>Blanks columns from..to-1 of a row in the current background (xterm's erase colour).</summary>
    private void Fill(int row, int from, int to) => Array.Fill(Cells, Blank(_bg), row * Columns + from, Math.Max(0, to - from));

    private void EraseDisplay(int mode)
    {
        switch (mode)
        {
            // Mode 0 clears from the cursor to the end, mode 1 from the start through the cursor,
            // mode 2 the whole screen, and mode 3 only the scrollback.
            case 0: Fill(_y, _x, Columns); for (int r = _y + 1; r < Rows; r++) Fill(r, 0, Columns); break;
            case 1: for (int r = 0; r < _y; r++) Fill(r, 0, Columns); Fill(_y, 0, _x + 1); break;
            case 2: for (int r = 0; r < Rows; r++) Fill(r, 0, Columns); break;
            case 3: _scrollback.Clear(); break;
        }
    }

    private void EraseLine(int mode)
    {
        switch (mode)
        {
            case 0: Fill(_y, _x, Columns); break;
            case 1: Fill(_y, 0, _x + 1); break;
            case 2: Fill(_y, 0, Columns); break;
        }
    }

    private void InsertCells(int n)
    {
        n = Math.Min(n, Columns - _x);
        int row = _y * Columns;
        // Cells pushed past the right edge are discarded, and the gap is blanked in the current
        // background.
        Array.Copy(Cells, row + _x, Cells, row + _x + n, Columns - _x - n);
        Fill(_y, _x, _x + n);
    }

    private void DeleteCells(int n)
    {
        n = Math.Min(n, Columns - _x);
        int row = _y * Columns;
        Array.Copy(Cells, row + _x + n, Cells, row + _x, Columns - _x - n);
        // The cells freed at the right end of the row are blanked.
        Fill(_y, Columns - n, Columns);
    }

    private void SaveCursor() => _saved = (_x, _y, _fg, _bg, _attr, _originMode, _lineDrawing);

    private void RestoreCursor()
    {
        (_x, _y, _fg, _bg, _attr, _originMode, _lineDrawing) = _saved;
        // Clamped because Resize may have shrunk the screen since the save.
        _x = Math.Min(_x, Columns - 1);
        _y = Math.Min(_y, Rows - 1);
        _wrapPending = false;
    }

    private void FullReset()
    {
        // The alternate grid, the scrollback, the title and the saved cursor are not changed here.
        _onAlt = false;
        Array.Fill(_main, Blank(VtCell.DefaultColor));
        _x = _y = 0;
        _top = 0;
        _bottom = Rows - 1;
        _fg = _bg = VtCell.DefaultColor;
        _attr = VtAttr.None;
        _autoWrap = true;
        _originMode = _insertMode = _appCursor = _lineDrawing = _wrapPending = BracketedPaste = false;
        CursorVisible = true;
    }

    /// <summary>
    /// A new size. Columns are cut or padded; when rows are taken away, lines above the cursor go
    /// to the scrollback so the cursor's line stays in view. The scroll region resets to the
    /// whole screen, as xterm does.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        if (columns == Columns && rows == Rows) return;
        // Counts the rows the cursor would fall below the new last row. For example, going from 24
        // to 20 rows with y=23 gives drop=4.
        int drop = Math.Max(0, _y - (rows - 1));
        if (!_onAlt)
            for (int r = 0; r < drop; r++) _scrollback.Add(_main.AsSpan(r * Columns, Columns).ToArray());
        while (_scrollback.Count > _scrollbackLimit) _scrollback.RemoveAt(0);
        // The grid being shown loses its top drop rows; the other grid keeps its top. Only
        // main-screen rows go to scrollback.
        _main = Regrid(_main, columns, rows, _onAlt ? 0 : drop);
        _alt = Regrid(_alt, columns, rows, _onAlt ? drop : 0);
        // Columns and Rows change only after Regrid, which still needs the old size to index the
        // old grid.
        Columns = columns;
        Rows = rows;
        _y -= drop;
        _x = Math.Min(_x, columns - 1);
        _top = 0;
        _bottom = rows - 1;
        _wrapPending = false;
        Version++;
    }

    private VtCell[] Regrid(VtCell[] old, int columns, int rows, int skip)
    {
        var grid = NewGrid(columns, rows);
        // Copies the overlapping rectangle. Rows and columns beyond it start blank.
        for (int r = 0; r < rows && r + skip < Rows; r++)
            Array.Copy(old, (r + skip) * Columns, grid, r * columns, Math.Min(columns, Columns));
        return grid;
    }

    // Lines are numbered as a view shows them: the scrollback first (oldest at 0), then the screen.
    private VtCell[] Line(int line) => line < _scrollback.Count ? _scrollback[line] : Cells.AsSpan((line - _scrollback.Count) * Columns, Columns).ToArray();

    /// <summary>
    /// Total addressable lines: every scrollback line plus the visible rows.
    /// </summary>
    private int LineCount => _scrollback.Count + Rows;

    private static string Text(VtCell[] cells, int from, int to)
    {
        var sb = new StringBuilder();
        for (int x = Math.Max(0, from); x <= to && x < cells.Length; x++)
            sb.Append(cells[x].Rune == 0 ? " " : char.ConvertFromUtf32(cells[x].Rune));
        return sb.ToString().TrimEnd(' ');
    }

    /// <summary>The text between two cells (both included), one line per row, without trailing blanks.</summary>
    public string GetTextRange(int line1, int col1, int line2, int col2)
    {
        // A reversed selection is swapped, so the first point is always the earlier one.
        if ((line2, col2).CompareTo((line1, col1)) < 0) (line1, col1, line2, col2) = (line2, col2, line1, col1);
        var lines = new List<string>();
        // A col2 of int.MaxValue reads to the end of the line.
        for (int l = Math.Max(0, line1); l <= line2 && l < LineCount; l++)
            lines.Add(Text(Line(l), l == line1 ? col1 : 0, l == line2 ? col2 : int.MaxValue));
        return string.Join("\n", lines);
    }

    /// <summary>Scrollback and screen as text, without the blank lines below the last written one.</summary>
    public string GetAllText() => GetTextRange(0, 0, LineCount - 1, int.MaxValue).TrimEnd('\n');

    /// <summary>The columns (both included) of the word under a cell, for a double-click selection.</summary>
    public (int Start, int End) GetWordAt(int line, int col)
    {
        // Returns a one-column range when the line does not exist or the cell is not part of a
        // word.
        if (line < 0 || line >= LineCount) return (col, col);
        VtCell[] cells = Line(line);
        // Besides letters and digits, these symbols count as word characters, so a path or an
        // address selects whole.
        static bool IsWord(VtCell c) => c.Rune > ' ' && (Rune.IsLetterOrDigit(new Rune(c.Rune)) || "_-.~/:@+%=".Contains((char)c.Rune));
        if (col < 0 || col >= cells.Length || !IsWord(cells[col])) return (col, col);
        int start = col, end = col;
        while (start > 0 && IsWord(cells[start - 1])) start--;
        while (end < cells.Length - 1 && IsWord(cells[end + 1])) end++;
        return (start, end);
    }

    /// <summary>
    /// What a named key sends, as xterm encodes it: cursor keys follow the application-cursor
    /// mode, and modifiers give the ESC [ 1 ; m forms (m = 1 + shift + 2·alt + 4·ctrl). Null for
    /// a key it does not know.
    /// </summary>
    public byte[]? KeyBytes(string key, bool ctrl, bool alt, bool shift)
    {
        // For example, Ctrl+Shift+Up gives m=6, which sends "ESC[1;6A".
        int m = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);
        string? Letter(char c) => m > 1 ? $"\x1b[1;{m}{c}" : _appCursor ? $"\x1bO{c}" : $"\x1b[{c}";
        string Tilde(int n) => m > 1 ? $"\x1b[{n};{m}~" : $"\x1b[{n}~";
        // F1–F4 use SS3 P–S, and F5–F12 take tilde codes from the table. For example, F5 sends
        // "ESC[15~".
        string? Function(int n) => n <= 4 ? (m > 1 ? $"\x1b[1;{m}{"PQRS"[n - 1]}" : $"\x1bO{"PQRS"[n - 1]}")
            : Tilde(new[] { 15, 17, 18, 19, 20, 21, 23, 24 }[n - 5]);
        string? text = key switch
        {
            "Up" => Letter('A'), "Down" => Letter('B'), "Right" => Letter('C'), "Left" => Letter('D'),
            "Home" => Letter('H'), "End" => Letter('F'),
            "Insert" => Tilde(2), "Delete" => Tilde(3), "PageUp" => Tilde(5), "PageDown" => Tilde(6),
            "Enter" => alt ? "\x1b\r" : "\r",
            "Backspace" => (alt ? "\x1b" : "") + (ctrl ? "\b" : "\x7f"),
            "Tab" => shift ? "\x1b[Z" : "\t",
            "Escape" => "\x1b",
            _ when key.Length is 2 or 3 && key[0] == 'F' && int.TryParse(key.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int f) && f is >= 1 and <= 12 => Function(f),
            _ => null,
        };
        // Names such as "F13" fail the range check and return null.
        return text is null ? null : Encoding.ASCII.GetBytes(text);
    }
}
