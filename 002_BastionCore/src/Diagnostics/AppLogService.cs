namespace Bastion.Core.Diagnostics;

/// <summary>
/// The application's one log store. It keeps the most recent entries in memory for the console,
/// optionally appends each entry to a file, and raises ErrorOccurred for errors so that the UI
/// can tell the user. Safe to call from any thread.
/// </summary>
public class AppLogService
{
    private const int Capacity = 10000;
    private static readonly Lazy<AppLogService> _instance = new(() => new AppLogService());
    private readonly object _gate = new();
    private readonly LinkedList<AppLogEntry> _entries = new();

    public static AppLogService Instance => _instance.Value;

    public string LogFilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "logs", "bastion.log");
    public bool AutoSaveToFile { get; set; }

    /// <summary>Entries below this level are dropped.</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    public event Action<AppLogEntry>? LogAdded;
    public event Action? LogsCleared;

    /// <summary>Raised for Error and Fatal entries, but not when the caller asks for no dialog.</summary>
    public event Action<AppLogEntry>? ErrorOccurred;

    public void Log(LogLevel level, string message, string source = "App") => Add(level, message, source, null, true);

    public void LogInfo(string message, string source = "App") => Add(LogLevel.Info, message, source, null, true);
    public void LogWarning(string message, string source = "App") => Add(LogLevel.Warning, message, source, null, true);
    public void LogSpice(string message, string source = "SPICE") => Add(LogLevel.Spice, message, source, null, true);

    public void LogError(string message, Exception? exception = null, string source = "App", bool showDialog = true) =>
        Add(LogLevel.Error, message, source, exception, showDialog);

    public void LogFatal(string message, Exception? exception = null, string source = "App") =>
        Add(LogLevel.Fatal, message, source, exception, true);

    public List<AppLogEntry> GetEntries()
    {
        lock (_gate) return _entries.ToList();
    }

    public void Clear()
    {
        lock (_gate) _entries.Clear();
        LogsCleared?.Invoke();
    }

    public void ExportLogsToFile(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(path, GetEntries().Select(e => e.FormattedText));
    }

    private void Add(LogLevel level, string message, string source, Exception? exception, bool raiseError)
    {
        if (level < MinimumLevel) return;
        var entry = new AppLogEntry { Level = level, Message = message, Source = source, ExceptionDetails = exception?.ToString() };
        lock (_gate)
        {
            _entries.AddLast(entry);
            if (_entries.Count > Capacity) _entries.RemoveFirst();
            if (AutoSaveToFile) AppendToFile(entry);
        }

        LogAdded?.Invoke(entry);
        if (raiseError && level is LogLevel.Error or LogLevel.Fatal) ErrorOccurred?.Invoke(entry);
    }

    private void AppendToFile(AppLogEntry entry)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LogFilePath))!);
            File.AppendAllText(LogFilePath, entry.FormattedText + Environment.NewLine);
        }
        catch (IOException)
        {
            // A log file that cannot be written must not stop the logging itself.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
