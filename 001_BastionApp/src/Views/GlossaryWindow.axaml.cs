/*
 * Filters the glossary as the user types: the search box's text changes call Fill, which asks
 * GlossaryRegistry.Search for hits, shows them in the entry list and updates the count line.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Bastion.Core.Education;

namespace Bastion.App.Views;

/// <summary>
/// The Electronics glossary: every definition the lessons lean on, browsable in one place.
/// </summary>
public partial class GlossaryWindow : Window
{
    public GlossaryWindow()
    {
        InitializeComponent();

        var search = this.FindControl<TextBox>("SearchBox")!;
        search.TextChanged += (_, _) => Fill(search.Text);
        // Fills once without a query so the list isn't empty before any typing.
        Fill(null);
    }

    private void Fill(string? query)
    {
        var hits = GlossaryRegistry.Search(query);
        this.FindControl<ItemsControl>("EntryList")!.ItemsSource = hits;
        // A blank or whitespace query reads "N terms"; otherwise "N of M terms match".
        this.FindControl<TextBlock>("CountText")!.Text =
            string.IsNullOrWhiteSpace(query)
                ? $"{hits.Count} terms"
                : $"{hits.Count} of {GlossaryRegistry.All.Count} terms match";
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
