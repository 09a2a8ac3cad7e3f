/*
 * Builds the component palette from StandardLibraryCatalog.All and rebuilds a category-grouped,
 * searched list each time SearchText changes. The chosen entry is held in SelectedDefinition.
 * Placing a component does no work here: PlaceSelected raises PlaceComponentRequested for whatever
 * subscriber handles it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Library;

namespace Bastion.App.ViewModels;

public partial class ComponentPaletteViewModel : ObservableObject
{
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ComponentDefinition? _selectedDefinition;

    /// <summary>
    /// Raised only by PlaceSelected, and always with a non-null definition.
    /// </summary>
    public event Action<ComponentDefinition>? PlaceComponentRequested;

    /// <summary>
    /// Observable collection of categories.
    /// </summary>
    public ObservableCollection<ComponentCategoryGroup> Categories { get; } = new();

    public ComponentPaletteViewModel()
    {
        RefreshCategories();
    }

    partial void OnSearchTextChanged(string value)
    {
        RefreshCategories();
    }

    /// <summary>
    /// Rebuilds Categories from scratch. A whitespace-only search shows the whole catalog;
    /// otherwise an item stays if the text appears, ignoring case, in its name, default value,
    /// description or subcategory. Groups are ordered by category key, and items by name within
    /// each group.
    /// </summary>
    public void RefreshCategories()
    {
        Categories.Clear();

        var filtered = StandardLibraryCatalog.All.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(c => 
                c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) || 
                c.DefaultValue.Contains(SearchText, StringComparison.OrdinalIgnoreCase) || 
                c.Description.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                c.SubCategory.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        var groupings = filtered
            .GroupBy(c => c.Category)
            .OrderBy(g => g.Key);

        foreach (var group in groupings)
        {
            var catGroup = new ComponentCategoryGroup(group.Key);
            foreach (var item in group.OrderBy(i => i.Name))
            {
                catGroup.Items.Add(item);
            }
            Categories.Add(catGroup);
        }

        // Auto-select first available component if none selected
        if (SelectedDefinition == null && Categories.FirstOrDefault()?.Items.FirstOrDefault() != null)
        {
            // This runs only while nothing is selected, so a selection that the new filter hides
            // is kept.
            SelectedDefinition = Categories.First().Items.First();
        }
    }

    [RelayCommand]
    public void PlaceSelected(ComponentDefinition? def = null)
    {
        // An explicit definition, such as one passed from a list item, wins over the current
        // selection and becomes the new selection; with neither, no event is raised.
        var target = def ?? SelectedDefinition;
        if (target != null)
        {
            SelectedDefinition = target;
            PlaceComponentRequested?.Invoke(target);
        }
    }

    [RelayCommand]
    public void SelectDefinition(ComponentDefinition def)
    {
        SelectedDefinition = def;
    }
}
