/*
 * Holds the main window's state for data binding: the selected component and net, the child
 * panels, the theme, a timed toast, simulation and drawer flags, MPU tilt values, and schematic
 * counts. Fields marked ObservableProperty become generated notifying properties, which the
 * computed properties and commands read. ShowToast restarts a cancellable timer on each call, so
 * only the latest toast's timer hides it.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.App.Controls;
using Bastion.App.Services;
using Bastion.Core.Education;
using Bastion.Core.Models;
using Bastion.Core.Storage;

namespace Bastion.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly GoogleDriveSyncService _syncService;

    /// <summary>
    /// Changing the selection also raises change notifications for SelectedComponentValue and
    /// SelectedComponentRotation, so views bound to them refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedComponentValue))]
    [NotifyPropertyChangedFor(nameof(SelectedComponentRotation))]
    private ComponentInstance? _selectedComponent;

    [ObservableProperty]
    private Net? _selectedNet;

    public SolutionExplorerViewModel SolutionExplorer { get; }
    public ComponentPaletteViewModel ComponentPalette { get; }
    public ChatViewModel Chat { get; }
    public VersionHistoryViewModel VersionHistory { get; }
    public UartCapture UartCapture { get; }

    /// <summary>
    /// Null until assigned, so callers must check it before invoking.
    /// </summary>
    public Func<SchematicCanvas>? CanvasProvider { get; set; }

    [ObservableProperty]
    private AppTheme _currentTheme;

    [ObservableProperty]
    private bool _isToastVisible;

    /// <summary>
    /// Each new toast cancels the previous timer, so an older timer cannot hide a newer message.
    /// </summary>
    private System.Threading.CancellationTokenSource? _toastCts;

    public void ShowToast(string message, int durationMs = 3500)
    {
        ToastMessage = message;
        IsToastVisible = true;

        _toastCts?.Cancel();
        _toastCts = new System.Threading.CancellationTokenSource();
        var token = _toastCts.Token;

        // The continuation runs off the UI thread, so the hide is posted to the dispatcher.
        // Example: toast A at 0 ms, then toast B at 2000 ms, cancels A's token, so A's
        // continuation skips the hide and B hides at 5500 ms.
        _ = System.Threading.Tasks.Task.Delay(durationMs, token).ContinueWith(t =>
        {
            if (!token.IsCancellationRequested)
            {
                Dispatcher.UIThread.Post(() => IsToastVisible = false);
            }
        });
    }

    [RelayCommand]
    public void TogglePhysicsTooltips()
    {
        ShowPhysicsTooltips = !ShowPhysicsTooltips;
        StatusMessage = ShowPhysicsTooltips ? "Physics canvas tooltips enabled." : "Physics canvas tooltips disabled.";
    }

    [ObservableProperty]
    private bool _isSimulating;

    [ObservableProperty]
    private bool _isBomDrawerOpen;

    [ObservableProperty]
    private bool _isBottomDrawerOpen;

    [ObservableProperty]
    private int _selectedBottomTabIndex;

    [ObservableProperty]
    private bool _isRecordingGif;

    [ObservableProperty]
    private bool _isAudioMuted;

    public string AudioMuteButtonText => IsAudioMuted ? "Muted" : "Audio";

    [ObservableProperty]
    private double _mpuPitch;

    [ObservableProperty]
    private double _mpuRoll;

    /// <summary>
    /// These compare against fixed definition ids; with no selection each is false.
    /// </summary>
    public bool IsMpuSelected => SelectedComponent?.DefinitionId == "std:mpu6050";
    public bool IsLcdSelected => SelectedComponent?.DefinitionId == "std:lcd_16x2";
    public bool IsOledSelected => SelectedComponent?.DefinitionId == "std:oled_ssd1306";

    /// <summary>
    /// With no selection this returns null without querying the registry.
    /// </summary>
    public PhysicsLesson? SelectedComponentPhysicsLesson =>
        SelectedComponent is null ? null : PhysicsLessonRegistry.GetLessonForComponent(SelectedComponent.DefinitionId, SelectedComponent.Name);

    private readonly DispatcherTimer _simTimer;
    private ComponentInstance? _clipboardComponent;
    private bool _insertSheetPending;

    // Oscilloscope overlay
    [ObservableProperty]
    private bool _showOscilloscope;

    [ObservableProperty]
    private bool _hasTelemetry;

    private int _speedIndex;

    [ObservableProperty]
    private bool _hasRatingIssues;

    private int _statsTick;

    public int TotalComponentsCount => CurrentSchematic.Components.Count;
    public int TotalNetsCount => CurrentSchematic.Nets.Count;
    /// <summary>
    /// These are true whenever the matching stack holds at least one entry.
    /// </summary>
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public event Action? CanvasRefreshRequested;
}
