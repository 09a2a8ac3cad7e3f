/*
 * Opens the distributor search and PCB editor windows directly and drives them through their
 * controls. The search test awaits the search command and reads the results back from the window's
 * text, then checks the offer handed on through the import event. The PCB test drags a part with
 * simulated mouse input, maps board millimetres to window pixels as FitView lays them out, clicks
 * toolbar buttons through Click events, and finds the Gerber output from the last reported
 * message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Bastion.App.Controls;
using Bastion.App.ViewModels;
using Bastion.App.Views;
using Bastion.Core.Bom;
using Bastion.Core.Pcb;
using Bastion.Tests.Analyses;

namespace Bastion.Tests.App;

/// <summary>The sourcing and layout windows, opened as the workbench opens them and driven through their own controls.</summary>
public class ToolWindowsTests
{
    [AvaloniaFact]
    public async Task Distributor_search_lists_the_offers_and_alternatives_and_hands_on_the_best_offer()
    {
        var vm = new DistributorSearchViewModel();
        var window = new DistributorSearchWindow(vm);
        window.Show();
        PartProcurementReport? picked = null;
        vm.PartSelectedForImport += r => picked = r;

        vm.SearchQuery = "NE555";
        // The command is awaited directly, and layout then runs so that the result TextBlocks
        // exist.
        await vm.SearchCommand.ExecuteAsync(null);
        window.UpdateLayout();

        var text = Texts(window);
        Assert.Equal("NE555P", vm.SelectedReport!.Mpn);
        foreach (var offer in vm.SelectedReport.Offers)
            Assert.Contains($"${offer.UnitPrice:F3}", text);
        Assert.Contains(vm.SelectedReport.PinCompatibleAlternatives[0], text);
        vm.SelectPartForImportCommand.Execute(null);
        // Handing on the report picks its best offer, with the distributor and unit price of the
        // stub data, and closes the window.
        Assert.Equal(("LCSC", 0.085m), (picked!.BestOffer!.Distributor, picked.BestOffer.UnitPrice));
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void Pcb_editor_moves_and_pins_a_part_undoes_and_exports_gerber()
    {
        var doc = AcAndMonteCarloTests.Divider();
        var reports = new List<string>();
        // Reports from the editor are collected; the last one carries the exported Gerber path.
        var window = new PcbEditorWindow(doc, doc, reports.Add) { Width = 1200, Height = 800 };
        window.Show();
        var canvas = window.FindControl<PcbCanvas>("Canvas")!;
        // FitView must run first, since At below repeats its layout.
        canvas.FitView();
        var session = canvas.Session!;
        var r2 = session.Part("R2")!;
        var (x, y) = (r2.X, r2.Y);

        // The canvas maps board millimetres as FitView lays them out: Y up, a 30 px margin, centred.
        double w = Math.Max(session.Board.Width, 10), h = Math.Max(session.Board.Height, 10);
        // For example, a 1000 × 700 px canvas and a 50 × 30 mm board give min(940 / 50, 640 / 30)
        // = 18.8 px per mm. Boards under 10 mm count as 10, and the scale never drops below 1.
        double scale = Math.Max(1, Math.Min((canvas.Bounds.Width - 60) / w, (canvas.Bounds.Height - 60) / h));
        Point At(double bx, double by) => canvas.TranslatePoint(new Point(
            (canvas.Bounds.Width - w * scale) / 2 + bx * scale, (canvas.Bounds.Height + h * scale) / 2 - by * scale), window)!.Value;
        // Drags R2 5 mm to the right with the left button held.
        window.MouseDown(At(x, y), MouseButton.Left, RawInputModifiers.None);
        window.MouseMove(At(x + 5, y), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(x + 5, y), MouseButton.Left, RawInputModifiers.None);
        // The dropped position is snapped to the editor's grid.
        Assert.Equal(PcbEditSession.Snap(x + 5), session.Part("R2")!.X);

        Click(window, "Pin / release");
        Assert.True(session.Part("R2")!.Locked);
        Click(window, "Route all again");
        // Routing again with R2 pinned must leave no violations.
        Assert.Empty(session.Board.Violations);
        // Two undo steps bring back both the original position and the unlocked state.
        Click(window, "Undo");
        Click(window, "Undo");
        Assert.Equal((x, y, false), (session.Part("R2")!.X, session.Part("R2")!.Y, session.Part("R2")!.Locked));

        Click(window, "Export Gerber...");
        // The zip path follows ": " in the last report; dropping ".zip" gives the folder holding
        // the layer files.
        string zip = reports.Last()[(reports.Last().IndexOf(": ") + 2)..];
        Assert.True(File.Exists(zip), reports.Last());
        Assert.NotEmpty(Directory.GetFiles(zip[..^4], "*.gtl"));
    }

    private static void Click(Window window, string content)
    {
        // Raises Click on the button around the first TextBlock with that exact text; First throws
        // if none matches.
        var button = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == content).FindAncestorOfType<Button>()!;
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }

    private static List<string> Texts(Window window)
        => window.GetVisualDescendants().OfType<TextBlock>().SelectMany(t => (t.Text ?? "").Split('\n')).ToList();
}
