/*
 * Holds one verification result as an immutable record and derives from its Passed flag a PASS or
 * FAIL label and a matching green or red brush for display.
 */
using Avalonia.Media;

namespace Bastion.App.ViewModels;

public sealed record VerificationRow(string Category, string Name, string Law, string Expected,
    string Measured, string Deviation, bool Passed)
{
    /// <summary>
    /// Static, so every row shares these two brushes rather than allocating new ones per row.
    /// </summary>
    private static readonly IBrush PassBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#22c55e"));
    private static readonly IBrush FailBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#ef4444"));

    public string Mark => Passed ? "PASS" : "FAIL";

    public static IBrush PassBrushPublic => PassBrush;
    public static IBrush FailBrushPublic => FailBrush;

    public IBrush MarkBrush => Passed ? PassBrush : FailBrush;
}
