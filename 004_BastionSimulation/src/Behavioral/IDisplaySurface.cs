namespace Bastion.Simulation.Behavioral;

/// <summary>
/// What a display shows, in the panel's own dots, so the canvas symbol, the Display Monitor and the
/// automation server draw every kind of display from the same model without knowing its controller.
/// </summary>
public interface IDisplaySurface
{
    /// <summary>"lcd", "oled", "tft", "matrix" or "sevenseg": how the painter draws the dots.</summary>
    string Kind { get; }
    int PixelWidth { get; }
    int PixelHeight { get; }

    /// <summary>Brightness of one dot, 0 (dark) to 1.</summary>
    double Pixel(int x, int y);

    /// <summary>The text the display shows, one string per line (empty for graphic displays).</summary>
    IReadOnlyList<string> TextLines { get; }
}

/// <summary>A display with colour dots: a TFT's graphic RAM as it reaches the glass.</summary>
public interface IColorDisplaySurface : IDisplaySurface
{
    /// <summary>The colour of one dot as 0xRRGGBB; 0 is black.</summary>
    uint PixelRgb(int x, int y);
}
