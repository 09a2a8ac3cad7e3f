/*
 * Collects an AC sweep setup from the current schematic, runs the sweep off the calling thread and
 * turns the result into display text. Refresh reads the document through the supplied delegate,
 * lists candidate source ids and non-GND nets, and fills in a source and net only where none is
 * selected yet. RunAsync reads the document again, turns the start and stop text into hertz and
 * limits points per decade. It then publishes Result, Metrics and Summary, and IsRunning makes a
 * second call return while one is still running.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels;

/// <summary>
/// Drives small-signal AC (Bode) analysis: the netlist comes from the live schematic,
/// only the sweep parameters and the chosen source/output net are editable here.
/// </summary>
public partial class BodePlotViewModel : ObservableObject
{
    /// <summary>
    /// Called on every Refresh and run, so each reads the schematic as it is at that moment.
    /// </summary>
    private readonly Func<SchematicDocument> _document;

    public ObservableCollection<string> Sources { get; } = new();
    public ObservableCollection<NetChoice> Nets { get; } = new();

    [ObservableProperty]
    private string? _selectedSource;

    [ObservableProperty]
    private NetChoice? _selectedNet;

    [ObservableProperty]
    private string _startText = "10";

    [ObservableProperty]
    private string _stopText = "100M";

    [ObservableProperty]
    private int _pointsPerDecade = 30;

    [ObservableProperty]
    private AcSweepResult? _result;

    [ObservableProperty]
    private string _summary = "Small-signal analysis around the DC operating point.";

    [ObservableProperty]
    private string _metrics = "";

    [ObservableProperty]
    private bool _isRunning;

    public BodePlotViewModel(Func<SchematicDocument> document)
    {
        _document = document;
        Refresh();
    }

    public void Refresh()
    {
        var doc = _document();
        Sources.Clear();
        // Sources are matched by a case-insensitive substring of DefinitionId, so any definition
        // whose id contains either phrase is listed.
        foreach (var component in doc.Components.Where(c =>
                     c.DefinitionId.Contains("voltage_source", System.StringComparison.OrdinalIgnoreCase) ||
                     c.DefinitionId.Contains("ac_source", System.StringComparison.OrdinalIgnoreCase)))
        {
            Sources.Add(component.Id);
        }

        Nets.Clear();
        foreach (var net in doc.Nets)
        {
            // Nets named GND in any letter case are left out of the output choices.
            if (net.Name.Equals("GND", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A net with a blank name is labelled with its id instead.
            Nets.Add(new NetChoice(net.Id, string.IsNullOrWhiteSpace(net.Name) ? net.Id : net.Name));
        }

        // ??= keeps an existing selection across refreshes. For the net, the first label
        // containing "out" wins, then the last net, and null if there are no nets.
        SelectedSource ??= Sources.FirstOrDefault();
        SelectedNet ??= Nets.FirstOrDefault(n => n.Label.Contains("out", System.StringComparison.OrdinalIgnoreCase))
                        ?? Nets.LastOrDefault();
    }

    private static double ParseHz(string? text, double fallback)
    {
        // Strips an optional Hz unit, so "1.5kHz" becomes "1.5k" and parses to 1500.
        var s = (text ?? "").Trim().Replace("Hz", "", System.StringComparison.OrdinalIgnoreCase).Trim();
        if (s.Length == 0)
        {
            return fallback;
        }

        double multiplier = 1.0;
        // "meg" is tested before 'M', so "10meg" gives 1e7 and "100M" gives 1e8. Lowercase 'm' has
        // no multiplier here.
        if (s.EndsWith("meg", System.StringComparison.OrdinalIgnoreCase))
        {
            multiplier = 1e6;
            s = s[..^3];
        }
        else if (s.EndsWith('M'))
        {
            multiplier = 1e6;
            s = s[..^1];
        }
        else if (s.EndsWith('G') || s.EndsWith('g'))
        {
            multiplier = 1e9;
            s = s[..^1];
        }
        else if (s.EndsWith('k') || s.EndsWith('K'))
        {
            multiplier = 1e3;
            s = s[..^1];
        }

        // Unparsable, zero or negative values return the fallback, so an entry of "-5" starts at
        // 10 Hz.
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            return fallback;
        }

        return value * multiplier;
    }

    [RelayCommand]
    public async Task RunAsync()
    {
        if (IsRunning)
        {
            return;
        }

        if (SelectedNet == null)
        {
            Summary = "Pick an output net.";
            return;
        }

        IsRunning = true;
        Summary = "Solving the operating point and sweeping...";

        var doc = _document();
        var net = SelectedNet.NetId;
        var src = SelectedSource ?? "";
        var f0 = ParseHz(StartText, 10);
        var f1 = ParseHz(StopText, 1e8);
        // Stop must exceed start by more than 1%. Otherwise it becomes 100 times start, so 1k to
        // 1k sweeps 1 kHz to 100 kHz.
        if (f1 <= f0 * 1.01)
        {
            f1 = f0 * 100;
        }
        // Keeps 5 to 200 points per decade, so 1000 becomes 200.
        var ppd = System.Math.Clamp(PointsPerDecade, 5, 200);

        try
        {
            // The inputs are copied into locals first, and the solve runs on the thread pool. An
            // empty source id is passed as null.
            var sweep = await Task.Run(() =>
                AcAnalysis.Sweep(doc, net, string.IsNullOrEmpty(src) ? null : src, f0, f1, ppd));
            Result = sweep;
            Metrics = BuildMetrics(sweep);
            Summary = $"{sweep.InputSourceId} -> {SelectedNet.Label}: {sweep.Points.Count} frequency points";
        }
        catch (System.Exception ex)
        {
            Result = null;
            Metrics = "";
            Summary = "Analysis failed: " + ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so later runs are never blocked.
            IsRunning = false;
        }
    }

    private static string BuildMetrics(AcSweepResult r)
    {
        // Missing frequencies are shown as a dash.
        static string Hz(double? f) => f.HasValue ? Bastion.App.Controls.BodePlotControl.FormatHz(f.Value) : "—";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Low-frequency gain: {r.DcGainDb:0.00} dB");
        sb.AppendLine($"Peak gain: {r.PeakGainDb:0.00} dB at {Hz(r.PeakFrequencyHz)}");
        sb.AppendLine($"-3 dB frequency: {Hz(r.MinusThreeDbHz)}");
        sb.AppendLine($"Unity-gain frequency: {Hz(r.UnityGainHz)}");
        sb.AppendLine(r.PhaseMarginDegrees is { } pm
            ? $"Phase margin at unity gain: {pm:0.0}°"
            : "Phase margin: no 0 dB crossing");
        foreach (var note in r.Notes)
        {
            sb.AppendLine(note);
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
