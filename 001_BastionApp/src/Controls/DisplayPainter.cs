using Avalonia;
using Avalonia.Media;
using Bastion.Simulation.Behavioral;

namespace Bastion.App.Controls;

/// <summary>
/// High-quality immediate-mode rendering of every display surface, so the board
/// draws as the product: an OLED with rounded lit dots and a dim off-pixel matrix,
/// a TFT with true colour, a segment display with unlit segments ghosted. A view binds
/// to a registry entry and calls <see cref="Paint"/> from its render override.
/// </summary>
public static class DisplayPainter
{
    /// <summary>
    /// Listed fonts are fallbacks in order, so the glyph cells stay monospaced on a machine missing
    /// the first face.
    /// </summary>
    private static readonly Typeface MonoTypeface = new("Consolas, Cascadia Mono, Courier New, monospace");

    /// <summary>
    /// Keyed solid brushes, created once and reused across frames. The display views
    /// repaint on every change, so allocating a brush on every fill (each pixel run,
    /// each tile) churned the GC and flickered; the visible palettes (status colours,
    /// the small fixed life gradient, a tile-sized colour set) are tiny and stable.
    /// </summary>
    private static readonly Dictionary<uint, IBrush> ColorBrushes = new();

    /// <summary>
    /// Builds a new brush on every call, unlike ColorBrush; used for the fixed-colour fills.
    /// </summary>
    private static IBrush Brush(string hex, double opacity = 1.0)
        => new SolidColorBrush(Color.Parse(hex), opacity);

    /// <summary>
    /// Dispatches on the surface's Kind string. Any unrecognised kind, including a missing one, is
    /// drawn as an OLED. "tft" assumes the surface also implements IColorDisplaySurface, and the
    /// cast throws otherwise.
    /// </summary>
    public static void Paint(DrawingContext ctx, Rect area, IDisplaySurface surface, bool powered, bool textMode = false)
    {
        switch (surface.Kind)
        {
            case "lcd": PaintLcd(ctx, area, surface, powered, textMode); break;
            case "matrix": PaintMatrix(ctx, area, surface, powered); break;
            case "tft": PaintTft(ctx, area, (IColorDisplaySurface)surface, powered); break;
            case "sevenseg": PaintSegments(ctx, area, surface, powered); break;
            default: PaintOled(ctx, area, surface, powered); break;
        }
    }

    /// <summary>
    /// Uniform scale that letterboxes the w x h grid inside area and centres it. For example, a
    /// 128x64 grid in a 400x300 area gives scale min(3.125, 4.6875) = 3.125 and a 400x200 rect at
    /// Y+50.
    /// </summary>
    private static Rect Fit(Rect area, int w, int h, out double scale)
    {
        scale = Math.Min(area.Width / w, area.Height / h);
        double dw = w * scale, dh = h * scale;
        return new Rect(area.X + (area.Width - dw) / 2, area.Y + (area.Height - dh) / 2, dw, dh);
    }

    private static void PaintOled(DrawingContext ctx, Rect area, IDisplaySurface s, bool powered)
    {
        var r = Fit(area, s.PixelWidth, s.PixelHeight, out double scale);
        ctx.FillRectangle(Brushes.Black, r);
        if (!powered) return;
        // Slight +0.3px overlap per cell closes sub-pixel seams between runs.
        var palette = new IBrush[8];
        // Eight brightness steps from 0.34 to 1.0 opacity, so a faint lit pixel is still visible
        // over black.
        for (int i = 0; i < palette.Length; i++)
            palette[i] = Brush("#8FD0FF", 0.25 + 0.75 * (i + 1) / palette.Length);
        for (int row = 0; row < s.PixelHeight; row++)
        {
            int col = 0;
            while (col < s.PixelWidth)
            {
                double v = s.Pixel(col, row);
                // Values at or below 0.02 count as dark, so near-zero noise draws nothing.
                if (v <= 0.02) { col++; continue; }
                // Maps v to a palette index: v = 0.5 gives 4, and v >= 1 clamps to 7.
                int li = Math.Clamp((int)(v * palette.Length), 0, palette.Length - 1);
                int end = col + 1;
                // A run extends only while the next pixel is lit and falls in the same palette
                // index, so one FillRectangle covers the whole span.
                while (end < s.PixelWidth && s.Pixel(end, row) > 0.02 &&
                       Math.Clamp((int)(s.Pixel(end, row) * palette.Length), 0, palette.Length - 1) == li)
                    end++;                                   // merge runs of one level
                ctx.FillRectangle(palette[li],
                    new Rect(r.X + col * scale, r.Y + row * scale,
                             (end - col) * scale + 0.3, scale + 0.3));
                col = end;
            }
        }
    }

