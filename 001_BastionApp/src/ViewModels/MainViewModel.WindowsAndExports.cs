/*
 * Adds the MainViewModel commands that open tool windows, edit the selected net or component,
 * delete a net, check the circuit's physics, and export the current schematic in several file
 * formats. Each window command builds a view model and subscribes to its events. It then shows the
 * window without blocking, so choices made later in that window feed back into placement, sheet
 * opening, the AI chat or StatusMessage. Most export commands share one pattern: create a folder
 * under the process's current working directory, build a file name, write through an exporter, and
 * report the outcome in StatusMessage and usually the app log. The commands share
 * CurrentSchematic, SelectedNet, SelectedComponent, SimulationEngine and CanvasProvider, and
 * commands that change the model raise CanvasRefreshRequested so the canvas redraws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Models;
using Bastion.Simulation;
using Bastion.App.Services;
using Bastion.App.ViewModels;

namespace Bastion.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    public void OpenDistributorSearch()
    {
        try
        {
            var distVm = new DistributorSearchViewModel();
            // The handler only reports the choice in the status bar and log; it does not add
            // anything to the schematic. The literal "$" is followed by the price formatted with
            // F2, so a unit price of 0.1 shows as "$0.10", and a report with no BestOffer shows an
            // empty price.
            distVm.PartSelectedForImport += report =>
            {
                StatusMessage = $"Selected {report.Mpn} from {report.Manufacturer} (${report.BestOffer?.UnitPrice:F2})";
                AppLogService.Instance.Info("Distributor", $"Selected {report.Mpn} - Best Offer: {report.BestOffer?.Distributor} ${report.BestOffer?.UnitPrice}");
            };

            // Show opens the window non-modally, so this method returns at once and the handler
            // above runs later, each time a part is picked while the window is open.
            var win = new Bastion.App.Views.DistributorSearchWindow(distVm);
            win.Show();
        }
        catch { }
    }

    [RelayCommand]
    public void OpenTestRunner()
    {
        try
        {
            var vm = new TestRunnerViewModel();
            var win = new Bastion.App.Views.TestRunnerWindow(vm);
            win.Show();
        }
        catch { }
    }

    [RelayCommand]
    public void OpenLessonsWindow()
    {
        try
        {
            var vm = new LessonsViewModel();
            // An id that StandardLibraryCatalog cannot resolve is ignored without any status
            // message; a resolved definition goes through the same placement path the main palette
            // uses.
            vm.PlaceComponentRequested += compDefId =>
            {
                var def = Bastion.Core.Library.StandardLibraryCatalog.FindById(compDefId);
                if (def != null)
                {
                    OnPlaceComponentRequested(def);
                    StatusMessage = "Selected " + def.Name + " from Physics Academy for placement.";
                }
            };
            vm.OpenExampleRequested += file =>
            {
                OnOpenSheetRequested(file);
                StatusMessage = "Opened example " + file + " from the Academy.";
            };
            // An async handler on an event: IsAiChatOpen is set before the prompt is awaited, and
            // the status text is written only after SendPromptAsync finishes.
            vm.AskAiAboutLessonRequested += async lesson =>
            {
                IsAiChatOpen = true;
                await Chat.SendPromptAsync($"Can you explain the lesson '{lesson.Title}' ({lesson.GoverningLaw}) in detail and suggest practical circuit designs?");
                StatusMessage = "Asked AI Co-Pilot about " + lesson.Title + ".";
            };

            var win = new Bastion.App.Views.LessonsWindow(vm);
            win.Show();
        }
        catch { }
    }

    [RelayCommand]
    public void OpenLessonsWindowForComponent(string? componentDefId)
    {
        try
        {
            // The same three handlers as in OpenLessonsWindow, so a change to either copy has to
            // be made in the other as well.
            var vm = new LessonsViewModel();
            vm.PlaceComponentRequested += compDefId =>
            {
                var def = Bastion.Core.Library.StandardLibraryCatalog.FindById(compDefId);
                if (def != null)
                {
                    OnPlaceComponentRequested(def);
                    StatusMessage = "Selected " + def.Name + " from Physics Academy for placement.";
                }
            };
            vm.OpenExampleRequested += file =>
            {
                OnOpenSheetRequested(file);
                StatusMessage = "Opened example " + file + " from the Academy.";
            };
            vm.AskAiAboutLessonRequested += async lesson =>
            {
                IsAiChatOpen = true;
                await Chat.SendPromptAsync($"Can you explain the lesson '{lesson.Title}' ({lesson.GoverningLaw}) in detail and suggest practical circuit designs?");
                StatusMessage = "Asked AI Co-Pilot about " + lesson.Title + ".";
            };

            // Picks the lesson focus in order: the command argument, then the selected component's
            // definition id, then "std:resistor". With no argument and nothing selected, the
            // resistor lesson is focused. The focus is set before the window is built from the
            // view model.
            var defId = componentDefId ?? SelectedComponent?.DefinitionId ?? "std:resistor";
            vm.FocusLessonForComponent(defId);

            var win = new Bastion.App.Views.LessonsWindow(vm);
            win.Show();
        }
        catch { }
    }

    [RelayCommand]
    public async Task AskAiAboutSelectedComponentLessonAsync()
    {
        // Does nothing, not even a status message, when the current selection has no physics
        // lesson.
        if (SelectedComponentPhysicsLesson == null) return;
        IsAiChatOpen = true;
        await Chat.SendPromptAsync($"Can you explain the physics theory behind {SelectedComponentPhysicsLesson.Title} ({SelectedComponentPhysicsLesson.GoverningLaw}) in detail and show me practical circuit design examples?");
        StatusMessage = "Asked AI Co-Pilot about " + SelectedComponentPhysicsLesson.Title + ".";
    }

    [RelayCommand]
    public async Task SyncCurriculumRepoAsync()
    {
        StatusMessage = "Synchronizing curriculum from repository...";
        // Only the message is used: it goes to the status bar and the toast whether or not the
        // sync succeeded, and the success flag and new-item count are discarded.
        var (success, msg, newCount) = await Bastion.Core.Education.CurriculumSyncService.Instance.SyncFromRepositoryAsync();
        StatusMessage = msg;
        ShowToast(msg);
    }



    [RelayCommand]
    public void OpenConsoleWindow()
    {
        try
        {
            var win = new Bastion.App.Views.ConsoleWindow();
            win.Show();
        }
        catch { }
    }
    [RelayCommand]
    public void OpenComponentIngestion()
    {
        try
        {
            var vm = new ComponentIngestionViewModel();
            // RefreshCategories rebuilds the palette so the imported definition appears in it; the
            // toast also reports the number of pins the definition carries.
            vm.ComponentImported += def =>
            {
                ComponentPalette.RefreshCategories();
                StatusMessage = $"✓ Imported '{def.Name}' into component palette.";
                ShowToast($"✓ Imported {def.Name} ({def.Pins.Count} pins)");
            };
            var win = new Bastion.App.Views.ComponentIngestionWindow(vm);
            win.Show();
        }
        catch { }
    }

    [RelayCommand]
    public void SetNetColor(string hex)
    {
        // Without a selected net the command does nothing and sets no status. The hex string is
        // stored as given, with no validation here.
        if (SelectedNet != null)
        {
            SelectedNet.Color = hex;
            CanvasRefreshRequested?.Invoke();
            StatusMessage = $"Updated net {SelectedNet.Name} color to {hex}";
            AppLogService.Instance.Info("Editor", $"Set wire color of {SelectedNet.Name} to {hex}");
        }
    }

    [RelayCommand]
    public void SetComponentOutlineColor(string hex)
    {
        if (SelectedComponent != null)
        {
            // Stored in the component's Parameters dictionary under "outlineColor", replacing any
            // earlier value for that key.
            SelectedComponent.Parameters["outlineColor"] = hex;
            CanvasRefreshRequested?.Invoke();
            StatusMessage = $"Updated {SelectedComponent.Id} outline color to {hex}";
            AppLogService.Instance.Info("Editor", $"Set outline color of {SelectedComponent.Id} to {hex}");
        }
    }

    [RelayCommand]
    public void DeleteSelectedNet()
    {
        if (SelectedNet != null)
        {
            // The name is copied first because SelectedNet is cleared before the status and log
            // messages are written.
            string name = SelectedNet.Name;
            // Disconnect any pins currently connected to this net
            foreach (var comp in CurrentSchematic.Components)
            {
                foreach (var pin in comp.Pins)
                {
                    // Each pin still referring to the net's id is cleared first, so once the net
                    // is removed no pin points at an id the schematic no longer holds.
                    if (pin.ConnectedNetId == SelectedNet.Id)
                        pin.ConnectedNetId = null;
                }
            }
            // The order matters: remove the net, clear the selection, recount, reload the
            // simulation engine so its model drops the net, then redraw.
            CurrentSchematic.Nets.Remove(SelectedNet);
            SelectedNet = null;
            UpdateCounts();
            SimulationEngine.LoadSchematic(CurrentSchematic);
            CanvasRefreshRequested?.Invoke();
            StatusMessage = $"Deleted net {name}.";
            AppLogService.Instance.Info("Editor", $"Deleted wire net {name}");
        }
    }

    /// <summary>
    /// Called from the canvas. Selecting a net clears the component selection so only one item is
    /// selected at a time. A null net clears the net selection but leaves the component selection
    /// and status text unchanged.
    /// </summary>
    public void OnNetSelectedFromCanvas(Net? net)
    {
        SelectedNet = net;
        if (net != null)
        {
            SelectedComponent = null;
            StatusMessage = $"Selected Net: {net.Name} ({net.Segments.Count} segments)";
        }
    }

    [RelayCommand]
    public void ExportPng()
    {
        // CanvasProvider supplies the live canvas control. A missing provider and a provider that
        // returns null both end the export with a status message.
        var canvas = CanvasProvider?.Invoke();
        if (canvas == null)
        {
            StatusMessage = "Canvas control not available for PNG export.";
            return;
        }

        // The folder is resolved against the current working directory, and CreateDirectory does
        // nothing when it already exists.
        string exportDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "exports");
        System.IO.Directory.CreateDirectory(exportDir);

        // The timestamp has one-second resolution, giving names such as
        // bastion_schematic_yyyyMMdd_HHmmss.png.
        string filename = $"bastion_schematic_{System.DateTime.Now:yyyyMMdd_HHmmss}.png";
        string fullPath = System.IO.Path.Combine(exportDir, filename);

        try
        {
            // Exporting at 2x zoom scale for high-DPI sharpness
            SnapshotExporter.ExportToPngFile(canvas, fullPath, 2.0);
            StatusMessage = "✓ Exported high-res PNG to: " + fullPath;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Failed to export PNG: " + ex.Message;
        }
    }

    [RelayCommand]
    public void ExportSvg()
    {
        string exportDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "exports");
        System.IO.Directory.CreateDirectory(exportDir);

        string filename = $"bastion_schematic_{System.DateTime.Now:yyyyMMdd_HHmmss}.svg";
        string fullPath = System.IO.Path.Combine(exportDir, filename);

        try
        {
            // Voltages come from the engine's last solution and are null when LastSolution is
            // null; they are passed on as they are.
            var netVoltages = SimulationEngine.LastSolution?.NetVoltages;

            // The options are built from positional arguments, so their meaning depends on the
            // parameter order of SvgExportOptions, which is worth checking before any value is
            // changed.
            var svgOptions = new Bastion.Core.Export.SvgExporter.SvgExportOptions(
                true,
                true,
                60,
                netVoltages
            );

            SnapshotExporter.ExportToSvgFile(CurrentSchematic, fullPath, svgOptions);
            StatusMessage = "✓ Exported vector SVG to: " + fullPath;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Failed to export SVG: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task RecordSimulationGifAsync()
    {
        var canvas = CanvasProvider?.Invoke();
        if (canvas == null)
        {
            StatusMessage = "Canvas control not available for GIF recording.";
            return;
        }

        // A second call made while a recording runs stops the recorder and returns. The first
        // call's await then completes, and its finally block resets the flags. The canvas check
        // comes first, so stopping also needs the canvas to be available.
        if (IsRecordingGif)
        {
            FrameRecorder.StopRecording();
            return;
        }

        IsRecordingGif = true;
        StatusMessage = "Recording 3-second simulation GIF (in-memory LZW)...";

        string exportDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "exports");
        System.IO.Directory.CreateDirectory(exportDir);

        string filename = $"simulation_capture_{System.DateTime.Now:yyyyMMdd_HHmmss}.gif";
        string fullPath = System.IO.Path.Combine(exportDir, filename);

        try
        {
            // 3 seconds at 15 FPS
            byte[] gifBytes = await FrameRecorder.RecordCanvasAnimationAsync(canvas, 3, 15);

            // The bytes are written only after the whole recording has finished in memory.
            await System.IO.File.WriteAllBytesAsync(fullPath, gifBytes);
            
            // The size uses integer division, so a 150,000-byte GIF is reported as 146 KB.
            StatusMessage = $"✓ Saved animated GIF ({gifBytes.Length / 1024} KB) to: {fullPath}";
        }
        catch (System.Exception ex)
        {
            StatusMessage = "GIF recording failed: " + ex.Message;
        }
        finally
        {
            // Runs after success, failure or an early stop, so the recording flag and the progress
            // text are always reset for the next call.
            IsRecordingGif = false;
            RecordingProgressText = string.Empty;
        }
    }

    [RelayCommand]
    public async Task VerifyPhysicsAsync()
    {
        try
        {
            StatusMessage = "Running SPICE physics linter & assertion checks in background...";
            AppLogService.LogInfo("Starting SPICE background physics verification gate...", "PhysicsLinter");

            // The SPICE engine is created for each run with the in-memory backend and is not kept
            // on the view model.
            var spice = new Bastion.Simulation.Spice.HeadlessSpiceEngine
            {
                Backend = Bastion.Simulation.Spice.SpiceBackend.SpiceSharpInMemory
            };

            var checker = new Bastion.Simulation.Spice.SpiceAssertionChecker();
            // The operating point is solved first, and its engine messages are logged before the
            // assertion checker reads both the schematic and this result.
            var result = spice.RunOperatingPoint(CurrentSchematic);

            AppLogService.LogInfo("SPICE operating point solved by " + result.Engine + ".", "PhysicsLinter");
            foreach (var msg in result.Messages)
            {
                AppLogService.LogInfo(msg, "PhysicsLinter");
            }

            var report = checker.Check(CurrentSchematic, result);

            // A passing report ends the command; only a failing one starts the correction loop
            // below.
            if (report.Passed)
            {
                StatusMessage = "✓ Physics Verification Passed (" + result.Engine + ")! Circuit satisfies all thermal, wattage, and voltage bounds.";
                AppLogService.LogInfo($"Physics verification passed ({CurrentSchematic.Components.Count} components, {CurrentSchematic.Nets.Count} nets).", "PhysicsLinter");
            }
            else
            {
                StatusMessage = $"Physics Violations Detected: {report.Violations.Count} issue(s). Initiating AI self-healing loop...";
                AppLogService.LogWarning("Physical limits breached: " + report.Summary, "PhysicsLinter");

                foreach (var v in report.Violations)
                {
                    AppLogService.LogWarning($"[{v.Severity}] {v.Message} -> Suggested: {v.SuggestedFix}", "PhysicsLinter");
                }

                // Run AI self-correction loop
                var correctionLoop = new Bastion.Simulation.Spice.SpiceAiCorrectionLoop();
                // The correction loop works on the live schematic.
                var correctionResult = await correctionLoop.RunCorrectionLoopAsync(CurrentSchematic);

                // Attempts is reported in both branches, and the circuit is not checked again
                // after the loop returns.
                if (correctionResult.Success)
                {
                    StatusMessage = $"✓ AI Self-Correction Healed Circuit in {correctionResult.Attempts} attempt(s)! All limits now respected.";
                    AppLogService.LogInfo("AI Self-Healing successfully rectified circuit parameters.", "AI-FixLoop");
                }
                else
                {
                    StatusMessage = $"✗ Physics Verification failed after {correctionResult.Attempts} attempt(s). Manual review recommended.";
                    AppLogService.LogError("AI Self-Correction could not resolve all physical violations.", "AI-FixLoop");
                }

                // Values the loop changed, healed or not, reach the running engine, the canvas and
                // the Properties panel as a value typed there does.
                if (correctionResult.AppliedPatches.Count > 0)
                {
                    // Runs the same refresh a manual parameter edit runs, then re-raises the
                    // displayed value and rebuilds the part rows for the selected component.
                    OnParameterEdited();
                    OnPropertyChanged(nameof(SelectedComponentValue));
                    RebuildPartRows(SelectedComponent);
                }
            }
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Physics verification error: " + ex.Message;
            AppLogService.LogError("Physics verification crashed: " + ex.Message, "PhysicsLinter");
        }
    }

    /// <summary>A plug-in's export (File ▸ Export): its text of the sheet, written to exports/ with its extension.</summary>
    [RelayCommand]
    public void ExportWithPlugin(Bastion.PluginSDK.IExportPlugin exporter)
    {
        // The plug-in's DefaultExtension is appended straight after the timestamp, so ".net" gives
        // bastion_schematic_yyyyMMdd_HHmmss.net. Exceptions thrown by the plug-in, including from
        // ExportToString, are caught and reported under its DisplayName.
        try
        {
            string exportDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "exports");
            System.IO.Directory.CreateDirectory(exportDir);
            string fullPath = System.IO.Path.Combine(exportDir, $"bastion_schematic_{System.DateTime.Now:yyyyMMdd_HHmmss}{exporter.DefaultExtension}");
            System.IO.File.WriteAllText(fullPath, exporter.ExportToString(CurrentSchematic));
            StatusMessage = $"✓ Exported {exporter.DisplayName} to: {fullPath}";
            AppLogService.LogInfo($"{exporter.DisplayName} export generated: {fullPath}", "CAD-Export");
        }
        catch (System.Exception ex)
        {
            StatusMessage = $"{exporter.DisplayName} export failed: {ex.Message}";
            AppLogService.LogError($"{exporter.DisplayName} export failed: {ex.Message}", "CAD-Export");
        }
    }

    [RelayCommand]
    public void ExportKiCad()
    {
        try
        {
            string exportDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "exports");
            System.IO.Directory.CreateDirectory(exportDir);

            // Blank names fall back to "bastion_circuit". Otherwise the name is lowercased with
            // spaces turned into underscores, so "My Amp" becomes "my_amp", and other characters
            // are kept. Exporting the same name again overwrites the earlier files, because
            // WriteAllText replaces them.
            string baseFileName = string.IsNullOrWhiteSpace(CurrentSchematic.Metadata.Name) 
                ? "bastion_circuit" 
                : CurrentSchematic.Metadata.Name.ToLowerInvariant().Replace(' ', '_');

            string schPath = System.IO.Path.Combine(exportDir, baseFileName + ".kicad_sch");
            string netPath = System.IO.Path.Combine(exportDir, baseFileName + ".net");

            var exporter = new Bastion.Core.Export.KiCadExporter();
            // One Export call yields both texts. The schematic is written before the netlist, so a
            // failure on the second write leaves the first file in place.
            var result = exporter.Export(CurrentSchematic);

            System.IO.File.WriteAllText(schPath, result.SchematicContent);
            System.IO.File.WriteAllText(netPath, result.NetlistContent);

            StatusMessage = $"✓ Exported KiCad Schematic ({baseFileName}.kicad_sch) and Netlist ({baseFileName}.net) to /exports";
            AppLogService.LogInfo("KiCad export generated: " + schPath + ", " + netPath, "CAD-Export");
        }
        catch (System.Exception ex)
        {
            StatusMessage = "KiCad export failed: " + ex.Message;
            AppLogService.LogError("KiCad export failed: " + ex.Message, "CAD-Export");
        }
    }

    [RelayCommand]
    public void OpenPcbEditor()
    {
        try
        {
            SchematicDocument flat = FlattenedSchematic();
            // FootprintLibrary.For returns null for parts without a footprint, and at least one
            // part must have one before the editor opens. The window receives the flattened copy,
            // the live schematic and a callback that lets it write the status bar.
            if (!flat.Components.Any(c => Bastion.Core.Pcb.FootprintLibrary.For(c) != null))
            {
                StatusMessage = "PCB editor: the schematic has no physical parts.";
                return;
            }
            var win = new Bastion.App.Views.PcbEditorWindow(flat, CurrentSchematic, msg => StatusMessage = msg);
            win.Show();
        }
        catch (Exception ex) { StatusMessage = "PCB editor failed: " + ex.Message; }
    }

    /// <summary>Builds the PCB from the current schematic and exports the manufacturing
    /// package (Gerber + Excellon).</summary>
    [RelayCommand]
    public void ExportPcb()
    {
        try
        {
            string exportDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "exports");
            System.IO.Directory.CreateDirectory(exportDir);

            var board = Bastion.Core.Pcb.PcbBuilder.Build(FlattenedSchematic());
            // The board is built from the flattened schematic, and a board with no parts ends the
            // export before any file is written.
            if (board.Parts.Count == 0)
            {
                StatusMessage = "PCB export: the schematic has no physical parts.";
                return;
            }

            // The base name comes from GerberExporter.SafeName, not the lowercase-and-underscore
            // rule used for KiCad and OpenSCAD.
            string baseFileName = Bastion.Core.Pcb.GerberExporter.SafeName(CurrentSchematic.Metadata.Name);
            var (dir, zip) = Bastion.Core.Pcb.GerberExporter.WritePackage(board, exportDir, baseFileName);

            string drc = board.Violations.Count == 0
                ? "design rules clean"
                : $"{board.Violations.Count} design-rule violations (see log)";
            StatusMessage =
                $"✓ PCB exported: {board.Parts.Count} parts on {board.Width:0}x{board.Height:0} mm, " +
                $"{board.Traces.Count} traces, {board.Vias.Count} vias, {drc}. " +
                $"Gerber/Excellon in exports/{baseFileName}_gerber and {baseFileName}_gerber.zip";

            AppLogService.LogInfo($"PCB export: {zip} ({drc})", "CAD-Export");
            // Only the first 20 violations and 20 routing notes are logged, while the status
            // message counts all violations.
            foreach (var v in board.Violations.Take(20))
                AppLogService.LogWarning($"PCB DRC {v.Kind}: {v.Message}", "CAD-Export");
            foreach (var note in board.Notes.Take(20))
                AppLogService.LogWarning($"PCB routing: {note}", "CAD-Export");
        }
        catch (Exception ex)
        {
            StatusMessage = "PCB export failed: " + ex.Message;
            AppLogService.LogError("PCB export failed: " + ex.Message, "CAD-Export");
        }
    }

    [RelayCommand]
    public void ExportOpenScad()
    {
        try
        {
            string exportDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "exports");
            System.IO.Directory.CreateDirectory(exportDir);

            // Same naming rule as the KiCad export, with "_enclosure.scad" added to the base name.
            string baseFileName = string.IsNullOrWhiteSpace(CurrentSchematic.Metadata.Name) 
                ? "bastion_circuit" 
                : CurrentSchematic.Metadata.Name.ToLowerInvariant().Replace(' ', '_');

            string scadPath = System.IO.Path.Combine(exportDir, baseFileName + "_enclosure.scad");

            var exporter = new Bastion.Core.Export.OpenScadExporter();
            string scadScript = exporter.GenerateOpenScadScript(CurrentSchematic);

            System.IO.File.WriteAllText(scadPath, scadScript);

            StatusMessage = "✓ Exported 3D Snap-Fit Enclosure (" + baseFileName + "_enclosure.scad) to /exports";
            AppLogService.LogInfo("OpenSCAD 3D printable script generated: " + scadPath, "CAD-Export");
        }
        catch (System.Exception ex)
        {
            StatusMessage = "OpenSCAD export failed: " + ex.Message;
            AppLogService.LogError("OpenSCAD export failed: " + ex.Message, "CAD-Export");
        }
    }

    [RelayCommand]
    public void ExtractBehavioralModel()
    {
        try
        {
            string customModulesDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "custom_modules");
            System.IO.Directory.CreateDirectory(customModulesDir);

            // Only spaces are replaced here, and the case is kept for the model name but lowered
            // for the file. "My Amp" gives model "My_Amp" in my_amp.edamod.
            string name = string.IsNullOrWhiteSpace(CurrentSchematic.Metadata.Name) ? "BehavioralModule" : CurrentSchematic.Metadata.Name.Replace(' ', '_');
            string pkgPath = System.IO.Path.Combine(customModulesDir, name.ToLowerInvariant() + ".edamod");

            // Default in/out nets: first and last non-GND nets, referenced to GND
            string inNet = CurrentSchematic.Nets.FirstOrDefault(n => !n.Name.Equals("GND", StringComparison.OrdinalIgnoreCase))?.Name ?? "IN";
            // The output net is the last non-GND net whose name differs from the input net. With a
            // single such net, output equals input, and with none both become "IN". GND is matched
            // case-insensitively when filtering, but the literal "GND" is passed as the reference.
            string outNet = CurrentSchematic.Nets.LastOrDefault(n => !n.Name.Equals("GND", StringComparison.OrdinalIgnoreCase) && n.Name != inNet)?.Name ?? inNet;

            var extractor = new Bastion.Simulation.Spice.BehavioralModelExtractor();
            var modelDef = extractor.ExtractModel(CurrentSchematic, inNet, outNet, "GND", name);

            string json = modelDef.SerializeToEdaMod();
            System.IO.File.WriteAllText(pkgPath, json);

            // Shows the Thevenin voltage to two decimals and the resistance to one, for example
            // 4.995 V and 1234.56 Ω shown as 5.00 V and 1234.6 Ω.
            StatusMessage = $"✓ Extracted .edamod Behavioral Wrapper (Voc={modelDef.TheveninVoltage:F2}V, Rth={modelDef.TheveninResistance:F1}Ω) to /custom_modules";
            AppLogService.LogInfo("Extracted behavioral wrapper package: " + pkgPath, "BehavioralExtractor");
        }
        catch (Exception ex)
        {
            StatusMessage = "Behavioral wrapper extraction failed: " + ex.Message;
            AppLogService.LogError("Extraction failed: " + ex.Message, "BehavioralExtractor");
        }
    }
}
