/*
 * Turns each private method marked with RelayCommand into a bindable command property that the
 * CommunityToolkit source generator creates from the method name, such as Undo becoming
 * UndoCommand. Most bodies pass the call on to a helper in this partial class, to the Editor's
 * canvas or to a tool panel. Editor calls use null-conditional access, so they do nothing while no
 * editor is loaded. Commands that open windows rely on MainWindow having been set before they run,
 * because the null-forgiving operator only silences the warning and adds no check.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Checks the generated command's CanExecute before running the undo helper, so the helper only
    /// runs when that check allows it.
    /// </summary>
    [RelayCommand] private void Undo() { if (UndoCommand.CanExecute(null)) UndoCmd(); }
    [RelayCommand] private void Redo() { if (RedoCommand.CanExecute(null)) RedoCmd(); }
    [RelayCommand] private void ToggleAiChat() => ToggleAiChatDrawer();

    [RelayCommand] private void RotateSelected() => RotateSelectedComponent();
    [RelayCommand] private void DeleteSelected() => DeleteSelectedComponents();
    [RelayCommand] private void CopySelected() => CopySelectedComponents();
    [RelayCommand] private void CutSelected() => CutSelectedComponents();
    [RelayCommand] private void PasteComponent() => PasteComponentIntoSheet();
    [RelayCommand] private void DuplicateSelected() => DuplicateSelectedComponents();
    [RelayCommand] private void SelectAll() => SelectAllComponents();
    [RelayCommand] private void ClearSelection() => ClearCanvasSelection();
    [RelayCommand] private void ZoomIn() => Editor?.Canvas.ZoomIn();
    [RelayCommand] private void ZoomOut() => Editor?.Canvas.ZoomOut();
    /// <summary>
    /// Resets by assigning 1.0 directly rather than stepping through ZoomIn or ZoomOut, however far
    /// the view was zoomed.
    /// </summary>
    [RelayCommand] private void ResetZoom() { if (Editor is not null) Editor.Canvas.ZoomLevel = 1.0; }
    [RelayCommand] private void FitToView() => Editor?.Canvas.FitToView();
    [RelayCommand] private void OpenSheetDialog() => OpenNewSheetDialog();
    [RelayCommand] private void InsertHierarchicalSheet() => InsertHierarchicalSheetFromPath();
    [RelayCommand] private void RefreshSheetPorts() => RefreshHierarchicalSheetInstances();
    [RelayCommand] private void OpenSelectedSheet() => OpenSelectedHierarchicalSheet();
    [RelayCommand] private void SaveAsSchematic() => SaveAsSchematicFile();
    [RelayCommand] private void SaveSchematic() => SaveSchematicFile();
    /// <summary>
    /// Because this returns Task, the generator builds an async command, which by default reports
    /// CanExecute false while a sync is running, so repeated clicks don't start overlapping syncs.
    /// </summary>
    [RelayCommand] private async Task SyncGoogleDrive() => await SyncGoogleServicesAsync();
    /// <summary>
    /// A nullable string parameter makes the generated command generic, so the preset name arrives
    /// as the bound CommandParameter.
    /// </summary>
    [RelayCommand] private void SetLabelPositionPreset(string? pos) => ConnectionLabelPositionEditor.ApplyPreset(pos);
    [RelayCommand] private void NewSheet() => Editor?.NewSheet();
    /// <summary>
    /// Changes no state here and only raises a change notification, so bindings read
    /// IsSimulationPanelVisible again.
    /// </summary>
    [RelayCommand] private void ToggleSimulation() => OnPropertyChanged(nameof(IsSimulationPanelVisible));
    [RelayCommand] private void StepSimulation() => SimulationState?.StepUntilScreenChanges();
    [RelayCommand] private void ToggleOscilloscope() => ToggleOscilloscopeDock();
    [RelayCommand] private void ToggleBottomDrawer() => ToggleBottomDrawerVisible();
    [RelayCommand] private void SetTheme(string? themeName) { if (themeName is not null) ApplyUiTheme(themeName); }
    [RelayCommand] private void IngestSampleDatasheet() => IngestSampleDatasheetFromHarness();
    [RelayCommand] private void OpenVersionHistory() => OpenVersionHistoryWindow();
    [RelayCommand] private void ImportComponent(string? pathOrUrl) => ImportComponentFromInput(pathOrUrl);
    [RelayCommand] private void ToggleAudioMute() => IsAudioMuted = !IsAudioMuted;
    /// <summary>
    /// Switches the right pane between the cart view and the AI panel, creating a new instance each
    /// time. If no pane is shown, nothing happens.
    /// </summary>
    [RelayCommand] private void ToggleBomDrawer()
    {
        var pane = RightPaneContent;
        if (pane is null) return;
        // Matches on the runtime type's name, not on the type itself. For example, while a
        // CartView is shown the pane becomes a new AI panel, and any other pane becomes a
        // CartView, but only when an editor exists.
        if (pane.GetType().Name == "CartView") { RightPaneContent = new CircuitAiPanelViewModel(); return; }
        if (Editor is not null) RightPaneContent = new CartView(Editor);
    }
    /// <summary>
    /// Comparing with true treats a missing SerialMonitor the same as one that can't open.
    /// </summary>
    [RelayCommand] private void ToggleSerialMonitor() { if (SerialMonitor?.CanOpen == true) SerialMonitor.OpenMonitor(); }
    [RelayCommand] private void ToggleLogicAnalyzer() { if (LogicAnalyzer?.CanOpen == true) LogicAnalyzer.OpenAnalyzer(); }
    [RelayCommand] private void ToggleCodeEditor() => AppendLogLine("[view] Code editor is inside the Logic Analyzer window.");
    [RelayCommand] private void ToggleLogs()
    {
        if (LogConsole is not null) LogConsole.IsVisible = !LogConsole.IsVisible;
    }

    /// <summary>
    /// The task returned by ShowDialog is discarded, so the command returns before the modal window
    /// closes. Each call builds a new window that shares this view model as its DataContext.
    /// </summary>
    [RelayCommand] private void OpenSettings() { new SettingsWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenDocumentation() { new DocumentationWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenMonteCarlo() { new MonteCarloWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenDisplayMonitor() => TextDisplayMonitor.OpenWindow(MainWindow!);
    [RelayCommand] private void OpenLinuxTerminal() => LinuxTerminal.OpenCommand(MainWindow!);
    [RelayCommand] private void OpenGlossary() { new GlossaryWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenSolverComparison() { new SolverComparisonWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenBodePlot() { new BodePlotWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenPhysicsVerification() { new PhysicsVerificationWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenAbout() { new AboutWindow { DataContext = this }.ShowDialog(MainWindow!); }
    [RelayCommand] private void OpenDistributorSearch()
    {
        var selected = Editor?.SelectedComponent;
        // The search is prefilled with the selected part's number, or null when there is no editor
        // or no selection. It opens without blocking the main window.
        var win = new DistributorSearchWindow(selected?.PartNumber);
        win.Show(MainWindow!);
    }
    [RelayCommand] private void OpenTestRunner() => TestRunnerWindow.OpenCommand(MainWindow!);
    [RelayCommand] private void OpenLessonsWindow() => new LessonsWindow().Show(MainWindow!);
    [RelayCommand] private void OpenLessonsWindowForComponent(string? componentType) => new LessonsWindow(this, componentType).Show(MainWindow!);
    [RelayCommand] private async Task AskAiAboutSelectedComponentLessonAsync()
    {
        if (SelectedComponent is null)
        {
            LogicAnalyzer.AppendLog("[Ask AI] Select a component on the canvas first.");
            return;
        }
        // The subject name falls back from designator to name to UUID. For example, a part with
        // designator R1 gives the text "about R1 (its type)".
        var prompt = $"Generate an in-depth lesson about {SelectedComponent.UnitDesignator ?? SelectedComponent.Name ?? SelectedComponent.UUID} ({SelectedComponent.ComponentType}) its behavior in this simulation.";
        var result = await AgentProvider.RunWorkflowAsync(prompt);
        LogicAnalyzer.AppendLog($"[Ask AI] {result.Response}");
        GeneratedLessonContentText = result.Response;
        // The lesson is flagged as mock if the reply contains "MOCK TEST" in any letter case.
        GeneratedLessonIsMock = result.Response.Contains("MOCK TEST", System.StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The generator drops the Async suffix, so this is exposed as SyncCurriculumRepoCommand. The
    /// log shows one line before the sync and one line with the result after it.
    /// </summary>
    [RelayCommand] private async Task SyncCurriculumRepoAsync()
    {
        LogicAnalyzer.AppendLog("[Syncing lessons curriculum with latest fixed CVs and visual updates...]");
        var result = await CurriculumRepoSync.SyncDataAsync(this);
        LogicAnalyzer.AppendLog($"[{result}]");
    }
    [RelayCommand] private void OpenConsoleWindow() => new ConsoleWindow { DataContext = this }.ShowDialog(MainWindow!);
    [RelayCommand] private void OpenComponentIngestion() => new ComponentIngestionWindow { DataContext = this }.ShowDialog(MainWindow!);

    /// <summary>
    /// Applies only when both a selected connection and a colour are present, and stores the colour
    /// string without checking it here.
    /// </summary>
    [RelayCommand] private void SetNetColor(string? color) { if (Editor?.SelectedConnection is { } conn && color is not null) conn.LineColor = color; }
    [RelayCommand] private void SetComponentOutlineColor(string? color) { if (Editor?.SelectedComponent is { } comp && color is not null) comp.OutlineColor = color; }
}
