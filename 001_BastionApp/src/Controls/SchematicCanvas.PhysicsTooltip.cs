using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Bastion.Core.Education;

namespace Bastion.App.Controls;

public partial class SchematicCanvas
{
    private static readonly IBrush TooltipBackground = new SolidColorBrush(Color.FromArgb(235, 24, 24, 27));
    private static readonly Pen TooltipBorder = new(new SolidColorBrush(Color.Parse("#4da3e0")), 1);

    /// <summary>
    /// The hover card for the part or wire under the pointer: its lesson's governing law from the
    /// Academy, and the live readings of the last solution, so the physics sits next to the numbers.
    /// Drawn in screen space beside the pointer and kept inside the canvas.
    /// </summary>
    private void DrawPhysicsTooltip(DrawingContext context, Rect screenBounds)
    {
        var sol = SimulationEngine?.LastSolution;
        var lines = new List<string>();
        if (_hoveredComponent is { } comp)
        {
            lines.Add($"{comp.Id}  {comp.Name} {comp.Value}".TrimEnd());
            var lesson = PhysicsLessonRegistry.GetLessonForComponent(comp.DefinitionId, comp.Name);
            if (lesson != null)
            {
                lines.Add(lesson.Title);
                if (!string.IsNullOrWhiteSpace(lesson.GoverningLaw)) lines.Add(lesson.GoverningLaw);
            }
            if (sol != null && sol.ComponentCurrents.TryGetValue(comp.Id, out var amps))
                lines.Add($"I = {amps * 1e3:0.###} mA");
            if (sol != null && sol.ComponentPowers.TryGetValue(comp.Id, out var watts))
                lines.Add($"P = {watts * 1e3:0.###} mW");
        }
        else if (_hoveredNet is { } net)
        {
            lines.Add($"Net {net.Name}");
            lines.Add(sol != null && sol.NetVoltages.TryGetValue(net.Id, out var volts)
                ? $"V = {volts:0.###} V"
                : "V = — (run the simulation)");
        }
        if (lines.Count == 0) return;

        var text = new FormattedText(string.Join("\n", lines), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, SansTypeface, 11, Brushes.White)
        {
            MaxTextWidth = 320
        };
        double w = text.Width + 16, h = text.Height + 12;
        // Beside the pointer, flipped to the other side where it would leave the canvas.
        double x = _hoveredScreenPos.X + 16, y = _hoveredScreenPos.Y + 16;
        if (x + w > screenBounds.Width) x = _hoveredScreenPos.X - w - 8;
        if (y + h > screenBounds.Height) y = _hoveredScreenPos.Y - h - 8;
        var box = new Rect(System.Math.Max(0, x), System.Math.Max(0, y), w, h);
        context.DrawRectangle(TooltipBackground, TooltipBorder, box, 5);
        context.DrawText(text, new Point(box.X + 8, box.Y + 6));
    }
}
