/*
 * Emulates the Adafruit ILI9341, ST7735 and ST7789 drivers for sketches. Drawing calls paint into
 * a colour canvas, and after each one Flush takes the canvas's dirty row spans, merges them into
 * rectangles and encodes each as an address window plus big-endian RGB565 pixels. Send wraps every
 * burst in chip select, drives D/C per part, queues it through Do and advances sketch time by its
 * SPI cost. The controller must be started with begin, init, initR or initB, because Init
 * configures SPI and the pins and replaces the canvas with one of the chosen size.
 */
using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// Adafruit_ILI9341, Adafruit_ST7735 and Adafruit_ST7789: drawing goes into a colour canvas and
/// every call then sends what changed to the panel over SPI as the real library does: chip select
/// low, D/C low for a command (CASET 0x2A, RASET 0x2B, RAMWR 0x2C), D/C high for its parameters and
/// the RGB565 pixels, two bytes each. Transfers cost eight SPI clocks a byte of sketch time.
/// </summary>
internal sealed class AdafruitTftObject : LibraryObject
{
    /// <summary>MADCTL per rotation: this panel model shows address (0, 0) at its top left with MADCTL 0.</summary>
    private static readonly byte[] Madctl = [0x00, 0x60, 0xC0, 0xA0];

    private readonly string _type;
    /// <summary>
    /// Unused pins hold -1; rst is optional in both constructor forms, and miso is optional in the
    /// software-SPI form.
    /// </summary>
    private readonly int _cs, _dc, _rst = -1, _mosi = -1, _sclk = -1, _miso = -1;
    /// <summary>
    /// White text whose background equals its colour, which GfxText treats as transparent.
    /// </summary>
    private readonly GfxText _text = new() { Color = 0xFFFF, Background = 0xFFFF };
    private GfxColorCanvas _canvas;
    /// <summary>
    /// Bus clock used for timing whenever the host reports no SPI clock of its own.
    /// </summary>
    private long _hz = 8_000_000;

    public AdafruitTftObject(SketchProgram it, string type, Val[] a, int line) : base(it)
    {
        _type = type;
        if (a.Length < 2) throw new SketchException(line, $"{type} needs (cs, dc[, rst]) or (cs, dc, mosi, sclk, rst)");
        // An argument that is missing or negative yields -1, which later code reads as "not
        // connected".
        int Pin(int i) => i < a.Length && a[i].L >= 0 ? ResolvePin(a[i], line) : -1;
        _cs = Pin(0);
        _dc = Pin(1);
        // Five or more arguments select the form (cs, dc, mosi, sclk, rst[, miso]); otherwise the
        // third argument, if present, is the reset pin.
        if (a.Length >= 5)
        {
            _mosi = Pin(2);
            _sclk = Pin(3);
            _rst = Pin(4);
            _miso = Pin(5);
        }
        else _rst = Pin(2);
        // This size only matters until Init, which rebuilds the canvas with the size that begin,
        // init, initR or initB chooses.
        _canvas = type == "Adafruit_ILI9341" ? new GfxColorCanvas(240, 320) : type == "Adafruit_ST7789" ? new GfxColorCanvas(240, 240) : new GfxColorCanvas(128, 160);
    }

    /// <summary>One SPI burst: chip select low, each (D/C, bytes) part, chip select high; queued at the library's point on the timeline.</summary>
    private void Send(List<(bool Data, byte[] Bytes)> parts)
    {
        // The byte count is taken when the burst is built, so its cost is charged to T immediately
        // even though the pin activity runs later inside Do.
        int total = 0;
        foreach (var p in parts) total += p.Bytes.Length;
        Do(() =>
        {
            if (_cs >= 0) Host.DigitalWrite(_cs, false);
            foreach (var (data, bytes) in parts)
            {
                // D/C is low for command bytes and high for parameters and pixels.
                Host.DigitalWrite(_dc, data);
                foreach (byte b in bytes) Host.SpiTransfer(b);
            }
            if (_cs >= 0) Host.DigitalWrite(_cs, true);
        });
        // Cost is eight clocks per byte plus fixed overhead per part. For example, one 10-pixel
        // window has 6 parts and 31 bytes, which at 8 MHz is 248 clocks = 31 µs, plus 14
        // OpSeconds.
        long hz = Host.SpiClockHz > 0 ? Host.SpiClockHz : _hz;
        T += total * 8.0 / hz + (parts.Count * 2 + 2) * OpSeconds;
    }

    private static void Command(List<(bool, byte[])> parts, byte command, params byte[] args)
    {
        // The command byte travels alone with D/C low, and its parameters form a separate data
        // part, so a command with no arguments adds one part.
        parts.Add((false, [command]));
        if (args.Length > 0) parts.Add((true, args));
    }

