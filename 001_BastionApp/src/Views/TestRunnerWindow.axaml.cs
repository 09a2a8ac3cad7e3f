using Avalonia.Controls;
using Bastion.App.ViewModels;

namespace Bastion.App.Views;

/// <summary>The built-in self-tests: library, simulation, supply chain, MCP and UI checks, each with its result.</summary>
public partial class TestRunnerWindow : Window
{
    /// <summary>For the XAML loader and previewer.</summary>
    public TestRunnerWindow() : this(new TestRunnerViewModel()) { }

    public TestRunnerWindow(TestRunnerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
