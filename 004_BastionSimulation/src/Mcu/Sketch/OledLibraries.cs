/*
 * Emulates two Arduino OLED display libraries for simulated sketches: an Adafruit
 * SSD1306/SH110x-style object and a U8g2-style object. Each one maps method names in Call onto
 * drawing operations on an in-memory GfxBuffer. Drawing calls change only that buffer. Calls that
 * talk to the panel (begin, display or sendBuffer, contrast, scroll and the like) issue I2C writes
 * and are wrapped in Start() and Finish(). Commands go out with a 0x00 prefix byte and pixel data
 * with a 0x40 prefix byte, and print output goes through PrintBytes onto each object's own text
 * cursor.
 */
using Bastion.Simulation.Behavioral;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// Adafruit-style display with one class for both controller families; the sh110x flag picks the
/// init sequence and the page-by-page refresh.
/// </summary>
internal sealed class AdafruitDisplayObject : LibraryObject
{
    private readonly GfxBuffer _buffer;
    private readonly bool _sh110x;
    private readonly GfxText _text = new();
    private int _address;
    /// <summary>
    /// Set by begin so that dim(false) can restore the matching contrast; 1 selects the
    /// external-supply values and 2 is the default.
    /// </summary>
    private int _vccState = 2;
    private const double Clock = 400_000d;

    /// <summary>
    /// Arguments are optional width and height, defaulting to 128x64. A size outside 8..256 by
    /// 8..128 is rejected with the sketch line number before any buffer is allocated.
    /// </summary>
    public AdafruitDisplayObject(SketchProgram it, Val[] a, bool sh110x, int line)
        : base(it)
    {
        _sh110x = sh110x;
        var width = a.Length > 0 ? (int)a[0].L : 128;
        var height = a.Length > 1 ? (int)a[1].L : 64;
        if (width is < 8 or > 256 || height is < 8 or > 128)
            throw new SketchException(line, "unsupported display size");
        _buffer = new GfxBuffer(width, height);
    }

    /// <summary>
    /// Sends each command byte as its own two-byte I2C write with a 0x00 prefix, so a list of n
    /// commands makes n bus transactions.
    /// </summary>
    private void Command(params byte[] commands)
    {
        foreach (var c in commands)
            I2cWrite(_address, [0x00, c], Clock);
    }

    /// <summary>
    /// Number of data bytes per write. With the 0x40 prefix, a write is at most 32 bytes under the
    /// AVR numbering profile and 128 bytes otherwise.
    /// </summary>
    private int WireMax => It.Profile.ArduinoAvrNumbering ? 31 : 127;

    private void Begin(int vcc, int address, bool periphBegin)
    {
        _vccState = vcc;
        // An address of 0 means auto-select: 0x3C for a 32-pixel-high panel, otherwise 0x3D.
        _address = address != 0 ? address : _buffer.PhysicalHeight == 32 ? 0x3C : 0x3D;
        // Wire is set up only when the caller asks for it; the SH110x path always asks.
        if (periphBegin)
            EnsureWire();
        Wait(0.005);
        var height = _buffer.PhysicalHeight;
        var external = vcc == 1;
        if (!_sh110x)
        {
            // SSD1306_SWITCHCAPVCC = 0x02 ; SSD1306_EXTERNALVCC = 0x01
            Command(0xAE, 0xD5, 0x80, 0xA8, (byte)(height - 1), 0xD3, 0x00, 0x40,
                0x8D, (byte)(external ? 0x10 : 0x14), 0x20, 0x00, 0xA1, 0xC8);
            // These defaults stay in force for any size other than 128x64 and 96x16. For example,
            // a 128x64 panel with vcc 1 gets comPins 0x12 and contrast 0x9F, while with vcc 2 it
            // gets 0xCF.
            int comPins = 0x02;
            int contrast = 0x8F;
            if (_buffer.PhysicalWidth == 128 && height == 64)
            {
                comPins = 0x12; contrast = external ? 0x9F : 0xCF;
            }
            else if (_buffer.PhysicalWidth == 96 && height == 16)
            {
                comPins = 0x02; contrast = external ? 0x10 : 0xAF;
            }
            Command(0xDA, (byte)comPins, 0x81, (byte)contrast, 0xD9,
                (byte)(external ? 0x22 : 0xF1), 0xDB, 0x40, 0xA4, 0xA6, 0x2E, 0xAF);
        }
        else
        {
            // The SH110x sequence ignores vcc and chooses only the height-dependent bytes: a
            // height of 32 gives 0x02, any other height gives 0x12.
            Command(0xAE, 0xD5, 0x80, 0xA8, (byte)(height - 1), 0xD3, 0x00,
                0x40, 0x8D, 0x14, 0xA1, 0xC8, 0xDA, (byte)(height == 32 ? 0x02 : 0x12),
                0x81, 0xCF, 0xD9, 0xF1, 0xDB, 0x35, 0xA4, 0xA6, 0xAF);
        }
        // Clears only the local buffer. A display() right after begin sends a blank frame unless
        // something has been drawn in between.
        _buffer.Clear();
    }

