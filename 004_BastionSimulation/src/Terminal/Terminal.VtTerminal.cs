namespace Bastion.Simulation.Terminal;

/// <summary>
/// Bits combine; for example, Bold | Underline is 9.
/// </summary>
[System.Flags]
public enum VtAttr : byte
{
    None = 0,
    Bold = 1,
    Dim = 2,
    Italic = 4,
    Underline = 8,
    Reverse = 16,
    /// <summary>The name the terminal view uses for Reverse.</summary>
    Inverse = Reverse,
    Strike = 32,
}

/// <summary>
/// One screen cell. A value type so the whole grid is one flat array (no per-cell
/// allocation).
/// </summary>
public struct VtCell
{
    /// <summary>Color sentinel meaning "the terminal's default fg/bg".</summary>
    public const int DefaultColor = -1;

    /// <summary>
    /// An int rather than a char, so it can hold code points above 0xFFFF.
    /// </summary>
    public int Rune;
    public int Fg;
    public int Bg;
    public VtAttr Attr;
}
