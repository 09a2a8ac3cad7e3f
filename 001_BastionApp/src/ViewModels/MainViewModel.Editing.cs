/*
 * Loads, opens, edits and saves the schematic shown in the main workspace. Most edits are built as
 * SchematicPatchDocument objects and passed through ApplyPatch, which applies them with
 * PatchApplier, pushes the inverse patch onto _undoStack, records a version snapshot and reloads
 * simulation and BOM. Undo and Redo pop a patch from one stack, apply it, and push its inverse
 * onto the other stack. The view state is shared as Scale, OffsetX and OffsetY: a canvas point
 * appears on screen at point × Scale + Offset, and fitting, centring and zooming all rely on that
 * mapping. After a change the code raises CanvasRefreshRequested so the canvas redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Bastion.Core.Models;
using Bastion.Core.Library;
using Bastion.Core.Patch;
using Bastion.Core.Serialization;
using Bastion.Core.Storage;
using Bastion.App.Controls;
using Bastion.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels;

/// <summary>
/// Root ViewModel of the Bastion desktop workspace.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Picks the startup document from the first source that exists: a command-line file, the
    /// session's last file, the autosave file, the current CurrentFilePath, and finally a new empty
    /// sheet.
    /// </summary>
    private void LoadInitialSchematic()
    {
        try
        {
            // 1. Command-line argument: opening a design from the command line
            //    takes priority over the workspace session. The first argument
            //    that is an existing .json file wins.
            string? passedFile = Environment.GetCommandLineArgs()
                .Skip(1)
                .Select(arg => arg.Trim('"'))
                .FirstOrDefault(arg => arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(arg));
            if (passedFile is not null)
            {
                CurrentFilePath = Path.GetFullPath(passedFile);
                // The path is made absolute before loading, so CurrentFilePath stays valid if the
                // working directory changes later.
                CurrentSchematic = SchematicSerializer.LoadFromFile(CurrentFilePath);
                StatusMessage = $"Opened {Path.GetFileName(CurrentFilePath)} from the command line";
                UpdateCounts();
                // Returning here means a file opened from the command line keeps the default Scale
                // and offsets rather than the saved session view.
                return;
            }

            // 2. Restore the workspace session (the design the user last had open,
            //    with its canvas position/zoom), then a plain autosave.
            var session = Services.WorkspaceSessionService.Instance.Session;
            string lastPath = session.LastOpenedFilePath;
            if (!string.IsNullOrEmpty(lastPath) && File.Exists(lastPath))
            {
                CurrentFilePath = lastPath;
                CurrentSchematic = SchematicSerializer.LoadFromFile(lastPath);
                // A saved scale of 0.1 or below, including 0 from a session that never stored one,
                // becomes 1.0. For example, 0.05 gives 1.0 and 0.5 is kept.
                Scale = session.CanvasScale > 0.1 ? session.CanvasScale : 1.0;
                OffsetX = session.CanvasOffsetX;
                OffsetY = session.CanvasOffsetY;
                StatusMessage = $"✓ Restored previous design: {Path.GetFileName(lastPath)}";
            }
            else if (File.Exists(Services.WorkspaceSessionService.GetAutosaveFilePath()))
            {
                // Reached only when there is no usable last path. CurrentFilePath points at the
                // autosave file, so a later plain save writes back to it.
                string autosavePath = Services.WorkspaceSessionService.GetAutosaveFilePath();
                CurrentFilePath = autosavePath;
                CurrentSchematic = SchematicSerializer.LoadFromFile(autosavePath);
                Scale = session.CanvasScale > 0.1 ? session.CanvasScale : 1.0;
                OffsetX = session.CanvasOffsetX;
                OffsetY = session.CanvasOffsetY;
                StatusMessage = "✓ Restored autosaved workspace session.";
            }
            else if (File.Exists(CurrentFilePath))
            {
                // Uses whatever CurrentFilePath already holds when no session or autosave file is
                // found.
                CurrentSchematic = SchematicSerializer.LoadFromFile(CurrentFilePath);
                StatusMessage = $"Loaded sheet: {CurrentSchematic.Metadata.Name}";
            }
            else
            {
                CreateDefaultSchematic();
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading a file ends here. The error text stays in the status bar
            // and an empty sheet replaces whatever was partly loaded.
            StatusMessage = $"Error loading schematic: {ex.Message}";
            CreateDefaultSchematic();
        }
        // Also runs after the catch, so the counts always match the document left in place.
        UpdateCounts();
    }

    /// <summary>
    /// Builds the blank sheet used as a fallback, with a 20-unit grid and snapping on.
    /// </summary>
    private void CreateDefaultSchematic()
    {
        CurrentSchematic = new SchematicDocument
        {
            Metadata = new SchematicMetadata
            {
                Name = "New Circuit Sheet",
                Description = "Empty schematic canvas."
            },
            Settings = new SchematicSettings
            {
                GridSize = 20.0,
                SnapToGrid = true
            }
        };
    }

    public void OnOpenSheetRequested(string filePath)
    {
        // Returns a full path or null, trying the path as given and then the search locations in
        // ResolveFilePath.
        string? resolvedPath = ResolveFilePath(filePath);
        if (resolvedPath is not null && File.Exists(resolvedPath))
        {
            try
            {
                // The path is assigned before loading, so if LoadFromFile throws, the catch below
                // reports the error without restoring the earlier path.
                CurrentFilePath = resolvedPath;
                CurrentSchematic = SchematicSerializer.LoadFromFile(resolvedPath);
                SelectedComponent = null;
                // Both stacks are cleared because their inverse patches refer to the components of
                // the sheet that was just replaced.
                _undoStack.Clear();
                _redoStack.Clear();
                StatusMessage = $"Opened sheet: {CurrentSchematic.Metadata.Name}";
                ShowToast($"✓ Opened {Path.GetFileName(resolvedPath)}", 3500);
                UpdateCounts();

                // Load simulation/BOM, save session, and fit to view
                SimulationEngine.LoadSchematic(CurrentSchematic);
                // Simulation and BOM are reloaded from the new document; ApplyPatch is not
                // involved here, so it would not do this.
                Bom.LoadFromSchematic(CurrentSchematic);

                // Save version history
                VersionHistoryManager.CreateSnapshot(CurrentSchematic, "Switched Sheet", resolvedPath);
                VersionHistory.RefreshSnapshots();

                // Fit to view
                FitToView();
                // FitToView runs first, so the session stores the fitted Scale and offsets rather
                // than the previous sheet's view.
                Services.WorkspaceSessionService.Instance.SaveSession(
                    resolvedPath, Scale, OffsetX, OffsetY, CurrentSchematic);
                CanvasRefreshRequested?.Invoke();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to open sheet: {ex.Message}";
            }
        }
        else
        {
            StatusMessage = $"Sheet file does not exist: {filePath}";
        }
    }

    /// <summary>
    /// Returns the first existing match as an absolute path, or null. The order is the path itself,
    /// the working directory, the app base directory, four levels above it, two levels above it,
    /// then an examples folder found by walking up from the working directory.
    /// </summary>
    private static string? ResolveFilePath(string filePath)
    {
        if (File.Exists(filePath))
            return Path.GetFullPath(filePath);

        string[] candidates = new[]
        {
            Path.Combine(Directory.GetCurrentDirectory(), filePath),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", filePath),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", filePath)
        };

        // The first candidate that exists wins, so a file in the working directory takes
        // precedence over one with the same name near the executable.
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }

        // Fallback: Walk up the directory hierarchy up to 5 levels to find the examples folder
        string fileName = Path.GetFileName(filePath);
        // Only the file name is kept for this search. For example, "sub/led.json" is looked for as
        // examples/led.json.
        DirectoryInfo? dir = new DirectoryInfo(Directory.GetCurrentDirectory());
        // Checks five directories at most: the working directory and up to four of its parents.
        // The loop stops early at the filesystem root, where Parent is null.
        for (int i = 0; i < 5 && dir != null; i++, dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "examples", fileName);
            if (File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }

        // Null tells the callers that nothing was found; they report the error themselves.
        return null;
    }

    /// <summary>
    /// Adds one part of the given definition at a canvas point, using the next free designator and
    /// the definition's default value.
    /// </summary>
    public void DropComponent(ComponentDefinition def, double canvasX, double canvasY)
    {
        // 1. Generate incremental unique reference designator (R1, C2, Q3, etc.)
        string id = ReferenceDesignatorService.GenerateNextDesignator(CurrentSchematic!, def);

        // 2. Snap coordinates to the schematic grid (20px)
        double gridSize = 20.0;
        // Snaps to the nearest multiple of 20 with .NET's default to-even rounding. For example,
        // 137 gives 6.85, which rounds to 7 and becomes 140; 50 gives 2.5, which rounds to 2 and
        // becomes 40. The fixed 20 does not read the sheet's GridSize setting.
        double snappedX = Math.Round(canvasX / gridSize) * gridSize;
        double snappedY = Math.Round(canvasY / gridSize) * gridSize;

        // 3. Create standard ADD_COMPONENT patch
        var patch = new SchematicPatchDocument
        {
            Description = $"Placed {def.Name} ({id})",
            Operations = new System.Collections.Generic.List<PatchOperation>
            {
                new PatchOperation
                {
                    // The operation name is a string that PatchApplier matches.
                    Op = "ADD_COMPONENT",
                    Id = id,
                    DefinitionId = def.Id,
                    Value = def.DefaultValue,
                    Position = new Point2D(snappedX, snappedY)
                }
            }
        };

        // 4. Apply patch (records undo action, refreshes simulation/BOM, and emits CanvasRefreshRequested)
        ApplyPatch(patch);
    }

    /// <summary>
    /// Places the selected library part (or <paramref name="def"/>) at the
    /// center of the visible viewport. Falls back to an approximate center
    /// derived from the current pan/zoom when the canvas has not been laid
    /// out yet.
    /// </summary>
    [RelayCommand]
    public void DropComponentAtCenter(ComponentDefinition? def = null)
    {
        // An explicit argument takes precedence over the palette selection. With neither, the
        // command does nothing and shows no message.
        var target = def ?? ComponentPalette.SelectedDefinition;
        if (target is null)
        {
            return;
        }

        var canvasControl = CanvasProvider?.Invoke();
        double canvasX;
        double canvasY;
        // The pattern matches only when the canvas exists and has a positive width and height,
        // that is, once it has been laid out.
        if (canvasControl is { Bounds: { Width: > 0, Height: > 0 } bounds })
        {
            // The screen centre of the control is converted to canvas coordinates through the
            // canvas's own ScreenToCanvas mapping.
            var centerScreen = new Point(bounds.Width / 2.0, bounds.Height / 2.0);
            var centerCanvas = canvasControl.ScreenToCanvas(centerScreen);
            canvasX = centerCanvas.X;
            canvasY = centerCanvas.Y;
        }
        else
        {
            // Approximate viewport center through the current pan/zoom.
            canvasX = (-OffsetX + 400) / Scale;
            // Inverts screen = canvas × Scale + Offset for an assumed 800 × 600 view centre (400,
            // 300). For example, OffsetX 200 and Scale 2 give (−200 + 400) / 2 = 100.
            canvasY = (-OffsetY + 300) / Scale;
        }

        DropComponent(target, canvasX, canvasY);
        ShowToast($"✓ Placed {target.Name} ({target.DefaultValue})", 3500);
    }

    private void OnPlaceComponentRequested(ComponentDefinition def)
    {
        DropComponentAtCenter(def);
    }

    private void OnApplyPatchRequested(SchematicPatchDocument patch)
    {
        ApplyPatch(patch);
    }

    /// <summary>
    /// Central path for patch-based edits. On success it updates undo, selection, counts,
    /// simulation, BOM and the canvas; on failure it only reports and re-resolves the selection.
    /// The result is returned so callers can inspect it.
    /// </summary>
    public PatchResult ApplyPatch(SchematicPatchDocument patch)
    {
        // PatchApplier changes CurrentSchematic in place, so the reference to the document does
        // not change.
        var result = PatchApplier.Apply(CurrentSchematic!, patch);
        if (result.Success)
        {
            AppLogService.Instance.Audit("AI Patch", patch.Description);
            // Save version history
            VersionHistoryManager.CreateSnapshot(CurrentSchematic!, "AI Patch Applied", patch.Description);
            VersionHistory.RefreshSnapshots();

            // Only a patch with an inverse can be undone. Without one the edit still happens, and
            // both stacks are left as they were.
            if (result.InversePatch is not null)
            {
                _undoStack.Push(result.InversePatch);
                // A new edit starts a fresh branch of history, so any redo entries left over from
                // earlier undos are dropped.
                _redoStack.Clear();
                OnPropertyChanged(nameof(CanUndo));
                OnPropertyChanged(nameof(CanRedo));
            }
            StatusMessage = $"✓ {result.Message}";

            if (result.AffectedComponentIds.Any())
            {
                // The first affected id is the one selected. For example, a patch that adds R3 and
                // then C1 selects R3.
                string firstId = result.AffectedComponentIds.First();
                // SelectedComponent is looked up again by id so it points at the instance actually
                // in the document after the patch.
                SelectedComponent = CurrentSchematic!.Components.FirstOrDefault(c => c.Id == firstId);
                // A part changed in place announces nothing itself, so Properties rereads its angle,
                // its Value and its parameter rows.
                OnPropertyChanged(nameof(SelectedComponentRotation));
                OnPropertyChanged(nameof(SelectedComponentValue));
                RebuildPartRows(SelectedComponent);
            }

            UpdateCounts();

            // Recompute electrical analysis and BOM after the design edit.
            SimulationEngine.LoadSchematic(CurrentSchematic!);
            Bom.LoadFromSchematic(CurrentSchematic!);
            // Raised explicitly because the CurrentSchematic reference is unchanged, so its setter
            // would not notify bindings on its own.
            OnPropertyChanged(nameof(CurrentSchematic));
            CanvasRefreshRequested?.Invoke();
        }
        else
        {
            // A failed patch may have no message, so an empty status replaces a null one.
            StatusMessage = result.Message ?? "";
            Reselect();
        }
        return result;
    }

    /// <summary>
    /// Undo, redo and a patch that failed put back copies of the parts and nets, so the selection
    /// moves to the copies with the same ids.
    /// </summary>
    private void Reselect()
    {
        // The predicate reads the old SelectedComponent id while searching, before the assignment
        // takes place. When no part with that id exists any more, the selection becomes null.
        SelectedComponent = CurrentSchematic!.Components.FirstOrDefault(c => c.Id == SelectedComponent?.Id);
        SelectedNet = CurrentSchematic.Nets.FirstOrDefault(n => n.Id == SelectedNet?.Id);
    }

    [RelayCommand]
    public void Undo()
    {
        // With an empty stack the command does nothing and shows no message.
        if (_undoStack.Count > 0)
        {
            // The patch is popped before it is applied, so it is not pushed back if the apply
            // fails.
            var undoPatch = _undoStack.Pop();
            var result = PatchApplier.Apply(CurrentSchematic!, undoPatch);
            if (result.Success && result.InversePatch is not null)
            {
                // The inverse of an undo is the redo step, and Redo pushes its inverse back here
                // on the undo stack. That keeps the two stacks mirror images of each other.
                _redoStack.Push(result.InversePatch);
            }
            StatusMessage = $"Undo: {undoPatch.Description}";
            Reselect();
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            UpdateCounts();
            // Recompute electrical analysis after the design edit.
            SimulationEngine.LoadSchematic(CurrentSchematic!);
            OnPropertyChanged(nameof(CurrentSchematic));
            CanvasRefreshRequested?.Invoke();
        }
    }

    [RelayCommand]
    public void Redo()
    {
        if (_redoStack.Count > 0)
        {
            var redoPatch = _redoStack.Pop();
            var result = PatchApplier.Apply(CurrentSchematic!, redoPatch);
            if (result.Success && result.InversePatch is not null)
            {
                _undoStack.Push(result.InversePatch);
            }
            StatusMessage = $"Redo: {redoPatch.Description}";
            Reselect();
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            UpdateCounts();
            // Recompute electrical analysis after the design edit.
            SimulationEngine.LoadSchematic(CurrentSchematic!);
            OnPropertyChanged(nameof(CurrentSchematic));
            CanvasRefreshRequested?.Invoke();
        }
    }

    [RelayCommand]
    public void ToggleAiChat()
    {
        IsAiChatOpen = !IsAiChatOpen;
    }

    [RelayCommand]
    public void RotateSelected()
    {
        if (SelectedComponent is not null)
        {
            // Turns a quarter turn clockwise and wraps around. For example, 270 + 90 = 360, which
            // becomes 0.
            int newRot = (SelectedComponent.Rotation + 90) % 360;
            var patch = new SchematicPatchDocument
            {
                Description = $"Rotated {SelectedComponent.Id} to {newRot}°",
                Operations = new System.Collections.Generic.List<PatchOperation>
                {
                    new PatchOperation
                    {
                        Op = "UPDATE_COMPONENT",
                        Id = SelectedComponent.Id,
                        Rotation = newRot
                    }
                }
            };
            ApplyPatch(patch);
        }
    }

    [RelayCommand]
    public void DeleteSelected()
    {
        if (SelectedComponent is not null)
        {
            var patch = new SchematicPatchDocument
            {
                Description = $"Deleted {SelectedComponent.Id}",
                Operations = new System.Collections.Generic.List<PatchOperation>
                {
                    new PatchOperation
                    {
                        // RemoveOrphanNets is passed to PatchApplier along with the removal.
                        Op = "REMOVE_COMPONENT",
                        Id = SelectedComponent.Id,
                        RemoveOrphanNets = true
                    }
                }
            };
            ApplyPatch(patch);
            // ApplyPatch may have selected an affected id. Clearing afterwards leaves nothing
            // selected once the part is gone.
            SelectedComponent = null;
        }
    }

    [RelayCommand]
    public void CopySelected()
    {
        if (SelectedComponent is null) return;
        // Position and Parameters get new objects, so later edits to the original part do not
        // change the clipboard. The dictionary copy is shallow: any reference-type parameter
        // values are shared.
        _clipboardComponent = new ComponentInstance
        {
            Id = SelectedComponent.Id,
            DefinitionId = SelectedComponent.DefinitionId,
            Name = SelectedComponent.Name,
            CustomLabel = SelectedComponent.CustomLabel,
            Value = SelectedComponent.Value,
            Position = new Point2D(SelectedComponent.Position.X, SelectedComponent.Position.Y),
            Rotation = SelectedComponent.Rotation,
            MirrorX = SelectedComponent.MirrorX,
            MirrorY = SelectedComponent.MirrorY,
            Parameters = new Dictionary<string, object?>(SelectedComponent.Parameters)
        };
        StatusMessage = $"Copied {SelectedComponent.Id} to clipboard (Ctrl+C).";
    }

    [RelayCommand]
    public void CutSelected()
    {
        if (SelectedComponent is null) return;
        // Copy has to run first, because DeleteSelected clears SelectedComponent.
        CopySelected();
        DeleteSelected();
        StatusMessage = "Cut component to clipboard (Ctrl+X).";
    }

    [RelayCommand]
    public void PasteComponent()
    {
        if (_clipboardComponent is null) return;

        // The designator prefix comes from the catalog definition when one is found; otherwise it
        // is taken from the copied id, so a copied "R4" still yields a new "R" number.
        var catalogDef = StandardLibraryCatalog.FindById(_clipboardComponent.DefinitionId);
        string prefix = catalogDef is not null ? catalogDef.Prefix : ReferenceDesignatorService.ExtractPrefix(_clipboardComponent.Id);
        string newId = ReferenceDesignatorService.GenerateNextDesignator(CurrentSchematic!, prefix);

        double gridSize = 20.0;
        // Each paste moves 40 units right and down from the clipboard position, then snaps to the
        // 20 grid. For example, a part copied at (100, 100) pastes at (140, 140), then (180, 180)
        // and so on.
        double newX = Math.Round((_clipboardComponent.Position.X + 40.0) / gridSize) * gridSize;
        double newY = Math.Round((_clipboardComponent.Position.Y + 40.0) / gridSize) * gridSize;

        // Update clipboard position offset to support consecutive pastes
        _clipboardComponent.Position = new Point2D(newX, newY);

        var patch = new SchematicPatchDocument
        {
            Description = $"Pasted {newId} ({_clipboardComponent.DefinitionId})",
            Operations = new System.Collections.Generic.List<PatchOperation>
            {
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = newId,
                    DefinitionId = _clipboardComponent.DefinitionId,
                    Value = _clipboardComponent.Value,
                    Position = new Point2D(newX, newY)
                }
            }
        };

        // The ADD_COMPONENT operation here carries only definition, value and position. Label,
        // rotation and parameters are therefore copied onto the new instance directly afterwards.
        ApplyPatch(patch);

        var pastedComp = CurrentSchematic!.Components.FirstOrDefault(c => c.Id == newId);
        if (pastedComp is not null)
        {
            // These assignments happen after ApplyPatch, so they are not part of the patch that
            // was applied or of its inverse.
            pastedComp.CustomLabel = _clipboardComponent.CustomLabel;
            pastedComp.Rotation = _clipboardComponent.Rotation;
            pastedComp.Parameters = new Dictionary<string, object?>(_clipboardComponent.Parameters);
            SelectedComponent = pastedComp;
        }
        StatusMessage = $"Pasted {newId} (Ctrl+V).";
        CanvasRefreshRequested?.Invoke();
    }

    [RelayCommand]
    public void DuplicateSelected()
    {
        if (SelectedComponent is null) return;
        var originalComp = SelectedComponent;
        CopySelected();
        PasteComponent();
        // The reference comparison confirms that the paste produced and selected a new instance;
        // if the add failed, the selection is left as it was.
        if (SelectedComponent is not null && SelectedComponent != originalComp)
        {
            // The copy is placed 40 units right and down from the original part, regardless of how
            // far earlier pastes had moved the clipboard position.
            SelectedComponent.Position = new Point2D(originalComp.Position.X + 40.0, originalComp.Position.Y + 40.0);
            CanvasRefreshRequested?.Invoke();
            StatusMessage = $"Duplicated {SelectedComponent.CustomLabel ?? SelectedComponent.Name} (Ctrl+D).";
        }
    }

    [RelayCommand]
    public void SelectAll()
    {
        if (CurrentSchematic!.Components.Any())
        {
            // Select the last placed component as the proxy for multi-selection
            SelectedComponent = CurrentSchematic.Components.Last();
            StatusMessage = $"Selected {CurrentSchematic.Components.Count} component(s) on canvas (Ctrl+A).";
        }
    }

    [RelayCommand]
    public void ClearSelection()
    {
        SelectedComponent = null;
        SelectedNet = null;
        StatusMessage = "Selection cleared.";
        CanvasRefreshRequested?.Invoke();
    }

    [RelayCommand]
    public void ZoomIn()
    {
        // Each step multiplies by 1.2, for example 1.0 to 1.2 to 1.44, within the range 0.2 to
        // 5.0. ZoomOut uses 0.8, so one step in and one step out gives 0.96 rather than 1.0.
        Scale = Math.Clamp(Scale * 1.2, 0.2, 5.0);
    }

    [RelayCommand]
    public void ZoomOut()
    {
        Scale = Math.Clamp(Scale * 0.8, 0.2, 5.0);
    }

    [RelayCommand]
    public void ResetZoom()
    {
        Scale = 1.0;
        // Together with Scale 1.0, these offsets put canvas point (0, 0) at screen (200, 150).
        OffsetX = 200;
        OffsetY = 150;
    }

    /// <summary>
    /// Fits the whole schematic into the visible canvas. Always zooms and
    /// pans, so clicking "Fit View" visibly changes the view. The zoom is
    /// clamped between 40 % and 200 %.
    /// </summary>
    [RelayCommand]
    public void FitToView()
    {
        ApplyFit(onlyIfClipped: false);
    }

    /// <summary>
    /// After the sheet loads, makes sure the design is actually on screen.
    /// Fits the view only when something would be clipped; a design that is
    /// already fully visible keeps the user's view.
    /// </summary>
    public void EnsureDesignVisible()
    {
        ApplyFit(onlyIfClipped: true);
    }

    /// <summary>
    /// Computes the bounding box of the design in canvas units, then sets Scale and offsets so that
    /// box is centred in the canvas control. With onlyIfClipped it first checks whether the box is
    /// already fully on screen.
    /// </summary>
    private void ApplyFit(bool onlyIfClipped)
    {
        var canvas = CanvasProvider?.Invoke();
        var viewWidth = canvas?.Bounds.Width ?? 0;
        var viewHeight = canvas?.Bounds.Height ?? 0;
        // A canvas that is missing or not yet laid out is ignored; the next call fits once the
        // control has a real size.
        if (viewWidth < 50 || viewHeight < 50)
        {
            return;
        }

        // These start inverted, so the first Include call sets all four bounds.
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;

        void Include(double x, double y)
        {
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
        }

        foreach (var comp in CurrentSchematic!.Components)
        {
            // Each part is counted as a box 120 wide and 100 high around its position, so the
            // symbol's body is not cut off at the edges.
            Include(comp.Position.X - 60, comp.Position.Y - 50);
            Include(comp.Position.X + 60, comp.Position.Y + 50);
        }

        // Wires count through their segment endpoints, so a sheet containing only wires can still
        // be fitted.
        foreach (var segment in CurrentSchematic.Nets.SelectMany(n => n.Segments))
        {
            Include(segment.X1, segment.Y1);
            Include(segment.X2, segment.Y2);
        }

        // This holds only if nothing was included, that is, the sheet has no parts and no
        // segments; the view is then left unchanged.
        if (minX > maxX)
        {
            return;
        }

        if (onlyIfClipped)
        {
            // Maps the box to screen coordinates with the same canvas × Scale + Offset formula the
            // fallback centre calculation inverts.
            double left = minX * Scale + OffsetX;
            double right = maxX * Scale + OffsetX;
            double top = minY * Scale + OffsetY;
            double bottom = maxY * Scale + OffsetY;
            bool fullyVisible = left >= 0 && top >= 0 && right <= viewWidth && bottom <= viewHeight;
            if (fullyVisible)
            {
                return; // already visible — keep the user's chosen view
            }
        }

        // A minimum size of 1 prevents division by zero, for example for a single vertical or
        // horizontal wire.
        double contentWidth = Math.Max(maxX - minX, 1);
        double contentHeight = Math.Max(maxY - minY, 1);
        // Uses 85 % of the tighter fitting ratio, clamped to 0.4–2.0. For example, a 1000 × 600
        // view and an 800 × 300 box give min(1.25, 2.0) × 0.85 = 1.0625.
        Scale = Math.Clamp(Math.Min(viewWidth / contentWidth, viewHeight / contentHeight) * 0.85, 0.4, 2.0);
        // Centres the scaled box. Continuing the example: (1000 − 800 × 1.0625) / 2 = 75, minus
        // minX × 1.0625, so the box's left edge sits 75 pixels from the left of the view.
        OffsetX = (viewWidth - contentWidth * Scale) / 2.0 - minX * Scale;
        OffsetY = (viewHeight - contentHeight * Scale) / 2.0 - minY * Scale;
        CanvasRefreshRequested?.Invoke();
    }

    private IStorageProvider? GetStorageProvider()
    {
        // Returns null when the app is not running as a classic desktop app or has no main window
        // yet.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow?.StorageProvider;
        }
        return null;
    }

    public void PromptSaveDialog()
    {
        // Builds the suggested file name from the sheet name. For example, "My Amp" becomes
        // "my_amp", and the listed default names are replaced by "my_circuit".
        string defaultName = (CurrentSchematic!.Metadata.Name ?? "schematic").Replace(" ", "_").ToLowerInvariant();
        if (defaultName == "schematic" || defaultName == "led_and_current-limiting_resistor" || defaultName == "empty_schematic")
        {
            defaultName = "my_circuit";
        }
        // The ".eda.json" suffix still ends in ".json", so the command-line check in
        // LoadInitialSchematic accepts these files.
        FileDialog!.ShowSaveDialog(CurrentFilePath, defaultName + ".eda.json");
    }

    public void SaveToFileDirect(string chosenPath)
    {
        try
        {
            // A missing target folder is created first; a bare file name has no directory part and
            // skips this step.
            string? dir = Path.GetDirectoryName(chosenPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The path is assigned before writing, so if SaveToFile throws, CurrentFilePath still
            // names the chosen file.
            CurrentFilePath = chosenPath;
            SchematicSerializer.SaveToFile(CurrentSchematic!, chosenPath);

            // Save seamlessly to workspace session
            Services.WorkspaceSessionService.Instance.SaveSession(chosenPath, Scale, OffsetX, OffsetY, CurrentSchematic!);

            // Save version history
            VersionHistoryManager.CreateSnapshot(CurrentSchematic!, "Manual Save", chosenPath);
            VersionHistory.RefreshSnapshots();

            StatusMessage = $"✓ Saved schematic to {Path.GetFileName(chosenPath)} successfully.";
            ShowToast($"✓ Saved schematic to {Path.GetFileName(chosenPath)}", 3500);
            AppLogService.LogInfo($"Saved schematic to {chosenPath}", "Editor");

            // Trigger Google Drive auto-sync
            var settings = GoogleDriveConfigService.Instance.Settings;
            if (settings.AutoSyncOnSave)
            {
                // The upload runs on the thread pool without being awaited, so saving returns
                // immediately. Its exceptions are caught and logged as warnings inside the task,
                // so they never reach the outer catch or the status bar.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool synced = await _syncService.UploadCurrentSchematicAsync(CurrentSchematic!, chosenPath);
                        if (synced)
                        {
                            AppLogService.LogInfo($"Google Drive auto-sync: {_syncService.StatusMessage}", "CloudSync");
                        }
                    }
                    catch (Exception syncEx)
                    {
                        AppLogService.LogWarning($"Google Drive auto-sync notice: {syncEx.Message}", "CloudSync");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save error: {ex.Message}";
            ShowToast($"✗ Save failed: {ex.Message}", 3500);
            AppLogService.LogError($"Save error: {ex.Message}", "Editor");
        }
    }

    [RelayCommand]
    public void OpenSheetDialog()
    {
        // Clearing the flag marks this dialog as a plain open; InsertHierarchicalSheet sets the
        // same flag to true before showing the same dialog.
        _insertSheetPending = false;
        FileDialog!.ShowOpenDialog(CurrentFilePath);
    }

    /// <summary>
    /// Resolves a sheet block's file reference (absolute, relative to the
    /// current file, or through the usual search locations) and loads it.
    /// Returns null when the sheet cannot be loaded.
    /// </summary>
    private SchematicDocument? LoadSheetFile(string file)
    {
        try
        {
            // The folder of the current file is the base for relative sheet references; without a
            // current file only the other lookups apply.
            string? baseDir = string.IsNullOrEmpty(CurrentFilePath) ? null : Path.GetDirectoryName(Path.GetFullPath(CurrentFilePath));
            // Resolution order: an existing rooted path, then the path relative to the current
            // file's folder, then ResolveFilePath. If nothing is found the result is an empty
            // string, which leads to null below.
            string resolved = Path.IsPathRooted(file) && File.Exists(file)
                ? file
                : baseDir is not null && File.Exists(Path.Combine(baseDir, file))
                    ? Path.Combine(baseDir, file)
                    : ResolveFilePath(file) ?? string.Empty;
            return string.IsNullOrEmpty(resolved) ? null : SchematicSerializer.LoadFromFile(resolved);
        }
        catch (Exception ex)
        {
            AppLogService.LogWarning($"Could not load sheet '{file}': {ex.Message}", "Hierarchy");
            return null;
        }
    }

    /// <summary>
    /// Hierarchical sheets authoring path: choose a schematic file, then place a
    /// configured sheet block whose ports are derived from that file's ports.
    /// </summary>
    [RelayCommand]
    public void InsertHierarchicalSheet()
    {
        _insertSheetPending = true;
        StatusMessage = "Choose the schematic file this sheet block should stand for.";
        FileDialog!.ShowOpenDialog(CurrentFilePath);
    }

    private void InsertSheetBlock(string path)
    {
        SchematicDocument? referenced = LoadSheetFile(path);
        if (referenced is null)
        {
            StatusMessage = $"Could not load sheet: {path}";
            return;
        }

        // The sheet reference is stored relative to the current file's folder when one is known,
        // otherwise as an absolute path. For example, main.json and sub/a.json in the same project
        // folder give "sub/a.json".
        string? baseDir = string.IsNullOrEmpty(CurrentFilePath) ? null : Path.GetDirectoryName(Path.GetFullPath(CurrentFilePath));
        string relative = baseDir is not null
            ? Path.GetRelativePath(baseDir, Path.GetFullPath(path))
            : Path.GetFullPath(path);

        // Pick a free SH id and place well clear of existing symbols (20-unit grid).
        int index = 1;
        // Takes the lowest free SH number. For example, if SH1 and SH2 exist, the new block
        // becomes SH3.
        while (CurrentSchematic!.Components.Any(c => c.Id == $"SH{index}"))
        {
            index++;
        }

        string id = $"SH{index}";
        // The block goes 200 units to the right of the rightmost part, at the parts' average
        // height; on an empty sheet it goes at (400, 300).
        double x = CurrentSchematic.Components.Count == 0
            ? 400
            : CurrentSchematic.Components.Max(c => c.Position.X) + 200;
        // The average is then snapped to the 20 grid with to-even rounding. For example, 310 / 20
        // = 15.5 rounds to 16, giving 320.
        double y = CurrentSchematic.Components.Count == 0
            ? 300
            : CurrentSchematic.Components.Average(c => c.Position.Y);

        var patch = new SchematicPatchDocument
        {
            Description = $"Insert hierarchical sheet {Path.GetFileName(path)}",
            Operations = new()
            {
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = id,
                    DefinitionId = "std:sheet_block",
                    Position = new Point2D(Math.Round(x / 20) * 20, Math.Round(y / 20) * 20),
                    Value = Path.GetFileName(path),
                    Parameters = new Dictionary<string, object?> { ["file"] = relative }
                }
            }
        };
        ApplyPatch(patch);

        // The instance is null if the patch failed; ApplyPatch has already reported the failure,
        // so this method just stops.
        var inserted = CurrentSchematic.Components.FirstOrDefault(c => c.Id == id);
        if (inserted is null)
        {
            return;
        }

        // Label the block with the referenced sheet's name and derive its pins
        // from that sheet's ports.
        inserted.CustomLabel = referenced.Metadata.Name;
        inserted.ShowInternalLabel = false;
        // Pins are rebuilt from the ports read from the referenced sheet. This happens after
        // ApplyPatch, so the patch's undo inverse does not include these pins or the label.
        SheetHierarchy.SyncPins(inserted, SheetHierarchy.ReadPorts(referenced));

        StatusMessage = $"✓ Inserted sheet {id} ({Path.GetFileName(path)}) with {inserted.Pins.Count} ports. Wire its pins, then run: the sheet is expanded into this circuit.";
        // Simulation is reloaded again because the pins were added after ApplyPatch had already
        // loaded the schematic.
        SimulationEngine.LoadSchematic(CurrentSchematic);
        CanvasRefreshRequested?.Invoke();
    }
}
