using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Bastion.Simulation.Behavioral;

namespace Bastion.App.Controls;

/// <summary>
/// One display surface rendered by <see cref="DisplayPainter"/>, bound to a
/// simulation registry entry.
/// </summary>
public class DisplayView : Control
{
    public DisplayRegistry.Entry? Entry { get; set; }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        // On-canvas displays scale with the wiring zoom; this standalone window
        // keeps its own surface size, which the user resizes independently.
        ctx.FillRectangle(new SolidColorBrush(Color.Parse("#09090B")), new Rect(Bounds.Size));
        if (Entry is null) return;
        // Inset by 4px on each side. The minimum of 1 keeps Fit from producing a negative size
        // when the view is smaller than 8px.
        DisplayPainter.Paint(ctx, new Rect(4, 4, Math.Max(1, Bounds.Width - 8), Math.Max(1, Bounds.Height - 8)),
            Entry.Surface, Entry.IsPowered(), false);
    }
}
