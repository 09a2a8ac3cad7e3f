/*
 * Drives a simulated SSD1306 or SH1106 monochrome panel over I2C. The panel is addressed in 8x8
 * tiles: one page (8 pixel rows) tall and 8 columns wide. Each handled call is wrapped by Start
 * and Finish and becomes controller traffic. Command sends bytes after a 0x00 control byte. Tile
 * sets the page and column address, then sends 8 column bytes after a 0x40 control byte. Glyph
 * pads a font character into a tile, and Scale2 enlarges a glyph into four tiles for the 2x2
 * methods.
 */
using Bastion.Simulation.Behavioral;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>U8x8 monochrome display: 8x8 tile text only.</summary>
internal sealed class U8x8Object : LibraryObject
{
    private readonly bool _sh1106;
    private readonly int _height;
    private const double Clock = 400000d;
    private int _address = 0x3C;

    public U8x8Object(SketchProgram it, string type, Val[] a, int line) : base(it)
    {
        // The panel variant and height come only from the type name. SH1106 names get a 2-column
        // offset. Names containing 128X32 get a 32-pixel height, and all others get 64.
        _sh1106 = type.Contains("SH1106", System.StringComparison.Ordinal);
        _height = type.Contains("128X32", System.StringComparison.Ordinal) ? 32 : 64;
    }

    private void Command(params byte[] commands)
    {
        // Index 0 stays zero, as the control byte that marks the rest of the frame as commands.
        var frame = new byte[commands.Length + 1];
        System.Array.Copy(commands, 0, frame, 1, commands.Length);
        I2cWrite(_address, frame, Clock);
    }

    private void Tile(int column, int row, byte[] bytes)
    {
        // Tile columns are 8 pixels wide, and SH1106 panels add 2. For column 3 that gives 24 or
        // 26, sent as low-nibble byte 0x08 or 0x0A and high-nibble command 0x11.
        var sh1106Column = column * 8 + (_sh1106 ? 2 : 0);
        Command((byte)(0xB0 | row), (byte)(sh1106Column & 0x0F), (byte)(0x10 | (sh1106Column >> 4)));
        var data = new byte[9];
        data[0] = 0x40;
        System.Array.Copy(bytes, 0, data, 1, 8);
        I2cWrite(_address, data, Clock);
    }

    private static byte[] Glyph(char ch)
    {
        // Characters above 255 are drawn as '?'. The five font columns fill tile columns 1 to 5,
        // leaving column 0 and columns 6 to 7 blank.
        var font = DotFont.Columns(ch < 256 ? ch : '?');
        return new byte[] { 0, font[0], font[1], font[2], font[3], font[4], 0, 0 };
    }