    private static void Window(List<(bool, byte[])> parts, int x, int y, int w, int h)
    {
        // The end coordinates are inclusive and sent high byte first. For x = 10 and w = 20 the
        // end is 29, so CASET gets 0, 10, 0, 29.
        int x2 = x + w - 1, y2 = y + h - 1;
        Command(parts, 0x2A, (byte)(x >> 8), (byte)x, (byte)(x2 >> 8), (byte)x2);
        Command(parts, 0x2B, (byte)(y >> 8), (byte)y, (byte)(y2 >> 8), (byte)y2);
        // RAMWR takes no parameters here, so the caller appends the pixel data as the next part.
        parts.Add((false, [0x2C]));
    }

    /// <summary>Starts the panel: hardware reset, SWRESET, SLPOUT, 16-bit colour, orientation, display on.</summary>
    private void Init(int width, int height)
    {
        // Replacing the canvas discards earlier drawing, and MADCTL is sent for rotation 0 below.
        _canvas = new GfxColorCanvas(width, height);
        Start();
        Host.SpiBegin(_sclk, _miso, _mosi);
        Host.SpiConfigure(_hz, 1, 0);
        if (_cs >= 0) { PinMode(_cs, SketchPinMode.Output); Pin(_cs, true); }
        PinMode(_dc, SketchPinMode.Output);
        if (_rst >= 0)
        {
            PinMode(_rst, SketchPinMode.Output);
            // Reset pulse: high 100 ms, low 100 ms, then high with 200 ms to settle before any
            // command.
            Pin(_rst, true);
            Wait(0.1);
            Pin(_rst, false);
            Wait(0.1);
            Pin(_rst, true);
            Wait(0.2);
        }
        var parts = new List<(bool, byte[])>();
        Command(parts, 0x01);
        Send(parts);
        Wait(0.150);
        // Each burst gets a fresh list because the queued Do action keeps a reference to the list
        // it was given.
        parts = new();
        Command(parts, 0x11);
        Send(parts);
        Wait(0.120);
        parts = new();
        Command(parts, 0x3A, 0x55);
        Command(parts, 0x36, Madctl[0]);
        Command(parts, 0x29);
        Send(parts);
        Finish();
    }

