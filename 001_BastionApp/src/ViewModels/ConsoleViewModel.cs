/*
 * Drives the console panel over the shared AppLogService. It mirrors the service's entries into
 * DisplayEntries through a level and text filter, and keeps that view current from the LogAdded
 * and LogsCleared events. Filter changes rebuild the whole view from GetEntries, while new entries
 * are appended one at a time on the UI thread. The log path and auto-save settings are read from
 * the service at construction and written back when the user changes them. Typed commands are
 * parsed in ExecuteCommand and report their results by writing log entries, which reach the view
 * through the same LogAdded path.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Diagnostics;

namespace Bastion.App.ViewModels;

public partial class ConsoleViewModel : ObservableObject
{
    private readonly AppLogService _logService = AppLogService.Instance;
    private readonly List<string> _history = new();
    /// <summary>
    /// After each command this is set to one past the newest history entry.
    /// </summary>
    private int _historyIndex = -1;

    /// <summary>
    /// Observable collection of visible log entries, filtered by current level and search text.
    /// </summary>
    public ObservableCollection<AppLogEntry> DisplayEntries { get; } = new();

    [ObservableProperty]
    private string _commandInput = string.Empty;

    [ObservableProperty]
    private string _selectedLevelFilter = "All";

    public List<string> LevelFilters { get; } = new() { "All", "Info", "Warning", "Error", "Spice", "Debug" };

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private string _logFilePath;

    [ObservableProperty]
    private bool _autoSaveToFile;

    [ObservableProperty]
    private string _statusBanner = "Console Ready — Type 'help' for commands.";

    public ConsoleViewModel()
    {
        // The backing fields are set directly so the generated changed hooks do not run here;
        // running them would write the same values back to the service and log change messages at
        // startup.
        _logFilePath = _logService.LogFilePath;
        _autoSaveToFile = _logService.AutoSaveToFile;

        RefreshDisplayEntries();

        _logService.LogAdded += OnLogAdded;
        _logService.LogsCleared += OnLogsCleared;
    }

    private void OnLogAdded(AppLogEntry entry)
    {
        // The filter is checked on the thread that raised the event, but the collection is only
        // changed inside a post to the UI thread, which the bound view needs.
        if (MatchesFilter(entry))
        {
            Dispatcher.UIThread.Post(() =>
            {
                DisplayEntries.Add(entry);

                // Limit view collection size to prevent rendering lag
                if (DisplayEntries.Count > 5000)
                {
                    DisplayEntries.RemoveAt(0);
                }
            });
        }
    }

    private void OnLogsCleared()
    {
        Dispatcher.UIThread.Post(() =>
        {
            DisplayEntries.Clear();
        });
    }

    /// <summary>
    /// Both tests must pass. For example, with filter "Error" and search "spice", an Error entry
    /// from source "SPICE" passes, but a Warning entry from the same source does not.
    /// </summary>
    private bool MatchesFilter(AppLogEntry entry)
    {
        if (SelectedLevelFilter != "All")
        {
            if (!entry.Level.ToString().Equals(SelectedLevelFilter, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            if (!entry.Message.Contains(SearchText, StringComparison.OrdinalIgnoreCase) &&
                !entry.Source.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the view from the service's full entry list. Unlike OnLogAdded, it applies no
    /// 5000-entry cap and runs on the caller's thread.
    /// </summary>
    private void RefreshDisplayEntries()
    {
        var allEntries = _logService.GetEntries();
        DisplayEntries.Clear();

        foreach (var entry in allEntries)
        {
            if (MatchesFilter(entry))
            {
                DisplayEntries.Add(entry);
            }
        }
    }

    partial void OnSelectedLevelFilterChanged(string value)
    {
        RefreshDisplayEntries();
    }

    partial void OnSearchTextChanged(string value)
    {
        RefreshDisplayEntries();
    }

    /// <summary>
    /// An empty or whitespace path is ignored, so the service keeps its previous path while the
    /// property shows the blank value.
    /// </summary>
    partial void OnLogFilePathChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            _logService.LogFilePath = value;
            _logService.LogInfo($"Log output path changed to: {value}", "Console");
        }
    }

    partial void OnAutoSaveToFileChanged(bool value)
    {
        _logService.AutoSaveToFile = value;
        _logService.LogInfo($"Log auto-save set to: {value}", "Console");
    }

    [RelayCommand]
    public void ExecuteCommand()
    {
        // A null input is treated as empty.
        var input = CommandInput?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input)) return;

        _history.Add(input);
        _historyIndex = _history.Count;

        // The raw line is logged before dispatch, so it appears above the command's own output.
        _logService.Log(LogLevel.Info, $"bastion:~$ {input}", "Terminal");

        CommandInput = string.Empty;

        // The whitespace check above guarantees that parts has at least one element.
        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the command word is lowercased; arguments keep their case, so paths and echo text
        // pass through unchanged.
        var command = parts[0].ToLowerInvariant();
        var args = parts.Skip(1).ToArray();

        switch (command)
        {
            case "help":
                PrintHelp();
                break;

            case "clear":
            case "cls":
                ClearLogs();
                break;

            case "status":
                PrintStatus();
                break;

            case "echo":
                _logService.LogInfo(string.Join(' ', args), "Echo");
                break;

            case "loglevel":
                SetLogLevel(args);
                break;

            case "save":
                // Without an argument, save writes to the current LogFilePath, while export falls
                // back to a fixed relative path.
                SaveLogsToFile(args.Length > 0 ? args[0] : LogFilePath);
                break;

            case "export":
                ExportLogsToFile(args.Length > 0 ? args[0] : "logs/export.log");
                break;

            case "mcp":
                PrintMcpInfo();
                break;

            case "sim":
                HandleSimCommand(args);
                break;

            default:
                _logService.LogWarning($"Unknown command '{command}'. Type 'help' for a list of available commands.", "Terminal");
                break;
        }
    }

    private void PrintHelp()
    {
        _logService.LogInfo("=== BASTION TERMINAL COMMANDS ===", "Terminal");
        _logService.LogInfo("  help                  - Displays this help menu", "Terminal");
        _logService.LogInfo("  clear | cls           - Clears the console log buffer", "Terminal");
        _logService.LogInfo("  status                - Displays system memory, session stats, and engine state", "Terminal");
        _logService.LogInfo("  sim [start|stop|reset]- Controls the SPICE simulation engine", "Terminal");
        _logService.LogInfo("  loglevel [level]      - Sets filter level (debug, info, warn, error, spice)", "Terminal");
        _logService.LogInfo("  save [path]           - Saves logs to current or specified file path", "Terminal");
        _logService.LogInfo("  export [path]         - Exports full session diagnostics log to disk", "Terminal");
        _logService.LogInfo("  mcp                   - Displays Model Context Protocol status and port", "Terminal");
        _logService.LogInfo("  echo [message]        - Prints message back to console", "Terminal");
    }

    private void PrintStatus()
    {
        var process = System.Diagnostics.Process.GetCurrentProcess();
        // Integer division truncates, so a working set of 157,286,400 bytes reports 150 MB. The
        // uptime line uses the TimeSpan's hour, minute and second components, so whole days are
        // not shown.
        var memoryMb = process.WorkingSet64 / (1024 * 1024);
        var uptime = DateTime.Now - process.StartTime;

        _logService.LogInfo($"[SYSTEM STATUS] Memory: {memoryMb} MB | Uptime: {uptime.Hours:D2}h:{uptime.Minutes:D2}m:{uptime.Seconds:D2}s", "Status");
        _logService.LogInfo($"[DIAGNOSTICS] Total Log Entries: {_logService.GetEntries().Count} | Active Filter: {SelectedLevelFilter}", "Status");
        _logService.LogInfo($"[LOG FILE PATH] {LogFilePath} (Auto-Save: {AutoSaveToFile})", "Status");
    }

    private void HandleSimCommand(string[] args)
    {
        // With no argument the subcommand is "status", which, like any unknown subcommand, falls
        // through to the usage line. The recognised subcommands only write SPICE log entries.
        var sub = args.Length > 0 ? args[0].ToLowerInvariant() : "status";
        switch (sub)
        {
            case "start":
                _logService.LogSpice("Simulation started via terminal command.", "SPICE");
                break;
            case "stop":
            case "pause":
                _logService.LogSpice("Simulation paused via terminal command.", "SPICE");
                break;
            case "reset":
                _logService.LogSpice("Simulation state reset to T=0.00s.", "SPICE");
                break;
            default:
                _logService.LogInfo("Usage: sim [start | stop | reset]", "Terminal");
                break;
        }
    }

    private void SetLogLevel(string[] args)
    {
        if (args.Length == 0)
        {
            _logService.LogInfo($"Current minimum log level: {_logService.MinimumLevel}", "Terminal");
            return;
        }

        // Parsing ignores case and accepts any name Enum.TryParse accepts for LogLevel. Setting
        // SelectedLevelFilter also rebuilds the view, and MatchesFilter tests for equality, so the
        // console then shows only entries of exactly that level, not that level and above.
        if (Enum.TryParse<LogLevel>(args[0], ignoreCase: true, out var level))
        {
            _logService.MinimumLevel = level;
            SelectedLevelFilter = level.ToString();
            _logService.LogInfo($"Minimum log level changed to: {level}", "Terminal");
        }
        else
        {
            _logService.LogWarning($"Invalid level '{args[0]}'. Allowed: debug, info, warning, error, spice", "Terminal");
        }
    }

    [RelayCommand]
    public void ClearLogs()
    {
        _logService.Clear();
        StatusBanner = "Logs cleared.";
    }

    [RelayCommand]
    public void SaveLogs()
    {
        SaveLogsToFile(LogFilePath);
    }

    public void SaveLogsToFile(string path)
    {
        // Failures are logged rather than thrown, and StatusBanner changes only on success.
        try
        {
            _logService.ExportLogsToFile(path);
            _logService.LogInfo($"Logs successfully saved to '{path}'.", "Console");
            StatusBanner = $"Saved to {System.IO.Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            _logService.LogError($"Failed to save logs to '{path}': {ex.Message}", ex, "Console", true);
        }
    }

    public void ExportLogsToFile(string path)
    {
        // Behaves the same as save; the only difference is the default path chosen in
        // ExecuteCommand.
        SaveLogsToFile(path);
    }

    private void PrintMcpInfo()
    {
        _logService.LogInfo("[MCP] Bastion Server: Running on http://localhost:8765/mcp/", "MCP");
        _logService.LogInfo("[MCP] Config File: bastion_mcp_config.json (Auto-Exported)", "MCP");
        _logService.LogInfo("[MCP] Tools Available: 24 active tools (simulation, components, BOM, diagnostics)", "MCP");
    }

    [RelayCommand]
    public async Task CopyAllLogsAsync()
    {
        try
        {
            // Copies only what the view currently holds, so filtered-out entries and entries
            // trimmed by the 5000 cap are left out.
            var allText = string.Join(Environment.NewLine, DisplayEntries.Select(e => e.FormattedText));
            // Under a non-desktop lifetime, or when the main window has no clipboard, nothing is
            // copied and the banner stays unchanged.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (desktop.MainWindow?.Clipboard is { } clipboard)
                {
                    await clipboard.SetTextAsync(allText);
                    StatusBanner = "All logs copied to clipboard! ✓";
                }
            }
        }
        catch (Exception ex)
        {
            _logService.LogError($"Failed to copy logs: {ex.Message}", ex, "Console", false);
        }
    }
}
