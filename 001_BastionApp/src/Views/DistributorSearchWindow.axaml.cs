namespace Bastion.App.Views;

using Avalonia.Controls;
using Bastion.App.ViewModels;

/// <summary>
/// Distributor Intelligence & Procurement View.
///
/// Lists matching part families together with their distributor offers,
/// stock counts, packages, unit prices and pin-compatible alternatives.
/// </summary>
public partial class DistributorSearchWindow : Window
{
    /// <summary>
    /// Parameterless constructor for the XAML designer and loader; it sets no DataContext, so
    /// bindings stay empty.
    /// </summary>
    public DistributorSearchWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Subscribes the view model's close request to this window; the handler is never detached, so
    /// the view model keeps a reference to the window.
    /// </summary>
    public DistributorSearchWindow(DistributorSearchViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