    private static void PaintLcd(DrawingContext ctx, Rect area, IDisplaySurface s, bool powered, bool textMode)
    {
        // Non-HD44780 surfaces have no backlight flag and are treated as lit.
        bool lit = (s as LcdHd44780Device)?.BacklightOn ?? true;
        var r = Fit(area, s.PixelWidth, s.PixelHeight, out double scale);
        var back = powered ? (lit ? Brush("#1E4FB8") : Brush("#2A3441")) : Brush("#15181D");
        ctx.FillRectangle(back, r);
        if (!powered) return;
        var dot = Brush("#F4F9FF", lit ? 1.0 : 0.55);
        var off = Brush("#000000", 0.06);

        if (textMode && s is LcdHd44780Device textLcd)
        {
            // Glyph-accurate font path: resolve each cell through the chip's own
            // character generator (CGROM/CGRAM) and draw it as TEXT, sharp at any
            // size. The dot-pixel path below remains the fallback for displays with
            // no character generator (raw stick-figure pixels).
            double cw = r.Width / textLcd.Columns;
            double ch = r.Height / textLcd.Rows;
            var face = MonoTypeface;
            // Font size follows the cell height but is capped by width for narrow cells, with a
            // floor of 5 so text at small zoom stays legible.
            double size = Math.Max(5.0, Math.Min(ch * 0.78, cw * 1.5));
            int curRow = -1, curCol = -1;
            for (int row = 0; row < textLcd.Rows; row++)
                for (int col = 0; col < textLcd.Columns; col++)
                {
                    // With the display off, every cell reads as a space, so nothing is drawn but
                    // the background.
                    byte raw = textLcd.Controller.DisplayOn ? textLcd.Controller.RawAt(row, col) : (byte)0x20;
                    var cell = new Rect(r.X + col * cw, r.Y + row * ch, cw, ch);
                    // Codes below 0x10 are drawn from the controller's dot rows rather than the
                    // ROM font; 0x20 is left blank.
                    if (raw < 0x10) PaintCellDots(ctx, textLcd, row, col, cell, dot);
                    else if (raw != 0x20)
                    {
                        var ft = new FormattedText(DotFont.RomToChar(raw).ToString(),
                            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, dot);
                        ctx.DrawText(ft, new Point(cell.X + (cw - ft.Width) / 2,
                                                   cell.Y + (ch - ft.Height) / 2));
                    }

                    // The visible cursor (underline and/or blinking block) belongs
                    // to the cell holding the live cursor position.
                    if (textLcd.Controller.TryGetCursor(out int curR, out int curC) && curR == row && curC == col
                        && textLcd.Controller.DisplayOn)
                    {
                        if (textLcd.Controller.CursorOn)   // underline cursor
                            ctx.FillRectangle(dot, new Rect(cell.X + cw * 0.10, cell.Y + ch * 0.86, cw * 0.8, Math.Max(1, ch * 0.08)));
                        if (textLcd.Controller.BlinkOn && textLcd.BlinkPhase)
                            ctx.FillRectangle(Brush("#F4F9FF", 0.7), new Rect(cell.X + cw * 0.08, cell.Y + ch * 0.1, cw * 0.84, ch * 0.8));
                    }
                }
            return;
        }
        // Each dot fills 82% of its cell and is centred, leaving a gap between dots.
        double dotSize = scale * 0.82;
        for (int row = 0; row < s.PixelHeight; row++)
            for (int col = 0; col < s.PixelWidth; col++)
            {
                // Every 6th column / 9th row is the inter-character block seam.
                if (col % 6 == 5 || row % 9 == 8) continue;
                double v = s.Pixel(col, row);
                var rc = new Rect(r.X + col * scale + (scale - dotSize) / 2, r.Y + row * scale + (scale - dotSize) / 2, dotSize, dotSize);
                ctx.FillRectangle(v > 0 ? Brush("#F4F9FF", 0.35 + 0.65 * v) : off, rc);
            }
    }

    private static void PaintCellDots(DrawingContext ctx, LcdHd44780Device lcd, int row, int col, Rect cell, IBrush dot)
    {
        // Reads 8 rows of 5 bits each; bit 0x10 is the leftmost column. The cell is split 6x9 so
        // the seam column and row stay empty.
        var bits = lcd.Controller.CellRows(row, col, false);
        double dw = cell.Width / 6, dh = cell.Height / 9;
        for (int r5 = 0; r5 < 8; r5++)
            for (int c5 = 0; c5 < 5; c5++)
                if ((bits[r5] & (0x10 >> c5)) != 0)
                    ctx.FillRectangle(dot, new Rect(cell.X + c5 * dw, cell.Y + r5 * dh, Math.Max(0.6, dw * 0.9), Math.Max(0.6, dh * 0.9)));
    }

