namespace Bastion.App.ViewModels;

/// <summary>How the Properties panel edits a Linux board parameter: a text box, a checkbox or a choice list.</summary>
public enum LinuxParamKind
{
    Text,
    Flag,
    Choice,
}
