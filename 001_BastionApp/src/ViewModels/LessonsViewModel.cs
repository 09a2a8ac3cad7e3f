/*
 * Runs a lesson browser over PhysicsLessonRegistry: a category list, a lesson list filtered by
 * search text and category, and a selected lesson whose related lessons are looked up by id.
 * Changing the category or the search text rebuilds the list. If the selection is no longer
 * listed, the first remaining lesson is selected. Changing the selection rebuilds the related
 * lessons and drops any queued example. Opening an example takes two steps: AskToOpenExample
 * queues a file and ConfirmOpenExample raises OpenExampleRequested. Closing, placing a component
 * and asking the AI are handed to the host through events.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Education;

namespace Bastion.App.ViewModels;

public partial class LessonsViewModel : ObservableObject
{
    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<PhysicsLesson> FilteredLessons { get; } = new();

    [ObservableProperty]
    private string _selectedCategory = "All Topics";

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private PhysicsLesson? _selectedLesson;

    [ObservableProperty]
    private string _statusMessage = "Select a topic or search concepts to explore.";

    // Selected lesson's related-topic links as a live list (rebuilt on selection change).
    public ObservableCollection<PhysicsLesson> RelatedLessons { get; } = new();

    [ObservableProperty]
    private string _pendingExample = string.Empty;

    public bool HasPendingExample => PendingExample.Length > 0;

    public event Action? RequestClose;
    public event Action<string>? PlaceComponentRequested;
    public event Action<PhysicsLesson>? AskAiAboutLessonRequested;
    public event Action<string>? OpenExampleRequested;

    /// <summary>
    /// "All Topics" goes first so that it is the default entry and the value the filter treats as
    /// "no category filter".
    /// </summary>
    public LessonsViewModel()
    {
        Categories.Add("All Topics");
        foreach (var cat in PhysicsLessonRegistry.Categories)
        {
            Categories.Add(cat);
        }

        RefreshFilteredLessons();
        if (FilteredLessons.Count > 0)
        {
            SelectedLesson = FilteredLessons[0];
        }
    }

    partial void OnSelectedCategoryChanged(string value) => RefreshFilteredLessons();

    partial void OnSearchQueryChanged(string value) => RefreshFilteredLessons();

    /// <summary>
    /// Builds the list in two stages: a non-blank trimmed query picks the registry search over all
    /// lessons, then a category filter applies unless the category is "All Topics". For example, a
    /// query of "  ohm " searches for "ohm".
    /// </summary>
    private void RefreshFilteredLessons()
    {
        FilteredLessons.Clear();

        var query = SearchQuery.Trim();
        var lessons = !string.IsNullOrWhiteSpace(query)
            ? PhysicsLessonRegistry.SearchLessons(query)
            : PhysicsLessonRegistry.AllLessons;

        var filtered = lessons;
        if (!string.Equals(SelectedCategory, "All Topics", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered
                .Where(l => l.Category.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        foreach (var lesson in filtered)
        {
            FilteredLessons.Add(lesson);
        }

        // Keeps the current lesson when it survived the filter. Otherwise it takes the first one,
        // or null on an empty list, which also empties RelatedLessons through
        // OnSelectedLessonChanged.
        if (SelectedLesson == null || !FilteredLessons.Contains(SelectedLesson))
        {
            SelectedLesson = FilteredLessons.FirstOrDefault();
        }

        StatusMessage = $"Displaying {FilteredLessons.Count} topic(s).";
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void OpenRelatedLesson(string? lessonId)
    {
        if (string.IsNullOrWhiteSpace(lessonId)) return;
        FocusLessonById(lessonId);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void SelectLesson(PhysicsLesson? lesson) { if (lesson != null) SelectedLesson = lesson; }

    /// <summary>
    /// Related ids the registry cannot resolve are skipped, so RelatedLessons can hold fewer
    /// entries than RelatedLessonIds.
    /// </summary>
    partial void OnSelectedLessonChanged(PhysicsLesson? value)
    {
        RelatedLessons.Clear();
        PendingExample = string.Empty; // nothing queued for a different topic
        if (value == null) return;
        foreach (var id in value.RelatedLessonIds)
        {
            var related = PhysicsLessonRegistry.GetLessonById(id);
            if (related != null) RelatedLessons.Add(related);
        }
    }

    // ---- "Try it out": example picker (ask -> confirm -> OpenExampleRequested) ----

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void AskToOpenExample(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return;
        PendingExample = file!; // raises HasPendingExample via the partial hook
    }

    /// <summary>
    /// The queue is cleared before the event fires, so a handler sees no pending example. With
    /// nothing queued, no event is raised.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void ConfirmOpenExample()
    {
        var file = PendingExample;
        PendingExample = string.Empty;
        if (file.Length > 0) OpenExampleRequested?.Invoke(file);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void CancelOpenExample() => PendingExample = string.Empty;

    /// <summary>
    /// HasPendingExample is computed, so it gets no notification of its own and needs this one.
    /// </summary>
    partial void OnPendingExampleChanged(string value) => OnPropertyChanged(nameof(HasPendingExample));

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void AskAiAboutCurrentLesson()
    {
        if (SelectedLesson != null)
            AskAiAboutLessonRequested?.Invoke(SelectedLesson);
    }

    /// <summary>
    /// The filters are reset before selecting. Each reset reruns RefreshFilteredLessons, and a
    /// lesson selected earlier could still be outside a filtered list and be replaced by the first
    /// entry. An unknown id leaves everything unchanged.
    /// </summary>
    public void FocusLessonById(string topicId)
    {
        var lesson = PhysicsLessonRegistry.GetLessonById(topicId);
        if (lesson != null)
        {
            SelectedCategory = "All Topics";
            SearchQuery = string.Empty;
            SelectedLesson = lesson;
        }
    }

    /// <summary>
    /// Same order of steps as FocusLessonById, but the lesson is found by component definition id.
    /// </summary>
    public void FocusLessonForComponent(string definitionId)
    {
        var lesson = PhysicsLessonRegistry.GetLessonForComponent(definitionId);
        if (lesson != null)
        {
            SelectedCategory = "All Topics";
            SearchQuery = string.Empty;
            SelectedLesson = lesson;
        }
    }

    /// <summary>
    /// Placement is requested first, then the browser asks to close.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void PlaceAssociatedComponent(string? compId)
    {
        if (!string.IsNullOrWhiteSpace(compId))
        {
            PlaceComponentRequested?.Invoke(compId!);
            RequestClose?.Invoke();
        }
    }

    [ObservableProperty]
    private bool _isSyncing;

    /// <summary>
    /// IsSyncing rejects a second sync while one runs, and the finally block clears it even when
    /// the sync throws.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async System.Threading.Tasks.Task SyncCurriculumAsync()
    {
        if (IsSyncing) return;
        IsSyncing = true;
        StatusMessage = "Synchronizing lessons from open-source repository...";
        try
        {
            var (success, message, count) = await CurriculumSyncService.Instance.SyncFromRepositoryAsync();
            if (success)
            {
                // A sync may add topics: their categories are appended. Clearing the list would
                // drop the combo box's selection and with it every lesson from the list.
                foreach (var cat in PhysicsLessonRegistry.Categories)
                    if (!Categories.Contains(cat)) Categories.Add(cat);
                RefreshFilteredLessons();
                StatusMessage = "✓ " + message;
            }
            else
            {
                StatusMessage = message;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Sync error: " + ex.Message;
        }
        finally
        {
            IsSyncing = false;
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void Close() => RequestClose?.Invoke();
}
