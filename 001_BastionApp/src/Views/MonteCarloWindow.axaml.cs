using System;
using Avalonia.Controls;
using Bastion.App.ViewModels;
using Bastion.Core.Models;

namespace Bastion.App.Views;

/// <summary>
/// Statistical tolerance analysis: each toleranced part drawn from a Gaussian over its stated
/// range, the circuit re-solved per draw, and the chosen measurement histogrammed with yield
/// and a corner-sensitivity breakdown. Reads the document live.
/// </summary>
public partial class MonteCarloWindow : Window
{
    /// <summary>
    /// Avalonia's loader and previewer need a parameterless constructor; this one analyses a new
    /// empty document.
    /// </summary>
    public MonteCarloWindow() : this(() => new SchematicDocument()) { }

    /// <summary>
    /// Takes a factory rather than a document so each run reads the schematic as it stands then.
    /// </summary>
    public MonteCarloWindow(Func<SchematicDocument> document)
    {
        InitializeComponent();
        DataContext = new MonteCarloViewModel(document);
    }
}
