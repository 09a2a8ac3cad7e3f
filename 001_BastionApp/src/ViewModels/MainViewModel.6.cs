using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Configuration;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Services;
using Bastion.Core.Serialization;
using Bastion.Core.Visualization;
using Bastion.Simulation;

namespace Bastion.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string _currentFilePath = "untitled.xml";

    [ObservableProperty]
    private FileDialogOverlayViewModel _fileDialog = new();

    /// <summary>
    /// The IsMpuSelected, IsLcdSelected, IsOledSelected and lesson properties depend on the
    /// selection, so they are raised by hand here.
    /// </summary>
    partial void OnSelectedComponentChanged(ComponentInstance? value)
    {
        LinuxBoard.Load(value);
        OnPropertyChanged(nameof(IsMpuSelected));
        OnPropertyChanged(nameof(IsLcdSelected));
        OnPropertyChanged(nameof(IsOledSelected));
        OnPropertyChanged(nameof(SelectedComponentPhysicsLesson));

        // Assigning these setters runs OnMpuPitchChanged and OnMpuRollChanged, which write the
        // parsed value back into Parameters as a double. A missing or unparsable entry therefore
        // becomes 0 in the part itself.
        if (value?.DefinitionId == "std:mpu6050")
        {
            MpuPitch = value.Parameters.TryGetValue("pitch", out var p) && double.TryParse(p.ToString(), out var pitch) ? pitch : 0;
            MpuRoll = value.Parameters.TryGetValue("roll", out var r) && double.TryParse(r.ToString(), out var roll) ? roll : 0;
        }
    }

    [ObservableProperty]
    private string _toastMessage = string.Empty;

    [ObservableProperty]
    private bool _isToastVisible;

    [ObservableProperty]
    private bool _isSimulating;
    
    [ObservableProperty]
    private bool _loopSimulation = true;

    partial void OnLoopSimulationChanged(bool value)
    {
        // The engine keeps its own copy of the loop flag, so each change is pushed to it here.
        SimulationEngine.LoopTransient = value;
    }

    // ── AI Chat state ──────────────────────────────────────────────────────────
    [ObservableProperty]
    private bool _isAiChatOpen;

    [ObservableProperty]
    private bool _isBomDrawerOpen;

    [ObservableProperty]
    private bool _isBottomDrawerOpen;

    [ObservableProperty]
    private int _selectedBottomTabIndex;

    [ObservableProperty]
    private bool _isRecordingGif;

    [ObservableProperty]
    private string _recordingProgressText = "0 af";

    // ── Physics Visual Hinting ────────────────────────────────────────────────
    [ObservableProperty]
    private bool _showPhysicsTooltips;

    // ── Audio state ───────────────────────────────────────────────────────────
    [ObservableProperty]
    private bool _isAudioMuted;

    partial void OnIsAudioMutedChanged(bool value)
    {
        SimulationEngine.AudioEngine.IsMuted = value;
        // AudioMuteButtonText is derived from the mute state and has no notification of its own.
        OnPropertyChanged(nameof(AudioMuteButtonText));
    }

    [ObservableProperty]
    private double _audioVolume = 0.5;

    partial void OnAudioVolumeChanged(double value)
    {
        // Out-of-range values are clamped before reaching the engine, so 1.3 becomes 1.0 and -0.2
        // becomes 0.0. The view-model value itself stays unclamped.
        SimulationEngine.AudioEngine.MasterVolume = (float)Math.Clamp(value, 0.0, 1.0);
    }

    // ── Left inspector state ──────────────────────────────────────────────────
    /// <summary>Index of the selected tab in the left inspector.</summary>
    [ObservableProperty]
    private int _selectedLeftTabIndex;

    // ── MPU6050 state ─────────────────────────────────────────────────────────
    [ObservableProperty]
    private double _mpuPitch;

    [ObservableProperty]
    private double _mpuRoll;

    partial void OnMpuPitchChanged(double value)
    {
        // This guard keeps tilt edits from being written into any part that is not an MPU6050,
        // including after the selection changes.
        if (SelectedComponent?.DefinitionId == "std:mpu6050")
        {
            SelectedComponent.Parameters["pitch"] = value;
        }
    }

    partial void OnMpuRollChanged(double value)
    {
        if (SelectedComponent?.DefinitionId == "std:mpu6050")
        {
            SelectedComponent.Parameters["roll"] = value;
        }
    }

    [ObservableProperty]
    private string _lcdLine1Text = "Hello from";

    [ObservableProperty]
    private string _lcdLine2Text = "Bastion!";

    [ObservableProperty]
    private bool _showOscilloscope;

    [ObservableProperty]
    private string _dissipationText = "0.00 mW";

    [ObservableProperty]
    private string _stepText = "0";

    [ObservableProperty]
    private string _speedText = "1.0x";

    [ObservableProperty]
    private string _simTimeText = "0.0 ms";

    [ObservableProperty]
    private string _mcuStatusText = "STOPPED";
    
    [ObservableProperty]
    private string _telemetryText = "";
    
    [ObservableProperty]
    private bool _hasTelemetry;
    
    [ObservableProperty]
    private string _hottestJunctionText = "";

    [ObservableProperty]
    private string _ratingStatusText = "✓ Ratings OK";

    [ObservableProperty]
    private bool _hasRatingIssues;

    [RelayCommand]
    private void TogglePhysicsTooltips()
    {
        ShowPhysicsTooltips = !ShowPhysicsTooltips;
    }

    // ── Component drag-and-drop ────────────────────────────────────────────────
    [RelayCommand]
    private void DropComponentAtCenter(ComponentDefinition def)
    {
        // These are fixed coordinates that do not depend on any runtime canvas state.
        DropComponentAt(def, 800, 600);
    }
}
