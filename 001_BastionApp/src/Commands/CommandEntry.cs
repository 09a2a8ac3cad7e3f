using System.Windows.Input;

namespace Bastion.App.Commands;

/// <summary>
/// One workbench action as the toolbar and the command list show it. The toolbar button's
/// content is the entry itself, so ToString gives the title.
/// </summary>
public sealed record CommandEntry(string Title, string Description, string Shortcut, ICommand Command)
{
    public override string ToString() => Title;
}
