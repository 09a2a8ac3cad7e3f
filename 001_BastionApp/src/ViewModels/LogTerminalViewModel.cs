/*
 * Mirrors the shared AppLogService log into FilteredEntries, keeping only entries that pass the
 * active filter. The constructor subscribes to the service's add and clear events, so matching
 * entries are appended as they arrive. SetFilter instead rebuilds the whole list from the
 * service's History. Clear asks the service to clear, and the list empties through the LogsCleared
 * event rather than directly.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.App.Services;

namespace Bastion.App.ViewModels;

/// <summary>
/// Interactive ViewModel driving the bottom-docked log terminal.
/// </summary>
public partial class LogTerminalViewModel : ObservableObject
{
    private readonly AppLogService _logService;

    [ObservableProperty]
    private string _activeFilter = "All";

    [ObservableProperty]
    private bool _autoScroll = true;

    /// <summary>
    /// Collection of log entries currently visible in the terminal.
    /// </summary>
    public ObservableCollection<LogEntry> FilteredEntries { get; } = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="LogTerminalViewModel"/> class.
    /// </summary>
    public LogTerminalViewModel()
    {
        _logService = AppLogService.Instance;
        _logService.LogAdded += OnLogAdded;
        _logService.LogsCleared += OnLogsCleared;

        // Log startup
        _logService.Info("System", "Bastion Circuit Designer initialized. Real-time logging active.");
    }

    private void OnLogAdded(LogEntry entry)
    {
        if (MatchesFilter(entry))
        {
            FilteredEntries.Add(entry);
            // Live additions are capped at 500 by dropping the oldest entry, so the 501st matching
            // entry removes index 0.
            if (FilteredEntries.Count > 500)
            {
                FilteredEntries.RemoveAt(0);
            }
        }
    }

    private void OnLogsCleared()
    {
        FilteredEntries.Clear();
    }

    [RelayCommand]
    public void SetFilter(string filter)
    {
        // ActiveFilter must be set before the rebuild because RefreshFilteredList reads it through
        // MatchesFilter.
        ActiveFilter = filter;
        RefreshFilteredList();
    }

    [RelayCommand]
    public void Clear()
    {
        _logService.Clear();
    }

    [RelayCommand]
    public void ToggleAutoScroll()
    {
        AutoScroll = !AutoScroll;
    }

    private void RefreshFilteredList()
    {
        FilteredEntries.Clear();
        foreach (var entry in _logService.History)
        {
            if (MatchesFilter(entry))
            {
                FilteredEntries.Add(entry);
            }
        }
    }

    private bool MatchesFilter(LogEntry entry)
    {
        // Any filter other than the four level names, such as the default "All", lets every entry
        // through.
        return ActiveFilter switch
        {
            "Info" => entry.Level == LogLevel.Info,
            "Warning" => entry.Level == LogLevel.Warning,
            "Error" => entry.Level == LogLevel.Error,
            "Audit" => entry.Level == LogLevel.Audit,
            _ => true
        };
    }
}
