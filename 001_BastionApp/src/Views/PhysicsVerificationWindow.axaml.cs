using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Bastion.App.ViewModels;

namespace Bastion.App.Views;

/// <summary>
/// Self-check dialog that runs the app's physics checks. For each check it
/// reports the expected value, the measured value and the deviation.
/// </summary>
public partial class PhysicsVerificationWindow : Window
{
    readonly PhysicsVerificationViewModel _vm = new();

    public PhysicsVerificationWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Run only once the window is on-screen.
        Opened += async (_, _) => await _vm.RunAsync();
    }

    async void OnCopyReport(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (Clipboard is { } clipboard)
                await clipboard.SetTextAsync(_vm.BuildReport());
        }
        catch { /* clipboard unavailable */ }
    }
}