    public override Val Call(string method, SketchCall c)
    {
        Start();
        switch (method)
        {
            case "initDisplay":
            case "setBusClock":
            case "setFont":
                break;
            case "setI2CAddress":
                // The argument is taken in 8-bit form and shifted down, so 0x78 becomes 0x3C.
                _address = (int)(c.L(0) >> 1);
                break;
            case "setFlipMode":
                // A truthy argument flips with segment remap 0xA0 and COM scan 0xC0; otherwise the
                // 0xA1/0xC8 pair that begin sends is used.
                Command(c.Args.Length > 0 && c.Args[0].Truthy ? new byte[] { 0xA0, 0xC0 } : new byte[] { 0xA1, 0xC8 });
                break;
            case "setContrast":
                Command(0x81, (byte)c.L(0));
                break;
            case "setPowerSave":
                // Turning power save on sends display off (0xAE); turning it off sends display on
                // (0xAF).
                Command(c.Args.Length > 0 && c.Args[0].Truthy ? (byte)0xAE : (byte)0xAF);
                break;
            case "begin":
                EnsureWire();
                Wait(0.005);
                var setup = new byte[] { 0xAE, 0xD5, 0x80, 0xA8, 0x00, 0xD3, 0x00, 0x40, 0x8D, 0x14,
                    0xA1, 0xC8, 0xDA, 0x00, 0x81, 0xCF, 0xD9, 0xF1, 0xDB, 0x40, 0xA4, 0xA6, 0x2E, 0xAF };
                // Patches the byte after 0xA8 (multiplex ratio, height minus 1) and the byte after
                // 0xDA (COM pins, 0x02 for 32 rows, 0x12 for 64).
                setup[4] = (byte)(_height - 1);
                setup[13] = (byte)(_height == 32 ? 0x02 : 0x12);
                Command(setup);
                // Blanks every tile. Sixteen 8-pixel columns span 128 pixels, and a 64-pixel panel
                // has 8 pages, giving 128 tiles.
                for (var row = 0; row < _height / 8; row++)
                {
                    for (var column = 0; column < 16; column++)
                    {
                        Tile(column, row, new byte[8]);
                    }
                }
                break;
            case "clear":
                for (var r = 0; r < _height / 8; r++)
                {
                    for (var col = 0; col < 16; col++)
                    {
                        Tile(col, r, new byte[8]);
                    }
                }

                break;
            case "clearLine":
                var lr = (int)c.L(0);
                if (lr >= 0 && lr < _height / 8)
                {
                    for (var col = 0; col < 16; col++)
                    {
                        Tile(col, lr, new byte[8]);
                    }
                }
                break;
            case "drawGlyph":
                c.Need(method, 3);
                // The character code is masked to its low 8 bits.
                Tile((int)c.Args[0].L, (int)c.Args[1].L, Glyph((char)(c.Args[2].L & 0xFF)));
                break;
            case "drawString" or "draw1x2String":
            {
                c.Need(method, 3);
                var col = (int)c.Args[0].L;
                var row = (int)c.Args[1].L;
                var text = c.Args[2].IsString ? c.Args[2].S : "";
                foreach (var ch in text)
                {
                    // Characters past column 15 or below the last page are skipped, but col still
                    // advances.
                    if (col < 16 && row < _height / 8)
                    {
                        Tile(col, row, Glyph(ch));
                    }
                    col++;
                }

                break;
            }
            case "draw2x2String" or "draw2x2Glyph":
            {
                c.Need(method, 3);
                var col = (int)c.Args[0].L;
                var row = (int)c.Args[1].L;
                var text = method == "draw2x2Glyph"
                    ? ((char)(c.Args[2].L & 0xFF)).ToString()
                    : (c.Args[2].IsString ? c.Args[2].S : "");
                foreach (var ch in text)
                {
                    Scale2(Glyph(ch), out var a1, out var a2, out var b1, out var b2);
                    // Each character needs two columns and two pages. A character that would spill
                    // over is skipped whole, and col still moves by 2.
                    if (col + 1 < 16 && row + 1 < _height / 8)
                    {
                        Tile(col, row, a1);
                        Tile(col, row + 1, a2);
                        Tile(col + 1, row, b1);
                        Tile(col + 1, row + 1, b2);
                    }
                    col += 2;
                }

                break;
            }
            default:
                throw Unknown("U8x8", method, c);
        }

        Finish();
        return Val.Zero;
    }

    /// <summary>
    /// Each source column byte becomes a 16-bit word with every pixel bit doubled, so bit b sets
    /// bits 2b and 2b+1. That word is written to two adjacent output columns. Source columns 0 to 3
    /// fill the left tiles a and b, and columns 4 to 7 fill the right tiles c and d. The low byte
    /// goes to the top tiles a and c. For example, a column of 0x01 gives word 0x0003: top byte
    /// 0x03, bottom byte 0x00.
    /// </summary>
    private static void Scale2(byte[] glyph, out byte[] a, out byte[] b, out byte[] c, out byte[] d)
    {
        a = new byte[8]; b = new byte[8]; c = new byte[8]; d = new byte[8];
        for (var r = 0; r < 8; r++)
        {
            var word = 0;
            for (var bit = 0; bit < 8; bit++)
            {
                if ((glyph[r] & (1 << bit)) != 0)
                {
                    word |= 3 << (bit * 2);
                }
            }
            var i = r * 2;
            var upper = i < 8 ? a : c;
            var lower = i < 8 ? b : d;
            upper[i % 8] = (byte)(word & 0xFF);
            upper[(i + 1) % 8] = (byte)(word & 0xFF);
            lower[i % 8] = (byte)(word >> 8);
            lower[(i + 1) % 8] = (byte)(word >> 8);
        }
    }
}
