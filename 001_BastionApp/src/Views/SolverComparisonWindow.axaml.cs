using Avalonia.Controls;
using Bastion.App.ViewModels;
using Bastion.Core.Models;

namespace Bastion.App.Views;

/// <summary>
/// The built-in solver against ngspice on the open circuit; the operating point is compared as
/// soon as the window opens.
/// </summary>
public partial class SolverComparisonWindow : Window
{
    /// <summary>For the XAML loader and previewer: compares an empty schematic.</summary>
    public SolverComparisonWindow() : this(() => new SchematicDocument()) { }

    public SolverComparisonWindow(Func<SchematicDocument> document)
    {
        InitializeComponent();
        var vm = new SolverComparisonViewModel(document);
        DataContext = vm;
        Opened += async (_, _) => await vm.RunAsync();
    }
}
