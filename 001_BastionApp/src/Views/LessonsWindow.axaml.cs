/*
 * Shows a lessons view model in an Avalonia window, which closes whenever that model raises
 * RequestClose.
 */
using Avalonia.Controls;
using Bastion.App.ViewModels;

namespace Bastion.App.Views;

public partial class LessonsWindow : Window
{
    public LessonsWindow() : this(new LessonsViewModel())
    {
    }

    public LessonsWindow(LessonsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
