/*
 * Forwards changes to observable properties out to the board view, part rows, MCP server settings
 * and the simulation and audio engines. Selecting an MPU6050 copies its stored pitch and roll into
 * MpuPitch and MpuRoll, and changing those properties writes them back into that component's
 * parameters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Serialization;
using Bastion.Simulation;

namespace Bastion.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnSelectedComponentChanged(ComponentInstance? value)
    {
        LinuxBoard.Load(value);
        RebuildPartRows(value);
        // These computed properties depend on the selection, so the view is told to re-read them.
        OnPropertyChanged(nameof(IsMpuSelected));
        OnPropertyChanged(nameof(IsLcdSelected));
        OnPropertyChanged(nameof(IsOledSelected));
        OnPropertyChanged(nameof(SelectedComponentPhysicsLesson));

        if (value?.DefinitionId == "std:mpu6050")
        {
            // A missing or unparseable value becomes 0. Setting MpuPitch runs OnMpuPitchChanged,
            // so a stored "12.5" string is written back as the double 12.5.
            MpuPitch = value.Parameters.TryGetValue("pitch", out var p) && double.TryParse(p.ToString(), out var pitch) ? pitch : 0;
            MpuRoll = value.Parameters.TryGetValue("roll", out var r) && double.TryParse(r.ToString(), out var roll) ? roll : 0;
        }
    }

    /// <summary>The MCP server answers with the workbench's run state and open file.</summary>
    partial void OnIsSimulatingChanged(bool value) => Settings.McpServer.IsSimulating = value;

    partial void OnCurrentFilePathChanged(string value) => Settings.McpServer.ActiveFilePath = value;

    partial void OnLoopSimulationChanged(bool value)
    {
        SimulationEngine.LoopTransient = value;
    }

    // ── Audio state ───────────────────────────────────────────────────────────
    partial void OnIsAudioMutedChanged(bool value)
    {
        SimulationEngine.AudioEngine.IsMuted = value;
        OnPropertyChanged(nameof(AudioMuteButtonText));
    }

    partial void OnAudioVolumeChanged(double value)
    {
        // The engine gets a value clamped to 0–1, e.g. 1.4 becomes 1.0f, while AudioVolume itself
        // keeps 1.4.
        SimulationEngine.AudioEngine.MasterVolume = (float)Math.Clamp(value, 0.0, 1.0);
    }

    // ── MPU6050 state ─────────────────────────────────────────────────────────
    partial void OnMpuPitchChanged(double value)
    {
        // Ignored when no component, or a different kind, is selected.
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
}

