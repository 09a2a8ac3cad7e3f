/*
 * Drives a Monte Carlo tolerance panel. The constructor reads the schematic once to list
 * voltage-source component ids and non-ground nets, pick default selections and build a text
 * summary of the toleranced values. RunAsync turns the metric index and text fields into a
 * MonteCarloSpec, re-reads the document through the delegate and runs MonteCarloAnalysis.Run on a
 * thread-pool task. The result is formatted into statistics and corner text using Unit, which
 * OnMetricIndexChanged keeps matched to the metric along with the Needs flags. IsRunning stops
 * overlapping runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.App.ViewModels;

/// <summary>Pairs a net's UUID with a friendly label for the selection list (the label is what the list shows).</summary>
public record NetChoice(string NetId, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Monte Carlo tolerance analysis behind its own panel.</summary>
public partial class MonteCarloViewModel : ObservableObject
{
    /// <summary>
    /// Called at construction and again at every run, so each run solves the document as it is at
    /// that moment, while Sources and Nets keep the lists taken at construction.
    /// </summary>
    private readonly Func<SchematicDocument> _document;

    public string[] Metrics { get; } =
        ["DC voltage of a net", "Total dissipated power", "-3 dB frequency (AC)", "Gain at a frequency (AC)"];

    /// <summary>
    /// Metric indexes follow the Metrics array order (0 DC voltage, 1 power, 2 -3 dB, 3 gain), and
    /// the switches in RunAsync and OnMetricIndexChanged rely on that same order.
    /// </summary>
    public bool NeedsNet => MetricIndex != 1;
    public bool NeedsSource => MetricIndex >= 2;
    public bool NeedsFrequency => MetricIndex == 3;

    public ObservableCollection<string> Sources { get; } = new();
    public ObservableCollection<NetChoice> Nets { get; } = new();

    [ObservableProperty] private int _metricIndex;
    [ObservableProperty] private string? _selectedSource;
    [ObservableProperty] private NetChoice? _selectedNet;
    [ObservableProperty] private string _frequencyText = "1k";
    [ObservableProperty] private int _iterations = 200;
    [ObservableProperty] private int _seed = 1;
    [ObservableProperty] private string _lowText = "";
    [ObservableProperty] private string _highText = "";
    [ObservableProperty] private MonteCarloResult? _result;
    [ObservableProperty] private string _unit = "V";
    [ObservableProperty] private string _summary = "Randomises every toleranced value and re-solves the circuit.";
    [ObservableProperty] private string _statistics = "";
    [ObservableProperty] private string _corners = "";
    [ObservableProperty] private bool _isRunning;

    public MonteCarloViewModel(Func<SchematicDocument> document)
    {
        _document = document;
        var doc = document();

        foreach (var c in doc.Components.Where(c => c.DefinitionId.Contains("voltage_source", StringComparison.OrdinalIgnoreCase)))
            Sources.Add(c.Id);
        foreach (var n in doc.Nets.Where(n => !n.Name.Equals("GND", StringComparison.OrdinalIgnoreCase)))
            Nets.Add(new NetChoice(n.Id, string.IsNullOrWhiteSpace(n.Name) ? n.Id : n.Name));

        SelectedSource = Sources.FirstOrDefault();
        // Prefers the first net whose label contains "out" in any case, falls back to the last
        // net, and is null when the document has no non-ground nets.
        SelectedNet = Nets.FirstOrDefault(n => n.Label.Contains("out", StringComparison.OrdinalIgnoreCase))
            ?? Nets.LastOrDefault();
        ToleranceSummary = BuildToleranceSummary(doc);
    }

    /// <summary>Which parameters carry a tolerance, so the user can see what gets varied.</summary>
    public string ToleranceSummary { get; }

    private static string BuildToleranceSummary(SchematicDocument doc)
    {
        var items = MonteCarloAnalysis.ToleranceTable(doc);
        if (items.Count == 0)
            return "No toleranced parts found (resistors 5 %, capacitors 10 %, inductors 10 %, BJT hFE 30 %, MOSFET Vth 10 % by default; add a 'tolerance' parameter to any part).";
        return $"{items.Count} toleranced values: " +
               string.Join(", ", items.Take(12).Select(t => $"{t.Label} ±{t.Fraction * 100:0.#}%")) +
               (items.Count > 12 ? ", ..." : "");
    }

    private static double? ParseOptional(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // NaN works as a failure marker, so text that cannot be parsed becomes null, meaning no
        // limit.
        var v = MnaSolver.ParseValue(text, double.NaN);
        return double.IsNaN(v) ? null : v;
    }

    private static double ParseHz(string text)
    {
        // For example, "10 kHz" becomes "10 k", the k suffix gives a scale of 1e3, and the value
        // 10 parses as 10000. Text that does not parse, or a value of zero or below, falls back to
        // 1 kHz. A lowercase m is not read as a scale.
        var t = text.Trim().Replace("Hz", "", StringComparison.OrdinalIgnoreCase).Trim();
        double scale = 1;
        if (t.EndsWith("meg", StringComparison.OrdinalIgnoreCase)) { scale = 1e6; t = t[..^3]; }
        else if (t.EndsWith('M')) { scale = 1e6; t = t[..^1]; }
        else if (t.EndsWith('k') || t.EndsWith('K')) { scale = 1e3; t = t[..^1]; }
        return double.TryParse(t, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0
            ? v * scale : 1e3;
    }

    [RelayCommand]
    public async Task RunAsync()
    {
        // A second invocation during a run returns at once instead of starting a parallel solve.
        if (IsRunning) return;
        // Only the power metric (index 1) can run without a net.
        if (NeedsNet && SelectedNet is null) { Summary = "Pick a net to measure."; return; }

        var spec = new MonteCarloSpec
        {
            Metric = MetricIndex switch { 0 => McMetric.DcVoltage, 1 => McMetric.SupplyPower, 2 => McMetric.LowPassCorner, _ => McMetric.AcGainAt },
            NetId = SelectedNet?.NetId ?? "",
            InputSourceId = SelectedSource,
            FrequencyHz = ParseHz(FrequencyText),
            Iterations = Math.Clamp(Iterations, 10, 5000),
            Seed = Seed,
            LowLimit = ParseOptional(LowText),
            HighLimit = ParseOptional(HighText)
        };
        // Taken on the calling thread before the work moves to the background task.
        var doc = _document();
        IsRunning = true;
        Summary = $"Running {spec.Iterations} randomised solves...";
        try
        {
            var res = await Task.Run(() => MonteCarloAnalysis.Run(doc, spec, null));
            Result = res;
            Statistics = BuildStatistics(res);
            Corners = BuildCorners(res);
            // For example, "200 samples (3 failed to solve)", with the bracket omitted when
            // nothing failed.
            Summary = $"{res.Samples.Count} samples{(res.Failed > 0 ? $" ({res.Failed} failed to solve)" : "")}";
        }
        catch (Exception ex)
        {
            // Clears the earlier output so stale figures are not shown beside the error message.
            Result = null;
            Statistics = "";
            Corners = "";
            Summary = "Analysis failed: " + ex.Message;
        }
        finally { IsRunning = false; }
    }

    private string BuildStatistics(MonteCarloResult r)
    {
        // Uses the Unit in effect when formatting, which follows the metric selected at the time
        // of the run.
        string F(double v) => Controls.HistogramControl.Format(v) + " " + Unit;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Nominal: {F(r.Nominal)}");
        sb.AppendLine($"Mean: {F(r.Mean)}   σ: {F(r.StdDev)}");
        sb.AppendLine($"Min / Max: {F(r.Min)} / {F(r.Max)}");
        sb.AppendLine($"1 % / 99 %: {F(r.Percentile(0.01))} / {F(r.Percentile(0.99))}");
        // Added only when the result carries a yield value.
        if (r.Yield is { } y) sb.AppendLine($"Yield inside limits: {y * 100:0.0} %");
        return sb.ToString().TrimEnd();
    }

    private string BuildCorners(MonteCarloResult r)
    {
        if (r.Sensitivities.Count == 0) return "";
        var sb = new System.Text.StringBuilder("Corner sensitivity (each value at its ±tolerance):\n");
        // Shows the first eight entries in the order the result holds them.
        foreach (var s in r.Sensitivities.Take(8))
            sb.AppendLine($"{s.ComponentId} {s.Parameter} ±{s.TolerancePercent:0.#}%  swing {Controls.HistogramControl.Format(s.Swing)} {Unit}");
        return sb.ToString().TrimEnd();
    }

    partial void OnMetricIndexChanged(int value)
    {
        Unit = value switch { 0 => "V", 1 => "W", 2 => "Hz", _ => "dB" };
        // The Needs properties are computed from MetricIndex, so they raise change notifications
        // here to make bindings refresh.
        OnPropertyChanged(nameof(NeedsNet));
        OnPropertyChanged(nameof(NeedsSource));
        OnPropertyChanged(nameof(NeedsFrequency));
    }
}
