/*
 * Holds one category's component definitions with a name and an expanded flag (true by default),
 * raising change notifications so bound views follow edits.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Bastion.Core.Library;

namespace Bastion.App.ViewModels
{
    public partial class ComponentCategoryGroup : ObservableObject
    {
        [ObservableProperty] private string _categoryName;
        [ObservableProperty] private bool _isExpanded = true;

        public ObservableCollection<ComponentDefinition> Items { get; } = new ObservableCollection<ComponentDefinition>();

        public ComponentCategoryGroup(string name)
        {
            // Sets the field directly, so no change notification is raised during construction.
            _categoryName = name;
        }
    }
}
