using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Bastion.App.Commands;
using Bastion.App.ViewModels.Panels;
using Bastion.Core.Library;

namespace Bastion.App;

public partial class MainWindow
{
    /// <summary>
    /// Hands the lists of MainWindow.axaml the row builders of the other MainWindow partials. A
    /// ComponentDefinition anywhere in the window shows as a library card, so the nested category
    /// lists need no names.
    /// </summary>
    private void WireTemplates()
    {
        DataTemplates.Add(new FuncDataTemplate<ComponentDefinition>((_, _) => BuildComponentCard()));
        SetTemplate<ParameterEditorItem>("ParameterList", BuildParameterEditor);
        SetTemplate<PinRowItem>("PinList", BuildPinRow);
        SetTemplate<NetPinEntry>("NetPinList", BuildPinEntry);
        if (this.FindControl<ItemsControl>("EditToolbar") is { } toolbar)
        {
            toolbar.ItemsPanel = new FuncTemplate<Panel?>(BuildToolbarPanel);
            toolbar.ItemTemplate = new FuncDataTemplate<CommandEntry>((_, _) => BuildToolbarButton());
        }
        if (this.FindControl<MenuItem>("OverflowEdit") is { } overflow)
            overflow.ItemTemplate = new FuncDataTemplate<CommandEntry>((_, _) => BuildEntryRow());
    }

    private void SetTemplate<T>(string listName, System.Func<Control> build)
    {
        if (this.FindControl<ItemsControl>(listName) is { } list)
            list.ItemTemplate = new FuncDataTemplate<T>((_, _) => build());
    }
}
