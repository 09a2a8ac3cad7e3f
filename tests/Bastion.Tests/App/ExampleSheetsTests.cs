/*
 * Opens the main window headlessly and walks the Explorer tree to every Sheet node. It selects
 * each sheet in turn, as a click would, checks that it opened from its own file with parts, and
 * runs three simulation frames. The solution must converge with no solver warnings and no firmware
 * errors.
 */
using Avalonia.Headless.XUnit;
using Bastion.App;
using Bastion.App.ViewModels;

namespace Bastion.Tests.App;

/// <summary>The example sheets the Explorer lists, opened as a click on each opens them.</summary>
public class ExampleSheetsTests
{
    [AvaloniaFact]
    public void Every_sheet_the_explorer_lists_opens_with_its_parts_and_simulates()
    {
        // The examples folder of a clone, in the working directory as `dotnet run` at its root has it.
        Directory.CreateDirectory("examples");
        // The examples are copied into ./examples under the working directory. Overwrite lets
        // reruns replace copies left by an earlier run.
        foreach (var file in Directory.GetFiles(Path.Combine(WindowJobsTests.RepoRoot(), "examples"), "*.eda.json"))
            File.Copy(file, Path.Combine("examples", Path.GetFileName(file)), overwrite: true);
        var window = new MainWindow { Width = 1440, Height = 900 };
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        var sheets = Flatten(vm.SolutionExplorer.RootNodes).Where(n => n.Type == ExplorerItemType.Sheet).ToList();
        Assert.True(sheets.Count >= 18, $"{sheets.Count} sheets listed");

        foreach (var sheet in sheets)
        {
            // Setting SelectedNode opens the sheet, just as a click does.
            vm.SolutionExplorer.SelectedNode = sheet;
            Assert.StartsWith("Opened sheet", vm.StatusMessage);
            Assert.Equal(Path.GetFullPath(sheet.FilePath!), vm.CurrentFilePath);
            Assert.NotEmpty(vm.CurrentSchematic.Components);
            // Three frames must move the simulated time past zero.
            for (int i = 0; i < 3; i++) vm.SimulationEngine.StepFrame();
            Assert.True(vm.SimulationEngine.CurrentTime > 0, sheet.Name);
            Assert.True(vm.SimulationEngine.LastSolution!.Converged, sheet.Name);
            Assert.Empty(vm.SimulationEngine.Solver!.Warnings);
            Assert.All(vm.SimulationEngine.Mcus, m => Assert.Null(m.FirmwareError));
        }
        window.Close();
    }

    /// <summary>
    /// Flatten lists each node before its descendants, depth first.
    /// </summary>
    private static IEnumerable<ExplorerNode> Flatten(IEnumerable<ExplorerNode> nodes)
        => nodes.SelectMany(n => Flatten(n.Children).Prepend(n));
}
