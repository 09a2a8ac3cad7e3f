namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>The text cursor of an Adafruit GFX display: print() goes through it into a <see cref="GfxBuffer"/>.</summary>
public sealed class GfxText
{
    public int CursorX { get; set; }
    public int CursorY { get; set; }
    public int Size { get; set; } = 1;
    public int Color { get; set; } = 1;

    /// <summary>Equal to <see cref="Color"/> for transparent text, as setTextColor with one argument leaves it.</summary>
    public int Background { get; set; } = 1;
    public bool Wrap { get; set; } = true;

    /// <summary>One byte of printed text: a newline moves down one line, a carriage return is ignored.</summary>
    public void Write(GfxBuffer buffer, byte b)
    {
        if (b == '\n')
        {
            CursorX = 0;
            CursorY += 8 * Size;
            return;
        }
        if (b == '\r') return;
        if (Wrap && CursorX + 6 * Size > buffer.Width)
        {
            CursorX = 0;
            CursorY += 8 * Size;
        }
        buffer.Char(CursorX, CursorY, b, Color, Background, Size);
        CursorX += 6 * Size;
    }
}
