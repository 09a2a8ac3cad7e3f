/*
 * Rasterises lines, rectangles, circles, rounded rectangles, triangles, bitmaps and font glyphs
 * into a byte array of vertical eight-dot pages. Shapes break down into horizontal or vertical
 * runs or single dots, and all of them end in DrawPixel, which clips against the rotated size and
 * then maps the logical coordinate onto the physical page image. Parts of a shape that fall off
 * screen are dropped dot by dot. Rotation is the only state besides the pixels; it changes how
 * later calls are mapped, not what is already drawn.
 */
using System;
using Bastion.Simulation.Behavioral;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// The Adafruit GFX drawing model over a monochrome frame buffer laid out as an SSD1306 page image,
/// so the display libraries can stream <see cref="Data"/> to the panel page by page. Every primitive
/// draws through the virtual <see cref="DrawPixel"/> and reads the virtual size, so a colour canvas
/// derived from it reuses them. Colours: 0 black, 1 white, 2 invert.
/// </summary>
public class GfxBuffer
{
    public GfxBuffer(int width, int height, bool isColor = false)
    {
        PhysicalWidth = width;
        PhysicalHeight = height;
        IsColor = isColor;
        // Height rounds up to whole pages: a 128×64 panel takes 128·8 = 1024 bytes, and a height
        // of 20 still takes 3 pages; a colour buffer gets an empty array here.
        Data = isColor ? [] : new byte[width * ((height + 7) / 8)];
    }

    public int PhysicalWidth { get; }
    public int PhysicalHeight { get; }
    public bool IsColor { get; }

    /// <summary>The page image: bit y&amp;7 of Data[x + (y/8)·PhysicalWidth] is the dot at (x, y).</summary>
    public byte[] Data { get; }

    /// <summary>0..3, quarter turns clockwise; odd rotations swap width and height.</summary>
    public int Rotation { get; private set; }

    /// <summary>
    /// For example, a 128×64 panel at rotation 1 reports Width 64 and Height 128.
    /// </summary>
    public virtual int Width => (Rotation & 1) != 0 ? PhysicalHeight : PhysicalWidth;
    public virtual int Height => (Rotation & 1) != 0 ? PhysicalWidth : PhysicalHeight;

    /// <summary>
    /// Masking with 3 keeps any integer in 0..3, so 5 acts as 1 and −1 as 3.
    /// </summary>
    public virtual void SetRotation(int r) => Rotation = r & 3;

    public virtual void Clear() => Array.Clear(Data);

    /// <summary>Maps a logical (rotated) dot onto the page image.</summary>
    public virtual void DrawPixel(int x, int y, int color)
    {
        // Clipping uses the logical size before the rotation mapping, so the mapped coordinate
        // always lands inside the physical panel.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        switch (Rotation)
        {
            // Rotation 1 on 128×64: logical (10, 0) becomes physical (127, 10), so the logical top
            // edge runs down the right-hand column.
            case 1: (x, y) = (PhysicalWidth - 1 - y, x); break;
            case 2: (x, y) = (PhysicalWidth - 1 - x, PhysicalHeight - 1 - y); break;
            case 3: (x, y) = (y, PhysicalHeight - 1 - x); break;
        }
        // Dot (5, 13) lands in page 1, byte 5 + 1·128 = 133, bit 13 & 7 = 5.
        int i = x + (y / 8) * PhysicalWidth;
        byte bit = (byte)(1 << (y & 7));
        // 0 clears and 2 toggles; 1 and any other value set the dot.
        Data[i] = color switch { 0 => (byte)(Data[i] & ~bit), 2 => (byte)(Data[i] ^ bit), _ => (byte)(Data[i] | bit) };
    }

    /// <summary>
    /// Uses the same clipping and mapping as DrawPixel, and reports false for any dot off screen.
    /// </summary>
    public virtual bool GetPixel(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
        switch (Rotation)
        {
            case 1: (x, y) = (PhysicalWidth - 1 - y, x); break;
            case 2: (x, y) = (PhysicalWidth - 1 - x, PhysicalHeight - 1 - y); break;
            case 3: (x, y) = (y, PhysicalHeight - 1 - x); break;
        }
        return (Data[x + (y / 8) * PhysicalWidth] >> (y & 7) & 1) != 0;
    }

