/*
 * Drives the workbench as a user would, through a headless Avalonia main window and its own
 * MainViewModel. Each test opens a window with Open and closes it itself, and the tests share the
 * process's working directory, where saved sheets and the session persist. Mouse input goes
 * through OnWindow, which maps schematic coordinates to window points via the canvas's own
 * transform, and Drag builds press, move and release from it. Until polls a condition while the
 * background simulation runs. RepoRoot finds the checked-out examples.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Bastion.App;
using Bastion.App.Commands;
using Bastion.App.Controls;
using Bastion.App.ViewModels;
using Bastion.App.Views;
using Bastion.Core.Library;
using Bastion.Core.Mcp;
using Bastion.Core.Models;
using Bastion.Core.Patch;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.App;

/// <summary>
/// The workbench as a user drives it: the main window with its own view model, its keys, its
/// canvas and its panels. One class, so the windows share the session in turn.
/// </summary>
public partial class WorkbenchTests
{
    /// <summary>The circuit the program opens at its start, as a clone ships it.</summary>
    private static readonly string Example = Path.Combine(RepoRoot(), "examples", "led_resistor_circuit.eda.json");

    /// <summary>
    /// The program must start on the workbench with the library cards, the canvas bound to the view
    /// model's schematic and engine, Properties and the chat pane. Toggling the serial monitor must
    /// show it.
    /// </summary>
    [AvaloniaFact]
    public void Program_starts_on_the_workbench_with_palette_canvas_properties_drawer_and_chat()
    {
        // The start loads examples/ from the working directory, as `dotnet run` at a clone's root does.
        Directory.CreateDirectory("examples");
        // The example is copied into the working directory, so the startup load has a sheet to
        // find there.
        File.Copy(Example, Path.Combine("examples", Path.GetFileName(Example)), overwrite: true);
        // Open does not load a sheet here, so whatever is on the canvas came from the program's
        // own start.
        var (window, vm) = Open(example: false);

        Assert.NotEmpty(vm.CurrentSchematic.Components);
        var canvas = window.FindControl<SchematicCanvas>("CanvasControl")!;
        Assert.Same(vm.CurrentSchematic, canvas.Schematic);
        Assert.Same(vm.SimulationEngine, canvas.SimulationEngine);
        Assert.True(window.GetVisualDescendants().OfType<SymbolThumbnail>().Count() > 5, "library cards");
        Assert.True(window.GetVisualDescendants().OfType<ChatPaneView>().Single().IsEffectivelyVisible);
        Assert.Contains("PROPERTIES", Texts(window));

        vm.ToggleSerialMonitor();
        window.UpdateLayout();
        Assert.True(window.GetVisualDescendants().OfType<SerialMonitorView>().Single().IsEffectivelyVisible);
        window.Close();
    }

    /// <summary>
    /// Exercises one part's whole life on the canvas through real key presses and mouse drags. Nets
    /// must merge when a wire joins two of them.
    /// </summary>
    [AvaloniaFact]
    public void Parts_are_placed_wired_selected_moved_rotated_copied_deleted_undone_and_redone()
    {
        var (window, vm) = Open(example: false);
        var canvas = window.FindControl<SchematicCanvas>("CanvasControl")!;
        vm.NewSheet();
        vm.DropComponentAtCenter(StandardLibraryCatalog.FindById("std:resistor"));   // the card's Place button
        var r1 = Assert.Single(vm.CurrentSchematic.Components);
        // The search narrows the palette so that the LED card is built and can be found by its
        // DataContext.
        vm.ComponentPalette.SearchText = "LED (Red)";                              // a card dragged onto the canvas
        window.UpdateLayout();
        var card = window.GetVisualDescendants().OfType<Border>().First(b => b.DataContext is ComponentDefinition { Id: "std:led_red" });
        // The press lands 20 units inside the card. The move and the release happen 100 units
        // right of R1 in canvas coordinates, where D1 must land.
        window.MouseDown(card.TranslatePoint(new Point(20, 20), window)!.Value, MouseButton.Left, RawInputModifiers.None);
        window.MouseMove(OnWindow(window, canvas, r1.Position.X + 100, r1.Position.Y), RawInputModifiers.LeftMouseButton);
        window.MouseUp(OnWindow(window, canvas, r1.Position.X + 100, r1.Position.Y), MouseButton.Left, RawInputModifiers.None);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);   // ends the placement the press began
        var d1 = vm.CurrentSchematic.Components.Single(c => c.Id == "D1");
        Assert.Equal(r1.Position.X + 100, d1.Position.X);

        // Dragging from one pin to another draws a wire and makes the first net.
        Drag(window, canvas, Pin(r1, "2"), Pin(d1, "A"));
        var net = Assert.Single(vm.CurrentSchematic.Nets);
        Assert.Equal(net.Id, d1.Pins.Single(p => p.PinId == "A").ConnectedNetId);

        Drag(window, canvas, (r1.Position.X, r1.Position.Y + 3), (r1.Position.X, r1.Position.Y + 43));
        Assert.Same(r1, vm.SelectedComponent);
        Assert.Equal(d1.Position.Y + 40, r1.Position.Y);
        window.UpdateLayout();
        Assert.Contains(net.Name, Texts(window));                              // its pin row names the net
        window.KeyPress(Key.R, RawInputModifiers.None, PhysicalKey.R, "r");
        Assert.Equal(90, r1.Rotation);

        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        // Copy and paste give the copy the next free resistor id and select it, which the Delete
        // that follows then removes.
        Assert.Equal("R2", vm.SelectedComponent!.Id);
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.DoesNotContain(vm.CurrentSchematic.Components, c => c.Id == "R2");
        // D1 is selected before the undo, so the check below shows that the selection still points
        // at a part in the schematic afterwards.
        vm.SelectedComponent = vm.CurrentSchematic.Components.Single(c => c.Id == "D1");
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Contains(vm.CurrentSchematic.Components, c => c.Id == "R2");
        Assert.Contains(vm.SelectedComponent!, vm.CurrentSchematic.Components);   // the selection follows the undo
        var redo = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is CommandEntry { Title: "Redo" });
        redo.Command!.Execute(redo.CommandParameter);                            // the toolbar's Redo
        Assert.Equal(["R1", "D1"], vm.CurrentSchematic.Components.Select(c => c.Id));

        // R1 and D1 are fetched again after the undo and the redo, and the earlier references are
        // not reused.
        r1 = vm.CurrentSchematic.Components.Single(c => c.Id == "R1");
        d1 = vm.CurrentSchematic.Components.Single(c => c.Id == "D1");
        Drag(window, canvas, Pin(r1, "1"), Pin(d1, "K"));                          // a second net
        Drag(window, canvas, Pin(d1, "K"), Pin(r1, "2"));                          // a wire between the two joins them
        var joined = Assert.Single(vm.CurrentSchematic.Nets);
        // The merged net holds all four pins: R1's 1 and 2 and D1's A and K.
        Assert.Equal(4, joined.Nodes.Count);
        Assert.All(r1.Pins.Concat(d1.Pins), p => Assert.Equal(joined.Id, p.ConnectedNetId));
        window.Close();
    }

    /// <summary>
    /// Saving an unnamed sheet, opening another through the file overlay and the next window's
    /// start must all go to the same file.
    /// </summary>
    [AvaloniaFact]
    public void New_save_as_and_open_go_through_the_file_overlay_and_the_session_comes_back_at_the_next_start()
    {
        var (window, vm) = Open(example: false);
        vm.NewSheet();
        vm.DropComponentAtCenter(StandardLibraryCatalog.FindById("std:capacitor"));
        vm.SaveSchematic();                                      // an unnamed sheet asks for a name
        Assert.True(vm.FileDialog.IsOpen);
        Assert.Equal(FileDialogMode.Save, vm.FileDialog.Mode);
        vm.FileDialog.FileName = "bench";
        // Enter commits the overlay with the typed name, which goes into projects/ under the
        // working directory with the sheet extension added.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        string saved = Path.GetFullPath(Path.Combine("projects", "bench.eda.json"));
        Assert.True(File.Exists(saved));

        vm.OnOpenSheetRequested(Example);
        vm.OpenSheetDialog();                                    // opens on the sheet's own folder
        Assert.Contains(vm.FileDialog.DirectoryFiles, f => f.FileName == Path.GetFileName(Example));
        // The overlay switches to the saved file's folder, and the saved file is picked from the
        // listing.
        vm.FileDialog.SelectDirectoryCommand.Execute(Path.GetDirectoryName(saved));
        vm.FileDialog.SelectedFileItem = vm.FileDialog.DirectoryFiles.Single(f => f.FileName == "bench.eda.json");
        vm.FileDialog.CommitCommand.Execute(null);
        Assert.Equal("C1", Assert.Single(vm.CurrentSchematic.Components).Id);
        window.Close();

        // The second window opens without the example, so its sheet can only come from the saved
        // session.
        var (next, nextVm) = Open(example: false);
        Assert.Equal(saved, nextVm.CurrentFilePath);
        Assert.Equal("C1", Assert.Single(nextVm.CurrentSchematic.Components).Id);
        next.Close();
    }

    /// <summary>
    /// F6 solves one frame, and F5 toggles continuous running. While the circuit runs, the status
    /// texts fill in.
    /// </summary>
    [AvaloniaFact]
    public async Task Run_pause_and_step_from_the_keys_show_voltages_time_speed_and_ratings()
    {
        var (window, vm) = Open();

        window.KeyPress(Key.F6, RawInputModifiers.None, PhysicalKey.F6, null);
        // At 150 Ω the LED's anode settles near 2 V, within 0.1 V.
        Assert.Equal(2.0, vm.SimulationEngine.LastSolution!.NetVoltages["LED_A"], 0.1);

        window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Assert.True(vm.IsSimulating);
        await Until(() => vm.SimTimeText != "0 ms");
        Assert.Contains("× real time", vm.SpeedText);
        Assert.Equal("OK", vm.RatingStatusText);
        Assert.EndsWith("mW", vm.DissipationText);
        window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Assert.False(vm.IsSimulating);
        window.Close();
    }

    /// <summary>
    /// A sketch compiled and flashed from the editor must print to the serial monitor and answer
    /// text sent from it.
    /// </summary>
    [AvaloniaFact]
    public async Task A_sketch_flashed_from_the_code_editor_talks_through_the_serial_monitor()
    {
        var (window, vm) = Open(example: false);
        vm.NewSheet();
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("U1", "std:arduino_uno"), .. Net("GND", "U1.GND")] });
        // Only characters above 32 are echoed, so any line ending or space sent with the input
        // adds no lines of its own.
        vm.CodeEditor.SourceCode = """
            void setup() { Serial.begin(9600); Serial.println("ready"); }
            void loop() {
              if (Serial.available() > 0) { int c = Serial.read(); if (c > 32) { Serial.print("got "); Serial.write(c); Serial.println(); } }
            }
            """;

        await vm.CodeEditor.CompileAndFlashAsync();
        // Flashing must start the simulation. The compilation status is the failure message.
        Assert.True(vm.IsSimulating, vm.CodeEditor.CompilationStatus);
        await Until(() => vm.SerialMonitor.Entries.Any(e => e.Text == "ready"));
        vm.SerialMonitor.InputText = "x";
        vm.SerialMonitor.SendCommand.Execute(null);

        await Until(() => vm.SerialMonitor.Entries.Any(e => e.Text == "got x"));
        window.Close();
    }

    /// <summary>
    /// The logic analyzer must sample the running example's nets. The BOM and the log must pick up
    /// a part placed mid-run.
    /// </summary>
    [AvaloniaFact]
    public async Task Logic_analyzer_bom_and_logs_follow_the_running_circuit()
    {
        var (window, vm) = Open();
        vm.ToggleSimulation();

        await Until(() => vm.LogicAnalyzer.Analyzer.Samples.Count > 5);
        Assert.Equal(["VCC", "LED_A"], vm.LogicAnalyzer.Channels.Take(2).Select(c => c.Name));
        Assert.Equal(0b11, vm.LogicAnalyzer.Analyzer.Samples[^1].ChannelMask & 0b11);   // 5 V and 2 V read high

        vm.ToggleBomDrawer();
        Assert.Contains(vm.Bom.Items, i => i.ComponentIds.Contains("R1"));
        // A capacitor dropped while the circuit runs must appear as C1 in the open BOM and in the
        // log.
        vm.DropComponentAtCenter(StandardLibraryCatalog.FindById("std:capacitor"));
        Assert.Contains(vm.Bom.Items, i => i.ComponentIds.Contains("C1"));
        await Until(() => vm.LogTerminal.FilteredEntries.Any(e => e.Message == "Placed Ceramic Capacitor (C1)"));
        vm.ToggleSimulation();
        vm.OnOpenSheetRequested(Path.Combine(RepoRoot(), "examples", "voltage_divider.eda.json"));
        Assert.Empty(vm.LogicAnalyzer.Analyzer.Samples);                         // they go with the old sheet
        window.Close();
    }

    /// <summary>
    /// Without a network the chat still proposes a patch, and applying it adds one 4.7k resistor
    /// that can be undone.
    /// </summary>
    [AvaloniaFact]
    public async Task Chat_pane_answers_offline_and_its_patch_lands_in_the_circuit()
    {
        var (window, vm) = Open();
        int before = vm.CurrentSchematic.Components.Count;

        vm.Chat.InputText = "Add a 4.7k pull-up resistor";
        await vm.Chat.SendMessageCommand.ExecuteAsync(null);
        var reply = vm.Chat.Messages.Last();
        Assert.NotNull(reply.ProposedPatch);
        vm.Chat.ApplyPatchCommand.Execute(reply);

        Assert.Equal(before + 1, vm.CurrentSchematic.Components.Count);
        Assert.Contains(vm.CurrentSchematic.Components, c => c.Value == "4.7k");
        Assert.True(vm.CanUndo);
        window.Close();
    }

    /// <summary>
    /// The quick-action button's own prompt and the same request typed by hand must both end in a
    /// passed SPICE check.
    /// </summary>
    [AvaloniaFact]
    public async Task Verify_with_spice_from_the_quick_action_or_typed_reports_the_check()
    {
        var (window, vm) = Open();
        var quick = window.GetVisualDescendants().OfType<Button>().Single(b => "Verify with SPICE".Equals(b.Content));
        foreach (var prompt in new[] { (string)quick.CommandParameter!, "verify with SPICE" })
        {
            vm.Chat.InputText = prompt;
            await vm.Chat.SendMessageCommand.ExecuteAsync(null);
            Assert.Contains("Physics Verification Passed", vm.Chat.Messages.Last().Content);
        }
        window.Close();
    }

    /// <summary>
    /// The MCP server must answer over HTTP and over stdio, and tool calls on both must change the
    /// open circuit.
    /// </summary>
    [AvaloniaFact]
    public async Task Mcp_server_answers_over_http_and_stdio_and_its_tool_calls_change_the_open_circuit()
    {
        var (window, vm) = Open();
        // Port 0 makes the OS choose a free port, which is read back and handed to the server once
        // the listener closes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        vm.Settings.McpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        vm.Settings.ToggleMcpServerCommand.Execute(null);
        try
        {
            using var http = new HttpClient();
            async Task<string> Post(string json) => await (await http.PostAsync(vm.Settings.McpServer.ServerUrl,
                new StringContent(json, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();

            Assert.Contains("serverInfo", await Post("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}"""));
            Assert.Contains("place_component", await Post("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}"""));
            await Post(PlaceCall(3, "std:lorawan_rak3172"));
            var placed = vm.CurrentSchematic.Components.Single(c => c.DefinitionId == "std:lorawan_rak3172");
            // A part placed over MCP must keep the catalog's pin layout.
            Assert.Equal(StandardLibraryCatalog.FindById("std:lorawan_rak3172")!.Pins.Select(p => p.RelativePosition), placed.Pins.Select(p => p.RelativePosition));
            string badPatch = "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"apply_json_patch\",\"arguments\":" +
                "{\"operations\":[{\"op\":\"ADD_COMPONENT\",\"id\":\"X1\",\"definitionId\":\"std:nope\"}]}}}";
            Assert.Contains("\\u0022success\\u0022:false", await Post(badPatch));

            var output = new StringWriter();
            string framed = """{"jsonrpc":"2.0","id":4,"method":"tools/list","params":{"note":"µΩ"}}""";   // its length counts bytes
            // The stdio input mixes newline-delimited requests with one request framed by a
            // Content-Length header and a blank line.
            var input = new StringReader(string.Join("\n", """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
                """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""", $"Content-Length: {Encoding.UTF8.GetByteCount(framed)}", "", framed, PlaceCall(3, "std:capacitor")));
            await new BastionMcpStdioRunner(vm.Settings.McpServer, input, output).RunAsync();

            var replies = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // There are four requests, so four reply lines: initialize, two tools/list and the
            // place call.
            Assert.Equal(4, replies.Length);
            Assert.Contains("serverInfo", replies[0]);
            Assert.Contains("place_component", replies[1]);
            Assert.Contains("place_component", replies[2]);
            Assert.Contains(vm.CurrentSchematic.Components, c => c.DefinitionId == "std:capacitor");
        }
        finally
        {
            vm.Settings.McpServer.Stop();
            window.Close();
        }
    }

    /// <summary>
    /// A hex handed to the firmware writer must go into the Code tab as written. Flashing it must
    /// run on the uno.
    /// </summary>
    [AvaloniaFact]
    public async Task Mcp_firmware_writer_puts_an_intel_hex_in_the_code_tab_and_its_flash_runs_it_on_the_uno()
    {
        var (window, vm) = Open();
        // U9 is added to the schematic directly, not through a patch.
        Apply(vm.CurrentSchematic, [Part("U9", "std:arduino_uno")]);
        string hex = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Avr", "fw", "blink.hex"));

        // write_firmware_code names a language: the editor switches to it before it takes the code.
        vm.Settings.McpServer.FirmwareWriter!("U9", hex, "C (AVR / ARM)");
        await vm.CodeEditor.CompileAndFlashAsync();
        // One frame is stepped so the MCU's status reflects the image just flashed.
        vm.SimulationEngine.StepFrame();

        Assert.Equal(hex, vm.CodeEditor.SourceCode);
        Assert.Contains("Flashed U9", vm.CodeEditor.CompilationStatus);
        Assert.StartsWith("ATmega328P AVR", vm.SimulationEngine.Mcus.Single().Status);
        window.Close();
    }

    /// <summary>
    /// The placement is fixed at (600, 240) in canvas coordinates.
    /// </summary>
    private static string PlaceCall(int id, string definitionId) =>
        "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"place_component\"," +
        "\"arguments\":{\"definitionId\":\"" + definitionId + "\",\"x\":600,\"y\":240}}}";

    /// <summary>A main window as App opens it; with <paramref name="example"/> the LED example is open in it.</summary>
    private static (MainWindow, MainViewModel) Open(bool example = true)
    {
        // Every test starts from the same 1440×900 size. Show runs the window's setup, which
        // supplies the view model as DataContext.
        var window = new MainWindow { Width = 1440, Height = 900 };
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        if (example) vm.OnOpenSheetRequested(Example);
        return (window, vm);
    }

    /// <summary>
    /// Returns where the pin sits on the sheet once the part's position and rotation are applied.
    /// </summary>
    private static (double X, double Y) Pin(ComponentInstance part, string pinId)
    {
        var p = part.GetAbsolutePinPosition(part.Pins.Single(x => x.PinId == pinId));
        return (p.X, p.Y);
    }

    /// <summary>
    /// The schematic point goes to the canvas's screen space through its own view transform, then
    /// into window coordinates for the headless mouse.
    /// </summary>
    private static Point OnWindow(Window window, SchematicCanvas canvas, double x, double y)
        => canvas.TranslatePoint(canvas.CanvasToScreen(new Point(x, y)), window)!.Value;

    /// <summary>
    /// Press, a single move with the left button held, then release, all at schematic points mapped
    /// through OnWindow.
    /// </summary>
    private static void Drag(Window window, SchematicCanvas canvas, (double X, double Y) from, (double X, double Y) to)
    {
        window.MouseDown(OnWindow(window, canvas, from.X, from.Y), MouseButton.Left, RawInputModifiers.None);
        window.MouseMove(OnWindow(window, canvas, to.X, to.Y), RawInputModifiers.LeftMouseButton);
        window.MouseUp(OnWindow(window, canvas, to.X, to.Y), MouseButton.Left, RawInputModifiers.None);
    }

    /// <summary>
    /// Multi-line text blocks are split into lines, so a check can match one line exactly.
    /// </summary>
    private static List<string> Texts(Window window)
        => window.GetVisualDescendants().OfType<TextBlock>().SelectMany(t => (t.Text ?? "").Split('\n')).ToList();

    /// <summary>
    /// The condition is polled up to 400 times at 50 ms, about 20 s. It is checked once more so
    /// that a timeout fails the assertion.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// Walks up from the test binaries to the first folder holding Bastion.sln. If no folder up to
    /// the root has it, the method throws.
    /// </summary>
    private static string RepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Bastion.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("Bastion.sln");
    }
}