    /// <summary>
    /// Transmits a clone of the buffer bytes taken at this call, so drawing done later cannot
    /// change the frame being sent.
    /// </summary>
    private void Refresh()
    {
        var data = (byte[])_buffer.Data.Clone();
        var pages = (_buffer.PhysicalHeight + 7) / 8;
        var width = _buffer.PhysicalWidth;
        // SH110x panels are written one page at a time: a page-select command (page 3 gives 0xB3)
        // plus two more command bytes, then width bytes starting at page*width.
        if (_sh110x)
            for (int page = 0; page < pages; page++)
            {
                Command((byte)(0xB0 | page), 2, 0x10);
                SendData(data, page * width, width);
            }
        else
        {
            // The SSD1306 path sets the addressing window once and then streams the whole buffer,
            // so the number of chunks depends only on WireMax.
            Command(0x22, 0x00, 0xFF, 0x21, 0x00, (byte)(width - 1));
            SendData(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Splits count bytes starting at offset into writes of at most WireMax bytes. For example,
    /// 1024 bytes with a maximum of 31 give 33 full writes and then one write carrying a single
    /// byte.
    /// </summary>
    private void SendData(byte[] data, int offset, int count)
    {
        var max = WireMax;
        for (int position = 0; position < count;)
        {
            var amount = Math.Min(max, count - position);
            var payload = new byte[amount + 1];
            payload[0] = 0x40;
            Array.Copy(data, offset + position, payload, 1, amount);
            I2cWrite(_address, payload, Clock);
            // Stepping by max rather than by amount is harmless here, because only the last chunk
            // can be short and the loop then ends.
            position += max;
        }
    }

    /// <summary>
    /// Print output is rendered byte by byte through GfxText, which keeps the cursor, size, colour
    /// and wrap state set by the text methods below.
    /// </summary>
    protected override void PrintBytes(List<byte> bytes)
    {
        foreach (var b in bytes)
            _text.Write(_buffer, b);
    }

    private static int Int(SketchCall c, int i) => (int)c.L(i);

    /// <summary>
    /// Print-family methods are tried first. Any method not listed here throws through Unknown, so
    /// every supported name must have a case.
    /// </summary>
    public override Val Call(string method, SketchCall c)
    {
        if (TryPrint(method, c, out var printed)) return printed;
        switch (method)
        {
            // The SH110x begin takes only an address argument and always uses vcc 2. The SSD1306
            // begin reads vcc, address and, at index 3, the Wire-setup flag, which defaults to
            // true. Both return 1.
            case "begin":
                Start();
                if (_sh110x)
                    Begin(vcc: 2, c.Has(0) ? Int(c, 0) : 0, periphBegin: true);
                else
                    Begin(vcc: c.Has(0) ? Int(c, 0) : 2,
                        c.Has(1) ? Int(c, 1) : 0, c.Has(3) ? c.Args[3].Truthy : true);
                Finish();
                return Val.Int(1);
            case "display":
                Start();
                Refresh();
                Finish();
                return Val.Zero;
            case "clearDisplay": _buffer.Clear(); return Val.Zero;
            case "fillScreen": _buffer.FillScreen(Int(c, 0)); return Val.Zero;
            case "drawPixel": c.Need(method, 3); _buffer.DrawPixel(Int(c, 0), Int(c, 1), Int(c, 2)); return Val.Zero;
            case "drawLine": c.Need(method, 5); _buffer.Line(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4)); return Val.Zero;
            case "drawFastHLine": c.Need(method, 4); _buffer.FastHLine(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); return Val.Zero;
            case "drawFastVLine": c.Need(method, 4); _buffer.FastVLine(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); return Val.Zero;
            case "drawRect": c.Need(method, 5); _buffer.Rect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4)); return Val.Zero;
            case "fillRect": c.Need(method, 5); _buffer.FillRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4)); return Val.Zero;
            case "drawCircle": c.Need(method, 4); _buffer.Circle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); return Val.Zero;
            case "fillCircle": c.Need(method, 4); _buffer.FillCircle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); return Val.Zero;
            case "drawRoundRect": c.Need(method, 6); _buffer.RoundRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5)); return Val.Zero;
            case "fillRoundRect": c.Need(method, 6); _buffer.FillRoundRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5)); return Val.Zero;
            case "drawTriangle": c.Need(method, 7); _buffer.Triangle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5), Int(c, 6)); return Val.Zero;
            case "fillTriangle": c.Need(method, 7); _buffer.FillTriangle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5), Int(c, 6)); return Val.Zero;
            case "drawBitmap":
                c.Need(method, 6);
                var bitmap = c.Array(2) ?? throw new SketchException(c.Line, "drawBitmap() needs a bitmap array");
                // The optional seventh argument is the background colour; when it is absent, -1 is
                // passed.
                _buffer.Bitmap(Int(c, 0), Int(c, 1), bitmap, Int(c, 3), Int(c, 4), Int(c, 5), c.Has(6) ? Int(c, 6) : -1);
                return Val.Zero;
            // A text size below 1 is raised to 1, both here and in setTextSize.
            case "drawChar": c.Need(method, 6); _buffer.Char(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Math.Max(1, Int(c, 5))); return Val.Zero;
            case "setCursor": c.Need(method, 2); _text.CursorX = Int(c, 0); _text.CursorY = Int(c, 1); return Val.Zero;
            case "getCursorX": return Val.Int(_text.CursorX);
            case "getCursorY": return Val.Int(_text.CursorY);
            case "setTextSize": _text.Size = Math.Max(1, Int(c, 0)); return Val.Zero;
            // With one argument, the background is set equal to the foreground colour.
            case "setTextColor": _text.Color = Int(c, 0); _text.Background = c.Has(1) ? Int(c, 1) : _text.Color; return Val.Zero;
            // Called with no arguments, this turns wrapping on.
            case "setTextWrap": _text.Wrap = c.Args.Length == 0 || c.Args[0].Truthy; return Val.Zero;
            case "setRotation": _buffer.SetRotation(Int(c, 0)); return Val.Zero;
            case "getRotation": return Val.Int(_buffer.Rotation);
            // Accepted and ignored, so sketches that call them still run.
            case "cp437": case "setFont": return Val.Zero;
            case "width": return Val.Int(_buffer.Width);
            case "height": return Val.Int(_buffer.Height);
            case "getPixel": c.Need(method, 2); return Val.Int(_buffer.GetPixel(Int(c, 0), Int(c, 1)) ? 1 : 0);
            case "getBuffer": return Val.Zero;
            // A truthy argument sends 0xA7 and anything else sends 0xA6. The buffer is untouched;
            // only the command reaches the bus.
            case "invertDisplay": Start(); Command((byte)(c.Args.Length != 0 && c.Args[0].Truthy ? 0xA7 : 0xA6)); Finish(); return Val.Zero;
            // dim(true) sets contrast to 0. dim(false) restores the contrast chosen by begin for
            // the stored vcc state.
            case "dim": Start(); Command(0x81, (byte)(c.Args.Length != 0 && c.Args[0].Truthy ? 0 : _vccState == 1 ? 0x9F : 0xCF)); Finish(); return Val.Zero;
            case "ssd1306_command": c.Need(method, 1); Start(); Command((byte)c.Args[0].L); Finish(); return Val.Zero;
            // The two start and stop page numbers are taken from the arguments; only the leading
            // command byte differs between right and left.
            case "startscrollleft": case "startscrollright":
                c.Need(method, 2); Start();
                Command(method == "startscrollright" ? (byte)0x26 : (byte)0x27, 0x00, (byte)c.Args[0].L, 0x00, (byte)c.Args[1].L, 0x00, 0xFF, 0x2F);
                Finish(); return Val.Zero;
            case "startscrolldiagright": case "startscrolldiagleft":
                c.Need(method, 2); Start();
                // The diagonal scroll also sends the physical height as part of its setup.
                Command(0xA3, 0x00, (byte)_buffer.PhysicalHeight, method == "startscrolldiagright" ? (byte)0x29 : (byte)0x2A, 0x00, (byte)c.Args[0].L, 0x00, (byte)c.Args[1].L, 0x01, 0x2F);
                Finish(); return Val.Zero;
            case "stopscroll": Start(); Command(0x2E); Finish(); return Val.Zero;
            case "oled_display": case "oled_command": case "dimdisplay": return Val.Zero;
            default: throw Unknown("Adafruit_SSD1306", method, c);
        }
    }
}

