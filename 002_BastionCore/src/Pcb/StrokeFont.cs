using System.Globalization;

namespace Bastion.Core.Pcb;

/// <summary>
/// A simple stroke font: every glyph is straight segments on a 2-wide, 4-tall grid
/// (x grows right, y grows up). Points are "x,y" pairs separated by spaces, and ';'
/// starts a new stroke.
/// </summary>
public static class StrokeFont
{
    // One glyph per character.
    private static readonly Dictionary<char, string> Glyphs = new()
    {
        ['0'] = "0,0 2,0 2,4 0,4 0,0",
        ['1'] = "0,3 1,4 1,0;0,0 2,0",
        ['2'] = "0,4 2,4 2,2 0,2 0,0 2,0",
        ['3'] = "0,4 2,4 2,0 0,0;0,2 2,2",
        ['4'] = "0,4 0,2 2,2;2,4 2,0",
        ['5'] = "2,4 0,4 0,2 2,2 2,0 0,0",
        ['6'] = "2,4 0,4 0,0 2,0 2,2 0,2",
        ['7'] = "0,4 2,4 2,0",
        ['8'] = "0,0 2,0 2,4 0,4 0,0;0,2 2,2",
        ['9'] = "2,2 0,2 0,4 2,4 2,0 0,0",
        ['A'] = "0,0 0,4 2,4 2,0;0,2 2,2",
        ['B'] = "0,0 0,4 1,4 2,3 1,2 2,1 1,0 0,0;0,2 1,2",
        ['C'] = "2,4 0,4 0,0 2,0",
        ['D'] = "0,0 0,4 1,4 2,3 2,1 1,0 0,0",
        ['E'] = "2,4 0,4 0,0 2,0;0,2 1,2",
        ['F'] = "2,4 0,4 0,0;0,2 1,2",
        ['G'] = "2,4 0,4 0,0 2,0 2,2 1,2",
        ['H'] = "0,0 0,4;2,0 2,4;0,2 2,2",
        ['I'] = "0,4 2,4;1,4 1,0;0,0 2,0",
        ['J'] = "2,4 2,0 0,0 0,1",
        ['K'] = "0,0 0,4;2,4 0,2 2,0",
        ['L'] = "0,4 0,0 2,0",
        ['M'] = "0,0 0,4 1,2 2,4 2,0",
        ['N'] = "0,0 0,4 2,0 2,4",
        ['O'] = "0,0 2,0 2,4 0,4 0,0",
        ['P'] = "0,0 0,4 2,4 2,2 0,2",
        ['Q'] = "0,0 2,0 2,4 0,4 0,0;1,1 2,0",
        ['R'] = "0,0 0,4 2,4 2,2 0,2;1,2 2,0",
        ['S'] = "2,4 0,4 0,2 2,2 2,0 0,0",
        ['T'] = "0,4 2,4;1,4 1,0",
        ['U'] = "0,4 0,0 2,0 2,4",
        ['V'] = "0,4 1,0 2,4",
        ['W'] = "0,4 0,0 1,2 2,0 2,4",
        ['X'] = "0,0 2,4;0,4 2,0",
        ['Y'] = "0,4 1,2 2,4;1,2 1,0",
        ['Z'] = "0,4 2,4 0,0 2,0",
        ['-'] = "0,2 2,2",
        ['_'] = "0,0 2,0",
        ['.'] = "1,0 1,0.3",
        ['/'] = "0,0 2,4",
        ['+'] = "0,2 2,2;1,1 1,3",
        ['('] = "2,4 1,3 1,1 2,0",
        [')'] = "0,4 1,3 1,1 0,0",
    };

    /// <summary>Horizontal pen advance per glyph, in the same units as the returned
    /// points (height is the cap height the text is drawn at).</summary>
    public static double Advance(double height) => height * 0.75;

    /// <summary>Bounding width used by schematic and board anchoring.</summary>
    public static double TextWidth(string text, double height) =>
        text.Length == 0 ? 0 : (text.Length - 1) * Advance(height) + height * 0.5;

    /// <summary>
    /// Segment endpoints for <paramref name="text"/> anchored at its bottom-left corner,
    /// in text space. Characters fold to upper case; those the font does not cover draw
    /// nothing but still advance the pen.
    /// </summary>
    public static IEnumerable<(double X1, double Y1, double X2, double Y2)> Layout(
        string text, double x, double y, double height)
    {
        // Grid units map to height/4 on both axes, so a 2-unit-wide glyph is height/2 wide. That
        // is the height * 0.5 term in TextWidth.
        var sx = height * 0.25; // glyph grid is 2 units wide on a 4-unit cap height
        var sy = height / 4.0;
        var pen = x;
        foreach (var raw in text)
        {
            // Lower-case letters fold to upper case, since only upper-case glyphs exist.
            var c = char.ToUpperInvariant(raw);
            if (Glyphs.TryGetValue(c, out var glyph))
            {
                foreach (var stroke in glyph.Split(';'))
                {
                    // Empty entries are dropped, so extra spaces in a glyph string do not create
                    // bogus points.
                    var points = stroke.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    (double X, double Y)? prev = null;
                    foreach (var pt in points)
                    {
                        var xy = pt.Split(',');
                        var px = pen + double.Parse(xy[0], CultureInfo.InvariantCulture) * sx;
                        var py = y + double.Parse(xy[1], CultureInfo.InvariantCulture) * sy;
                        // Each point after the first joins to the previous one. A one-point stroke
                        // therefore emits nothing, and a new stroke after ';' starts unjoined.
                        if (prev is { } p)
                        {
                            yield return (p.X, p.Y, px, py);
                        }
                        prev = (px, py);
                    }
                }
            }
            // The pen advances even when a character has no glyph, so spaces and unknown
            // characters still take up width. With height 4, each character moves the pen 3.
            pen += Advance(height);
        }
    }
}
