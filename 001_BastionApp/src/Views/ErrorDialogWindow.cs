/*
 * Avalonia window that binds an error dialog view model and closes when the model asks.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Bastion.App.ViewModels;

namespace Bastion.App.Views;

public partial class ErrorDialogWindow : Window
{
    public ErrorDialogWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent runs before binding.
    /// </summary>
    public ErrorDialogWindow(ErrorDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += () => Close();
    }
}
