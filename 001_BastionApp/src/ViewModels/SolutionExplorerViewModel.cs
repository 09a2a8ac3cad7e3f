/*
 * Builds the workspace tree that the explorer view binds to through RootNodes, and raises
 * OpenSheetRequested with a file path when a sheet node is selected. The tree has fixed groups for
 * example sheets, subcircuits and modules, plus extra sheet files found by scanning the examples
 * folder and the files that the sync service reports as remote. The sync service's StatusChanged
 * event drives SyncStatusText and IsSyncing. The sync command runs a workspace sync and then
 * rebuilds the whole tree, so remote files show up only after a rebuild.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Storage;

namespace Bastion.App.ViewModels
{
    /// <summary>
    /// ViewModel for the Altium-style Solution Explorer panel.
    /// Manages workspaces, sheets, modules, and Google Drive sync.
    /// </summary>
    public partial class SolutionExplorerViewModel : ObservableObject
    {
        private readonly GoogleDriveSyncService _syncService;

        public event Action<string>? OpenSheetRequested;

        [ObservableProperty]
        private ExplorerNode? _selectedNode;

        [ObservableProperty]
        private string _syncStatusText = "Google Drive: Synced";

        [ObservableProperty]
        private bool _isSyncing;

        public ObservableCollection<ExplorerNode> RootNodes { get; } = new();

        public SolutionExplorerViewModel(GoogleDriveSyncService syncService)
        {
            _syncService = syncService;
            _syncService.StatusChanged += OnSyncStatusChanged;

            // The tree is built only after _syncService is assigned, because BuildTree reads its
            // RemoteFiles.
            BuildTree();
        }

        private void OnSyncStatusChanged(SyncStatus status, string message)
        {
            SyncStatusText = "Google Drive: " + message;
            // IsSyncing is true only while the reported status is Syncing, and any other status
            // clears it.
            IsSyncing = status == SyncStatus.Syncing;
        }

        /// <summary>
        /// The toolkit calls this generated hook only when SelectedNode changes to a different
        /// value, so reselecting the current node does not open it again.
        /// </summary>
        partial void OnSelectedNodeChanged(ExplorerNode? value)
        {
            // Only sheet nodes that have a path open a sheet. Workspace groups, modules and cloud
            // nodes are built without a path, so selecting them raises nothing.
            if (value != null && value.Type == ExplorerItemType.Sheet && !string.IsNullOrEmpty(value.FilePath))
            {
                OpenSheetRequested?.Invoke(value.FilePath);
            }
        }

        public void BuildTree()
        {
            // Clearing first makes each call a full rebuild rather than an append, which is what
            // lets the sync command call this again.
            RootNodes.Clear();

            var workspaceNode = new ExplorerNode("Bastion Workspace", ExplorerItemType.Workspace);
            
            // Sheets
            var sheetsNode = new ExplorerNode("Verified Examples & Sheets", ExplorerItemType.Workspace);
            var resolvedExamples = ResolveExamplesDirectory();

            var exampleSheets = new[]
            {
                ("voltage_divider.eda.json", "01: Precision Voltage Divider (12V / 1k+2k)", "Physics"),
                ("rc_transient_step.eda.json", "02: RC Transient Step Response (tau=1.0s)", "Transient"),
                ("rlc_tank_oscillator.eda.json", "03: RLC Tank Damped Oscillator", "Oscillator"),
                ("diode_rectifier_limiter.eda.json", "04: Diode Limiter & LED Rectifier", "Non-linear"),
                ("mixed_signal_logic.eda.json", "05: Mixed-Signal Logic (74HC Gates + DAC)", "Digital"),
                ("mcu_i2c_sensor_workbench.eda.json", "06: MCU I2C Sensor Workbench", "Firmware"),
                ("led_resistor_circuit.eda.json", "07: LED Current Limiter (Baseline DC)", "Active"),
                
                ("rp2040_blinky.eda.json", "08: RP2040 Pico Blinky (GPIO25 LED)", "RP2040"),
                ("motor_driver_l293d.eda.json", "09: L293D H-Bridge DC Motor Driver", "Motor"),
                ("stm32_sensor_hub.eda.json", "10: STM32 Multi-Sensor Hub (DS18B20+HC-SR04+BMP280)", "STM32"),
                ("bjt_audio_amplifier.eda.json", "11: 2N3904 Class-A BJT Audio Preamp (Av=40x)", "Audio"),
                ("bridge_rectifier_power_supply.eda.json", "12: AC Full-Wave Bridge Rectifier & 5.1V Zener", "Power"),
                ("opamp_noninverting_amp.eda.json", "13: LM358 Non-Inverting Op-Amp Preamp (Gain 11x)", "OpAmp"),
                ("esp32_oled_weather_node.eda.json", "14: ESP32 IoT Node (SSD1306 OLED + BMP280)", "IoT"),
                ("digital_half_adder.eda.json", "15: 74HC Binary Half-Adder (XOR Sum + AND Carry)", "Logic"),
                ("timer_555_monostable.eda.json", "16: 555 Monostable One-Shot Pulse Timer (T=1.1s)", "Timer")
            };

            // This is a case-insensitive set of file names already in the tree, which the
            // directory scan below uses to skip duplicates. For example, a file named
            // "Voltage_Divider.eda.json" on disk is treated as the listed voltage_divider entry.
            var addedSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (fileName, displayName, subtitle) in exampleSheets)
            {
                // The absolute path is used only when the resolved folder holds this exact file.
                // Otherwise the relative path is kept, so a missing file still appears in the tree
                // under its display name.
                string fullPath = resolvedExamples != null && File.Exists(Path.Combine(resolvedExamples, fileName))
                    ? Path.Combine(resolvedExamples, fileName)
                    : Path.Combine("examples", fileName);

                sheetsNode.Children.Add(new ExplorerNode(displayName, ExplorerItemType.Sheet, fullPath, subtitle));
                addedSheets.Add(fileName);
            }
            // Both subcircuit files are marked as added so the scan does not also list them as
            // Custom sheets, since they get their own group below.
            addedSheets.Add("subcircuit_555_astable.eda.json");
            addedSheets.Add("subcircuit_sallen_key_lpf.eda.json");

            // Dynamically enumerate any additional custom .eda.json sheets in the examples directory
            if (resolvedExamples != null && Directory.Exists(resolvedExamples))
            {
                try
                {
                    // The scan includes subfolders but dedupes on the bare file name, so a second
                    // file with the same name in another subfolder is left out.
                    var jsonFiles = Directory.GetFiles(resolvedExamples, "*.eda.json", SearchOption.AllDirectories);
                    foreach (var file in jsonFiles)
                    {
                        string name = Path.GetFileName(file);
                        if (!addedSheets.Contains(name))
                        {
                            sheetsNode.Children.Add(new ExplorerNode(name, ExplorerItemType.Sheet, file, "Custom"));
                            addedSheets.Add(name);
                        }
                    }
                }
                catch { /* ignore directory scanner access exceptions */ }
            }

            workspaceNode.Children.Add(sheetsNode);

            // Subcircuits
            var multiNode = new ExplorerNode("Subcircuits & Hierarchies", ExplorerItemType.Workspace);
            var subcircuits = new[]
            {
                ("subcircuit_555_astable.eda.json", "555 Astable Clock Gen (≈1Hz)", "Oscillator"),
                ("subcircuit_sallen_key_lpf.eda.json", "Active Low-Pass Sallen-Key Filter (fc≈1.6kHz)", "Filter")
            };
            foreach (var (fileName, displayName, subtitle) in subcircuits)
            {
                string fullPath = resolvedExamples != null && File.Exists(Path.Combine(resolvedExamples, fileName))
                    ? Path.Combine(resolvedExamples, fileName)
                    : Path.Combine("examples", fileName);

                multiNode.Children.Add(new ExplorerNode(displayName, ExplorerItemType.Sheet, fullPath, subtitle));
            }
            workspaceNode.Children.Add(multiNode);

            // Modules (.edamod)
            var modulesNode = new ExplorerNode("Custom Modules (.edamod)", ExplorerItemType.Workspace);
            modulesNode.Children.Add(new ExplorerNode("BME280 Environment Sensor", ExplorerItemType.Module));
            workspaceNode.Children.Add(modulesNode);

            // Cloud Sync (Google Drive)
            var cloudNode = new ExplorerNode("Google Drive (Cloud Sync)", ExplorerItemType.CloudFolder, subtitle: "Connected");
            foreach (var file in _syncService.RemoteFiles)
            {
                cloudNode.Children.Add(new ExplorerNode(file.Name, ExplorerItemType.CloudFile, subtitle: "Drive"));
            }
            workspaceNode.Children.Add(cloudNode);

            RootNodes.Add(workspaceNode);
        }

        /// <summary>
        /// Returns the first candidate folder that exists and has at least one *.eda.json file
        /// directly inside it, as a full path with any ".." segments resolved. The candidates are
        /// checked in order: the current directory, the base directory, four levels above the base,
        /// and two levels above the base. If none qualifies, the search walks up from the current
        /// directory.
        /// </summary>
        private static string? ResolveExamplesDirectory()
        {
            var relativeCandidates = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "examples"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "examples"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "examples"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "examples")
            };

            foreach (var candidate in relativeCandidates)
            {
                if (Directory.Exists(candidate) && Directory.GetFiles(candidate, "*.eda.json").Length > 0)
                    return Path.GetFullPath(candidate);
            }

            var current = new DirectoryInfo(Directory.GetCurrentDirectory());
            // Hop 0 is the current directory itself, so this checks it and up to four parents, and
            // stops early at the filesystem root when Parent is null.
            for (int hop = 0; hop < 5 && current != null; current = current.Parent, hop++)
            {
                var candidate = Path.Combine(current.FullName, "examples");
                if (Directory.Exists(candidate) && Directory.GetFiles(candidate, "*.eda.json").Length > 0)
                    return Path.GetFullPath(candidate);
            }

            // A null result makes BuildTree fall back to relative paths and skip the directory
            // scan.
            return null;
        }

        /// <summary>
        /// The toolkit drops the Async suffix when it generates the command, so views bind to
        /// SyncGoogleDriveCommand.
        /// </summary>
        [RelayCommand]
        public async Task SyncGoogleDriveAsync()
        {
            // IsSyncing is set here as well as by the service's status events. It is cleared only
            // after the tree has been rebuilt with the new remote file list.
            IsSyncing = true;
            await _syncService.SyncWorkspaceAsync("examples");
            BuildTree();
            IsSyncing = false;
        }

        [RelayCommand]
        public void SelectNode(ExplorerNode node)
        {
            // A command parameter coming from a binding can be null, and the method ignores it in
            // that case.
            if (node == null) return;
            SelectedNode = node;
            if (node.Type == ExplorerItemType.Sheet && !string.IsNullOrEmpty(node.FilePath))
            {
                OpenSheetRequested?.Invoke(node.FilePath);
            }
        }
    }
}
