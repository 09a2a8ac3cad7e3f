/*
 * Headless tests drive the lessons window through its own controls and check that search text,
 * part buttons and the co-pilot button reach the view model. The second test opens the window from
 * the workbench for a selected R1. It serves one curriculum file from a local listener and points
 * the shared sync settings at it only for the length of the sync. It then checks that the synced
 * lesson's example and co-pilot request reach the workbench, and that its part button places a new
 * part there.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Bastion.App.ViewModels;
using Bastion.App.Views;
using Bastion.Core.Education;

namespace Bastion.Tests.App;

/// <summary>The lessons window binds by name at run time, so a wrong name would fail only silently.</summary>
[Collection("Shared settings")]
public class LessonsWindowTests
{
    [AvaloniaFact]
    public void Search_box_part_buttons_and_ai_button_reach_the_view_model()
    {
        var vm = new LessonsViewModel();
        // The window has to be shown before its visual tree exists for GetVisualDescendants to
        // search.
        var window = new LessonsWindow(vm);
        window.Show();

        // The first TextBox in the tree is taken to be the search box.
        var search = window.GetVisualDescendants().OfType<TextBox>().First();
        search.Text = "ohm";
        // Flushes queued dispatcher work so the binding has pushed the new text into SearchQuery
        // before it is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("ohm", vm.SearchQuery);
        // The status text must appear verbatim in some TextBlock, which proves the status binding
        // resolves.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.StatusMessage);

        string? placed = null;
        vm.PlaceComponentRequested += id => placed = id;
        // Needs a lesson selected by default with at least one related part; the part's button
        // shows its id as content.
        string part = vm.SelectedLesson!.RelatedComponents[0];
        Click(window, part);
        Assert.Equal(part, placed);

        object? asked = null;
        vm.AskAiAboutLessonRequested += lesson => asked = lesson;
        Click(window, "Ask AI Co-Pilot");
        // Assert.Same requires the exact selected lesson instance, not an equal copy.
        Assert.Same(vm.SelectedLesson, asked);
    }

    [AvaloniaFact]
    public async Task From_a_selected_part_its_lesson_opens_the_curriculum_syncs_and_the_example_part_and_co_pilot_reach_the_workbench()
    {
        // The example is copied into the working directory's examples folder, and the assertion
        // further down expects the workbench to open it from there.
        Directory.CreateDirectory("examples");
        File.Copy(Path.Combine(WindowJobsTests.RepoRoot(), "examples", "rc_low_pass_filter.eda.json"),
            Path.Combine("examples", "rc_low_pass_filter.eda.json"), overwrite: true);
        var (main, workbench) = WindowJobsTests.Open();
        workbench.SelectedComponent = workbench.CurrentSchematic.Components.Single(c => c.Id == "R1");
        // With R1 selected, the command is expected to open the resistor lesson.
        var window = WindowJobsTests.Opened<LessonsWindow>(() => workbench.OpenLessonsWindowForComponentCommand.Execute(null));
        var vm = (LessonsViewModel)window.DataContext!;
        Assert.Equal("resistor_ohms_law", vm.SelectedLesson!.Id);

        using var listener = new HttpListener();
        // Binding to port 0 lets the operating system choose a free port; stopping the probe frees
        // it for the HTTP listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with the stub curriculum file and then closes the response.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(
                Path.Combine(WindowJobsTests.RepoRoot(), "stubs", "curriculum", "curriculum.json")));
            ctx.Response.Close();
        });
        var config = CurriculumSyncService.Instance.Config;
        // The sync settings belong to a shared singleton, so the originals are kept and put back
        // in finally for the other tests in this collection.
        var (url, cache) = (config.RepositoryUrl, config.CachePath);
        try
        {
            (config.RepositoryUrl, config.CachePath) = ($"http://127.0.0.1:{port}/curriculum.json", Path.GetFullPath("curriculum_cache.json"));
            WindowJobsTests.Click(window, "Sync");
            // A status starting with "✓" marks a finished sync; awaiting serve afterwards makes
            // sure the single request was answered.
            await WindowJobsTests.Until(() => vm.StatusMessage.StartsWith("✓"));
            await serve;
        }
        finally
        {
            (config.RepositoryUrl, config.CachePath) = (url, cache);
        }
        // After the sync the filter is back on all topics, and the stub's new category is listed.
        Assert.Equal("All Topics", vm.SelectedCategory);
        Assert.Contains("Signals & Filters", vm.Categories);

        vm.SelectedLesson = vm.FilteredLessons.Single(l => l.Id == "rc_low_pass_filter");
        // Layout has to run again so the newly selected lesson's buttons exist in the visual tree.
        window.UpdateLayout();
        WindowJobsTests.Click(window, "rc_low_pass_filter.eda.json");
        window.UpdateLayout();
        WindowJobsTests.Click(window, "Open example");
        Assert.Equal(Path.GetFullPath(Path.Combine("examples", "rc_low_pass_filter.eda.json")), workbench.CurrentFilePath);
        Assert.Equal(["V1", "R1", "C1", "G1"], workbench.CurrentSchematic.Components.Select(c => c.Id));

        WindowJobsTests.Click(window, "Ask AI Co-Pilot");
        await WindowJobsTests.Until(() => workbench.Chat.Messages.Count(m => m.Content.Contains("RC Low-Pass Filter")) >= 2);
        // C1 already exists in the opened example, so the placed capacitor gets the id C2; the
        // window then hides.
        WindowJobsTests.Click(window, "std:capacitor");
        Assert.Contains(workbench.CurrentSchematic.Components, c => c.Id == "C2");
        Assert.False(window.IsVisible);
        main.Close();
    }

    private static void Click(Window window, string content)
    {
        // Matches a button whose content is the string itself or a TextBlock with that text, then
        // runs its command only if CanExecute allows it.
        var button = window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content) || (b.Content as TextBlock)?.Text == content);
        Assert.True(button.Command?.CanExecute(button.CommandParameter));
        button.Command!.Execute(button.CommandParameter);
    }
}
