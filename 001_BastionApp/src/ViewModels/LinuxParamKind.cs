namespace Bastion.App.ViewModels;

/// <summary>
/// Which editor a Linux board parameter row shows: a text box, a check box or a choice list.
/// </summary>
public enum LinuxParamKind
{
    Text,
    Flag,
    Choice
}