    /// <summary>Sends the canvas's changed runs, rows of equal extent merged into one window.</summary>
    private void Flush()
    {
        // With nothing dirty, the method returns before Start and no SPI traffic is generated.
        var spans = _canvas.TakeDirtySpans();
        if (spans.Count == 0) return;
        Start();
        var parts = new List<(bool, byte[])>();
        for (int i = 0; i < spans.Count;)
        {
            var (x, y, w) = spans[i];
            int h = 1;
            while (i + h < spans.Count && spans[i + h].X == x && spans[i + h].W == w && spans[i + h].Y == y + h) h++;
            i += h;
            Window(parts, x, y, w, h);
            var pixels = new byte[w * h * 2];
            int k = 0;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    ushort c = _canvas.ColorAt(x + col, y + row);
                    // Each RGB565 pixel goes out high byte first, w·h·2 bytes per window.
                    pixels[k++] = (byte)(c >> 8);
                    pixels[k++] = (byte)c;
                }
            parts.Add((true, pixels));
        }
        // All the windows leave in one chip-select burst.
        Send(parts);
        Finish();
    }

    private void Commands(byte command, params byte[] args)
    {
        Start();
        var parts = new List<(bool, byte[])>();
        Command(parts, command, args);
        Send(parts);
        Finish();
    }

    protected override void PrintBytes(List<byte> bytes)
    {
        // Printed text is drawn byte by byte through the cursor and then sent in a single flush.
        foreach (var b in bytes) _text.Write(_canvas, b);
        Flush();
    }

    private static int Int(SketchCall c, int i) => (int)c.L(i);

    public override Val Call(string method, SketchCall c)
    {
        // print and println are handled by the base class before any method below is matched.
        if (TryPrint(method, c, out var printed)) return printed;
        var g = _canvas;
        switch (method)
        {
            case "begin":
                // A clock argument is kept only when it is positive; otherwise the previous speed
                // stays.
                if (c.Has(0) && c.L(0) > 0) _hz = c.L(0);
                Init(_canvas.PhysicalWidth, _canvas.PhysicalHeight);
                return Val.Zero;
            case "initR":
                // An option value of 4 gives an 80-pixel width, and any other value gives 128.
                Init(c.L(0) == 4 ? 80 : 128, 160);
                return Val.Zero;
            case "initB":
                Init(128, 160);
                return Val.Zero;
            case "init":
                Init(c.Has(0) ? Int(c, 0) : 240, c.Has(1) ? Int(c, 1) : 240);
                return Val.Zero;
            // Clamped to at least 1 Hz so the timing divisor in Send stays positive.
            case "setSPISpeed": _hz = Math.Max(1, c.L(0)); Host.SpiConfigure(_hz, 1, 0); return Val.Zero;
            case "setRotation":
                g.SetRotation(Int(c, 0));
                // MADCTL is indexed by the canvas's stored rotation, not by the raw argument.
                Commands(0x36, Madctl[g.Rotation]);
                return Val.Zero;
            case "getRotation": return Val.Int(g.Rotation);
            // A true argument sends 0x21 and anything else 0x20. The two cases below likewise
            // choose between the display-off and display-on codes, or the sleep and wake codes,
            // from their argument.
            case "invertDisplay": Commands(c.Has(0) && c.Args[0].Truthy ? (byte)0x21 : (byte)0x20); return Val.Zero;
            case "enableDisplay": Commands(c.Has(0) && !c.Args[0].Truthy ? (byte)0x28 : (byte)0x29); return Val.Zero;
            case "enableSleep": Commands(c.Has(0) && c.Args[0].Truthy ? (byte)0x10 : (byte)0x11); return Val.Zero;
            // Keeps the top 5, 6 and 5 bits of each channel. For example, (255, 128, 0) gives
            // 0xF800 | 0x0400 | 0 = 0xFC00.
            case "color565": return Val.Int((c.L(0) & 0xF8) << 8 | (c.L(1) & 0xFC) << 3 | (c.L(2) & 0xF8) >> 3);
            case "width": return Val.Int(g.Width);
            case "height": return Val.Int(g.Height);
            // Drawing cases break to the Flush after the switch, while setters and queries return
            // early without any SPI traffic.
            case "fillScreen": g.FillScreen(Int(c, 0)); break;
            case "drawPixel" or "writePixel": c.Need(method, 3); g.DrawPixel(Int(c, 0), Int(c, 1), Int(c, 2)); break;
            case "drawLine" or "writeLine": c.Need(method, 5); g.Line(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4)); break;
            case "drawFastHLine" or "writeFastHLine": c.Need(method, 4); g.FastHLine(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); break;
            case "drawFastVLine" or "writeFastVLine": c.Need(method, 4); g.FastVLine(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); break;
            case "drawRect": c.Need(method, 5); g.Rect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4)); break;
            case "fillRect" or "writeFillRect": c.Need(method, 5); g.FillRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4)); break;
            case "drawCircle": c.Need(method, 4); g.Circle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); break;
            case "fillCircle": c.Need(method, 4); g.FillCircle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3)); break;
            case "drawRoundRect": c.Need(method, 6); g.RoundRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5)); break;
            case "fillRoundRect": c.Need(method, 6); g.FillRoundRect(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5)); break;
            case "drawTriangle": c.Need(method, 7); g.Triangle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5), Int(c, 6)); break;
            case "fillTriangle": c.Need(method, 7); g.FillTriangle(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Int(c, 5), Int(c, 6)); break;
            case "drawBitmap":
                c.Need(method, 6);
                g.Bitmap(Int(c, 0), Int(c, 1), c.Array(2) ?? throw new SketchException(c.Line, "drawBitmap() needs a bitmap array"),
                    Int(c, 3), Int(c, 4), Int(c, 5), c.Has(6) ? Int(c, 6) : -1);
                break;
            case "drawChar": c.Need(method, 6); g.Char(Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3), Int(c, 4), Math.Max(1, Int(c, 5))); break;
            case "setCursor": c.Need(method, 2); _text.CursorX = Int(c, 0); _text.CursorY = Int(c, 1); return Val.Zero;
            case "getCursorX": return Val.Int(_text.CursorX);
            case "getCursorY": return Val.Int(_text.CursorY);
            case "setTextSize": _text.Size = Math.Max(1, Int(c, 0)); return Val.Zero;
            // With one argument the background equals the colour, which prints transparently.
            case "setTextColor": _text.Color = Int(c, 0); _text.Background = c.Has(1) ? Int(c, 1) : _text.Color; return Val.Zero;
            // With no argument, wrapping is turned on.
            case "setTextWrap": _text.Wrap = c.Args.Length == 0 || c.Args[0].Truthy; return Val.Zero;
            case "setFont" or "cp437" or "startWrite" or "endWrite": return Val.Zero;
            // The window is sent with no pixels, so pixels from a following pushColor or
            // writeColor go straight to the panel and never enter the canvas.
            case "setAddrWindow":
            {
                c.Need(method, 4);
                Start();
                var parts = new List<(bool, byte[])>();
                Window(parts, Int(c, 0), Int(c, 1), Int(c, 2), Int(c, 3));
                Send(parts);
                Finish();
                return Val.Zero;
            }
            case "pushColor" or "writeColor":
            {
                int color = Int(c, 0);
                // pushColor sends one pixel, and writeColor sends its count, with negative counts
                // treated as zero. For example, writeColor(0xF800, 3) sends F8 00 F8 00 F8 00.
                int count = method == "writeColor" && c.Has(1) ? Math.Max(0, Int(c, 1)) : 1;
                var pixels = new byte[count * 2];
                for (int i = 0; i < count; i++) { pixels[2 * i] = (byte)(color >> 8); pixels[2 * i + 1] = (byte)color; }
                Start();
                Send([(true, pixels)]);
                Finish();
                return Val.Zero;
            }
            default: throw Unknown(_type, method, c);
        }
        // One flush per drawing call sends only what that call changed.
        Flush();
        return Val.Zero;
    }
}
