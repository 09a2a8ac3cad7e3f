using Avalonia.Controls;

namespace Bastion.App.Views;

/// <summary>
/// Code-behind for the Logic Analyzer bottom-panel tab. No logic lives here —
/// all state and commands are on <c>LogicAnalyzerViewModel</c>, and the heavy
/// drawing lives in <c>LogicAnalyzerCanvas</c>. The ViewModel is supplied via
/// DataContext.
/// </summary>
public partial class LogicAnalyzerView : UserControl
{
    public LogicAnalyzerView()
    {
        // InitializeComponent loads the XAML; it must run before any named control or binding is
        // used.
        InitializeComponent();
    }
}
