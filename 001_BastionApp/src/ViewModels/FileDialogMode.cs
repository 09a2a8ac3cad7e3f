namespace Bastion.App.ViewModels;

/// <summary>
/// Whether the file overlay picks a path to write (Save) or an existing file to read (Open).
/// </summary>
public enum FileDialogMode
{
    Save,
    Open
}
