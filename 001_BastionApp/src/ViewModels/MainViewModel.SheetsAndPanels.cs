/*
 * Backs the editor's menu and toolbar commands: hierarchical sheet ports and navigation, saving,
 * cloud sync, label placement, new sheets, simulation control, themes, component import,
 * bottom-drawer tabs and auxiliary windows. Most commands change CurrentSchematic or
 * SelectedComponent, reload SimulationEngine with the schematic, raise CanvasRefreshRequested so
 * the view redraws, and report the outcome through StatusMessage. The microcontroller helpers
 * build on each other: IsMcu decides by library category, TargetMcu prefers the selection, and
 * FlashFirmware writes the firmware parameter before reloading the engine and starting the
 * simulation. BuildTelemetry turns the engine's last solution into at most ten summary lines and
 * sets HasTelemetry. The drawer toggles share SelectedBottomTabIndex, with indices 0 to 4 owned by
 * the toggles and 5 by version history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bastion.App.Services;
using Bastion.App.Views;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    public void RefreshSheetPorts()
    {
        // The selection wins only when SheetHierarchy.IsBlock accepts it; otherwise the first
        // block in the schematic is refreshed, so the command works with nothing selected.
        var comp = SelectedComponent is { } selected && SheetHierarchy.IsBlock(selected)
            ? selected
            : CurrentSchematic.Components.FirstOrDefault(SheetHierarchy.IsBlock);
        if (comp is null)
        {
            StatusMessage = "No hierarchical sheet block in this schematic.";
            return;
        }
        // A missing or null "file" parameter becomes an empty string, which is still handed to
        // LoadSheetFile and ends in the not-found message below.
        var file = comp.Parameters.TryGetValue("file", out var fv) ? System.Convert.ToString(fv) ?? "" : "";
        var child = LoadSheetFile(file);
        if (child is null)
        {
            StatusMessage = $"Sheet file not found: {file}";
            return;
        }
        // Pins are rebuilt from the ports the child sheet declares, and the block's label takes
        // the child sheet's name.
        SheetHierarchy.SyncPins(comp, SheetHierarchy.ReadPorts(child));
        comp.CustomLabel = child.Metadata.Name;
        // The engine is reloaded after the pins change so the simulated netlist includes the new
        // pins.
        SimulationEngine.LoadSchematic(CurrentSchematic);
        CanvasRefreshRequested?.Invoke();
        StatusMessage = $"✓ Updated the ports of {comp.Id} from {Path.GetFileName(file)} ({comp.Pins.Count} pins).";
    }

    [RelayCommand]
    public void OpenSelectedSheet()
    {
        var block = SelectedComponent is { } selected && SheetHierarchy.IsBlock(selected) ? selected : null;
        if (block is null)
        {
            StatusMessage = "Select a hierarchical sheet block first.";
            return;
        }
        var file = block.Parameters.TryGetValue("file", out var fv) ? System.Convert.ToString(fv) ?? "" : "";
        // A relative sheet file is first looked up next to the saved schematic; an unsaved
        // schematic (empty path) skips this and relies on ResolveFilePath. Example:
        // CurrentFilePath "proj/main.json" and file "power.json" check the full path of
        // proj/power.json first.
        var dir = string.IsNullOrEmpty(CurrentFilePath) ? null : Path.GetDirectoryName(Path.GetFullPath(CurrentFilePath));
        var path = dir != null && File.Exists(Path.Combine(dir, file))
            ? Path.Combine(dir, file)
            : ResolveFilePath(file);
        if (path is null)
        {
            StatusMessage = $"Sheet file not found: {file}";
            return;
        }
        OnOpenSheetRequested(path);
    }

    [RelayCommand]
    public void SaveAsSchematic()
    {
        PromptSaveDialog();
    }

    [RelayCommand]
    public void SaveSchematic()
    {
        // Paths that should not be overwritten in place go through the save dialog: unsaved
        // sheets, bundled examples, child sheets named sheet_*, autosave files and anything under
        // an AppData folder.
        if (string.IsNullOrWhiteSpace(CurrentFilePath) ||
            CurrentFilePath.StartsWith("examples/") ||
            Path.GetFileName(CurrentFilePath).StartsWith("sheet_") ||
            Path.GetFileName(CurrentFilePath).Contains("autosave") ||
            CurrentFilePath.Contains("AppData"))
        {
            PromptSaveDialog();
            return;
        }

        SaveToFileDirect(CurrentFilePath);
    }

    [RelayCommand]
    public async System.Threading.Tasks.Task SyncGoogleDrive()
    {
        try
        {
            StatusMessage = "Syncing workspace to Google Drive...";
            // A false result is not an exception: it is reported with the service's own
            // StatusMessage as a warning, while thrown errors go to the catch block below.
            var success = await _syncService.SyncWorkspaceAsync(null);
            if (success)
            {
                ShowToast("✓ Google Drive Sync Completed", 3500);
                StatusMessage = $"✓ Google Drive: {_syncService.RemoteFiles.Count} file(s) synchronized.";
                AppLogService.LogInfo($"Google Drive sync finished: {_syncService.RemoteFiles.Count} files in sync.", "CloudSync");
            }
            else
            {
                ShowToast("Google Drive: " + _syncService.StatusMessage, 3500);
                StatusMessage = "Google Drive: " + _syncService.StatusMessage;
                AppLogService.LogWarning("Google Drive sync notice: " + _syncService.StatusMessage, "CloudSync");
            }
        }
        catch (System.Exception ex)
        {
            ShowToast($"✗ Google Drive Sync Error", 3500);
            StatusMessage = "Google Drive sync error: " + ex.Message;
            AppLogService.LogError("Google Drive sync error: " + ex.Message, "CloudSync");
        }
    }

    [RelayCommand]
    public void SetLabelPositionPreset(string preset)
    {
        if (SelectedComponent == null) return;

        // The component's size comes from its library definition, falling back to 50 wide by 60
        // high when the definition is not found.
        var def = StandardLibraryCatalog.FindById(SelectedComponent.DefinitionId);
        double h = def?.Height ?? 60.0;
        double w = def?.Width ?? 50.0;
        double halfH = h / 2.0;
        double halfW = w / 2.0;

        // Offsets are relative to the component. Example: height 60 gives halfH 30, so "bottom"
        // puts the label at y 50 and the value at y 65. A null or unknown preset falls through to
        // "reset".
        switch (preset?.ToLowerInvariant())
        {
            case "top":
                SelectedComponent.LabelOffset = new Point2D(0, -15);
                SelectedComponent.ValueOffset = new Point2D(0, 0);
                break;
            case "bottom":
                SelectedComponent.LabelOffset = new Point2D(0, halfH + 20);
                SelectedComponent.ValueOffset = new Point2D(0, halfH + 35);
                break;
            case "left":
                SelectedComponent.LabelOffset = new Point2D(-halfW - 25, 0);
                SelectedComponent.ValueOffset = new Point2D(-halfW - 25, 15);
                break;
            case "right":
                SelectedComponent.LabelOffset = new Point2D(halfW + 25, 0);
                SelectedComponent.ValueOffset = new Point2D(halfW + 25, 15);
                break;
            case "reset":
            default:
                SelectedComponent.LabelOffset = new Point2D(0, 0);
                SelectedComponent.ValueOffset = new Point2D(0, 0);
                break;
        }

        // The offsets are changed on the same instance, so PropertyChanged is raised by hand for
        // bindings on SelectedComponent to read them again.
        OnPropertyChanged(nameof(SelectedComponent));
        CanvasRefreshRequested?.Invoke();
    }

    [RelayCommand]
    public void NewSheet()
    {
        // The order matters: the path is cleared so the next Save opens the dialog, and the undo
        // and redo stacks are emptied because their entries belong to the previous document.
        CreateDefaultSchematic();
        CurrentFilePath = string.Empty;
        SelectedComponent = null;
        _undoStack.Clear();
        _redoStack.Clear();
        SimulationEngine.LoadSchematic(CurrentSchematic!);
        Bom.LoadFromSchematic(CurrentSchematic!);
        // The new sheet gets a first version-history snapshot before the history list is
        // refreshed.
        VersionHistoryManager.CreateSnapshot(CurrentSchematic!, "Created New Sheet", null);
        VersionHistory.RefreshSnapshots();
        StatusMessage = "Created new empty schematic sheet.";
        ShowToast("Created new schematic sheet. Click Save (Ctrl+S) to name and save.", 3500);
        UpdateCounts();
        OnPropertyChanged(nameof(CurrentSchematic));
        CanvasRefreshRequested?.Invoke();
    }

    [RelayCommand]
    public void ToggleSimulation()
    {
        IsSimulating = !IsSimulating;
        if (IsSimulating)
        {
            // Firmware counts only on microcontrollers whose "firmware" parameter holds non-blank
            // text.
            bool hasFirmware = CurrentSchematic!.Components.Any(c => IsMcu(c)
                && c.Parameters.TryGetValue("firmware", out var fw)
                && !string.IsNullOrWhiteSpace(System.Convert.ToString(fw)));
            // Firmware runs are raised from speed index 0 to index 2; any other speed the user
            // chose is kept.
            if (hasFirmware && SpeedIndex == 0) SpeedIndex = 2;
            bool isLinux = CurrentSchematic!.Components.Any(c => IsMcu(c)
                && c.Parameters.TryGetValue("os", out var osv)
                && string.Equals(System.Convert.ToString(osv), "linux", StringComparison.OrdinalIgnoreCase));
            // A microcontroller whose "os" parameter is "linux" (any case) forces at least speed
            // index 4; a higher index is kept.
            if (isLinux && SpeedIndex < 4)
            {
                SpeedIndex = 4; // 100x turbo
                ShowToast("Linux board: simulation speed set to 100x turbo (Linux Terminal in the Simulate menu).", 3500);
            }
            // Linux boards cap each step at 0.0002 s (200 µs) and use LinuxFrameBudgetMilliseconds
            // per frame; other schematics use 0 and a 14 ms budget.
            var requestedStep = isLinux ? 0.0002 : 0;
            SimulationEngine.WallBudgetMilliseconds = isLinux ? LinuxFrameBudgetMilliseconds : 14;
            // SetSpeed is applied again only when the step cap changes, so the current speed is
            // recomputed under the new cap; the SpeedIndex setter already calls SetSpeed when the
            // index itself changes.
            if (SimulationEngine.MaxStepSeconds != requestedStep)
            {
                SimulationEngine.MaxStepSeconds = requestedStep;
                SimulationEngine.SetSpeed(SpeedValues[SpeedIndex]);
            }
            // The schematic is reloaded before the timer starts, so the first tick runs on the
            // current circuit. Pausing only stops the timer and leaves the engine state as it is.
            SimulationEngine.LoadSchematic(CurrentSchematic!);
            _simTimer.Start();
            StatusMessage = hasFirmware
                ? "▶ Simulation Running: firmware at " + SpeedPresets[SpeedIndex] + " (change the speed in the stats panel)"
                : "▶ Simulation Running (MNA Solver + 60fps Particle Physics active)";
        }
        else
        {
            _simTimer.Stop();
            StatusMessage = "Simulation Paused.";
        }
    }

    [RelayCommand]
    public void StepSimulation()
    {
        // Advances exactly one frame whether or not the timer is running, then records the logic
        // analyzer and redraws.
        SimulationEngine.StepFrame();
        CaptureLogicAnalyzer();
        CanvasRefreshRequested?.Invoke();
        StatusMessage = "Stepped simulation frame (10µs)";
    }

    [RelayCommand]
    public void ToggleOscilloscope()
    {
        ShowOscilloscope = !ShowOscilloscope;
        CanvasRefreshRequested?.Invoke();
        StatusMessage = ShowOscilloscope ? "Oscilloscope HUD Overlay: Visible" : "Oscilloscope HUD Overlay: Hidden";
    }

    [RelayCommand]
    public void ToggleBottomDrawer()
    {
        IsBottomDrawerOpen = !IsBottomDrawerOpen;
    }

    [RelayCommand]
    public void SetTheme(string themeName)
    {
        // Names are matched case-insensitively; a name that is not an AppTheme member changes
        // nothing and sets no status.
        if (Enum.TryParse<AppTheme>(themeName, ignoreCase: true, out var theme))
        {
            CurrentTheme = theme;
            ThemeService.Instance.ApplyTheme(theme);
            CanvasRefreshRequested?.Invoke();
            StatusMessage = $"Theme switched to: {theme}";
        }
    }

    [RelayCommand]
    public void IngestSampleDatasheet()
    {
        var sampleText = """

Device: BME280
Manufacturer: Bosch Sensortec
Package: LGA-8
Interface: I2C (Address 0x76)
Voltage: 1.8V to 3.6V
Pinout Description:
Pin 1: GND (Ground)
Pin 2: CSB (Chip Select)
Pin 3: SDI (I2C SDA)
Pin 4: SCK (I2C SCL)
Pin 5: SDO (SPI MISO)
Pin 6: VDDIO (Digital Supply)
Pin 7: GND (Ground)
Pin 8: VDD (Analog Supply)

""";

        // The parser receives the fixed sample text above; the result is written as a .edamod
        // package named after the lowercased module name.
        var module = Bastion.Core.Datasheet.DatasheetIngestionParser.ParseDatasheetText(sampleText);
        var def = module.ToComponentDefinition();
        // The relative folder resolves against the process's current directory, and
        // File.WriteAllText overwrites an existing package of the same name.
        var dir = "custom_modules";
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, module.Name.ToLowerInvariant() + ".edamod"), module.SerializeToEdaMod());

        StatusMessage = $"✓ AI Ingested Datasheet: Generated {def.Name} ({module.Package}) .edamod package!";
        // Registering the definition and refreshing the palette make the new part available
        // without a restart.
        StandardLibraryCatalog.RegisterComponent(def);
        ComponentPalette.RefreshCategories();
    }

    [RelayCommand]
    public void OpenVersionHistory()
    {
        IsBottomDrawerOpen = true;
        // Index 5 is the version-history tab; the snapshot list is refreshed each time it is
        // opened.
        SelectedBottomTabIndex = 5;
        VersionHistory.RefreshSnapshots();
    }

    [RelayCommand]
    public void ImportComponent(string? filePath = null)
    {
        try
        {
            // A null or empty argument means "pick one": the first .edamod found in custom_modules
            // under the current directory is used.
            var path = filePath ?? string.Empty;
            if (string.IsNullOrEmpty(path))
            {
                // Try to find a .edamod file in the default custom_modules dir
                var dir = Path.Combine(Directory.GetCurrentDirectory(), "custom_modules");
                if (Directory.Exists(dir))
                {
                    var files = Directory.GetFiles(dir, "*.edamod");
                    if (files.Length > 0)
                        path = files[0];
                }
            }

            // If still empty or missing, write out our sample STM32F401 file and import it
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                // Also reached when an explicit path does not exist: that path is replaced by this
                // built-in sample, which is written to custom_modules and imported.
                var sampleJson = """
{
  "id": "custom:stm32f401",
  "name": "STM32F401 Black Pill",
  "category": "Imported / Custom",
  "description": "ARM Cortex-M4 84MHz 32-bit MCU Module",
  "prefix": "U",
  "width": 100,
  "height": 140,
  "pins": [
    { "id": "p1", "name": "3V3", "type": "power_out", "x": 0, "y": 20 },
    { "id": "p2", "name": "GND", "type": "power_in", "x": 0, "y": 40 },
    { "id": "p3", "name": "PA0", "type": "bidirectional", "x": 100, "y": 20 },
    { "id": "p4", "name": "PA1", "type": "bidirectional", "x": 100, "y": 40 },
    { "id": "p5", "name": "NRST", "type": "input", "x": 0, "y": 60 }
  ]
}
""";
                var dir = Path.Combine(Directory.GetCurrentDirectory(), "custom_modules");
                Directory.CreateDirectory(dir);
                path = Path.Combine(dir, "stm32f401.edamod");
                File.WriteAllText(path, sampleJson);
            }

            // Only a successful result that carries a definition counts; otherwise the importer's
            // Error text is shown and logged.
            var import = ComponentImporter.ImportFile(path);
            if (import.Success && import.Definition != null)
            {
                ComponentPalette.RefreshCategories();
                StatusMessage = "✔ Imported component '" + import.Definition.Name + "' into library under 'Imported / Custom'!";
                AppLogService.LogAudit($"Imported component package '{import.Definition.Name}' ({import.Definition.Pins.Count} pins).", "App");
            }
            else
            {
                StatusMessage = "Component import failed: " + import.Error;
                AppLogService.LogError("Import error: " + import.Error, "Importer");
            }
        }
        catch (Exception ex)
        {
            // File-system errors from the directory scan, the sample write or the importer end up
            // here instead of escaping the command.
            StatusMessage = "Import error: " + ex.Message;
            AppLogService.LogError("Import exception: " + ex.Message, "Importer");
        }
    }

    public void OnComponentSelectedFromCanvas(ComponentInstance? comp)
    {
        SelectedComponent = comp;
        // A click on the part already selected rebuilds no rows by itself, and a double-click may
        // have toggled a switch's state: the Properties rows read the part again.
        RebuildPartRows(comp);
        if (comp != null)
        {
            // Clearing the selection (null) leaves the previous status text in place.
            StatusMessage = $"Selected {comp.Id} ({comp.Value})";
        }
    }

    public void OnCursorCoordinatesUpdated(double x, double y)
    {
        CursorCoordinatesText = $"X: {x}, Y: {y}";
    }

    /// <summary>
    /// Notifies computed properties that read from CurrentSchematic, so their bindings update after
    /// the document changes.
    /// </summary>
    private void UpdateCounts()
    {
        OnPropertyChanged(nameof(TotalComponentsCount));
        OnPropertyChanged(nameof(TotalNetsCount));
        OnPropertyChanged(nameof(AmbientTemperatureC));
    }

    /// <summary>The ambient temperature of the sheet's simulation settings, in °C.</summary>
    public double AmbientTemperatureC
    {
        // Falls back to 25 °C when the schematic has no settings or no simulation section.
        get => CurrentSchematic.Settings?.Simulation?.AmbientTemperatureC ?? 25.0;
        set
        {
            var sim = CurrentSchematic.Settings?.Simulation;
            // Without a simulation section there is nowhere to store the value, so the assignment
            // is dropped silently.
            if (sim is null) return;
            // The value is kept within -55 to 200 °C; for example 250 becomes 200.
            var v = Math.Clamp(value, -55.0, 200.0);
            // Changes under 1e-9 °C are ignored, which also stops repeated notifications when the
            // same value is bound back.
            if (Math.Abs(sim.AmbientTemperatureC - v) < 1e-9) return;
            sim.AmbientTemperatureC = v;
            OnPropertyChanged();
            // Sets the cached overload signature to a marker string, so code that compares against
            // it sees a change after the temperature changes.
            _lastOverloadSignature = "force-refresh";
        }
    }

    private string BuildTelemetry()
    {
        var telemetry = SimulationEngine.LastSolution?.Telemetry;
        if (telemetry == null || telemetry.Count == 0)
        {
            HasTelemetry = false;
            return "";
        }

        // Telemetry keys have the form "device.metric"; the device id is the text before the first
        // dot, and devices are listed in ordinal order.
        var deviceIds = telemetry.Keys
            .Select(k => k.Substring(0, k.IndexOf('.')))
            .Distinct()
            .OrderBy(x => x, StringComparer.Ordinal);

        var lines = new List<string>();
        foreach (var id in deviceIds)
        {
            // Get returns the fallback (0 unless given) for a metric the device did not report, so
            // absent values print as 0.
            bool Has(string key) => telemetry.ContainsKey(id + "." + key);
            double Get(string key, double fallback = 0) =>
                telemetry.TryGetValue(id + "." + key, out var v) ? v : fallback;

            // Each device is classified by the first metric found in this order: rpm, soc,
            // framesOk, linkMarginDb, joinsRejected, registered, latitude, depthM without
            // altitudeM, then altitudeM. A device with none of these gets no line.
            if (Has("rpm"))
            {
                lines.Add($"{id}  {Get("rpm"):0} rpm  {Get("thrustN"):0.0} N  {Get("batteryAmps"):0.0} A"
                          + (Get("armed") > 0 ? "" : "  (not armed)"));
            }
            else if (Has("soc"))
            {
                // Charge is stored as a fraction: soc 0.87 prints as "87%".
                lines.Add($"{id}  {Get("soc") * 100:0}%  {Get("volts"):0.00} V  {Get("amps"):0.0} A  ({Get("cRate"):0.0}C)");
            }
            else if (Has("framesOk"))
            {
                lines.Add($"{id}  MAVLink {(Get("connected") > 0 ? "linked" : "NO LINK")}{(Get("armed") > 0 ? " ARMED" : "")}  roll {Get("rollDeg"):0.0}° pitch {Get("pitchDeg"):0.0}° yaw {Get("yawDeg"):0}°  {Get("framesOk"):0} frames, {Get("crcErrors"):0} bad, {Get("lostFrames"):0} lost");
            }
            else if (Has("linkMarginDb"))
            {
                lines.Add($"{id}  radio link {(Get("up") > 0 ? "up" : "DOWN")}, margin {Get("linkMarginDb"):0.0} dB");
            }
            else if (Has("joinsRejected"))
            {
                // lastFPort defaults to -1 so the port part appears only once a port was reported;
                // the MIC and replay part appears only when their sum is above 0.
                lines.Add($"{id}  LoRaWAN {(Get("online") > 0 ? "" : "OFFLINE ")}{Get("joins"):0} joins ({Get("joinsRejected"):0} refused), {Get("uplinks"):0} up, {Get("downlinks"):0} down"
                          + (Has("rssiDbm") ? $", {Get("rssiDbm"):0} dBm / SNR {Get("snrDb"):0.0} dB" : "")
                          + (Get("lastFPort", -1) >= 0 ? $", port {Get("lastFPort"):0} ({Get("lastPayloadBytes"):0} B)" : "")
                          + (Get("badMic") + Get("replays") > 0 ? $", {Get("badMic"):0} bad MIC, {Get("replays"):0} replays" : ""));
            }
            else if (Has("registered"))
            {
                lines.Add($"{id}  GSM {(Get("registered") > 0 ? "registered" : "searching")}, {Get("smsSent"):0} SMS sent, {Get("supplyAmps"):0.00} A");
            }
            else if (Has("latitude"))
            {
                lines.Add($"{id}  GPS {(Get("fix") > 0 ? "fix" : "no fix")} {Get("latitude"):0.00000}, {Get("longitude"):0.00000}");
            }
            else if (Has("depthM") && !Has("altitudeM"))
            {
                lines.Add($"{id}  depth {Get("depthM"):0.0} m");
            }
            else if (Has("altitudeM"))
            {
                lines.Add($"{id}  {(Has("depthM") ? $"depth {Get("depthM"):0.0} m" : $"alt {Get("altitudeM"):0.0} m")}  {Get("speedMs"):0.0} m/s  hdg {Get("headingDeg"):0}°  roll {Get("rollDeg"):0.0}° pitch {Get("pitchDeg"):0.0}°");
            }
        }

        // HasTelemetry reflects every line built, but only the first ten are joined for display.
        HasTelemetry = lines.Count > 0;
        return string.Join("\n", lines.Take(10));
    }

    public int SpeedIndex
    {
        get => _speedIndex;
        set
        {
            // Out-of-range indices are clamped to the table, e.g. 99 becomes the last index; the
            // same index does nothing.
            var index = Math.Clamp(value, 0, SpeedValues.Length - 1);
            if (index == _speedIndex) return;
            _speedIndex = index;
            SimulationEngine.SetSpeed(SpeedValues[index]);
            OnPropertyChanged();
            // The step is shown in microseconds: TimeStepSeconds 0.00001 reads as "10 µs".
            StatusMessage = $"Simulation speed: {SpeedPresets[index]} (step {SimulationEngine.TimeStepSeconds * 1e6:0.#} µs)";
        }
    }

    private string DescribeMcus()
    {
        var mcus = SimulationEngine.Mcus;
        // With no microcontrollers the text is a dash.
        if (mcus.Count == 0) return "—";
        // A device with a firmware error is shown in preference to the first one, so errors are
        // visible; the rest are counted, e.g. three devices add "(+2)".
        var shown = mcus.FirstOrDefault(m => m.FirmwareError != null) ?? mcus[0];
        var text = shown.Id + ": " + shown.Status;
        if (mcus.Count <= 1) return text;
        return text + $" (+{mcus.Count - 1})";
    }

    private static bool IsMcu(ComponentInstance c)
    {
        // A component whose definition is not in the catalog is never treated as a
        // microcontroller.
        return StandardLibraryCatalog.FindById(c.DefinitionId)?.Category == "Microcontrollers";
    }

    private ComponentInstance? TargetMcu()
    {
        // The selected microcontroller is the target; otherwise the first one in the schematic, or
        // null when there is none.
        var mcu = SelectedComponent is { } selected && IsMcu(selected) ? selected : null;
        return mcu ?? CurrentSchematic.Components.FirstOrDefault(IsMcu);
    }

    /// <summary>An MCP client's targetMcu: the microcontroller with that id becomes the selection; other names change nothing.</summary>
    private void SelectMcu(string? id)
    {
        if (CurrentSchematic.Components.FirstOrDefault(c => c.Id == id && IsMcu(c)) is { } mcu) SelectedComponent = mcu;
    }

    private string FlashFirmware(string source)
    {
        var mcu = TargetMcu();
        if (mcu is null) return "No microcontroller in the schematic to flash.";

        // The source replaces any earlier firmware parameter and the engine is reloaded so it
        // compiles or runs the new code.
        mcu.Parameters["firmware"] = source;
        SimulationEngine.LoadSchematic(CurrentSchematic);
        // A paused simulation is started here; ToggleSimulation reloads the schematic again and
        // may raise the speed for firmware or Linux boards.
        if (!IsSimulating) ToggleSimulation();

        // The engine device is matched by component id to read any firmware error produced by the
        // load; the returned text is the result for the caller.
        var device = SimulationEngine.Mcus.FirstOrDefault(m => m.Id == mcu.Id);
        CanvasRefreshRequested?.Invoke();
        if (device?.FirmwareError != null) return mcu.Id + ": " + device.FirmwareError;

        ShowToast("Firmware flashed to " + mcu.Id + "; simulation restarted.", 3500);
        return "✔ Flashed " + mcu.Id + " and restarted the simulation.";
    }

    private string? ReadFirmware()
    {
        object? firmware = null;
        // Returns null when there is no microcontroller or it has no firmware parameter.
        if (!(TargetMcu()?.Parameters.TryGetValue("firmware", out firmware) ?? false)) return null;
        return System.Convert.ToString(firmware);
    }

    [RelayCommand]
    public void ToggleAudioMute()
    {
        IsAudioMuted = !IsAudioMuted;
        // The volume is shown truncated to a whole percent: 0.755 reads as "75%".
        StatusMessage = IsAudioMuted ? "Audio Muted" : $"Audio Active ({(int)(AudioVolume * 100)}%)";
    }

    [RelayCommand]
    public void ToggleBomDrawer()
    {
        // Pressing again while the BOM tab is showing closes the drawer; from any other state it
        // opens on tab 0 and reloads the BOM from the current schematic.
        if (IsBottomDrawerOpen && SelectedBottomTabIndex == 0)
        {
            IsBottomDrawerOpen = false;
            IsBomDrawerOpen = false;
            return;
        }
        SelectedBottomTabIndex = 0;
        IsBottomDrawerOpen = true;
        IsBomDrawerOpen = true;
        Bom.LoadFromSchematic(CurrentSchematic);
    }

    [RelayCommand]
    public void ToggleSerialMonitor()
    {
        // Same pattern as the BOM toggle: a second press on the open tab 1 closes the drawer,
        // otherwise it switches to tab 1.
        if (IsBottomDrawerOpen && SelectedBottomTabIndex == 1)
        {
            IsBottomDrawerOpen = false;
            return;
        }
        SelectedBottomTabIndex = 1;
        IsBottomDrawerOpen = true;
    }

    [RelayCommand]
    public void ToggleLogicAnalyzer()
    {
        // Tab 2 follows the same close-or-switch rule.
        if (IsBottomDrawerOpen && SelectedBottomTabIndex == 2)
        {
            IsBottomDrawerOpen = false;
            return;
        }
        SelectedBottomTabIndex = 2;
        IsBottomDrawerOpen = true;
    }

    [RelayCommand]
    public void ToggleCodeEditor()
    {
        // Tab 3 follows the same close-or-switch rule.
        if (IsBottomDrawerOpen && SelectedBottomTabIndex == 3)
        {
            IsBottomDrawerOpen = false;
            return;
        }
        SelectedBottomTabIndex = 3;
        IsBottomDrawerOpen = true;
    }

    [RelayCommand]
    public void ToggleLogs()
    {
        // Tab 4 follows the same close-or-switch rule.
        if (IsBottomDrawerOpen && SelectedBottomTabIndex == 4)
        {
            IsBottomDrawerOpen = false;
            return;
        }
        SelectedBottomTabIndex = 4;
        IsBottomDrawerOpen = true;
    }

    [RelayCommand]
    public void OpenSettings()
    {
        // Any exception while creating or showing the window is swallowed, so the command does
        // nothing visible on failure.
        try
        {
            new SettingsWindow(Settings).Show();
        }
        catch
        {
        }
    }

    [RelayCommand]
    public void OpenDocumentation()
    {
        try
        {
            new ShortcutsWindow().Show();
        }
        catch
        {
        }
    }

    private SchematicDocument FlattenedSchematic()
    {
        // A schematic without sheet blocks that need expanding is returned as it is; otherwise
        // child sheets are merged in, loaded through LoadSheetFile.
        if (!SheetHierarchy.NeedsFlattening(CurrentSchematic)) return CurrentSchematic;
        return SheetHierarchy.Flatten(CurrentSchematic, LoadSheetFile, null);
    }

    [RelayCommand]
    public void OpenMonteCarlo()
    {
        try
        {
            // FlattenedSchematic is passed as a method group, so the window receives a delegate it
            // can call rather than a fixed document.
            new MonteCarloWindow(FlattenedSchematic).Show();
        }
        catch
        {
        }
    }

    [RelayCommand]
    public void OpenDisplayMonitor()
    {
        try
        {
            new DisplayMonitorWindow().Show();
        }
        catch
        {
        }
    }

    [RelayCommand]
    public void OpenLinuxTerminal()
    {
        try
        {
            // Unlike most windows here, a failure to open the terminal is logged under "Terminal"
            // instead of being ignored.
            new LinuxTerminalWindow(SimulationEngine, UartCapture).Show();
        }
        catch (Exception ex)
        {
            AppLogService.LogError("The Linux terminal could not be opened: " + ex.Message, "Terminal");
        }
    }

    [RelayCommand]
    public void OpenGlossary()
    {
        try
        {
            new GlossaryWindow().Show();
        }
        catch (Exception ex)
        {
            // Glossary failures are logged as well rather than swallowed.
            AppLogService.LogError("The glossary could not be opened: " + ex.Message, "Glossary");
        }
    }

    [RelayCommand]
    public void OpenSolverComparison()
    {
        try
        {
            // Receives the same flattening delegate as the Monte Carlo window.
            new SolverComparisonWindow(FlattenedSchematic).Show();
        }
        catch
        {
        }
    }

    [RelayCommand]
    public void OpenBodePlot()
    {
        try
        {
            // The Bode plot window also takes the flattening delegate; construction errors are
            // swallowed.
            new BodePlotWindow(FlattenedSchematic).Show();
        }
        catch
        {
        }
    }

    [RelayCommand]
    public void OpenPhysicsVerification()
    {
        try
        {
            // Opened without any schematic; failures are ignored.
            new PhysicsVerificationWindow().Show();
        }
        catch
        {
        }
    }

    [RelayCommand]
    public void OpenAbout()
    {
        try
        {
            // Failures to open the About window are ignored.
            new AboutWindow().Show();
        }
        catch
        {
        }
    }
}
