using System.Collections.Generic;
using System.Linq;
using Bastion.App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.Commands;

/// <summary>
/// The workbench's edit actions, in toolbar order; when the window is narrow they move into the
/// Edit menu. Toolbar buttons and the command list pass their item to ExecuteCommand, so one
/// command serves every entry.
/// </summary>
public sealed class CommandRegistry
{
    public CommandRegistry(MainViewModel vm)
    {
        Entries = new List<CommandEntry>
        {
            new("Undo", "Undo the last edit", "Ctrl+Z", vm.UndoCommand),
            new("Redo", "Redo the edit undone", "Ctrl+Y", vm.RedoCommand),
            new("Cut", "Cut the selected part", "Ctrl+X", vm.CutSelectedCommand),
            new("Copy", "Copy the selected part", "Ctrl+C", vm.CopySelectedCommand),
            new("Paste", "Paste the copied part", "Ctrl+V", vm.PasteComponentCommand),
            new("Duplicate", "Duplicate the selected part", "Ctrl+D", vm.DuplicateSelectedCommand),
            new("Rotate", "Rotate the selected part", "R", vm.RotateSelectedCommand),
            new("Delete", "Delete the selected part", "Del", vm.DeleteSelectedCommand),
        };
        ExecuteCommand = new RelayCommand<object?>(item =>
        {
            // A toolbar item is the entry itself; a title string is accepted as well.
            var entry = item as CommandEntry ?? Entries.FirstOrDefault(e => e.Title == item as string);
            if (entry?.Command.CanExecute(null) == true) entry.Command.Execute(null);
        });
    }

    public IReadOnlyList<CommandEntry> Entries { get; }

    public IRelayCommand<object?> ExecuteCommand { get; }
}
