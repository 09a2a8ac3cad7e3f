using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Bastion.App.Services;

/// <summary>
/// One line of the App log as the log terminal and the MCP log resource show it.
/// </summary>
public class LogEntry
{
    private static readonly IBrush DebugBrush = new ImmutableSolidColorBrush(Color.Parse("#9A9AA3"));
    private static readonly IBrush InfoBrush = new ImmutableSolidColorBrush(Color.Parse("#4DA3E0"));
    private static readonly IBrush WarningBrush = new ImmutableSolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush FatalBrush = new ImmutableSolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush AuditBrush = new ImmutableSolidColorBrush(Color.Parse("#C084FC"));

    public DateTime Timestamp { get; init; } = DateTime.Now;
    public LogLevel Level { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;

    public string TimestampText => Timestamp.ToString("HH:mm:ss.fff");
    public string LevelText => Level.ToString().ToUpperInvariant();

    /// <summary>The same colours as the terminal's filter buttons, so a line matches its filter.</summary>
    public IBrush LevelBrush => Level switch
    {
        LogLevel.Debug => DebugBrush,
        LogLevel.Warning => WarningBrush,
        LogLevel.Error => ErrorBrush,
        LogLevel.Fatal => FatalBrush,
        LogLevel.Audit => AuditBrush,
        _ => InfoBrush,
    };
}