    public void FillScreen(int color) => FillRect(0, 0, Width, Height, color);

    /// <summary>
    /// A zero or negative length draws nothing, and each dot is clipped separately.
    /// </summary>
    public void FastHLine(int x, int y, int w, int color)
    {
        for (int i = 0; i < w; i++) DrawPixel(x + i, y, color);
    }

    public void FastVLine(int x, int y, int h, int color)
    {
        for (int i = 0; i < h; i++) DrawPixel(x, y + i, color);
    }

    /// <summary>Bresenham's line, both ends included.</summary>
    public void Line(int x0, int y0, int x1, int y1, int color)
    {
        // dy is kept negative, so err = dx + dy balances the two axes; comparing 2·err with each
        // decides whether x, y or both step. From (0,0) to (3,1) this plots (0,0), (1,0), (2,1),
        // (3,1).
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1, dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1, err = dx + dy;
        while (true)
        {
            DrawPixel(x0, y0, color);
            if (x0 == x1 && y0 == y1) return;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    public void Rect(int x, int y, int w, int h, int color)
    {
        // The side lines are shortened by two so no corner is drawn twice, which matters for
        // colour 2, where a second draw would toggle the dot back; with h of 1 or 2 the sides have
        // length zero or less and draw nothing.
        if (w <= 0 || h <= 0) return;
        FastHLine(x, y, w, color);
        if (h > 1) FastHLine(x, y + h - 1, w, color);
        FastVLine(x, y + 1, h - 2, color);
        if (w > 1) FastVLine(x + w - 1, y + 1, h - 2, color);
    }

    public void FillRect(int x, int y, int w, int h, int color)
    {
        for (int j = 0; j < h; j++) FastHLine(x, y + j, w, color);
    }

    public void Circle(int x0, int y0, int r, int color)
    {
        // Midpoint circle: f is the error term and ddx, ddy its running increments. The loop
        // starts past x = 0, so the four axis points are drawn first, and each step plots the
        // eight mirrored octant points.
        int f = 1 - r, ddx = 1, ddy = -2 * r, x = 0, y = r;
        DrawPixel(x0, y0 + r, color); DrawPixel(x0, y0 - r, color); DrawPixel(x0 + r, y0, color); DrawPixel(x0 - r, y0, color);
        while (x < y)
        {
            if (f >= 0) { y--; ddy += 2; f += ddy; }
            x++; ddx += 2; f += ddx;
            DrawPixel(x0 + x, y0 + y, color); DrawPixel(x0 - x, y0 + y, color); DrawPixel(x0 + x, y0 - y, color); DrawPixel(x0 - x, y0 - y, color);
            DrawPixel(x0 + y, y0 + x, color); DrawPixel(x0 - y, y0 + x, color); DrawPixel(x0 + y, y0 - x, color); DrawPixel(x0 - y, y0 - x, color);
        }
    }

    /// <summary>Quarter circles of a rounded rectangle: corners 1 top-left, 2 top-right, 4 bottom-right, 8 bottom-left.</summary>
    private void CircleCorners(int x0, int y0, int r, int corners, int color)
    {
        // Unlike Circle, no axis points are drawn: in RoundRect the straight edges already start
        // and end on them.
        int f = 1 - r, ddx = 1, ddy = -2 * r, x = 0, y = r;
        while (x < y)
        {
            if (f >= 0) { y--; ddy += 2; f += ddy; }
            x++; ddx += 2; f += ddx;
            if ((corners & 4) != 0) { DrawPixel(x0 + x, y0 + y, color); DrawPixel(x0 + y, y0 + x, color); }
            if ((corners & 2) != 0) { DrawPixel(x0 + x, y0 - y, color); DrawPixel(x0 + y, y0 - x, color); }
            if ((corners & 8) != 0) { DrawPixel(x0 - y, y0 + x, color); DrawPixel(x0 - x, y0 + y, color); }
            if ((corners & 1) != 0) { DrawPixel(x0 - y, y0 - x, color); DrawPixel(x0 - x, y0 - y, color); }
        }
    }

    /// <summary>Vertical spans of the left (2) and/or right (1) half of a disc, stretched by delta.</summary>
    private void FillCircleHalves(int x0, int y0, int r, int sides, int delta, int color)
    {
        // px and py hold the previous step, so the spans for the steep part of the arc are drawn
        // only when y changes.
        int f = 1 - r, ddx = 1, ddy = -2 * r, x = 0, y = r, px = x, py = y;
        // A span is 2y + 1 + delta tall; FillRoundRect passes a positive delta so each span also
        // covers the straight side.
        delta++;
        while (x < y)
        {
            if (f >= 0) { y--; ddy += 2; f += ddy; }
            x++; ddx += 2; f += ddx;
            if (x < y + 1)
            {
                // For r = 2 this fills columns ±1 with 5 dots and columns ±2 with 3, matching the
                // 5-dot centre column FillCircle draws.
                if ((sides & 1) != 0) FastVLine(x0 + x, y0 - y, 2 * y + delta, color);
                if ((sides & 2) != 0) FastVLine(x0 - x, y0 - y, 2 * y + delta, color);
            }
            if (y != py)
            {
                if ((sides & 1) != 0) FastVLine(x0 + py, y0 - px, 2 * px + delta, color);
                if ((sides & 2) != 0) FastVLine(x0 - py, y0 - px, 2 * px + delta, color);
                py = y;
            }
            px = x;
        }
    }

    public void FillCircle(int x0, int y0, int r, int color)
    {
        // The halves start at x = 1, so the centre column is drawn here.
        FastVLine(x0, y0 - r, 2 * r + 1, color);
        FillCircleHalves(x0, y0, r, 3, 0, color);
    }

    public void RoundRect(int x, int y, int w, int h, int r, int color)
    {
        // Clamping keeps the corners from overlapping: w = 10, h = 6, r = 5 gives r = 3.
        r = Math.Min(r, Math.Min(w, h) / 2);
        FastHLine(x + r, y, w - 2 * r, color);
        FastHLine(x + r, y + h - 1, w - 2 * r, color);
        FastVLine(x, y + r, h - 2 * r, color);
        FastVLine(x + w - 1, y + r, h - 2 * r, color);
        CircleCorners(x + r, y + r, r, 1, color);
        CircleCorners(x + w - r - 1, y + r, r, 2, color);
        CircleCorners(x + w - r - 1, y + h - r - 1, r, 4, color);
        CircleCorners(x + r, y + h - r - 1, r, 8, color);
    }

    public void FillRoundRect(int x, int y, int w, int h, int r, int color)
    {
        r = Math.Min(r, Math.Min(w, h) / 2);
        FillRect(x + r, y, w - 2 * r, h, color);
        // Both halves are centred on the top corner centre; delta h − 2r − 1 stretches every span
        // down to the bottom corner, so h = 6, r = 3 gives an outer span of 2·3 + 1 − 1 + 1 = 7 −
        // 1 = 6 dots.
        FillCircleHalves(x + w - r - 1, y + r, r, 1, h - 2 * r - 1, color);
        FillCircleHalves(x + r, y + r, r, 2, h - 2 * r - 1, color);
    }

    public void Triangle(int x0, int y0, int x1, int y1, int x2, int y2, int color)
    {
        Line(x0, y0, x1, y1, color);
        Line(x1, y1, x2, y2, color);
        Line(x2, y2, x0, y0, color);
    }

    /// <summary>Scan-line fill: each row from the left edge to the right edge of the triangle.</summary>
    public void FillTriangle(int x0, int y0, int x1, int y1, int x2, int y2, int color)
    {
        // Three compare-and-swaps sort the vertices so that y0 ≤ y1 ≤ y2.
        if (y0 > y1) { (y0, y1) = (y1, y0); (x0, x1) = (x1, x0); }
        if (y1 > y2) { (y2, y1) = (y1, y2); (x2, x1) = (x1, x2); }
        if (y0 > y1) { (y0, y1) = (y1, y0); (x0, x1) = (x1, x0); }
        // All three vertices share one row, so there is no height to interpolate over and a single
        // run covers them.
        if (y0 == y2)
        {
            int a = Math.Min(x0, Math.Min(x1, x2)), b = Math.Max(x0, Math.Max(x1, x2));
            FastHLine(a, y0, b - a + 1, color);
            return;
        }
        for (int y = y0; y <= y2; y++)
        {
            // xa follows the long edge v0→v2; xb follows v0→v1 above y1 and v1→v2 from y1 down,
            // and the y1 == y0 test only keeps the division off a zero height.
            double xa = x0 + (double)(x2 - x0) * (y - y0) / (y2 - y0);
            double xb = y < y1 || y1 == y2
                ? (y1 == y0 ? x1 : x0 + (double)(x1 - x0) * (y - y0) / (y1 - y0))
                : x1 + (double)(x2 - x1) * (y - y1) / (y2 - y1);
            // Both ends are rounded and the run includes them, so neighbouring triangles that
            // share an edge leave no gap.
            int a = (int)Math.Round(Math.Min(xa, xb)), b = (int)Math.Round(Math.Max(xa, xb));
            FastHLine(a, y, b - a + 1, color);
        }
    }

    /// <summary>An Adafruit bitmap: rows of (w+7)/8 bytes, most significant bit leftmost; bg −1 leaves clear bits untouched.</summary>
    public void Bitmap(int x, int y, Val[] bitmap, int w, int h, int color, int bg)
    {
        // With w = 10 each row is 2 bytes, so dot (9, 1) reads byte 2 + 1 = 3 and shifts bit 0x40
        // into 0x80.
        int byteWidth = (w + 7) / 8;
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int k = j * byteWidth + i / 8;
                // Bytes past the end of the array count as clear, so they draw bg when one is
                // given.
                bool on = k < bitmap.Length && (bitmap[k].L << (i & 7) & 0x80) != 0;
                if (on) DrawPixel(x + i, y + j, color);
                else if (bg >= 0) DrawPixel(x + i, y + j, bg);
            }
    }

    /// <summary>An XBM image: rows of (w+7)/8 bytes, least significant bit leftmost; clear bits are left.</summary>
    public void Xbm(int x, int y, Val[] bitmap, int w, int h, int color)
    {
        int byteWidth = (w + 7) / 8;
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int k = j * byteWidth + i / 8;
                // Least significant bit first: dot i = 9 reads bit 1 of the row's second byte.
                if (k < bitmap.Length && (bitmap[k].L >> (i & 7) & 1) != 0) DrawPixel(x + i, y + j, color);
            }
    }

    /// <summary>One character of the classic font in a 6×8 cell scaled by size; bg equal to color draws no background.</summary>
    public void Char(int x, int y, int c, int color, int bg, int size)
    {
        // The glyph supplies five column bytes with bit 0 at the top; the sixth column is always
        // blank and spaces characters apart.
        var glyph = DotFont.Columns(c & 0xFF);
        for (int col = 0; col < 6; col++)
        {
            int bits = col < 5 ? glyph[col] : 0;
            for (int row = 0; row < 8; row++, bits >>= 1)
            {
                bool on = (bits & 1) != 0;
                // Skipping clear dots when bg equals color leaves whatever is underneath, which
                // gives transparent text.
                if (!on && bg == color) continue;
                int ink = on ? color : bg;
                // At sizes above 1 each font dot becomes a size×size square, so size 2 turns the
                // 6×8 cell into 12×16.
                if (size == 1) DrawPixel(x + col, y + row, ink);
                else FillRect(x + col * size, y + row * size, size, size, ink);
            }
        }
    }
}