/// <summary>
/// U8g2-style display with a fixed width of 128. Height, controller variant and initial rotation
/// come from the constructor type string and arguments.
/// </summary>
internal sealed class U8g2Object : LibraryObject
{
    private readonly GfxBuffer _buffer;
    private readonly bool _sh1106;
    private int _address = 0x3C;
    private int _cursorX;
    private int _cursorY;
    /// <summary>
    /// Colour for every U8g2 drawing call; setDrawColor keeps it to 0, 1 or 2.
    /// </summary>
    private int _drawColor = 1;
    /// <summary>
    /// Multiplier applied to the built-in 5x7 font, derived from the font name in SelectFont.
    /// </summary>
    private int _fontScale = 1;
    private const double Clock = 400_000d;

    public U8g2Object(SketchProgram it, string type, Val[] a, int line) : base(it)
    {
        // The type string decides the controller: either SH1106 or SH1107 marks the SH1106
        // variant, and a 128X32 marker gives height 32, otherwise 64.
        _sh1106 = type.Contains("SH1106", StringComparison.Ordinal) || type.Contains("SH1107", StringComparison.Ordinal);
        var height = type.Contains("128X32", StringComparison.Ordinal) ? 32 : 64;
        _buffer = new GfxBuffer(128, height);
        // The first argument is used as the rotation only when it lies in 0..3; any other value
        // keeps the default.
        if (a.Length > 0 && a[0].L is >= 0 and <= 3) _buffer.SetRotation((int)a[0].L);
        _fontScale = 1;
    }

