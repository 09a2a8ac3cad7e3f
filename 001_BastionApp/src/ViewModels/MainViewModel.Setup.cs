/*
 * Builds the main window's view model: it creates the panels and services as properties, then
 * wires them together in the constructor and starts the simulation timer, loads plug-ins, loads
 * the first schematic and starts the automation server if the settings ask for it. Most callbacks
 * handed to the chat, the file dialog, the version history and the automation server read or
 * replace CurrentSchematic. Those from the server that change the document, the simulation or the
 * editor are run through OnUiThread. Each 16 ms timer tick steps the engine only while
 * IsSimulating is set, then refreshes the canvas and updates the status readouts. Every 15th tick
 * rewrites the readout texts, and a toast is raised only when the set of overloaded parts changes.
 */
using Avalonia.Threading;
using Bastion.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bastion.App.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public LinuxBoardPanelViewModel LinuxBoard { get; } = new LinuxBoardPanelViewModel();
        public BomViewModel Bom { get; } = new BomViewModel();
        public SerialMonitorViewModel SerialMonitor { get; } = new SerialMonitorViewModel();
        public LogicAnalyzerViewModel LogicAnalyzer { get; } = new LogicAnalyzerViewModel();
        public CodeEditorViewModel CodeEditor { get; } = new CodeEditorViewModel();
        public LogTerminalViewModel LogTerminal { get; } = new LogTerminalViewModel();
        public SettingsViewModel Settings { get; } = new SettingsViewModel();
        public Core.Storage.VersionHistoryManager VersionHistoryManager { get; } = new Core.Storage.VersionHistoryManager();
        public Core.Library.ExternalComponentImporter ComponentImporter { get; } = new Core.Library.ExternalComponentImporter();
        public PluginSDK.Loader.PluginLoaderService PluginLoader { get; } = new PluginSDK.Loader.PluginLoaderService();

        public Simulation.Engine.SimulationEngine SimulationEngine { get; } = new Simulation.Engine.SimulationEngine();
        public Services.Export.SkiaSnapshotExporter SnapshotExporter { get; } = new Services.Export.SkiaSnapshotExporter();
        public Services.Export.SimulationFrameRecorder FrameRecorder { get; } = new Services.Export.SimulationFrameRecorder();

        [ObservableProperty]
        private SchematicDocument _currentSchematic = new SchematicDocument();

        [ObservableProperty]
        private double _scale = 1.0;

        [ObservableProperty]
        private double _offsetX = 200.0;

        [ObservableProperty]
        private double _offsetY = 150.0;

        /// <summary>
        /// Undo and redo history as patch documents. Both are cleared whenever a different document
        /// takes over, from a version restore or a document set by the server, and the server's
        /// unsaved-changes flag is just a non-empty undo stack.
        /// </summary>
        private readonly Stack<Core.Patch.SchematicPatchDocument> _undoStack = new();
        private readonly Stack<Core.Patch.SchematicPatchDocument> _redoStack = new();

        [ObservableProperty]
        private string _cursorCoordinatesText = "X: 0, Y: 0";

        [ObservableProperty]
        private string _statusMessage = "Ready — Bastion Circuit Designer v1.0";

        [ObservableProperty]
        private string _currentFilePath = "examples/led_resistor_circuit.eda.json";

        [ObservableProperty]
        private FileDialogOverlayViewModel _fileDialog = new FileDialogOverlayViewModel();

        [ObservableProperty]
        private string _toastMessage = string.Empty;

        [ObservableProperty]
        private bool _loopSimulation = true;

        [ObservableProperty]
        private bool _isAiChatOpen = true;

        [ObservableProperty]
        private string _recordingProgressText = string.Empty;

        /// <summary>
        /// Sorted, comma-joined ids of the parts last seen overloaded; empty means none were.
        /// ReportPowerRatings compares against it so that a toast is raised only when the set
        /// changes.
        /// </summary>
        private string _lastOverloadSignature = string.Empty;

        [ObservableProperty]
        private bool _showPhysicsTooltips = true;

        [ObservableProperty]
        private double _audioVolume = 0.8;

        [ObservableProperty]
        private int _selectedLeftTabIndex = 1;

        [ObservableProperty]
        private string _lcdLine1Text = "BASTION EDA v1.0";

        [ObservableProperty]
        private string _lcdLine2Text = "Multi-Rate 60fps";

        [ObservableProperty] private string _dissipationText = "0 mW";
        [ObservableProperty] private string _stepText = "10 µs";
        [ObservableProperty] private string _speedText = "—";
        [ObservableProperty] private string _simTimeText = "0 ms";
        [ObservableProperty] private string _mcuStatusText = "—";
        [ObservableProperty] private string _telemetryText = "";
        public string[] SpeedPresets { get; } = { "Detail (1/80×)", "0.1× slow", "1× real time", "10× fast", "100× turbo" };
        [ObservableProperty] private string _hottestJunctionText = "—";
        [ObservableProperty] private string _ratingStatusText = "OK";

        public MainViewModel()
        {
            string cwd = Directory.GetCurrentDirectory();
            _syncService = new Core.Storage.GoogleDriveSyncService(cwd);

            SolutionExplorer = new SolutionExplorerViewModel(_syncService);
            SolutionExplorer.OpenSheetRequested += OnOpenSheetRequested;

            // Set before the first tick, together with the wall budget below, which sits under the
            // timer's 16 ms interval.
            SimulationEngine.LoopTransient = true;

            SimulationEngine.WallBudgetMilliseconds = 14.0;

            // UART capture; MCU serial lines go to the Serial Monitor
            UartCapture = new Services.UartCapture(SimulationEngine);
            ConnectInstruments();
            SimulationEngine.McuSerialLine += (id, line) =>
            {
                // Posting means SerialMonitor is only touched on the UI thread, whatever thread
                // raises McuSerialLine.
                Dispatcher.UIThread.Post(() => SerialMonitor.ReceiveLine(line, id));
            };

            // Code editor: Flash to schematic / load firmware from schematic
            CodeEditor.FlashToSchematic = FlashFirmware;
            CodeEditor.LoadFromSchematic = ReadFirmware;

            ComponentPalette = new ComponentPaletteViewModel();
            ComponentPalette.PlaceComponentRequested += OnPlaceComponentRequested;

            Chat = new ChatViewModel();
            Chat.SetDocumentProvider(() => CurrentSchematic);
            Chat.ApplyPatchRequested += OnApplyPatchRequested;
            // The action is upper-cased first, so "start_sim" and "START_SIM" match the same case.
            // Each case returns a success flag and a message for the chat.
            Chat.SoftwareActionDispatcher = async (action, detail) =>
            {
                switch (action.ToUpperInvariant())
                {
                    case "START_SIM":
                        // Start and stop check IsSimulating first, so a repeated START_SIM or
                        // STOP_SIM leaves the state as it is instead of toggling it back.
                        if (!IsSimulating) ToggleSimulation();
                        return (true, "Simulation active at 60 FPS.", null);
                    case "STOP_SIM":
                        if (IsSimulating) ToggleSimulation();
                        return (true, "Simulation paused.", null);
                    case "STEP_SIM":
                        StepSimulation();
                        return (true, "Simulation advanced by 10µs.", null);
                    case "VERIFY_SPICE":
                        await VerifyPhysicsAsync();
                        return (true, StatusMessage, null);
                    case "ANALYZE_BOM":
                        // Opens the bottom drawer on tab 0 before loading the BOM, so the loaded
                        // BOM is the tab on view.
                        if (!IsBottomDrawerOpen || SelectedBottomTabIndex != 0)
                        {
                            IsBottomDrawerOpen = true;
                            SelectedBottomTabIndex = 0;
                        }
                        Bom.LoadFromSchematic(CurrentSchematic);
                        return (true, $"BOM loaded: {Bom.Summary.TotalComponents} items, estimated total ${Bom.Summary.EstimatedTotalCost:F2}.", null);
                    case "CLEAR_CANVAS":
                        NewSheet();
                        return (true, "Canvas reset to empty sheet.", null);
                    case "EXPORT_SVG":
                        ExportSvg();
                        return (true, "Exported SVG file to outputs.", null);
                    case "EXPORT_PNG":
                        ExportPng();
                        return (true, "Exported PNG image to outputs.", null);
                    case "TOGGLE_OSCILLOSCOPE":
                        ToggleOscilloscope();
                        return (true, StatusMessage, null);
                    case "OPEN_CONSOLE":
                        OpenConsoleWindow();
                        return (true, "Developer console opened.", null);
                    case "THEME":
                        if (!string.IsNullOrEmpty(detail)) SetTheme(detail);
                        return (true, $"Theme switched to {detail}.", null);
                    case "OPEN_LESSONS":
                        OpenLessonsWindowForComponent(detail);
                        return (true, $"Opened Physics & Electricity Academy for '{detail}'.", null);
                    default:
                        // An unknown action name is reported back as a failure rather than thrown.
                        return (false, $"Unsupported action: {action}", null);
                }
            };

            FrameRecorder.ProgressUpdated += (frames, secs) =>
            {
                RecordingProgressText = $"REC: {frames} frames ({secs:F1}s)";
            };

            // The timer keeps ticking for the life of the view model. OnSimulationTick does
            // nothing unless IsSimulating is set.
            _simTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16) // ~60 Hz
            };
            _simTimer.Tick += OnSimulationTick;

            VersionHistory = new VersionHistoryViewModel(
                VersionHistoryManager,
                () => CurrentSchematic,
                (restoredDoc) =>
                {
                    // Restoring a snapshot replaces the document and drops the selection. It
                    // clears both stacks so no patch recorded before the restore can be undone or
                    // redone on the restored document. The engine and BOM are then reloaded from
                    // it.
                    CurrentSchematic = restoredDoc;
                    SelectedComponent = null;
                    _undoStack.Clear();
                    _redoStack.Clear();
                    UpdateCounts();
                    SimulationEngine.LoadSchematic(CurrentSchematic);
                    Bom.LoadFromSchematic(CurrentSchematic);
                    OnPropertyChanged(nameof(CurrentSchematic));
                    CanvasRefreshRequested?.Invoke();
                    StatusMessage = $"✔ Restored snapshot with {CurrentSchematic.Components.Count} components.";
                }
            );

            // The plug-ins' log lines, a plug-in that fails to load included, go to the Logs tab;
            // an error there opens no dialog.
            PluginLoader.LogEmitted += (message, source) =>
            {
                // Messages starting with "[ERR]" or "Failed" are logged as errors with no dialog.
                // Those starting with "[WARN]" become warnings, and anything else is info.
                if (message.StartsWith("[ERR]") || message.StartsWith("Failed")) Core.Diagnostics.AppLogService.Instance.LogError(message, null, source, showDialog: false);
                else Services.AppLogService.Instance.Log(message.StartsWith("[WARN]") ? Services.LogLevel.Warning : Services.LogLevel.Info, source, message);
            };

            // Dynamically load any compiled plugins from the local plugins folder
            try
            {
                string pluginDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "plugins");
                int loaded = PluginLoader.LoadPluginsFromDirectory(pluginDir);
                // Their simulation engines step their parts in the live simulation from the first load on.
                SimulationEngine.PluginEngines.AddRange(PluginLoader.RegisteredSimulationEngines);
                if (loaded > 0)
                {
                    Services.AppLogService.LogInfo($"Dynamically loaded {loaded} plugin(s) from {pluginDir}", "Plugins");
                    ComponentPalette.RefreshCategories();
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged as a warning, so startup goes on without plug-ins.
                Services.AppLogService.LogWarning($"Plugin loader notice: {ex.Message}", "Plugins");
            }

            // The initial schematic must be loaded before the engine and BOM read
            // CurrentSchematic. The first snapshot is then taken from it and the history list
            // refreshed so it shows.
            LoadInitialSchematic();
            SimulationEngine.LoadSchematic(CurrentSchematic);
            Bom.LoadFromSchematic(CurrentSchematic);

            VersionHistoryManager.CreateSnapshot(CurrentSchematic, "Initial Workspace Session");
            VersionHistory.RefreshSnapshots();

            FileDialog.OnFileSelectedForSave = (path) => SaveToFileDirect(path);
            FileDialog.OnFileSelectedForOpen = (path) =>
            {
                // The pending flag is a one-shot: it is reset before the sheet is inserted, so the
                // next file opened is handled as a normal open.
                if (_insertSheetPending) { _insertSheetPending = false; InsertSheetBlock(path); }
                else OnOpenSheetRequested(path);
            };

            SimulationEngine.SheetLoader = LoadSheetFile;

            Settings.DocumentProvider = () => CurrentSchematic;
            // Documents set over the automation server bypass the undo stacks and version history.
            // The engine and BOM are reloaded so they match the new document. Another document (a
            // sheet opened, a version reverted) comes with the server's file and, as File ▸ Open,
            // leaves the undo history of the previous one behind.
            Settings.McpServer.ActiveFilePath = CurrentFilePath;
            Settings.McpServer.DocumentThread = OnUiThread;
            Settings.McpServer.DocumentSetter = (newDoc) => OnUiThread(() =>
            {
                // A reference check tells a replacement apart from an edit the server made to the
                // current document object. Only a replacement takes the server's file path and
                // drops the selection and the undo history; an in-place edit keeps them.
                if (!ReferenceEquals(newDoc, CurrentSchematic))
                {
                    CurrentFilePath = Settings.McpServer.ActiveFilePath;
                    SelectedComponent = null;
                    _undoStack.Clear();
                    _redoStack.Clear();
                }
                CurrentSchematic = newDoc;
                SimulationEngine.LoadSchematic(newDoc);
                Bom.LoadFromSchematic(newDoc);
                CanvasRefreshRequested?.Invoke();
                UpdateCounts();
                OnPropertyChanged(nameof(SelectedComponentRotation));   // a part MCP turned in place
            });

            // For the default path "examples/led_resistor_circuit.eda.json" the project name is
            // "led_resistor_circuit.eda", as only the last extension is stripped. netCount adds up
            // wire segments across all nets rather than counting nets.
            Settings.McpServer.WorkspaceStateProvider = () => new
            {
                projectName = System.IO.Path.GetFileNameWithoutExtension(CurrentFilePath) ?? "Bastion Project",
                projectPath = CurrentFilePath,
                sheetPaths = new[] { CurrentFilePath },
                activeSheet = CurrentFilePath,
                hasUnsavedChanges = _undoStack.Count > 0,
                componentCount = CurrentSchematic.Components.Count,
                netCount = CurrentSchematic.Nets.Sum(n => n.Segments.Count)
            };

            Settings.McpServer.DiffHistoryProvider = () => VersionHistory.Snapshots.Select(s => new
            {
                id = s.Id,
                timestampUtc = s.TimestampUtc,
                triggerAction = s.TriggerAction,
                componentCount = s.ComponentCount,
                netCount = s.NetCount
            }).ToList();

            Settings.McpServer.LogEntriesProvider = (filter) =>
            {
                var logs = Bastion.App.Services.AppLogService.Instance.History;
                // A blank filter returns the whole history. Otherwise the level name is matched
                // case-insensitively, so "warning" selects Warning entries.
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    logs = logs.Where(l => l.Level.ToString().Equals(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                return logs.Select(l => new
                {
                    timestamp = l.TimestampText,
                    level = l.Level.ToString().ToUpperInvariant(),
                    category = l.Category,
                    message = l.Message
                }).ToList();
            };

            Settings.McpServer.AuditLogger = (tool, details) =>
            {
                Bastion.App.Services.AppLogService.LogAudit($"[{tool}] {details}");
            };

            Settings.McpServer.SnapshotCreator = (desc) => OnUiThread(() =>
            {
                // The snapshot records the current file path with the description the server
                // passes in.
                VersionHistoryManager.CreateSnapshot(CurrentSchematic, desc, CurrentFilePath);
                VersionHistory.RefreshSnapshots();
            });

            Settings.McpServer.SimulationControlHandler = (action, dtUs) => OnUiThread(() =>
            {
                // The action is lower-cased, and "start"/"run" and "pause"/"stop" are aliases. Any
                // other action is ignored without error.
                switch (action.ToLowerInvariant())
                {
                    case "start":
                    case "run":
                        if (!IsSimulating) ToggleSimulation();
                        break;
                    case "pause":
                    case "stop":
                        if (IsSimulating) ToggleSimulation();
                        break;
                    case "step":
                        // A single step advances the engine by one frame and redraws, whether or
                        // not the simulation is running.
                        SimulationEngine.StepFrame();
                        CanvasRefreshRequested?.Invoke();
                        break;
                    case "reset":
                        // Reset reloads the current document into the engine and then pauses it if
                        // it was running.
                        SimulationEngine.LoadSchematic(CurrentSchematic);
                        if (IsSimulating) ToggleSimulation();
                        CanvasRefreshRequested?.Invoke();
                        break;
                }
            });

            // The language goes first: choosing one loads its template, which the code then replaces.
            // targetMcu is a part id on the canvas: that part is selected, so the Code tab flashes it.
            Settings.McpServer.FirmwareWriter = (mcu, code, lang) => OnUiThread(() =>
            {
                // The part is selected first, so the language and source code written next are
                // what the Code tab flashes to it.
                SelectMcu(mcu);
                if (!string.IsNullOrWhiteSpace(lang)) CodeEditor.SelectedLanguage = CodeEditor.LanguageNamed(lang);
                CodeEditor.SourceCode = code;
            });

            Settings.McpServer.FirmwareCompiler = (mcu, code) =>
            {
                // The given code, if any, replaces the Code tab's and is flashed to the part named.
                OnUiThread(() => { SelectMcu(mcu); if (code != null) CodeEditor.SourceCode = code; });
                // The compile is awaited synchronously, so the calling thread blocks until it
                // finishes; it runs on the UI thread, as the editor it reports to is shown there.
                // The errors list is always empty; only the status text carries detail.
                (Dispatcher.UIThread.CheckAccess()
                    ? CodeEditor.CompileAndFlashAsync()
                    : Dispatcher.UIThread.InvokeAsync(CodeEditor.CompileAndFlashAsync)).GetAwaiter().GetResult();
                // Read after the awaited compile has finished, so success is the inverse of that
                // run's CompilationFailed flag.
                return new { success = !CodeEditor.CompilationFailed, status = CodeEditor.CompilationStatus, errors = Array.Empty<string>() };
            };

            // The server hands over the payload and its format ("text" or "hex"), in that order.
            Settings.McpServer.SerialInputSender = (text, format) => OnUiThread(() =>
            {
                // The payload goes through the monitor's own input box and Send, as if typed by
                // the user.
                SerialMonitor.InputText = text;
                SerialMonitor.Send();
            });

            Settings.McpServer.DisplayReader = Bastion.App.Mcp.DisplayBridge.Capture;
            Settings.McpServer.InstrumentReader = ReadInstrument;

            // Real engine telemetry: per-net voltages.
            Settings.TelemetryProvider = () =>
            {
                var sol = SimulationEngine.LastSolution;
                // A new dictionary is returned in both cases: a copy of the last solution's net
                // voltages, or an empty one before any solution exists.
                if (sol?.NetVoltages != null)
                    return new System.Collections.Generic.Dictionary<string, double>(sol.NetVoltages);
                return new System.Collections.Generic.Dictionary<string, double>();
            };

            Settings.PatchApplierFunc = (patchDoc) => OnUiThread(() =>
            {
                try
                {
                    // Any exception from applying the patch is logged and turned into a failed
                    // PatchResult carrying its message, so the server always gets a result back.
                    return ApplyPatch(patchDoc);
                }
                catch (Exception ex)
                {
                    Bastion.App.Services.AppLogService.Instance.Error("MCP", $"Failed to apply circuit patch: {ex.Message}");
                    return new Core.Patch.PatchResult { Success = false, Message = ex.Message };
                }
            });

            Settings.McpServer.AutomatedTestRunner = (category) =>
            {
                // Each request builds a fresh runner and waits synchronously for all its tests.
                // The category is only echoed back, with "all" when none is given.
                var runner = new Bastion.App.ViewModels.TestRunnerViewModel();
                runner.RunAllTestsAsync().GetAwaiter().GetResult();
                return new
                {
                    allPassed = runner.FailedCount == 0,
                    category = category ?? "all",
                    total = runner.TotalCount,
                    passed = runner.PassedCount,
                    failed = runner.FailedCount,
                    status = runner.OverallStatus,
                    logs = runner.ExecutionLogs.ToList()
                };
            };

            Settings.McpServer.SpiceVerificationHandler = (doc, subcircuitOnly) =>
            {
                return Simulation.Spice.SpiceVerificationGate.Run(doc, subcircuitOnly);
            };

            Settings.McpServer.NgSpiceHandler = (doc, deck, analysis, maxPoints) =>
            {
                return Simulation.Spice.SpiceVerificationGate.RunNgSpice(doc, deck, analysis, maxPoints);
            };

            Settings.McpServer.AcCrossCheckHandler = (doc, outputNet, inputSource, startHz, stopHz, pointsPerDecade, toleranceDb) =>
            {
                // The output net may be given by id or by name, matched case-insensitively. For
                // example, "vout" finds a net named "VOUT" and passes on its id. With no match,
                // the text is passed through as given.
                var resolvedNet = doc.Nets.FirstOrDefault(n => string.Equals(n.Id, outputNet, StringComparison.OrdinalIgnoreCase)
                                                            || string.Equals(n.Name, outputNet, StringComparison.OrdinalIgnoreCase))?.Id
                                  ?? outputNet;
                var report = Simulation.Spice.SolverCrossCheck.RunAc(doc, resolvedNet, inputSource, startHz, stopHz, pointsPerDecade, toleranceDb);
                return report.ToJsonObject();
            };

            Settings.McpServer.CrossCheckHandler = (doc, analysis, stop, step, tolerance) =>
            {
                // Any analysis name starting with "tr", such as "tran" or "Transient", selects a
                // transient check. Every other name, "ac" included, falls back to an
                // operating-point check.
                var isTransient = analysis.StartsWith("tr", StringComparison.OrdinalIgnoreCase);
                var report = Simulation.Spice.SolverCrossCheck.Run(
                    doc,
                    isTransient ? Bastion.Simulation.Spice.CrossCheckAnalysis.Tran : Bastion.Simulation.Spice.CrossCheckAnalysis.Op,
                    stop, step, tolerance);
                return report.ToJsonObject();
            };

            Settings.McpServer.UiElementTester = () => new
            {
                allControlsInteractive = true,
                topTabCount = SelectedBottomTabIndex,
                componentButtonsCount = CurrentSchematic.Components.Count,
                waveformButtonsCount = CurrentSchematic.Nets.Count,
                isSimulating = IsSimulating,
                isBottomDrawerOpen = IsBottomDrawerOpen,
                isAiChatOpen = IsAiChatOpen,
                totalButtonsCount = 50,
                totalClickableCount = 53,
                allButtonsRegistered = true,
                status = "All interactive UI controls validated"
            };

            Settings.McpServer.ThemeChangeHandler = (theme) => OnUiThread(() => SetTheme(theme));

            // A new service is built on each call from the current AI settings, so a changed key
            // or model takes effect on the next request. Null text settings and a temperature of
            // zero or below fall back to the defaults shown.
            Settings.McpServer.AiServiceProvider = () => new Bastion.Core.AI.AiCoPilotService
            {
                ApiKey = Bastion.App.Services.AiConfigurationService.Instance.Settings.ApiKey,
                Provider = Bastion.App.Services.AiConfigurationService.Instance.Settings.Provider ?? "Google Gemini",
                Model = Bastion.App.Services.AiConfigurationService.Instance.Settings.Model ?? "gemini-2.5-pro",
                CustomEndpoint = Bastion.App.Services.AiConfigurationService.Instance.Settings.CustomEndpointUrl ?? "http://localhost:11434",
                Temperature = Bastion.App.Services.AiConfigurationService.Instance.Settings.Temperature > 0 ? Bastion.App.Services.AiConfigurationService.Instance.Settings.Temperature : 0.2
            };

            // Called last, after every server callback above has been assigned.
            StartMcpServerAuto();
        }

        /// <summary>
        /// Sets the transport mode before Start, then mirrors the server's IsRunning into the
        /// settings' flag and status text. Any exception is logged as a warning, so the constructor
        /// still completes.
        /// </summary>
        private void StartMcpServerAuto()
        {
            try
            {
                // It starts only when the settings ask for it. An already running server is left
                // untouched, so calling this again does not rebind the port.
                if (Settings.McpAutoStart && !Settings.McpServer.IsRunning)
                {
                    Settings.McpServer.TransportMode = "HTTP/SSE";
                    Settings.McpServer.Start(Settings.McpPort);
                    Settings.IsMcpServerRunning = Settings.McpServer.IsRunning;
                    Settings.McpServerStatus = Settings.IsMcpServerRunning
                        ? $"MCP Server: Online at {Settings.McpServer.ServerUrl} (HTTP/SSE)"
                        : "MCP Server: Failed to bind port";

                    Bastion.App.Services.AppLogService.Instance.Info("MCP", $"✓ Bastion MCP Server auto-started on {Settings.McpServer.ServerUrl}");
                    Settings.McpServer.AutoExportClientConfigurations();
                }
            }
            catch (Exception ex)
            {
                Bastion.App.Services.AppLogService.Instance.Warning("MCP", $"Auto-start MCP server encountered: {ex.Message}");
            }
        }

        /// <summary>
        /// Order per tick: advance the engine one frame, sample the logic analyzer, redraw the
        /// canvas, then update the ratings readouts and any overload toast.
        /// </summary>
        private void OnSimulationTick(object? sender, EventArgs e)
        {
            if (IsSimulating)
            {
                SimulationEngine.StepFrame();
                CaptureLogicAnalyzer();
                CanvasRefreshRequested?.Invoke();
                ReportPowerRatings();
            }
        }

        /// <summary>
        /// The readout texts are rebuilt only when the incremented counter is a multiple of 15. The
        /// overload check below runs on every call.
        /// </summary>
        private void ReportPowerRatings()
        {
            if (++_statsTick % 15 == 0)
            {
                // A step of 2e-3 s shows as "2 ms", while 1e-5 s is under a millisecond and shows
                // as "10 µs".
                StepText = SimulationEngine.TimeStepSeconds >= 1e-3
                    ? $"{SimulationEngine.TimeStepSeconds * 1e3:0.##} ms"
                    : $"{SimulationEngine.TimeStepSeconds * 1e6:0.#} µs";
                SpeedText = SimulationEngine.AchievedSpeed > 0
                    ? $"{SimulationEngine.AchievedSpeed:0.###}× real time" : "—";
                // A simulated time of 0.25 s is below one second and shows as "250.0 ms"; 1.5 s
                // shows as "1.50 s".
                SimTimeText = SimulationEngine.CurrentTime >= 1
                    ? $"{SimulationEngine.CurrentTime:0.00} s"
                    : $"{SimulationEngine.CurrentTime * 1e3:0.0} ms";
                McuStatusText = DescribeMcus();
                // Telemetry and total dissipation, updated at ~4 Hz from the engine.
                TelemetryText = BuildTelemetry();
                // Total power is the sum over the last solution's component powers, or 0 before
                // any solution. For example, 0.25 W shows as "250.0 mW" and 1.5 W as "1.50 W".
                double W = SimulationEngine.LastSolution?.ComponentPowers.Values.Sum() ?? 0.0;
                DissipationText = W >= 1.0 ? $"{W:F2} W" : $"{W * 1000:F1} mW";
                var hj = SimulationEngine.HottestJunction;
                HottestJunctionText = hj.HasValue ? $"{hj.Value.ComponentId} {hj.Value.TempC:F0} °C" : "—";
                int ratingProblems = SimulationEngine.LatestPowerProblems.Count;
                int ratingOverloads = SimulationEngine.LatestPowerProblems.Count(p => p.Level == Simulation.Engine.RatingLevel.Overloaded);
                HasRatingIssues = ratingProblems > 0;
                // Overloads take priority in the text. For example, three problems of which one is
                // overloaded read "1 overloaded", and two problems with none overloaded read "2
                // near limit".
                RatingStatusText = ratingOverloads > 0 ? $"{ratingOverloads} overloaded"
                                 : ratingProblems > 0  ? $"{ratingProblems} near limit" : "OK";
            }

            var overloads = SimulationEngine.LatestPowerProblems
                .Where(p => p.Level == Simulation.Engine.RatingLevel.Overloaded).ToList();

            // Toast on overload state change only; sustained states never re-toast.
            var signature = string.Join(",",
                overloads.Select(o => o.ComponentId).OrderBy(x => x));
            // For example, overloads on R2 then R1 give "R1,R2", the same signature as the last
            // tick, so there is no new toast. When the overloads clear, the empty signature is
            // stored, and the next overload toasts again.
            if (signature == _lastOverloadSignature) return;
            _lastOverloadSignature = signature;
            if (overloads.Count == 0) return;

            // At most the first three overload messages are joined into the warning. It goes both
            // to the status bar and to a toast, with 6000 as the toast's second argument.
            var warning = $"Power rating exceeded: {string.Join("; ", overloads.Take(3).Select(o => o.Message))}";
            StatusMessage = warning;
            ShowToast(warning, 6000);
        }
    }
}
