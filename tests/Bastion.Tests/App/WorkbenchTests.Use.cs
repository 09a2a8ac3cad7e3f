/*
 * Drives the main window headlessly to check the code editor's keys, the Properties boxes,
 * wire-following moves, undo, the Logic tab and the MCP tools against the live simulation. Each
 * test gets a window from Open and feeds it keys, mouse events or JSON-RPC tool calls. Where the
 * simulation runs in the background, it polls with Until. It closes the window at the end. Call
 * and ToolResult wrap a tools/call request to the workbench's server and dig out the JSON that the
 * tool returns inside its reply's text. The other part of the class supplies the helpers Open,
 * Until, Pin, Drag, OnWindow and RepoRoot.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Core.Serialization;
using Bastion.App.Controls;
using Bastion.App.ViewModels;
using Bastion.App.ViewModels.Panels;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Mcu.RiscV;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.App;

/// <summary>Jobs that went wrong when the workbench was first used: the code editor's keys, undo, the Logic tab and MCP.</summary>
public partial class WorkbenchTests
{
    /// <summary>
    /// With a component selected and the editor focused, R and Delete must land in the editor's
    /// text and not act on the canvas. On the canvas they rotate and delete the selected part. The
    /// circuit is serialized before and after, so any edit to it fails the test.
    /// </summary>
    [AvaloniaFact]
    public void Typing_rrr_and_delete_in_the_code_editor_changes_only_the_code()
    {
        var (window, vm) = Open();
        vm.SelectedComponent = vm.CurrentSchematic.Components[0];
        string circuit = SchematicSerializer.Serialize(vm.CurrentSchematic);
        vm.ToggleCodeEditor();
        window.UpdateLayout();
        var editor = window.GetVisualDescendants().OfType<TextEditor>().Single();
        // The result asserted below implies the caret sits before the x. Typing rrr gives "rrrx;",
        // and Delete then removes the character after the caret, the x, leaving "rrr;".
        vm.CodeEditor.SourceCode = "x;";
        editor.TextArea.Focus();

        foreach (char c in "rrr")
        {
            // The key-down and the text input are separate events in Avalonia, and the editor
            // inserts characters from the text-input event, so both are raised for each letter.
            window.KeyPress(Key.R, RawInputModifiers.None, PhysicalKey.R, "r");
            window.KeyTextInput(c.ToString());
        }
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);

        Assert.Equal("rrr;", vm.CodeEditor.SourceCode);
        Assert.Equal(circuit, SchematicSerializer.Serialize(vm.CurrentSchematic));
        Assert.NotNull(vm.SelectedComponent);
        window.Close();
    }

    /// <summary>
    /// A value typed while the simulation runs must reach the solver. So must a value that F7
    /// writes back into R1, and the Properties box must then show that value. This holds both for
    /// F7's success and for its failure.
    /// </summary>
    [AvaloniaFact]
    public async Task A_value_typed_into_properties_while_running_reaches_the_simulation_and_so_does_one_spice_heals()
    {
        var (window, vm) = Open();
        vm.ToggleSimulation();
        vm.SelectedComponent = vm.CurrentSchematic.Components.Single(c => c.Id == "R1");
        window.UpdateLayout();
        // The example sheet gives R1 the value 150, so the only box showing "150" is R1's Value
        // box.
        var valueBox = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "150");
        // Setting Text on the box goes through its binding to the component's Value, the same path
        // as typing.
        valueBox.Text = "10";
        double? Led() => vm.SimulationEngine.LastSolution?.NetVoltages.GetValueOrDefault("LED_A");

        await Until(() => Led() > 2.1);   // 2.0 V at 150 Ω
        double at10 = Led()!.Value;
        // After F7 the wait needs two things: R1's value has moved away from "10", and the LED
        // node has dropped by more than 10 mV from its value at 10 Ω.
        window.KeyPress(Key.F7, RawInputModifiers.None, PhysicalKey.F7, null);
        await Until(() => vm.SelectedComponent.Value != "10" && Led() < at10 - 0.01);
        // The box must follow a value changed by the model, not only send typed values into it.
        Assert.Equal(vm.SelectedComponent.Value, valueBox.Text);

        // Two stacked 60 V sources put 120 V on a node that no patch lowers, so the loop ends in
        // failure after it has changed R1 again.
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("V8", "std:dc_voltage_source", "60V"), Part("V9", "std:dc_voltage_source", "60V"),
            Part("R9", "std:resistor", "1M"), .. Net("GND", "V8.-", "R9.2"), .. Net("MID", "V8.+", "V9.-"), .. Net("HV", "V9.+", "R9.1")] });
        // R1 is selected again and its box is found again by R1's current value, because F7 has
        // already changed that value away from "150".
        vm.SelectedComponent = vm.CurrentSchematic.Components.Single(c => c.Id == "R1");
        window.UpdateLayout();
        valueBox = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == vm.SelectedComponent.Value);
        valueBox.Text = "10";
        await Until(() => Led() > 2.1);
        window.KeyPress(Key.F7, RawInputModifiers.None, PhysicalKey.F7, null);
        // A status starting with ✗ marks the failed run, yet R1's value has still moved and the
        // LED voltage fallen, as the assertions below pin down.
        await Until(() => vm.StatusMessage.StartsWith("✗") && Led() < at10 - 0.01);
        Assert.NotEqual("10", vm.SelectedComponent.Value);
        Assert.Equal(vm.SelectedComponent.Value, valueBox.Text);
        vm.ToggleSimulation();
        window.Close();
    }

    /// <summary>
    /// In the voltage divider, VOUT is two thirds of V1 in every check below: 5 V gives 3.33, 9 V
    /// gives 6, 12 V gives 8 and 7 V gives 4.67. A typed voltage, an MCP patch and a palette
    /// source's voltage parameter must each reach the solver. F7 then brings a 150 V source down
    /// until HV is 12 V.
    /// </summary>
    [AvaloniaFact]
    public async Task A_sources_new_value_or_typed_voltage_reaches_the_simulation_and_f7_steps_a_150V_one_down()
    {
        // The LED example is skipped so that only the divider sheet is open.
        var (window, vm) = Open(example: false);
        vm.OnOpenSheetRequested(Path.Combine(RepoRoot(), "examples", "voltage_divider.eda.json"));
        vm.ToggleSimulation();
        vm.SelectedComponent = vm.CurrentSchematic.Components.Single(c => c.Id == "V1");
        window.UpdateLayout();
        var valueBox = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "12V");
        // NaN stands in while there is no solution or no such net, so every closeness check fails
        // until the solver reports the node.
        double Volts(string id) => vm.SimulationEngine.LastSolution?.NetVoltages.GetValueOrDefault(id) ?? double.NaN;
        valueBox.Text = "5V";
        await Until(() => Math.Abs(Volts("VOUT") - 10.0 / 3) < 0.01);
        valueBox.Text = "9V";
        await Until(() => Math.Abs(Volts("VOUT") - 6) < 0.01);
        valueBox.Text = "12V";
        await Until(() => Math.Abs(Volts("VOUT") - 8) < 0.01);
        // A patch over MCP on the selected part shows in its Value box at once.
        Call(vm, "apply_json_patch", new { operations = new[] { new { op = "UPDATE_COMPONENT", id = "V1", value = "7V" } } });
        // This is checked with no wait, so the box must update during the tool call itself.
        Assert.Equal("7V", valueBox.Text);
        await Until(() => Math.Abs(Volts("VOUT") - 14.0 / 3) < 0.01);

        // A source from the palette keeps the catalog's 5V as its Value, so its typed voltage counts.
        vm.ComponentPalette.PlaceSelected(StandardLibraryCatalog.FindById("std:dc_voltage_source"));
        // The patch wires V2, which is the id the palette source is expected to get next to the
        // sheet's V1. R3 loads it between N2 and GND.
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("R3", "std:resistor", "1k"), .. Net("N2", "V2.+", "R3.1"), .. Net("GND", "V2.-", "R3.2")] });
        vm.SelectedComponent = vm.CurrentSchematic.Components.Single(c => c.Id == "V2");
        window.UpdateLayout();
        // The box whose DataContext is the "voltage" parameter item is edited, not the Value box.
        // The source keeps the catalog's Value text, so the typed 9 alone must set N2.
        window.GetVisualDescendants().OfType<TextBox>().First(t => t.DataContext is ParameterEditorItem { Label: "voltage" }).Text = "9";
        await Until(() => Math.Abs(Volts("N2") - 9) < 0.01);

        // The source gets both a 150V Value and a numeric voltage parameter of 150. Before the F7
        // press that follows, the two agree.
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("V5", "std:dc_voltage_source", "150V", new() { ["voltage"] = 150.0 }),
            Part("R5", "std:resistor", "1M"), .. Net("HV", "V5.+", "R5.1"), .. Net("GND", "V5.-", "R5.2")] });
        window.KeyPress(Key.F7, RawInputModifiers.None, PhysicalKey.F7, null);
        // The ✓ status and HV at 12 V ±10 mV together show that F7 succeeded on this source.
        await Until(() => vm.StatusMessage.StartsWith("✓") && Math.Abs(Volts("HV") - 12) < 0.01);
        vm.ToggleSimulation();
        window.Close();
    }

    /// <summary>
    /// Rotating R1 with the R key and then moving and rotating it over MCP must drag the ends of
    /// its VCC and LED_A wires along to its new pin positions. Properties must show each new angle.
    /// </summary>
    [AvaloniaFact]
    public void Turning_or_moving_a_wired_part_keeps_its_wires_on_its_pins_and_properties_shows_its_angle()
    {
        var (window, vm) = Open();
        var r1 = vm.CurrentSchematic.Components.Single(c => c.Id == "R1");
        vm.SelectedComponent = r1;
        // The canvas takes focus so that the R key reaches its rotate shortcut and not another
        // control.
        window.FindControl<SchematicCanvas>("CanvasControl")!.Focus();
        window.UpdateLayout();
        void WiresEndOnPins()
        {
            // VCC must end on R1's pin 1 and LED_A on pin 2. No segment of either net may still
            // end at (280, 240) or (320, 240).
            foreach (var net in vm.CurrentSchematic.Nets.Where(n => n.Id is "VCC" or "LED_A"))
            {
                var pin = Pin(r1, net.Id == "VCC" ? "1" : "2");
                Assert.Contains(net.Segments, s => (s.X1, s.Y1) == pin || (s.X2, s.Y2) == pin);
                Assert.All(net.Segments, s => Assert.False((s.X1, s.Y1) is (280 or 320, 240) || (s.X2, s.Y2) is (280 or 320, 240)));
            }
        }

        window.KeyPress(Key.R, RawInputModifiers.None, PhysicalKey.R, "r");
        window.UpdateLayout();
        Assert.Equal(90, r1.Rotation);
        WiresEndOnPins();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Rotation 90°");

        // The move and the rotate are sent in one batch call. The rotate adds 90° to the earlier
        // 90°, which gives the 180° checked below.
        Call(vm, "batch_modify_components", new { actions = new object[] { new { componentId = "R1", action = "move", x = 300, y = 160 }, new { componentId = "R1", action = "rotate" } } });
        // The dispatcher's queued jobs are run, so that any work the tool call posted to the UI
        // thread is done before the layout pass and the checks.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        WiresEndOnPins();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Rotation 180°");
        window.Close();
    }

    /// <summary>
    /// A part with an empty parameter map must show the catalog's defaults in its boxes. A dev EUI
    /// typed as digits only must be stored as text and reach the device as the same hex.
    /// </summary>
    [AvaloniaFact]
    public void Parameter_boxes_show_the_catalog_values_a_part_lacks_and_a_digits_only_dev_eui_typed_stays_text()
    {
        var (window, vm) = Open(example: false);
        vm.NewSheet();
        vm.ApplyPatch(new SchematicPatchDocument
        {
            Operations = [Part("LW1", "std:lorawan_rak3172"), Part("V1", "std:dc_voltage_source", "3.3V"), .. Net("V33", "V1.+", "LW1.VCC"), .. Net("GND", "V1.-", "LW1.GND")],
        });
        var node = vm.CurrentSchematic.Components.Single(c => c.Id == "LW1");
        node.Parameters.Clear();   // as a sheet saved with "parameters": {} has it
        vm.SelectedComponent = node;
        window.UpdateLayout();
        TextBox Box(string key) => window.GetVisualDescendants().OfType<TextBox>().First(t => t.DataContext is ParameterEditorItem p && p.Label == key);
        // These are the catalog defaults, shown even though the part's parameter map is empty.
        Assert.Equal(["708DF09B58EA09A2", "EU868"], new[] { Box("devEui").Text, Box("region").Text });

        Box("devEui").Text = "0004030200010530";
        // One frame is stepped so the solver builds its devices from the parameters as they now
        // stand.
        vm.SimulationEngine.StepFrame();

        // Comparing against the string checks that the digits-only entry was not stored as a
        // number.
        Assert.Equal("0004030200010530", node.Parameters["devEui"]);
        // Converting the device's bytes back to hex must give the typed text unchanged, digit for
        // digit.
        Assert.Equal("0004030200010530", Convert.ToHexString(vm.SimulationEngine.Solver!.Devices.OfType<LoraWanNodeDevice>().Single().DevEui));
        window.Close();
    }

    /// <summary>
    /// After undoing and redoing patches, R1 is dragged each time. Every wire end of net N9 must
    /// still sit on one of its member pins, and R1 must remain the same object.
    /// </summary>
    [AvaloniaFact]
    public void Undo_and_redo_of_patches_keep_a_part_moved_after_them_with_its_wires_on_its_pins()
    {
        var (window, vm) = Open(example: false);
        var canvas = window.FindControl<SchematicCanvas>("CanvasControl")!;
        vm.NewSheet();
        // Dropping into the new empty sheet places R1, which the later patches refer to by that
        // id.
        vm.DropComponentAtCenter(StandardLibraryCatalog.FindById("std:resistor"));
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("C9", "std:capacitor"), .. Net("N9", "C9.1", "R1.1")] });
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [.. Net("N9", "R1.2")] });   // a pin put on a net that was there
        var r1 = vm.CurrentSchematic.Components.Single(c => c.Id == "R1");
        void DragR1Down()
        {
            // The press lands 3 units below the part's origin, so it hits the body and not a pin.
            // A release 43 below moves it 40, for example from Y 200 to 240.
            var start = r1.Position;
            Drag(window, canvas, (start.X, start.Y + 3), (start.X, start.Y + 43));
            Assert.Equal(start.Y + 40, r1.Position.Y);
        }
        void WiresEndOnPins()
        {
            var net = vm.CurrentSchematic.Nets.Single(n => n.Name == "N9");
            // The absolute positions of the pins that are connected to N9 are collected, and each
            // segment end must be one of them.
            var pins = net.Nodes.Select(n => vm.CurrentSchematic.Components.Single(c => c.Id == n.ComponentId))
                .SelectMany(c => c.Pins.Where(p => p.ConnectedNetId == net.Id).Select(p => c.GetAbsolutePinPosition(p))).ToList();
            Assert.All(net.Segments.SelectMany(s => new[] { new Point2D(s.X1, s.Y1), new Point2D(s.X2, s.Y2) }), end => Assert.Contains(end, pins));
        }

        DragR1Down();
        // Right after a drag, Ctrl+Z takes back the second patch, leaving R1's pin 2 off the net.
        // So the drag is not the step that the undo removes.
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Null(r1.Pins.Single(p => p.PinId == "2").ConnectedNetId);
        WiresEndOnPins();
        DragR1Down();
        window.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        Assert.NotNull(r1.Pins.Single(p => p.PinId == "2").ConnectedNetId);
        WiresEndOnPins();

        // The first undo takes back the redone second patch again, and the second undo takes back
        // the first patch, which removes C9 and N9's link to R1's pin 1.
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.DoesNotContain(vm.CurrentSchematic.Components, c => c.Id == "C9");
        Assert.Same(r1, vm.CurrentSchematic.Components.Single(c => c.Id == "R1"));   // moved, not put back
        Assert.Null(r1.Pins.Single(p => p.PinId == "1").ConnectedNetId);
        window.Close();
    }

    /// <summary>
    /// A sketch that toggles pin 13 every 100 ms must show both levels in the Logic tab's visible
    /// window. The MCP tool read_virtual_instrument must then return those samples as 0/1 for
    /// channel 0.
    /// </summary>
    [AvaloniaFact]
    public async Task A_blinking_sketch_shows_its_pin_toggling_in_the_logic_tab_and_read_virtual_instrument_returns_the_same_samples()
    {
        var (window, vm) = Open();
        Assert.Equal(["VCC", "LED_A"], vm.LogicAnalyzer.Channels.Take(2).Select(c => c.Name));   // the open sheet's nets
        vm.NewSheet();
        // An empty sheet has no nets, so every channel shows the dash.
        Assert.All(vm.LogicAnalyzer.Channels, c => Assert.Equal("—", c.Name));
        vm.ApplyPatch(new SchematicPatchDocument
        {
            Operations = [Part("U1", "std:arduino_uno"), Part("R1", "std:resistor", "220"), Part("D1", "std:led_red"),
                .. Net("PIN", "U1.D13_SCK", "R1.1"), .. Net("A", "R1.2", "D1.A"), .. Net("GND", "D1.K", "U1.GND")],
        });
        vm.ToggleLogicAnalyzer();
        vm.CodeEditor.SourceCode = """
            void setup() { pinMode(13, OUTPUT); }
            void loop() { digitalWrite(13, HIGH); delay(100); digitalWrite(13, LOW); delay(100); }
            """;
        await vm.CodeEditor.CompileAndFlashAsync();
        window.UpdateLayout();
        var canvas = window.GetVisualDescendants().OfType<LogicAnalyzerCanvas>().Single();
        List<int> Shown()
        {
            // The visible window's start time comes from the analyzer's View at the canvas width
            // minus 110. Shown lists channel 0 of every sample from that start on, as 1 or 0.
            double start = vm.LogicAnalyzer.View(canvas.Bounds.Width - 110).StartUs;
            return vm.LogicAnalyzer.Analyzer.Samples.Where(s => s.TimeUs >= start).Select(s => s.GetChannel(0) ? 1 : 0).ToList();
        }

        // Both levels must be on screen, and more than 300 ms (300e3 µs) must have run, which is
        // three half-periods of the sketch.
        await Until(() => Shown().Distinct().Count() == 2 && vm.LogicAnalyzer.Analyzer.Samples[^1].TimeUs > 300e3);
        // Flashing started the simulation, and toggling it now stops the sampling, so that the
        // shown list and the tool's answer are taken from the same samples.
        vm.ToggleSimulation();
        var shown = Shown();

        Assert.Equal("PIN", vm.LogicAnalyzer.Channels[0].Name);
        // The sample count asked for is the shown count, so the two sequences can be compared
        // element by element.
        string reply = vm.Settings.McpServer.ProcessJsonRpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"read_virtual_instrument\"," +
            "\"arguments\":{\"instrument\":\"logic_analyzer\",\"channelIndex\":0,\"sampleCount\":" + shown.Count + "}}}");
        Assert.Equal(shown, ToolResult(reply).GetProperty("samples").EnumerateArray().Select(e => e.GetInt32()));
        window.Close();
    }

    /// <summary>
    /// Each MCP read that a worker thread handles must fetch the circuit through DocumentProvider
    /// on the UI thread.
    /// </summary>
    [AvaloniaFact]
    public async Task Mcp_read_tools_and_resources_read_the_circuit_on_the_ui_thread_where_edits_change_it()
    {
        var (window, vm) = Open();
        var server = vm.Settings.McpServer;
        var provider = server.DocumentProvider!;
        var onUiThread = new List<bool>();
        // The wrapper records whether each call came in on the UI thread and then defers to the
        // original provider.
        server.DocumentProvider = () => { onUiThread.Add(Dispatcher.UIThread.CheckAccess()); return provider(); };
        // Task.Run sends the requests from a thread-pool thread, as a network server would.
        await Task.Run(() =>
        {
            foreach (string tool in new[] { "get_canvas_state", "get_bom" })
                server.ProcessJsonRpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":{}}}");
            server.ProcessJsonRpc("""{"jsonrpc":"2.0","id":2,"method":"resources/read","params":{"uri":"bastion://schematic/current"}}""");
        });
        // Three entries mean the provider ran once for each of the two tools and once for the
        // resource read, and every time on the UI thread.
        Assert.Equal([true, true, true], onUiThread);
        window.Close();
    }

    /// <summary>
    /// Double-clicking the switch on the canvas closes it. A later set_interactive_stimulus of Open
    /// must then win over that click.
    /// </summary>
    [AvaloniaFact]
    public void A_switch_double_clicked_on_the_canvas_then_set_over_mcp_follows_the_mcp_value()
    {
        var (window, vm) = Open(example: false);
        var canvas = window.FindControl<SchematicCanvas>("CanvasControl")!;
        vm.NewSheet();
        vm.ApplyPatch(new SchematicPatchDocument
        {
            Operations = [Part("V1", "std:dc_voltage_source", "5V", new() { ["voltage"] = 5.0 }), Part("SW1", "std:spst_switch"), Part("R1", "std:resistor", "1k"),
                .. Net("GND", "V1.-", "R1.2"), .. Net("VCC", "V1.+", "SW1.1"), .. Net("LOAD", "SW1.2", "R1.1")],
        });
        var sw = vm.CurrentSchematic.Components.Single(c => c.Id == "SW1");
        // F6 steps one frame, and the LOAD net's voltage is read from the fresh solution.
        double Frame()
        {
            window.KeyPress(Key.F6, RawInputModifiers.None, PhysicalKey.F6, null);
            return vm.SimulationEngine.LastSolution!.NetVoltages["LOAD"];
        }
        vm.FitToView();   // the view an earlier test left may not show it
        var at = OnWindow(window, canvas, sw.Position.X, sw.Position.Y);
        // Two press-and-release pairs at the switch's origin make the double click.
        for (int i = 0; i < 2; i++)
        {
            window.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
            window.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
        }
        // Closed, the switch ties LOAD to the 5 V source, so R1 carries the full 5 V.
        Assert.Equal(5.0, Frame(), 0.01);
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "Closed");   // the Properties row

        Call(vm, "set_interactive_stimulus", new { target = "SW1", parameters = new { state = "Open" } });

        // Opened over MCP, the switch leaves LOAD connected to GND only through R1, so LOAD reads
        // 0 V.
        Assert.Equal(0.0, Frame(), 0.01);
        window.Close();
    }

    /// <summary>
    /// write_firmware_code must switch the editor's language before taking the code. A call with no
    /// language falls back to the C++ entry checked below.
    /// </summary>
    [AvaloniaFact]
    public void Write_firmware_code_sets_the_editor_language_and_keeps_the_code()
    {
        var (window, vm) = Open();
        string Write(string args) => vm.Settings.McpServer.ProcessJsonRpc(
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"write_firmware_code\",\"arguments\":{" + args + "}}}");

        Write("\"code\":\"print(1)\",\"language\":\"micropython\"");
        // The lower-case "micropython" in the call maps to the editor's display name.
        Assert.Equal(("MicroPython", "print(1)"), (vm.CodeEditor.SelectedLanguage, vm.CodeEditor.SourceCode));
        Write("\"code\":\"void setup() {}\"");
        Assert.Equal(("C++ (Arduino)", "void setup() {}"), (vm.CodeEditor.SelectedLanguage, vm.CodeEditor.SourceCode));
        window.Close();
    }

    /// <summary>
    /// At 1600×1000, clicking Compile &amp; Flash with an Intel hex in the editor must flash the
    /// std:pico part U1. The same hex sent over MCP to the std:pico2 part U2 must report failure
    /// and mark the editor as failed.
    /// </summary>
    [AvaloniaFact]
    public void At_1600x1000_compile_and_flash_is_clicked_on_a_pico_hex_and_the_same_hex_on_a_pico_2_is_a_failure()
    {
        var (window, vm) = Open(example: false);
        (window.Width, window.Height) = (1600, 1000);
        vm.NewSheet();
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("U1", "std:pico"), Part("U2", "std:pico2")] });
        string hex = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Mcu", "Rp2040", "blink.hex"));
        vm.CodeEditor.SourceCode = hex;
        vm.ToggleCodeEditor();
        window.UpdateLayout();
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Compile & Flash");
        // The button's centre is translated into window coordinates so that the headless mouse
        // press hits it through normal hit testing.
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(centre, MouseButton.Left, RawInputModifiers.None);
        Assert.Equal("✔ Flashed U1 and restarted the simulation.", vm.CodeEditor.CompilationStatus);

        Assert.False(Call(vm, "compile_and_upload", new { targetMcu = "U2", code = hex }).GetProperty("success").GetBoolean());
        Assert.True(vm.CodeEditor.CompilationFailed);
        window.Close();
    }

    /// <summary>
    /// A base64 image sent to compile_and_upload lands in the firmware parameter of the uno named
    /// by targetMcu. The other uno keeps its sketch.
    /// </summary>
    [AvaloniaFact]
    public async Task Compile_and_upload_flashes_its_base64_code_to_the_uno_named_by_target_mcu_only()
    {
        var (window, vm) = Open(example: false);
        vm.NewSheet();
        string sketch = "void setup() {}\nvoid loop() {}";
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("U1", "std:arduino_uno", parameters: new() { ["firmware"] = sketch }),
            Part("U2", "std:arduino_uno", parameters: new() { ["firmware"] = sketch })] });
        // The hex is parsed into an image with a single segment, and that segment's raw bytes
        // become the base64 payload after the "base64:" prefix.
        var image = RvImage.FromIntelHex(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Avr", "fw", "blink.hex")));
        string code = "base64:" + Convert.ToBase64String(image.Segments.Single().Data);

        // Off the UI thread, as the HTTP server calls it: a sketch's compile awaits the UI thread.
        var reply = await Task.Run(() => Call(vm, "compile_and_upload", new { targetMcu = "U2", code }));

        // The editor's status is passed as the failure message, so a failed flash shows why.
        Assert.True(reply.GetProperty("success").GetBoolean(), vm.CodeEditor.CompilationStatus);
        Assert.Equal(code, vm.CurrentSchematic.Components.Single(c => c.Id == "U2").Parameters["firmware"]);
        Assert.Equal(sketch, vm.CurrentSchematic.Components.Single(c => c.Id == "U1").Parameters["firmware"]);
        window.Close();
    }

    /// <summary>
    /// A plain Fact is used because the test runs the app as a separate process with --mcp-stdio
    /// and talks to it over redirected stdin and stdout.
    /// </summary>
    [Fact]
    public void Over_stdio_the_program_opens_a_sheet_and_start_runs_its_simulation_until_pause()
    {
        using var app = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Bastion.App.dll"), "--mcp-stdio"])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = TestWorkspace.Work,
        })!;
        try
        {
            // Each request is written as one line, and exactly one line is read back as its reply.
            JsonElement Call(string tool, string args)
            {
                app.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}}");
                return ToolResult(app.StandardOutput.ReadLine()!);
            }
            double Vc() => Call("get_simulation_telemetry", "{}").GetProperty("nodeVoltages").GetProperty("VC").GetDouble();
            // Backslashes become slashes, so the path can be put into the JSON string without
            // escaping.
            string sheet = Path.Combine(RepoRoot(), "examples", "rc_transient_step.eda.json").Replace("\\", "/");

            Assert.True(Call("file_operation", "{\"operation\":\"open_sheet\",\"filePath\":\"" + sheet + "\"}").GetProperty("success").GetBoolean());
            Assert.True(Call("control_simulation", "{\"action\":\"start\"}").GetProperty("isSimulating").GetBoolean());
            // The test waits up to 200 × 50 ms, about 10 s, for the first solution to report VC.
            for (int i = 0; i < 200 && !Call("get_simulation_telemetry", "{}").GetProperty("nodeVoltages").TryGetProperty("VC", out _); i++) Thread.Sleep(50);
            double first = Vc();
            Thread.Sleep(500);
            Assert.True(Vc() > first, "the capacitor charges as time runs");   // τ = 1 s
            // The pause reply must already report that the simulation is not running.
            Assert.False(Call("control_simulation", "{\"action\":\"pause\"}").GetProperty("isSimulating").GetBoolean());
            double paused = Vc();
            Thread.Sleep(300);
            // Exact equality holds only if no simulation time passes while the simulation is
            // paused.
            Assert.Equal(paused, Vc());
        }
        finally
        {
            // The child is killed in finally, so a failed assertion does not leave it running.
            app.Kill();
        }
    }

    /// <summary>
    /// Switching the Run button to Pause must not push any toolbar control onto a second row.
    /// </summary>
    [AvaloniaFact]
    public void The_toolbar_stays_one_row_when_run_becomes_pause()
    {
        var (window, vm) = Open();
        var row = ((Panel)window.FindControl<Border>("ToolbarHost")!.Child!).Children;
        foreach (bool running in new[] { false, true })
        {
            vm.IsSimulating = running;
            window.UpdateLayout();
            // Every child must start above the first child's bottom edge. A child whose top is at
            // or below that edge has wrapped.
            Assert.All(row, c => Assert.True(c.Bounds.Top < row[0].Bounds.Bottom, $"{c} wraps while running: {running}"));
        }
        window.Close();
    }

    /// <summary>The JSON an MCP tool call through the workbench's server answers.</summary>
    private static JsonElement Call(MainViewModel vm, string tool, object args) => ToolResult(vm.Settings.McpServer.ProcessJsonRpc(
        "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + JsonSerializer.Serialize(args) + "}}"));

    /// <summary>The JSON a tool call's reply carries as its text.</summary>
    private static JsonElement ToolResult(string reply)
        => JsonDocument.Parse(JsonDocument.Parse(reply).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
}
