using System.Collections.ObjectModel;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Spice;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels;

/// <summary>
/// Solves the open circuit with the in-house MNA solver and with ngspice and lists, per net,
/// both voltages and their largest difference, so a user can see where the built-in models
/// part from a reference simulator.
/// </summary>
public partial class SolverComparisonViewModel : ObservableObject
{
    private readonly Func<SchematicDocument> _document;

    public string[] Analyses { get; } = ["Operating point", "Transient from power-on"];

    public ObservableCollection<SolverCrossCheckReport.NetRow> Rows { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTransient))] private int _analysisIndex;
    [ObservableProperty] private string _stopTimeText = "10m";
    [ObservableProperty] private string _stepText = "10u";
    [ObservableProperty] private string _toleranceText = "5m";
    [ObservableProperty] private string _summary = "Compares the built-in solver with ngspice on the open circuit.";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _isRunning;

    public bool IsTransient => AnalysisIndex == 1;

    /// <summary>A factory, so each run compares the circuit as it stands then.</summary>
    public SolverComparisonViewModel(Func<SchematicDocument> document) => _document = document;

    [RelayCommand]
    public async Task RunAsync()
    {
        if (IsRunning) return;
        var doc = _document();
        var analysis = IsTransient ? CrossCheckAnalysis.Tran : CrossCheckAnalysis.Op;
        double stop = MnaSolver.ParseValue(StopTimeText, 10e-3), step = MnaSolver.ParseValue(StepText, 10e-6);
        double tolerance = MnaSolver.ParseValue(ToleranceText, 5e-3);
        IsRunning = true;
        Summary = "Solving with both simulators...";
        try
        {
            var report = await Task.Run(() => SolverCrossCheck.Run(doc, analysis, stop, step, tolerance));
            Rows.Clear();
            foreach (var row in report.Nets) Rows.Add(row);
            Summary = report.Success ? $"{report.Message} RMS difference {report.RmsDiff:G3} V." : report.Message;
            Notes = string.Join("\n", report.Notes);
        }
        catch (Exception ex)
        {
            Rows.Clear();
            Summary = "Comparison failed: " + ex.Message;
        }
        finally { IsRunning = false; }
    }
}
