using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// 16-bit-colour canvas derived from <see cref="GfxBuffer"/>. Pixels are
/// stored as packed RGB565 values instead of black/white.
///
/// The renderer reads <see cref="ColorAt"/> + <see cref="TakeDirtySpans"/>
/// to find the horizontal runs that changed. <see cref="SetRotation"/> swaps
/// width / height when the rotation is odd.
/// </summary>
internal sealed class GfxColorCanvas : GfxBuffer
{
    private ushort[] _pixels = Array.Empty<ushort>();
    private bool[] _dirty = Array.Empty<bool>();
    private int _w;
    private int _h;

    public GfxColorCanvas(int width, int height) : base(width, height, isColor: true)
    {
        _w = width;
        _h = height;
        _pixels = new ushort[_w * _h];
        _dirty = new bool[_w * _h];
    }

    public override int Width => _w;
    public override int Height => _h;

    public override void SetRotation(int r)
    {
        base.SetRotation(r);
        // The rotated canvas swaps the physical width and height when the
        // rotation is odd.
        if ((Rotation & 1) != 0)
        {
            int t = PhysicalHeight;
            int u = PhysicalWidth;
            _w = t;
            _h = u;
        }
        else
        {
            int t = PhysicalWidth;
            int u = PhysicalHeight;
            _w = t;
            _h = u;
        }
        // New buffers are allocated after every rotation, so existing pixels and dirty flags are
        // dropped and nothing is reported until it is redrawn.
        _pixels = new ushort[_w * _h];
        _dirty = new bool[_w * _h];
    }

    public override void Clear() { Array.Clear(_pixels); Array.Fill(_dirty, true); }

    /// <summary>
    /// Colour-aware single-pixel write. <paramref name="color"/> is the packed
    /// RGB565 value, stored verbatim.
    /// </summary>
    public override void DrawPixel(int x, int y, int color)
    {
        // Off-canvas writes are ignored silently.
        if (x < 0 || x >= _w || y < 0 || y >= _h) return;
        // The cast keeps only the low 16 bits, so 0x1F800 is stored as 0xF800.
        _pixels[y * _w + x] = (ushort)color;
        _dirty[y * _w + x] = true;
    }

    /// <summary>Monochrome read-back: true when the pixel's colour is non-zero.</summary>
    public override bool GetPixel(int x, int y)
    {
        // Off-canvas reads count as unset.
        if (x < 0 || x >= _w || y < 0 || y >= _h) return false;
        return _pixels[y * _w + x] != 0;
    }

    /// <summary>Direct colour read — the renderer path.</summary>
    public ushort ColorAt(int x, int y) => _pixels[y * _w + x];

    /// <summary>Enumerates dirty horizontal runs and clears the flag.</summary>
    public List<(int X, int Y, int W)> TakeDirtySpans()
    {
        var spans = new List<(int, int, int)>();
        // Runs never cross a row. A fully dirty row gives one span of width _w.
        for (int y = 0; y < _h; y++)
        {
            int x = 0;
            while (x < _w)
            {
                if (!_dirty[y * _w + x]) { x++; continue; }
                int start = x;
                // Flags are cleared as the run is scanned, so the next call reports only pixels
                // written afterwards. For example, dirty x = 3, 4, 5 on row 2 yields (3, 2, 3).
                while (x < _w && _dirty[y * _w + x]) { _dirty[y * _w + x] = false; x++; }
                spans.Add((start, y, x - start));
            }
        }
        return spans;
    }
}
