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
        {
            var chosen = CurrentSchematic.Nets
                .Where(n => !n.Name.Equals("GND", StringComparison.OrdinalIgnoreCase) && !n.Name.Equals("0"))
                .Take(Math.Min(nets.Length, LogicAnalyzer.Channels.Count)).ToList();
            for (int i = 0; i < nets.Length; i++)
                nets[i] = i < chosen.Count ? chosen[i].Id : null;
            for (int i = 0; i < chosen.Count; i++)
                LogicAnalyzer.Channels[i] = LogicAnalyzer.Channels[i] with { Name = chosen[i].Name, IsEnabled = true };
        }
        LogicAnalyzer.Source.Capture();
    }

    /// <summary>
    /// MCP requests arrive on the server's threads, while what they change is bound to the window:
    /// the change runs on the UI thread, directly when already there (as under --mcp-stdio).
    /// </summary>
    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Invoke(action);
    }

    private static T OnUiThread<T>(Func<T> func) =>
        Dispatcher.UIThread.CheckAccess() ? func() : Dispatcher.UIThread.Invoke(func);
}
