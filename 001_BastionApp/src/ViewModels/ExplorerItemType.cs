namespace Bastion.App.ViewModels;

/// <summary>
/// What an Explorer node stands for; only Sheet nodes with a path open a file when selected.
/// </summary>
public enum ExplorerItemType
{
    Workspace,
    Sheet,
    Module,
    CloudFolder,
    CloudFile
}
