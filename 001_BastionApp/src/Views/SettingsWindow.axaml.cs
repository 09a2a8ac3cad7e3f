/*
 * Code-behind for an Avalonia settings window; its only behavior is loading the window's XAML
 * layout when the window is constructed.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Bastion.App.ViewModels;
using Bastion.Core.AI;
using Bastion.Core.SupplyChain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace Bastion.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        // Builds the controls declared in this window's XAML; without this call the window would
        // open empty.
        AvaloniaXamlLoader.Load(this);
    }
}
