using Bastion.Simulation.Behavioral;

namespace Bastion.App.Mcp;

/// <summary>
/// What the MCP read_display tool returns: every registered display (or the one named) as its
/// text lines and a '#'/'.' dot picture, so an agent can check what the firmware drew without a
/// screenshot.
/// </summary>
public static class DisplayBridge
{
    public static object Capture(string? componentId)
    {
        var panels = new List<object>();
        foreach (var entry in DisplayRegistry.All())
        {
            // A null componentId matches every registered display; otherwise the id match
            // ignores case.
            if (componentId is not null &&
                !entry.ComponentId.Equals(componentId, StringComparison.OrdinalIgnoreCase))
                continue;
            var surface = entry.Surface;
            var powered = entry.IsPowered();
            var pixels = new List<string>();
            for (var y = 0; y < surface.PixelHeight; y++)
            {
                // Each row is exactly PixelWidth characters long.
                var sb = new System.Text.StringBuilder(surface.PixelWidth);
                for (var x = 0; x < surface.PixelWidth; x++)
                    sb.Append(powered && surface.Pixel(x, y) > 0.2 ? '#' : '.');
                pixels.Add(sb.ToString());
            }
            panels.Add(new
            {
                id = entry.ComponentId,
                kind = surface.Kind,
                powered,
                width = surface.PixelWidth,
                height = surface.PixelHeight,
                lines = powered ? surface.TextLines : [],
                backlight = (surface as LcdHd44780Device)?.BacklightOn,
                panelLit = (surface as OledSsd1306Device)?.PanelLit,
                pixelArt = surface.Kind is "lcd" or "tft" ? null : pixels
            });
        }
        return new { panels };
    }
}
