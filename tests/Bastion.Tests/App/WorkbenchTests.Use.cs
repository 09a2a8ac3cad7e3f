using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Bastion.Core.Serialization;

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
}
