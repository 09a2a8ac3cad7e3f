using Avalonia.Threading;
using CoreLevel = Bastion.Core.Diagnostics.LogLevel;
using Store = Bastion.Core.Diagnostics.AppLogService;

namespace Bastion.App.Services;

/// <summary>
/// The App's face of the one log store (Bastion.Core.Diagnostics.AppLogService): App callers
/// write category first, and the log terminal needs Audit entries, which the store lacks. Every
/// entry goes to the store, so the developer console shows the same stream and an error logged
/// here raises the store's ErrorOccurred (the error dialog). Entries written straight to the store
/// reach this log's History too.
/// </summary>
public sealed class AppLogService
{
    private const int Capacity = 10000;

    /// <summary>
    /// Set while an Audit entry is handed to the store, which raises LogAdded synchronously on
    /// the same thread; that is how the entry coming back is known as Audit.
    /// </summary>
    [ThreadStatic] private static bool t_auditPending;

    private readonly Store _store;
    private readonly object _gate = new();
    private readonly List<LogEntry> _history = new();

    public static AppLogService Instance { get; } = new(Store.Instance);

    /// <summary>Starts from the store's entries, so lines logged before this log existed show too.</summary>
    public AppLogService(Store store)
    {
        _store = store;
        _history.AddRange(store.GetEntries().Select(ToEntry));
        _store.LogAdded += OnStoreLogAdded;
        _store.LogsCleared += OnStoreLogsCleared;
    }

    /// <summary>Raised on the UI thread, since its handlers fill bound collections.</summary>
    public event Action<LogEntry>? LogAdded;
    public event Action? LogsCleared;

    /// <summary>A copy, so callers can filter it while other threads keep logging.</summary>
    public IReadOnlyList<LogEntry> History
    {
        get { lock (_gate) return _history.ToList(); }
    }

    public static void LogInfo(string message, string category = "App") => Instance.Log(LogLevel.Info, category, message);
    public static void LogWarning(string message, string category = "App") => Instance.Log(LogLevel.Warning, category, message);
    public static void LogError(string message, string category = "App") => Instance.Log(LogLevel.Error, category, message);
    public static void LogAudit(string message, string category = "App") => Instance.Log(LogLevel.Audit, category, message);

    public void Info(string category, string message) => Log(LogLevel.Info, category, message);
    public void Warning(string category, string message) => Log(LogLevel.Warning, category, message);
    public void Error(string category, string message) => Log(LogLevel.Error, category, message);
    public void Audit(string category, string message) => Log(LogLevel.Audit, category, message);

    public void Log(LogLevel level, string category, string message)
    {
        switch (level)
        {
            case LogLevel.Audit:
                t_auditPending = true;
                try { _store.Log(CoreLevel.Info, message, category); }
                finally { t_auditPending = false; }
                break;
            case LogLevel.Error:
                _store.LogError(message, null, category);
                break;
            case LogLevel.Fatal:
                _store.LogFatal(message, null, category);
                break;
            default:
                // The two enums share their order up to Spice.
                _store.Log((CoreLevel)level, message, category);
                break;
        }
    }

    public void Clear() => _store.Clear();

    private void OnStoreLogAdded(Bastion.Core.Diagnostics.AppLogEntry e)
    {
        var entry = ToEntry(e);
        lock (_gate)
        {
            _history.Add(entry);
            if (_history.Count > Capacity) _history.RemoveAt(0);
        }
        OnUiThread(() => LogAdded?.Invoke(entry));
    }

    private static LogEntry ToEntry(Bastion.Core.Diagnostics.AppLogEntry e) => new()
    {
        Timestamp = e.Timestamp,
        Level = t_auditPending ? LogLevel.Audit : (LogLevel)e.Level,
        Category = e.Source,
        Message = e.Message,
    };

    private void OnStoreLogsCleared()
    {
        lock (_gate) _history.Clear();
        OnUiThread(() => LogsCleared?.Invoke());
    }

    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
