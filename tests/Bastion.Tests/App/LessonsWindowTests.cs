using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Bastion.App.ViewModels;
using Bastion.App.Views;

namespace Bastion.Tests.App;

/// <summary>The lessons window binds by name at run time, so a wrong name would fail only silently.</summary>
public class LessonsWindowTests
{
    [AvaloniaFact]
    public void Search_box_part_buttons_and_ai_button_reach_the_view_model()
    {
        var vm = new LessonsViewModel();
        var window = new LessonsWindow(vm);
        window.Show();

        var search = window.GetVisualDescendants().OfType<TextBox>().First();
        search.Text = "ohm";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("ohm", vm.SearchQuery);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.StatusMessage);

        string? placed = null;
        vm.PlaceComponentRequested += id => placed = id;
        string part = vm.SelectedLesson!.RelatedComponents[0];
        Click(window, part);
        Assert.Equal(part, placed);

        object? asked = null;
        vm.AskAiAboutLessonRequested += lesson => asked = lesson;
        Click(window, "Ask AI Co-Pilot");
        Assert.Same(vm.SelectedLesson, asked);
    }

    private static void Click(Window window, string content)
    {
        var button = window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content));
        Assert.True(button.Command?.CanExecute(button.CommandParameter));
        button.Command!.Execute(button.CommandParameter);
    }
}
