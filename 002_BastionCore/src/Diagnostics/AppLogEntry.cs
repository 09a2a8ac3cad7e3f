namespace Bastion.Core.Diagnostics;

/// <summary>
/// One logged event. LevelBrush is a colour string rather than a brush so that Core stays free
/// of any UI toolkit; the console binds it and lets the toolkit convert it.
/// </summary>
public class AppLogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public LogLevel Level { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? ExceptionDetails { get; init; }

    public string FormattedText =>
        $"[{Timestamp:HH:mm:ss.fff}] [{Level.ToString().ToUpperInvariant()}] [{Source}] {Message}"
        + (ExceptionDetails is null ? string.Empty : Environment.NewLine + ExceptionDetails);

    public string LevelBrush => Level switch
    {
        LogLevel.Debug => "#9A9AA3",
        LogLevel.Warning => "#F59E0B",
        LogLevel.Error => "#EF4444",
        LogLevel.Fatal => "#DC2626",
        LogLevel.Spice => "#4DA3E0",
        _ => "#E4E4E7",
    };
}
