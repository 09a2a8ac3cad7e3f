/*
 * Window that binds to a component ingestion view model, either built here or supplied by the
 * caller, and closes itself when that model raises RequestClose.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Bastion.App.ViewModels;

namespace Bastion.App.Views;

public partial class ComponentIngestionWindow : Window
{
    private ComponentIngestionViewModel _vm;

    public ComponentIngestionWindow()
    {
        InitializeComponent();
        _vm = new ComponentIngestionViewModel();
        DataContext = _vm;

        // The handler is never unsubscribed, so the view model keeps a reference to this window.
        _vm.RequestClose += () => Close();
    }

    public ComponentIngestionWindow(ComponentIngestionViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;

        _vm.RequestClose += () => Close();
    }
}
