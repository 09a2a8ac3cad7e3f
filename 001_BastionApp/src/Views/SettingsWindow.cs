using Avalonia.Controls;
using Bastion.App.ViewModels;

namespace Bastion.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Parameterless constructor supplies a fresh view model, so the window also works without one.
    /// </summary>
    public SettingsWindow() : this(new SettingsViewModel())
    {
    }

    public SettingsWindow(SettingsViewModel vm)
    {
        // Controls must be built before the data context is set, so bindings attach.
        InitializeComponent();
        DataContext = vm;

        // When the VM signals close, close this window.
        vm.RequestClose += Close;
    }
}
