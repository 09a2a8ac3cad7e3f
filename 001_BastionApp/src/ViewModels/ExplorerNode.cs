using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bastion.App.ViewModels;

/// <summary>
/// One entry of the Solution Explorer tree. The tree is rebuilt whole on every refresh, so only
/// the expansion state, which the TreeView writes back, needs to notify.
/// </summary>
public partial class ExplorerNode : ObservableObject
{
    public ExplorerNode(string name, ExplorerItemType type, string? filePath = null, string? subtitle = null)
    {
        Name = name;
        Type = type;
        FilePath = filePath;
        Subtitle = subtitle;
    }

    public string Name { get; }
    public ExplorerItemType Type { get; }
    public string? FilePath { get; }
    public string? Subtitle { get; }
    public ObservableCollection<ExplorerNode> Children { get; } = new();

    [ObservableProperty]
    private bool _isExpanded = true;
}
