/*
 * Hosts the main editor window. It wires the schematic canvas into the main view model, adds
 * plug-in panels and exporters to the UI, switches toolbar style classes by window width, and
 * routes window-wide keyboard and pointer input. Placing from the palette takes two steps: a left
 * press on a card puts the canvas into placement mode and stores the definition in _draggingDef.
 * Pointer moves across the window then draw a ghost, and the next release over the canvas drops
 * the part at a snapped position and clears the field. The view model's file dialog calls back
 * here to show the native open or save picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Bastion.App.Controls;
using Bastion.Core.Library;
using Bastion.Core.Models;

namespace Bastion.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the definition picked up from a palette card. It is set only by
    /// OnComponentCardPointerPressed and is cleared by the next release that
    /// OnWindowPointerReleased handles.
    /// </summary>
    private ComponentDefinition? _draggingDef;

    /// <summary>
    /// InitializeComponent must run first, because every FindControl lookup below searches the
    /// controls it loads; if "CanvasControl" is not found, none of the canvas wiring happens.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        WireTemplates();
        _vm = new ViewModels.MainViewModel();
        DataContext = _vm;

        _canvas = this.FindControl<SchematicCanvas>("CanvasControl");
        if (_canvas != null)
        {
            // The view model reaches the canvas through this delegate. Selection, cursor and
            // placement events on the canvas flow into view-model handlers, and a refresh request
            // from the view model repaints the canvas by invalidating it.
            _vm.CanvasProvider = () => _canvas;
            _canvas.ComponentSelected += _vm.OnComponentSelectedFromCanvas;
            _canvas.NetSelected += _vm.OnNetSelectedFromCanvas;
            _canvas.CursorPositionChanged += _vm.OnCursorCoordinatesUpdated;
            // Placements completed by the canvas itself pass their coordinates straight to
            // DropComponent, while the window-level release path snaps its own coordinates first.
            _canvas.ComponentPlaced += (def, x, y) => _vm.DropComponent(def, x, y);
            _vm.CanvasRefreshRequested += () => _canvas.InvalidateVisual();
        }

        // Plug-in panels are tabs of the bottom drawer after the built-in ones; plug-in exporters
        // follow the built-in exports in the File menu.
        foreach (var panel in _vm.PluginLoader.RegisteredPanels)
            this.FindControl<TabControl>("BottomTabs")?.Items.Add(new TabItem { Header = panel.Title, FontSize = 12, Content = panel.CreatePanelControl() });
        // This runs only when the OpenSCAD export item exists and sits directly in a parent
        // MenuItem. Each exporter is inserted right after that item, so walking them in reverse
        // keeps registration order. For exporters A then B, B goes in first (OpenSCAD, B), then A
        // (OpenSCAD, A, B).
        if (this.FindControl<MenuItem>("ExportOpenScadItem") is { Parent: MenuItem fileMenu } openScad)
            foreach (var exporter in _vm.PluginLoader.RegisteredExporters.Reverse())
                fileMenu.Items.Insert(fileMenu.Items.IndexOf(openScad) + 1,
                    new MenuItem { Header = "Export " + exporter.DisplayName, Command = _vm.ExportWithPluginCommand, CommandParameter = exporter });

        // Snap views to their current schematic position on startup now that geometry is laid out
        Opened += (_, __) =>
        {
            // Posting at Background priority lets pending higher-priority dispatcher work, such as
            // layout, run before EnsureDesignVisible reads view geometry.
            Avalonia.Threading.Dispatcher.UIThread.Post(_vm.EnsureDesignVisible,
                                       Avalonia.Threading.DispatcherPriority.Background);
        };

        // The toolbar mode is set once when the window opens and again on every client-size
        // change.
        Opened += (_, __) => UpdateToolbarMode(ClientSize.Width);
        PropertyChanged += (_, e) =>
        {
            if (e.Property == TopLevel.ClientSizeProperty)
                UpdateToolbarMode(ClientSize.Width);
        };

        // Global Pointer observers for click-and-release seamless placement
        AddHandler(PointerMovedEvent, OnWindowPointerMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // These handlers are registered on the window, so a press that starts on a palette card is
        // still followed while the pointer crosses other controls. The drag ends wherever the
        // button is released.
        AddHandler(PointerReleasedEvent, OnWindowPointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Capture keyboard events at window level
        AddHandler(KeyDownEvent, OnWindowKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Wire BastionFileDialog to trigger native OS browsers
        _vm.FileDialog.OnNativeBrowseRequested = async () =>
        {
            // This marshals to the UI thread and brings the window forward before showing a
            // picker. Save mode selects the save picker; any other mode selects the open picker.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                Activate();
                Focus();

                if (_vm.FileDialog.Mode == ViewModels.FileDialogMode.Save)
                {
                    await LaunchNativeSavePickerAsync();
                }
                else
                {
                    await LaunchNativeOpenPickerAsync();
                }
            });
        };
    }

    /// <summary>
    /// These are the two width thresholds. Below 1480 the toolbar is compact, and below 860 it is
    /// also narrow.
    /// </summary>
    private const double CompactToolbarWidth = 1480;
    private const double NarrowToolbarWidth = 860;

    /// <summary>
    /// Classes.Set adds or removes each style class according to its boolean. At width 1200,
    /// "compact" is on, "narrow" is off and OverflowEdit is hidden. At 700, both classes are on and
    /// OverflowEdit shows. A width of zero or less leaves everything unchanged.
    /// </summary>
    private void UpdateToolbarMode(double width)
    {
        var toolbarHost = this.FindControl<Border>("ToolbarHost");
        if (toolbarHost == null || width <= 0)
            return;

        toolbarHost.Classes.Set("compact", width < CompactToolbarWidth);
        toolbarHost.Classes.Set("narrow", width < NarrowToolbarWidth);

        var overflowEdit = this.FindControl<MenuItem>("OverflowEdit");
        if (overflowEdit != null)
            overflowEdit.IsVisible = width < NarrowToolbarWidth;
    }

    private readonly SchematicCanvas? _canvas;

    private readonly ViewModels.MainViewModel? _vm;

    /// <summary>
    /// Only a left press on a control whose DataContext is a ComponentDefinition starts a pick-up.
    /// Setting _draggingDef is what makes the window-level move and release handlers act.
    /// </summary>
    public void OnComponentCardPointerPressed(object sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsLeftButtonPressed)
        {
            if (sender is Control control && control.DataContext is ComponentDefinition def)
            {
                // Switch the palette preview to this component
                _vm?.ComponentPalette.SelectDefinition(def);

                // Enter picked-up (move-attached) placement mode on canvas
                _canvas?.EnterPlacementMode(def);
                _draggingDef = def;
            }
        }
    }

    /// <summary>
    /// The presses of a double tap have already entered placement mode through
    /// OnComponentCardPointerPressed, so that mode is cancelled once the part is added at the view
    /// centre.
    /// </summary>
    public void OnComponentCardDoubleTapped(object sender, TappedEventArgs e)
    {
        if (sender is Control control && control.DataContext is ComponentDefinition def)
        {
            // Quick-add component to center of current canvas view!
            _vm?.DropComponentAtCenter(def);
            _canvas?.CancelPlacementMode();
            e.Handled = true;
        }
    }

    /// <summary>
    /// This does the same as a double tap, triggered by a button whose DataContext is the card's
    /// definition.
    /// </summary>
    public void OnPlaceButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is ComponentDefinition def)
        {
            _vm?.DropComponentAtCenter(def);
            _canvas?.CancelPlacementMode();
            e.Handled = true;
        }
    }

    public void OnExplorerNodePointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is Control control &&
            control.DataContext is ViewModels.ExplorerNode node)
        {
            _vm?.SolutionExplorer.SelectNode(node);
        }
    }

    /// <summary>
    /// This selects the node just as a single press does, and also marks the tap handled so it does
    /// not route further.
    /// </summary>
    public void OnExplorerNodeDoubleTapped(object sender, TappedEventArgs e)
    {
        if (sender is Control control &&
            control.DataContext is ViewModels.ExplorerNode node)
        {
            _vm?.SolutionExplorer.SelectNode(node);
            e.Handled = true;
        }
    }

    // Window-level move observer: updates canvas ghost preview
    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        // The position is measured relative to the canvas, and the edges count as inside. On an
        // 800×600 canvas, a pointer at (-5, 100) clears the ghost, while (400, 300) is converted
        // to canvas coordinates and drawn there unsnapped.
        if (_draggingDef != null && _canvas != null)
        {
            var pos = e.GetPosition(_canvas);
            var bounds = _canvas.Bounds;
            if (pos.X >= 0 && pos.X <= bounds.Width && pos.Y >= 0 && pos.Y <= bounds.Height)
            {
                var cp = _canvas.ScreenToCanvas(pos);
                _canvas.SetGhostComponent(_draggingDef, cp);
            }
            else
            {
                _canvas.ClearGhostComponent();
            }
        }
    }

    /// <summary>
    /// A release inside the canvas drops the part after snapping X and Y separately. Either way,
    /// _draggingDef and the ghost are cleared, so a release outside the canvas simply abandons the
    /// pick-up.
    /// </summary>
    private void OnWindowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_draggingDef != null && _canvas != null && _vm != null)
        {
            var pos = e.GetPosition(_canvas);
            var bounds = _canvas.Bounds;
            if (pos.X >= 0 && pos.X <= bounds.Width && pos.Y >= 0 && pos.Y <= bounds.Height)
            {
                var cp = _canvas.ScreenToCanvas(pos);
                var snappedX = _canvas.Snap(cp.X);
                var snappedY = _canvas.Snap(cp.Y);
                _vm.DropComponent(_draggingDef, snappedX, snappedY);
            }

            _draggingDef = null;
            _canvas.ClearGhostComponent();
        }
    }

    /// <summary>
    /// Checks run in a fixed order. File dialog keys come first, whatever has focus. Escape cancels
    /// placement next, even from a text field. Then a focused editor keeps the key, and only after
    /// that are the shortcut tables consulted.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Dialog shortcuts first (Enter=Open/Save, Escape=Cancel)
        // These only fire when dialog is open and regardless of focus
        if (_vm?.FileDialog.IsOpen ?? false)
        {
            if (e.Key == Key.Escape)
            {
                _vm.FileDialog.Cancel();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
            {
                _vm.FileDialog.Commit();
                e.Handled = true;
                return;
            }
        }

        // Escape cancels picked-up component placement mode
        if (e.Key == Key.Escape)
        {
            if (_canvas?.ActivePlacementDefinition != null)
            {
                _canvas.CancelPlacementMode();
                e.Handled = true;
                return;
            }
        }

        // If a text field has focus, let it handle key presses
        var focused = FocusManager?.GetFocusedElement();
        // From here on, a focused TextBox or code editor (AvaloniaEdit focuses its TextArea) gets
        // every key unhandled, so typing R or Delete in a field never rotates or deletes canvas parts.
        if (focused is TextBox or AvaloniaEdit.Editing.TextArea)
            return;

        // isAnyMod counts only Ctrl, Shift and Alt, so a key pressed with any other modifier still
        // reaches the no-modifier table.
        var isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var isShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var isAnyMod = isCtrl || isShift || e.KeyModifiers.HasFlag(KeyModifiers.Alt);

        // Ctrl+Shift shortcuts
        if (isCtrl && isShift)
        {
            // Ctrl+Shift+Z redoes, matching Ctrl+Y. Keys not listed here stay unhandled, because
            // the Ctrl-only and no-modifier tables below both exclude Shift.
            switch (e.Key)
            {
                case Key.S:
                    _vm?.SaveAsSchematic();
                    e.Handled = true;
                    return;
                case Key.Z:
                    _vm?.Redo();
                    e.Handled = true;
                    return;
                case Key.L:
                    _vm?.OpenLessonsWindow();
                    e.Handled = true;
                    return;
                case Key.B:
                    _vm?.ToggleBomDrawer();
                    e.Handled = true;
                    return;
                case Key.P:
                    _vm?.OpenConsoleWindow();
                    e.Handled = true;
                    return;
            }
        }

        // Ctrl+Alt shortcuts
        if (isCtrl && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            // This table does not check Shift, so Ctrl+Shift+Alt+O also toggles the oscilloscope.
            switch (e.Key)
            {
                case Key.O:
                    _vm?.ToggleOscilloscope();
                    e.Handled = true;
                    return;
                case Key.T:
                    _vm?.TogglePhysicsTooltips();
                    e.Handled = true;
                    return;
            }
        }

        // Ctrl shortcuts
        if (isCtrl && !e.KeyModifiers.HasFlag(KeyModifiers.Shift) && !e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            // Ctrl+F5 steps the simulation, like plain F6. Main-row and keypad plus, minus and
            // zero keys are treated alike for zoom.
            switch (e.Key)
            {
                case Key.Z:
                    _vm?.Undo();
                    e.Handled = true;
                    return;
                case Key.Y:
                    _vm?.Redo();
                    e.Handled = true;
                    return;
                case Key.S:
                    _vm?.SaveSchematic();
                    e.Handled = true;
                    return;
                case Key.N:
                    _vm?.NewSheet();
                    e.Handled = true;
                    return;
                case Key.O:
                    _vm?.OpenSheetDialog();
                    e.Handled = true;
                    return;
                case Key.C:
                    _vm?.CopySelected();
                    e.Handled = true;
                    return;
                case Key.V:
                    _vm?.PasteComponent();
                    e.Handled = true;
                    return;
                case Key.X:
                    _vm?.CutSelected();
                    e.Handled = true;
                    return;
                case Key.D:
                    _vm?.DuplicateSelected();
                    e.Handled = true;
                    return;
                case Key.A:
                    _vm?.SelectAll();
                    e.Handled = true;
                    return;
                case Key.R:
                    _vm?.RotateSelected();
                    e.Handled = true;
                    return;
                case Key.B:
                    _vm?.ToggleBottomDrawer();
                    e.Handled = true;
                    return;
                case Key.I:
                case Key.J:
                    _vm?.ToggleAiChat();
                    e.Handled = true;
                    return;
                case Key.F5:
                    _vm?.StepSimulation();
                    e.Handled = true;
                    return;
                case Key.OemPlus:
                case Key.Add:
                    _vm?.ZoomIn();
                    e.Handled = true;
                    return;
                case Key.OemMinus:
                case Key.Subtract:
                    _vm?.ZoomOut();
                    e.Handled = true;
                    return;
                case Key.D0:
                case Key.NumPad0:
                    _vm?.ResetZoom();
                    e.Handled = true;
                    return;
            }
        }

        // F-key & single key shortcuts (no modifiers)
        if (!isAnyMod)
        {
            switch (e.Key)
            {
                case Key.Delete:
                case Key.Back:
                    // Delete and Backspace remove the selected component, or else the selected
                    // net. With nothing selected, the key is left unhandled.
                    if (_vm?.SelectedComponent != null) { _vm.DeleteSelected(); e.Handled = true; }
                    else if (_vm?.SelectedNet != null) { _vm.DeleteSelectedNet(); e.Handled = true; }
                    break;
                // Escape with placement active has already returned above, so this usually clears
                // the selection. Escape always ends here handled.
                case Key.Escape:
                    if (_canvas?.ActivePlacementDefinition != null) { _canvas.CancelPlacementMode(); }
                    else { _vm?.ClearSelection(); }
                    e.Handled = true;
                    break;
                case Key.F5:
                    _vm?.ToggleSimulation();
                    e.Handled = true;
                    break;
                case Key.F6:
                    _vm?.StepSimulation();
                    e.Handled = true;
                    break;
                case Key.F7:
                    _vm?.VerifyPhysicsAsync();
                    e.Handled = true;
                    break;
                case Key.F1:
                    _vm?.OpenDocumentation();
                    e.Handled = true;
                    break;
                case Key.F12:
                    _vm?.OpenConsoleWindow();
                    e.Handled = true;
                    break;
                case Key.R:
                    _vm?.RotateSelected();
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// This returns quietly when there is no view model or top level. Any exception from the picker
    /// or the save is shown in StatusMessage instead of leaving the dialog callback.
    /// </summary>
    private async Task LaunchNativeSavePickerAsync()
    {
        if (_vm == null) return;
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var suggestedName = Path.GetFileName(_vm.CurrentFilePath);
            // Path.GetFileName of a null path is null, so an unsaved sheet or a "sheet_" name
            // takes a name from the metadata instead. For example, "Power Supply" becomes
            // "power_supply.eda.json", and a null name becomes "schematic.eda.json".
            if (string.IsNullOrWhiteSpace(suggestedName) || suggestedName.StartsWith("sheet_"))
            {
                suggestedName = (_vm.CurrentSchematic.Metadata.Name ?? "schematic").Replace(" ", "_").ToLowerInvariant() + ".eda.json";
            }

            var options = new FilePickerSaveOptions
            {
                Title = "Save Bastion Schematic Sheet As",
                DefaultExtension = "eda.json",
                SuggestedFileName = suggestedName,
                FileTypeChoices = new List<FilePickerFileType>
                {
                    new("Bastion Schematic (*.eda.json)")
                    {
                        Patterns = new[] { "*.eda.json" }
                    },
                    new("JSON Netlist (*.json)")
                    {
                        Patterns = new[] { "*.json" }
                    }
                }
            };

            // A cancelled picker returns null, and nothing is saved.
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(options);
            if (file != null)
            {
                _vm.SaveToFileDirect(file.Path.LocalPath);
            }
        }
        catch (Exception ex)
        {
            _vm.StatusMessage = $"Native Save error: {ex.Message}";
        }
    }

    /// <summary>
    /// As with saving, failures end up in StatusMessage.
    /// </summary>
    private async Task LaunchNativeOpenPickerAsync()
    {
        if (_vm == null) return;
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var options = new FilePickerOpenOptions
            {
                Title = "Open Bastion Schematic Sheet",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new("Bastion Schematic (*.eda.json, *.json)")
                    {
                        Patterns = new[] { "*.eda.json", "*.json" }
                    },
                    new("All Files (*.*)")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            };

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);
            // Multiple selection is off, so only the first file is opened; a null or empty result
            // means the picker was cancelled.
            if (files != null && files.Count > 0)
            {
                _vm.OnOpenSheetRequested(files[0].Path.LocalPath);
            }
        }
        catch (Exception ex)
        {
            _vm.StatusMessage = $"Native Open error: {ex.Message}";
        }
    }

}
