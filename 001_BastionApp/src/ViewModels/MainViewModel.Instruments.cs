using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using Bastion.App.Commands;
using Bastion.App.ViewModels.Panels;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation.Protocols;

namespace Bastion.App.ViewModels;

/// <summary>
/// What the main window's panels list for the selection, and the ties between the running
/// engine and the drawer's instruments.
/// </summary>
public partial class MainViewModel
{
    private CommandRegistry? _commands;

    /// <summary>The toolbar's edit actions and the command list.</summary>
    public CommandRegistry Commands => _commands ??= new CommandRegistry(this);

    public ObservableCollection<ParameterEditorItem> ParameterRows { get; } = new();
    public ObservableCollection<PinRowItem> PinRows { get; } = new();
    public ObservableCollection<NetPinEntry> NetPins { get; } = new();

    /// <summary>
    /// Rebuilt on every selection: one editor per parameter the part's definition knows (plus any
    /// the part carries beyond them), and its pins with the nets they are wired to.
    /// </summary>
    private void RebuildPartRows(ComponentInstance? part)
    {
        ParameterRows.Clear();
        PinRows.Clear();
        if (part is null) return;
        var defaults = StandardLibraryCatalog.FindById(part.DefinitionId)?.DefaultParameters;
        var keys = (defaults?.Keys ?? Enumerable.Empty<string>()).Concat(part.Parameters.Keys).Distinct();
        // "firmware" holds a whole sketch: the code editor is its editor.
        foreach (var key in keys.Where(k => k != "firmware"))
            ParameterRows.Add(new ParameterEditorItem(part, key,
                defaults != null && defaults.TryGetValue(key, out var d) ? d : null, OnParameterEdited));
        foreach (var pin in part.Pins)
            PinRows.Add(new PinRowItem(pin.PinId, pin.Name,
                CurrentSchematic.Nets.FirstOrDefault(n => n.Id == pin.ConnectedNetId)?.Name));
    }

    /// <summary>The Properties panel's Value box: the engine reads the value when it loads, as it does parameters.</summary>
    public string SelectedComponentValue
    {
        get => SelectedComponent?.Value ?? "";
        set
        {
            if (SelectedComponent is null || SelectedComponent.Value == value) return;
            SelectedComponent.Value = value;
            OnParameterEdited();
        }
    }

    /// <summary>The Properties panel's angle, announced again after each patch that may turn the part.</summary>
    public int SelectedComponentRotation => SelectedComponent?.Rotation ?? 0;

    /// <summary>The engine reads parameters when it loads, so an edit reloads it.</summary>
    private void OnParameterEdited()
    {
        SimulationEngine.LoadSchematic(CurrentSchematic);
        CanvasRefreshRequested?.Invoke();
    }

    partial void OnSelectedNetChanged(Net? value)
    {
        NetPins.Clear();
        if (value is null) return;
        foreach (var node in value.Nodes)
        {
            var part = CurrentSchematic.Components.FirstOrDefault(c => c.Id == node.ComponentId);
            var pinName = part?.Pins.FirstOrDefault(p => p.PinId == node.PinId)?.Name;
            NetPins.Add(new NetPinEntry(node.ComponentId, string.IsNullOrEmpty(pinName) ? node.PinId : pinName));
        }
    }

    /// <summary>
    /// The serial monitor sends to the flashed microcontroller's first UART (what it prints comes
    /// back through McuSerialLine), and the logic analyzer samples this engine.
    /// </summary>
    private void ConnectInstruments()
    {
        SerialMonitor.AttachBus(new UartBus(115200)
        {
            Transmit = b =>
            {
                var target = TargetMcu()?.Id;
                SimulationEngine.Mcus.FirstOrDefault(m => m.Id == target)?.UartReceive(0, b);
            }
        });
        LogicAnalyzer.Source.Engine = SimulationEngine;
    }

    /// <summary>
    /// Records one logic-analyzer sample of the frame just solved. Its channels watch the first
    /// four nets of the circuit other than ground, re-chosen when a watched net is gone.
    /// </summary>
    private void CaptureLogicAnalyzer()
    {
        var nets = LogicAnalyzer.Source.ChannelNets;
        if (nets.All(n => n is null) || nets.Any(n => n != null && CurrentSchematic.Nets.All(x => x.Id != n)))
            ChooseLogicChannels();
        LogicAnalyzer.Source.Capture();
    }

    /// <summary>Another sheet: the analyzer's channels watch its nets at once, and the samples go with the old sheet.</summary>
    partial void OnCurrentSchematicChanged(SchematicDocument value)
    {
        LogicAnalyzer.Clear();
        ChooseLogicChannels();
    }

    private void ChooseLogicChannels()
    {
        var nets = LogicAnalyzer.Source.ChannelNets;
        var chosen = CurrentSchematic.Nets
            .Where(n => !n.Name.Equals("GND", StringComparison.OrdinalIgnoreCase) && !n.Name.Equals("0"))
            .Take(Math.Min(nets.Length, LogicAnalyzer.Channels.Count)).ToList();
        for (int i = 0; i < nets.Length; i++)
            nets[i] = i < chosen.Count ? chosen[i].Id : null;
        // A channel left without a net shows none rather than the previous sheet's.
        for (int i = 0; i < LogicAnalyzer.Channels.Count; i++)
            LogicAnalyzer.Channels[i] = LogicAnalyzer.Channels[i] with { Name = i < chosen.Count ? chosen[i].Name : "—", IsEnabled = i < chosen.Count };
    }

    /// <summary>
    /// MCP's read_virtual_instrument: the latest <paramref name="count"/> samples of a logic
    /// analyzer channel (what the Logic tab draws), of the oscilloscope's <paramref name="channel"/>-th
    /// probe, or the serial monitor's latest lines.
    /// </summary>
    private object ReadInstrument(string instrument, int channel, int count) => OnUiThread<object>(() =>
    {
        if (instrument.Contains("scope", StringComparison.OrdinalIgnoreCase))
        {
            var (probe, trace) = SimulationEngine.ProbeWaveforms.ElementAtOrDefault(channel);
            var points = trace?.TakeLast(count).ToList() ?? [];
            return new { instrument, channel, probe, timesS = points.Select(p => p.Time), volts = points.Select(p => p.Voltage) };
        }
        if (instrument.Contains("serial", StringComparison.OrdinalIgnoreCase))
            return new { instrument, lines = SerialMonitor.Entries.TakeLast(count).Select(e => e.Text) };
        var samples = LogicAnalyzer.Analyzer.Samples.TakeLast(count).ToList();
        return new
        {
            instrument, channel, net = LogicAnalyzer.Channels.ElementAtOrDefault(channel)?.Name,
            timesUs = samples.Select(s => s.TimeUs), samples = samples.Select(s => s.GetChannel(channel) ? 1 : 0),
        };
    });

    /// <summary>
    /// MCP requests arrive on the server's threads, while what they change is bound to the window:
    /// the change runs on the UI thread, directly when already there (a tool the server runs on the
    /// document's thread).
    /// </summary>
    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Invoke(action);
    }

    private static T OnUiThread<T>(Func<T> func) =>
        Dispatcher.UIThread.CheckAccess() ? func() : Dispatcher.UIThread.Invoke(func);
}
