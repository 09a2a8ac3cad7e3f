/*
 * Avalonia window that loads its markup, then binds a Bode plot view model given a schematic
 * document factory.
 */
using System;
using Avalonia.Controls;
using Bastion.App.ViewModels;
using Bastion.Core.Models;

namespace Bastion.App.Views;

public partial class BodePlotWindow : Window
{
    /// <summary>
    /// Falls back to a factory returning a new SchematicDocument per call.
    /// </summary>
    public BodePlotWindow() : this(() => new SchematicDocument())
    {
    }

    public BodePlotWindow(Func<SchematicDocument> document)
    {
        InitializeComponent();
        DataContext = new BodePlotViewModel(document);
    }
}
