/*
 * Code-behind for a user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Bastion.App.Services;
using System.Diagnostics.CodeAnalysis;

namespace Bastion.App.Views;

public partial class LogTerminalView : UserControl
{
    public LogTerminalView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
