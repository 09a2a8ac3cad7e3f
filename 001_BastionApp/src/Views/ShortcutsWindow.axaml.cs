/*
 * Avalonia window that builds its controls from its paired markup and closes itself from a click
 * handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Bastion.App.Views;

public partial class ShortcutsWindow : Window
{
    public ShortcutsWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