    /// <summary>
    /// Unlike the Adafruit object, all command bytes go in a single write behind one 0x00 prefix.
    /// </summary>
    private void Command(params byte[] commands)
    {
        var payload = new byte[commands.Length + 1];
        payload[0] = 0;
        Array.Copy(commands, 0, payload, 1, commands.Length);
        I2cWrite(_address, payload, Clock);
    }

    /// <summary>
    /// Sends every page from a clone of the buffer. The column byte is 2 on SH1106 and 0 otherwise,
    /// and each 128-byte row goes in chunks at offsets 0, 30, 60, 90 and 120, the last carrying 8
    /// bytes.
    /// </summary>
    private void Send()
    {
        var source = (byte[])_buffer.Data.Clone();
        var pages = (_buffer.PhysicalHeight + 7) / 8;
        for (int page = 0; page < pages; page++)
        {
            Command((byte)(0xB0 | page), (byte)(_sh1106 ? 2 : 0), 0x10);
            for (int offset = 0; offset < 128; offset += 30)
            {
                var amount = Math.Min(30, 128 - offset);
                var payload = new byte[amount + 1];
                payload[0] = 0x40;
                Array.Copy(source, page * 128 + offset, payload, 1, amount);
                I2cWrite(_address, payload, Clock);
            }
        }
    }

    /// <summary>
    /// Every character counts as 6 pixels times the scale; "abc" at scale 2 is 36 wide.
    /// </summary>
    private int StringWidth(string s) => s.Length * 6 * _fontScale;

    /// <summary>
    /// y is the baseline. At scale 2 with y = 20 the glyph top is row 7, and each set bit of the
    /// 5x7 glyph becomes a 2x2 block.
    /// </summary>
    private void DrawString(int x, int y, string s)
    {
        var top = y - 7 * _fontScale + 1;
        foreach (var ch in s)
        {
            // Characters at or above 256 are drawn as '?'.
            var glyph = DotFont.Columns(ch < 256 ? ch : '?');
            for (int column = 0; column < 5; column++)
                for (int row = 0; row < 7; row++)
                    if ((glyph[column] & (1 << row)) != 0)
                    {
                        if (_fontScale == 1) _buffer.DrawPixel(x + column, top + row, _drawColor);
                        else _buffer.FillRect(x + column * _fontScale, top + row * _fontScale, _fontScale, _fontScale, _drawColor);
                    }
            // This advances only the local x; callers that keep a cursor must move it themselves.
            x += 6 * _fontScale;
        }
    }