    private static IBrush ColorBrush(uint rgb)
    {
        if (!ColorBrushes.TryGetValue(rgb, out var brush))
        {
            // A display's colour set is its palette plus a little dither; a long
            // session on a colour gradient could still mint many, so bound the cache
            // rather than grow it without limit. Clearing is harmless - brushes are
            // cheap to rebuild and nothing holds a reference across frames.
            if (ColorBrushes.Count > 4096) ColorBrushes.Clear();
            // Takes the low 24 bits as 0xRRGGBB; the top byte is ignored.
            brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            ColorBrushes[rgb] = brush;
        }
        return brush;
    }

    private static void PaintTft(DrawingContext ctx, Rect area, IColorDisplaySurface s, bool powered)
    {
        var r = Fit(area, s.PixelWidth, s.PixelHeight, out double scale);
        ctx.FillRectangle(Brushes.Black, r);
        if (!powered) return;
        // TFT tiles scale with zoom. Drawing one tile per logical pixel is a
        // width*height loop - 1024x768 is ~790k FillRectangle calls per frame -
        // which locks the UI thread. Skip the logical pixels the zoom can't
        // represent instead: below 1:1 that batch is one visible pixel, so the
        // picture is unchanged while the work shrinks to a few thousand tiles.
        int step = Math.Max(1, (int)Math.Floor(1.0 / Math.Max(scale, 1e-4)));
        for (int row = 0; row < s.PixelHeight; row += step)
        {
            int col = 0;
            while (col < s.PixelWidth)
            {
                uint rgb = s.PixelRgb(col, row);
                int end = col + step;
                while (end < s.PixelWidth && s.PixelRgb(end, row) == rgb) end += step;   // merge across every painted pixel
                // Pure black (0) is skipped because the background is already black.
                if (rgb != 0)
                    ctx.FillRectangle(ColorBrush(rgb), new Rect(r.X + col * scale, r.Y + row * scale, (end - col) * scale + 0.3, step * scale + 0.3));
                col = end;
            }
        }
    }

    private static void PaintMatrix(DrawingContext ctx, Rect area, IDisplaySurface s, bool powered)
    {
        var r = Fit(area, s.PixelWidth, s.PixelHeight, out double scale);
        ctx.FillRectangle(Brush("#09090B"), r);
        double radius = scale * 0.38;
        for (int row = 0; row < s.PixelHeight; row++)
            for (int col = 0; col < s.PixelWidth; col++)
            {
                // An unpowered matrix still draws every dot dim, as an unlit LED.
                double v = powered ? s.Pixel(col, row) : 0;
                var c = new Point(r.X + (col + 0.5) * scale, r.Y + (row + 0.5) * scale);
                ctx.DrawEllipse(v > 0 ? Brush("#FF3B30", 0.35 + 0.65 * Math.Min(1, v)) : Brush("#2A1214"), null, c, radius, radius);
            }
    }

    private static void PaintSegments(DrawingContext ctx, Rect area, IDisplaySurface s, bool powered)
    {
        var r = Fit(area, s.PixelWidth, s.PixelHeight, out double scale);
        ctx.FillRectangle(Brush("#0C0A09"), r);
        for (int row = 0; row < s.PixelHeight; row++)
            for (int col = 0; col < s.PixelWidth; col++)
            {
                // Only cells on the segment glyph are drawn. A lit pixel outside the glyph is
                // never shown.
                if (!SegmentPixel(col, row)) continue;
                double v = powered ? s.Pixel(col, row) : 0;
                var rc = new Rect(r.X + col * scale, r.Y + row * scale, scale + 0.3, scale + 0.3);
                // Threshold 0.05 keeps faint values drawing as ghosted, unlit segments.
                ctx.FillRectangle(v > 0.05 ? Brush("#FF3B30", 0.4 + 0.6 * Math.Min(1, v)) : Brush("#2A1214"), rc);
            }
    }

    // The canonical 7x11 seven-segment glyph (x = character column, y = character
    // row; y 0/5/10 are the A/G/D bars, x 0/6 the F/B/E/C columns, x 8 at y 10 the
    // decimal point).
    private static bool SegmentPixel(int x, int y)
        => (y == 0 && x is >= 1 and <= 5) || (y == 10 && x is >= 1 and <= 5) || (y == 5 && x is >= 1 and <= 5)
           || (x == 0 && y is (>= 1 and <= 4) or (>= 6 and <= 9)) || (x == 6 && y is (>= 1 and <= 4) or (>= 6 and <= 9))
           || (x == 8 && y == 10);
}
