using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Bastion.Core.Library;
using Bastion.Core.Patch;
using Bastion.Core.Serialization;
using Bastion.App.Controls;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.App;

/// <summary>Jobs that went wrong when the workbench was first used: the code editor's keys, undo, the Logic tab and MCP.</summary>
public partial class WorkbenchTests
{
    [AvaloniaFact]
    public void Typing_rrr_and_delete_in_the_code_editor_changes_only_the_code()
    {
        var (window, vm) = Open();
        vm.SelectedComponent = vm.CurrentSchematic.Components[0];
        string circuit = SchematicSerializer.Serialize(vm.CurrentSchematic);
        vm.ToggleCodeEditor();
        window.UpdateLayout();
        var editor = window.GetVisualDescendants().OfType<TextEditor>().Single();
        vm.CodeEditor.SourceCode = "x;";
        editor.TextArea.Focus();

        foreach (char c in "rrr")
        {
            window.KeyPress(Key.R, RawInputModifiers.None, PhysicalKey.R, "r");
            window.KeyTextInput(c.ToString());
        }
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);

        Assert.Equal("rrr;", vm.CodeEditor.SourceCode);
        Assert.Equal(circuit, SchematicSerializer.Serialize(vm.CurrentSchematic));
        Assert.NotNull(vm.SelectedComponent);
        window.Close();
    }

    [AvaloniaFact]
    public void Undo_of_a_patch_keeps_a_part_moved_after_it()
    {
        var (window, vm) = Open(example: false);
        var canvas = window.FindControl<SchematicCanvas>("CanvasControl")!;
        vm.NewSheet();
        vm.DropComponentAtCenter(StandardLibraryCatalog.FindById("std:resistor"));
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("C9", "std:capacitor")] });
        var r1 = vm.CurrentSchematic.Components.Single(c => c.Id == "R1");
        var start = r1.Position;
        Drag(window, canvas, (start.X, start.Y + 3), (start.X, start.Y + 43));
        Assert.Equal(start.Y + 40, r1.Position.Y);

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");

        Assert.DoesNotContain(vm.CurrentSchematic.Components, c => c.Id == "C9");
        Assert.Equal(start.Y + 40, vm.CurrentSchematic.Components.Single(c => c.Id == "R1").Position.Y);
        window.Close();
    }
}