    private static readonly System.Text.RegularExpressions.Regex Size2D =
        new(@"(\d+)x(\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Size1D =
        new(@"(\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The cell height is taken from the second number of a WxH pair. For example,
    /// "u8g2_font_6x10_tf" gives 10 and scale 1; 12..19 gives 2, 20..27 gives 3 and anything larger
    /// gives 4.
    /// </summary>
    private void SelectFont(string name)
    {
        // u8g2_font_<family>_<Wcell>x<Hcell>...
        int cell = 8;
        var match = Size2D.Match(name);
        if (match.Success) cell = int.Parse(match.Groups[2].Value);
        else if ((match = Size1D.Match(name)).Success) cell = int.Parse(match.Groups[1].Value);
        _fontScale = cell <= 11 ? 1 : cell <= 19 ? 2 : cell <= 27 ? 3 : 4;
    }

    protected override void PrintBytes(List<byte> bytes)
    {
        foreach (var b in bytes)
        {
            // A newline returns to column 0 and moves down 8 times the scale plus 1 (9 pixels at
            // scale 1). A carriage return is dropped, and every other byte is drawn at the cursor,
            // which then moves right.
            if (b == '\n') { _cursorX = 0; _cursorY += 8 * _fontScale + 1; }
            else if (b != '\r') { DrawString(_cursorX, _cursorY, ((char)b).ToString()); _cursorX += 6 * _fontScale; }
        }
    }

    private static int Int(SketchCall c, int i) => (int)c.L(i);

    public override Val Call(string method, SketchCall c)
    {
        if (TryPrint(method, c, out var printed)) return printed;
        switch (method)
        {
            // Sends the whole init sequence in one 25-byte write, with the prefix, after a 5 ms
            // wait. Wire is always set up and the address is the one current at this point.
            case "begin":
                Start();
                EnsureWire();
                Wait(0.005);
                var height = _buffer.PhysicalHeight;
                var init = new byte[] { 0xAE, 0xD5, 0x80, 0xA8, (byte)(height - 1), 0xD3, 0x00, 0x40, 0x8D, 0x14, 0xA1, 0xC8, 0xDA, (byte)(height == 32 ? 0x02 : 0x12), 0x81, 0xCF, 0xD9, 0xF1, 0xDB, 0x40, 0xA4, 0xA6, 0x2E, 0xAF };
                Command(init);
                Finish();
                return Val.Int(1);
            case "clear": case "clearBuffer": _buffer.Clear(); return Val.Zero;
            case "firstPage": _buffer.Clear(); return Val.Zero;
            // Returning 0 makes a firstPage/nextPage loop run its body once. The buffer is sent as
            // a whole frame and then cleared.
            case "nextPage": Start(); Send(); Finish(); _buffer.Clear(); return Val.Int(0);
            case "sendBuffer": Start(); Send(); Finish(); return Val.Zero;
            case "updateDisplay": Start(); Send(); Finish(); return Val.Zero;
            case "setFlipMode":
                Start();
                // A truthy argument sends the flipped pair; otherwise the pair from begin is sent
                // again.
                Command(c.Args.Length != 0 && c.Args[0].Truthy ? new byte[] { 0xA0, 0xC0 } : new byte[] { 0xA1, 0xC8 });
                Finish();
                return Val.Zero;
            case "setContrast": Start(); Command(0x81, (byte)Int(c, 0)); Finish(); return Val.Zero;
            case "setPowerSave": Start(); Command(c.Args.Length != 0 && c.Args[0].Truthy ? (byte)0xAE : (byte)0xAF); Finish(); return Val.Zero;
            case "setDisplayRotation": _buffer.SetRotation(Int(c, 0)); return Val.Zero;
            case "setFont": if (c.Has(0) && c.Args[0].IsString) SelectFont(c.Args[0].S); return Val.Zero;
            // 0 and 2 are kept as given; every other value becomes 1.
            case "setDrawColor": _drawColor = Int(c, 0) == 0 ? 0 : Int(c, 0) == 2 ? 2 : 1; return Val.Zero;
            // The argument is taken as an 8-bit address and shifted right one bit, so 0x78 becomes
            // 0x3C.
            case "setI2CAddress": _address = (int)(c.L(0) >> 1); return Val.Zero;
            case "setBusClock": case "initDisplay": case "setBitmapMode": case "setFontMode": case "setFontDirection": case "setFontPosBaseline": case "setFontPosTop": case "setFontRefHeightExtendedText": case "enableUTF8Print": return Val.Zero;
            case "getWidth": return Val.Int(_buffer.Width);
            case "getDisplayWidth": return Val.Int(_buffer.Width);
            case "getHeight": return Val.Int(_buffer.Height);
            case "getDisplayHeight": return Val.Int(_buffer.Height);
            case "getMaxCharWidth": return Val.Int(6 * _fontScale);
            case "getMaxCharHeight": return Val.Int(8 * _fontScale);
            case "getAscent": return Val.Int(7 * _fontScale);
            // Metrics follow the fixed font: ascent 7, descent -1 and cell 6x8, each multiplied by
            // the scale.
            case "getDescent": return Val.Int(-_fontScale);
            case "getStrWidth": case "getUTF8Width":
                // A non-string argument counts as an empty string and so gives width 0.
                c.Need(method, 1); return Val.Int(StringWidth(c.Args[0].IsString ? c.Args[0].S : ""));
            case "drawStr": case "drawUTF8":
                c.Need(method, 3);
                var s = c.Args[2].IsString ? c.Args[2].S : "";
                DrawString(Int(c, 0), Int(c, 1), s);
                return Val.Int(StringWidth(s));
            case "setCursor": c.Need(method, 2); _cursorX = Int(c, 0); _cursorY = Int(c, 1); return Val.Zero;
            case "drawGlyph":
                c.Need(method, 3);
                var gx = Int(c, 0); var gy = Int(c, 1);
                // Only the low 8 bits of the code are drawn, so any value above 255 wraps around.
                var glyph = (char)(c.Args[2].L & 255);
                DrawString(gx, gy, glyph.ToString());
                return Val.Int(6 * _fontScale);
            case "drawPixel": c.Need(method, 2); _buffer.DrawPixel(Int(c, 0), Int(c, 1), _drawColor); return Val.Zero;
            case "drawHLine": c.Need(method, 3); _buffer.FastHLine(Int(c, 0), Int(c, 1), Int(c, 2), _drawColor); return Val.Zero;
            case "drawVLine": c.Need(method, 3); _buffer.FastVLine(Int(c, 0), Int(c, 1), Int(c, 2), _drawColor); return Val.Zero;
            case "drawLine": c.Need(method, 4); _buffer.Line(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), _drawColor); return Val.Zero;
            case "drawFrame": c.Need(method, 4); _buffer.Rect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), _drawColor); return Val.Zero;
            case "drawRFrame": c.Need(method, 5); _buffer.RoundRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), _drawColor); return Val.Zero;
            case "drawBox": c.Need(method, 4); _buffer.FillRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), _drawColor); return Val.Zero;
            case "drawRBox": c.Need(method, 5); _buffer.FillRoundRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), _drawColor); return Val.Zero;
            case "drawCircle": c.Need(method, 3); _buffer.Circle(Int(c, 0), Int(c, 1), Int(c, 2), _drawColor); return Val.Zero;
            case "drawDisc": c.Need(method, 3); _buffer.FillCircle(Int(c, 0), Int(c, 1), Int(c, 2), _drawColor); return Val.Zero;
            // drawTriangle fills the triangle rather than outlining it.
            case "drawTriangle": c.Need(method, 6); _buffer.FillTriangle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5), _drawColor); return Val.Zero;
            case "drawXBMP": case "drawXBM":
                c.Need(method, 5);
                var xbm = c.Array(4) ?? throw new SketchException(c.Line, "drawXBM() needs a bitmap array");
                _buffer.Xbm(Int(c, 0), Int(c, 1), xbm, Int(c, 2), Int(c, 3), _drawColor);
                return Val.Zero;
            case "drawBitmap":
                c.Need(method, 5);
                var bitmap = c.Array(4) ?? throw new SketchException(c.Line, "drawBitmap() needs a bitmap array");
                // The third argument counts bytes per row, so it is multiplied by 8 to give the
                // width in pixels.
                _buffer.Bitmap(Int(c, 0), Int(c, 1), bitmap, Int(c, 2) * 8, Int(c, 3), _drawColor, -1);
                return Val.Zero;
            default: throw Unknown("U8g2", method, c);
        }
    }
}
