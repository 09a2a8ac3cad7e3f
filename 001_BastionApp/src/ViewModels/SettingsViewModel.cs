/*
 * Holds an editable copy of the AI, distributor, MCP, Google Drive and curriculum settings, loaded
 * from the shared configuration singletons when constructed and written back only by the Apply
 * helpers and Save. The AI, distributor and Drive sections each copy form values into a shared
 * settings object before they save, test or sync, so those actions see unsaved edits. Model lists
 * come from the discovery service, and SetModels keeps a wanted model id selected across
 * refreshes. MCP port, transport and auto-start are loaded and saved through McpSettings, separate
 * from the other services. All saves go through TrySave, which turns I/O failures into a status
 * message instead of an exception.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Bastion.App.Services;
using Bastion.Core.AI;
using Bastion.Core.Bom;
using Bastion.Core.Education;
using Bastion.Core.Mcp;
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Core.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels;

/// <summary>
/// Preferences for the AI co-pilot, the distributor keys, the MCP server, Google Drive and the
/// curriculum repository. Edits stay in this view model until Save writes them into the shared
/// configuration services, which every other user of those settings reads. It also owns the MCP
/// server, since the server's port and transport are settings and the main window wires its hooks.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Used as the key box's password character while the key is hidden; ApiKeyPasswordChar
    /// switches to '\0', which shows the text.
    /// </summary>
    private const char HiddenKeyChar = '●';

    /// <summary>
    /// Supplies the built-in model list when the provider changes and the live list when
    /// DiscoverModels runs.
    /// </summary>
    private readonly AiModelDiscoveryService _modelDiscovery = new();
    /// <summary>
    /// Keeps the caller's function as given, so the getter returns what was set while the server
    /// holds a wrapper around it.
    /// </summary>
    private Func<Dictionary<string, double>>? _telemetryProvider;

    public SettingsViewModel()
    {
        // Subscribed before anything starts the server, so every server log line reaches the app
        // log under the MCP category.
        McpServer.LogMessageReceived += message => AppLogService.LogInfo(message, "MCP");
        LoadFrom(AiConfigurationService.Instance.Settings, DistributorConfigService.Instance.Settings,
            GoogleDriveConfigService.Instance.Settings, CurriculumSyncService.Instance.Config);
        // MCP values come from their own store; setting the transport here also pushes it into the
        // server through OnSelectedMcpTransportModeChanged.
        var mcp = McpSettings.Load();
        McpPort = mcp.Port;
        McpAutoStart = mcp.AutoStart;
        SelectedMcpTransportMode = mcp.Transport;
    }

    /// <summary>
    /// Raised by Save only when every save succeeded.
    /// </summary>
    public event Action? RequestClose;

    [ObservableProperty] private string _statusMessage = string.Empty;

    // ---- AI co-pilot ----

    public List<string> AvailableProviders { get; } = new()
    {
        "Google Gemini", "Anthropic Claude", "OpenAI", "Ollama (Local)", "Offline (Deterministic CAD)"
    };

    [ObservableProperty] private string _selectedProvider = string.Empty;
    [ObservableProperty] private string _apiKey = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ApiKeyPasswordChar), nameof(ApiKeyVisibilityButtonText))]
    private bool _isApiKeyVisible;

    public char ApiKeyPasswordChar => IsApiKeyVisible ? '\0' : HiddenKeyChar;
    public string ApiKeyVisibilityButtonText => IsApiKeyVisible ? "Hide" : "Show";

    public ObservableCollection<AiModelInfo> AvailableModels { get; } = new();
    [ObservableProperty] private AiModelInfo? _selectedModel;
    [ObservableProperty] private bool _isDiscoveringModels;
    [ObservableProperty] private string _customEndpointUrl = string.Empty;
    [ObservableProperty] private double _temperature;
    [ObservableProperty] private string _customSystemPrompt = string.Empty;

    /// <summary>
    /// Flipping the flag also refreshes ApiKeyPasswordChar and the button text through the
    /// NotifyPropertyChangedFor attributes.
    /// </summary>
    [RelayCommand]
    private void ToggleApiKeyVisibility() => IsApiKeyVisible = !IsApiKeyVisible;

    /// <summary>A new provider starts from its built-in model list until discovery asks the endpoint.</summary>
    partial void OnSelectedProviderChanged(string value) =>
        SetModels(_modelDiscovery.GetFallbackModels(value), null);

    [RelayCommand]
    private async Task DiscoverModelsAsync()
    {
        // The flag is cleared in finally, so a failing discovery does not leave the form stuck
        // busy; the exception still reaches the command.
        IsDiscoveringModels = true;
        try
        {
            var models = await _modelDiscovery.DiscoverModelsAsync(SelectedProvider, ApiKey, CustomEndpointUrl);
            // Passing the current id keeps the user's choice selected if the endpoint still lists
            // it, or re-adds it if not.
            SetModels(models, SelectedModel?.Id);
            StatusMessage = $"{models.Count} model(s) available from {SelectedProvider}.";
        }
        finally
        {
            IsDiscoveringModels = false;
        }
    }

    /// <summary>
    /// Keeps the wanted model selected; one the list lacks (e.g. a saved custom model) is added so
    /// that it is not lost.
    /// </summary>
    private void SetModels(IEnumerable<AiModelInfo> models, string? wantedId)
    {
        AvailableModels.Clear();
        foreach (var m in models) AvailableModels.Add(m);
        // With models A, B, C and wantedId "my-model", none matches, so "my-model" is inserted at
        // index 0 and selected, giving four entries; a blank wantedId adds nothing and selects the
        // first entry, or null on an empty list.
        if (!string.IsNullOrWhiteSpace(wantedId) && AvailableModels.All(m => m.Id != wantedId))
            AvailableModels.Insert(0, new AiModelInfo(wantedId, wantedId, SelectedProvider, string.Empty));
        SelectedModel = AvailableModels.FirstOrDefault(m => m.Id == wantedId) ?? AvailableModels.FirstOrDefault();
    }

    // ---- Supply chain ----

    [ObservableProperty] private string _octopartApiKey = string.Empty;
    [ObservableProperty] private string _digiKeyClientId = string.Empty;
    [ObservableProperty] private string _digiKeyClientSecret = string.Empty;
    [ObservableProperty] private string _mouserApiKey = string.Empty;
    [ObservableProperty] private string _lcscApiKey = string.Empty;

    /// <summary>SupplyChainSettings has no Newark key, so this one lives for the session only.</summary>
    [ObservableProperty] private string _newarkApiKey = string.Empty;

    public List<string> AvailableCurrencies { get; } = new() { "USD", "EUR", "GBP", "JPY", "CNY", "CAD", "AUD", "CHF" };
    [ObservableProperty] private string _preferredCurrency = "USD";
    [ObservableProperty] private string _supplyChainStatusText = "Distributors without a key use the offline catalogue prices.";

    [RelayCommand]
    private async Task TestSupplyChainConnectionsAsync()
    {
        // Copies the form into the shared settings first, so the test uses the keys as typed even
        // before Save.
        ApplySupplyChain(DistributorConfigService.Instance.Settings);
        var client = new MultiDistributorSupplyChainClient(DistributorConfigService.Instance.Settings);
        var lines = new List<string>();
        // Only these four are tested, one after another; the status text waits for the slowest
        // total of all four.
        foreach (var distributor in new[] { "Octopart", "DigiKey", "Mouser", "LCSC" })
        {
            var (_, message, latencyMs) = await client.TestDistributorConnectionAsync(distributor);
            lines.Add($"{distributor}: {message} ({latencyMs} ms)");
        }
        SupplyChainStatusText = string.Join(Environment.NewLine, lines);
    }

    [RelayCommand]
    private void SaveDistributorConfig()
    {
        ApplySupplyChain(DistributorConfigService.Instance.Settings);
        // On failure TrySave has already written the error into StatusMessage, which is shown here
        // instead of the path.
        SupplyChainStatusText = TrySave(DistributorConfigService.Instance.Save)
            ? $"Saved to {DistributorConfigService.Instance.ActiveConfigPath}."
            : StatusMessage;
    }

    private void ApplySupplyChain(SupplyChainSettings s)
    {
        // The Octopart field is stored under the settings' Nexar client id.
        s.NexarClientId = OctopartApiKey;
        s.DigiKeyClientId = DigiKeyClientId;
        s.DigiKeyClientSecret = DigiKeyClientSecret;
        s.MouserApiKey = MouserApiKey;
        s.LcscApiKey = LcscApiKey;
        s.Currency = PreferredCurrency;
    }

    // ---- MCP server ----

    public BastionMcpServer McpServer { get; } = new();

    /// <summary>The port the server is started on; the main window's auto-start reads it too.</summary>
    [ObservableProperty] private int _mcpPort = 8765;
    [ObservableProperty] private bool _isMcpServerRunning;
    [ObservableProperty] private string _mcpServerStatus = "MCP Server: Offline";
    public List<string> McpTransportModes { get; } = new() { "HTTP/SSE", "stdio" };
    [ObservableProperty] private string _selectedMcpTransportMode = "HTTP/SSE";
    [ObservableProperty] private bool _mcpAutoStart = true;

    partial void OnSelectedMcpTransportModeChanged(string value) => McpServer.TransportMode = value;

    [RelayCommand]
    private void ToggleMcpServer()
    {
        // Start takes the port as it stands in the form; the status then reads IsRunning back
        // rather than assuming the toggle worked.
        if (McpServer.IsRunning) McpServer.Stop();
        else McpServer.Start(McpPort);
        IsMcpServerRunning = McpServer.IsRunning;
        McpServerStatus = IsMcpServerRunning
            ? $"MCP Server: Online at {McpServer.ServerUrl} ({McpServer.TransportMode})"
            : "MCP Server: Offline";
    }

    [RelayCommand]
    private async Task CopyMcpClientConfigAsync()
    {
        // Only a classic desktop lifetime with a main window gives a clipboard; otherwise nothing
        // is copied and no status is set.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(McpServer.GetConnectionConfigJson());
            StatusMessage = "MCP client configuration copied to the clipboard.";
        }
    }

    /// <summary>The current schematic, for the MCP server's tools.</summary>
    public Func<SchematicDocument>? DocumentProvider
    {
        get => McpServer.DocumentProvider;
        set => McpServer.DocumentProvider = value;
    }

    /// <summary>Per-net voltages of the running simulation, for the MCP telemetry resource.</summary>
    public Func<Dictionary<string, double>>? TelemetryProvider
    {
        get => _telemetryProvider;
        set
        {
            _telemetryProvider = value;
            // Null clears the server's provider; any other value reaches the server as a lambda
            // that calls the stored function.
            McpServer.TelemetryProvider = value == null ? null : () => value();
        }
    }

    /// <summary>Applies a patch through the main window's undo history instead of the server's own copy.</summary>
    public Func<SchematicPatchDocument, PatchResult>? PatchApplierFunc
    {
        get => McpServer.PatchApplierFunc;
        set => McpServer.PatchApplierFunc = value;
    }

    // ---- Google Drive ----

    [ObservableProperty] private string _googleDriveClientId = string.Empty;
    [ObservableProperty] private string _googleDriveClientSecret = string.Empty;
    [ObservableProperty] private string _googleDriveFolderName = string.Empty;
    [ObservableProperty] private bool _googleDriveAutoSync;
    [ObservableProperty] private string _googleDriveSyncStatus = string.Empty;
    [ObservableProperty] private string _googleDriveSyncMessage = string.Empty;

    /// <summary>
    /// Signs in and lists the Drive folder by syncing an empty folder, so nothing is uploaded.
    /// </summary>
    [RelayCommand]
    private async Task TestGoogleDriveAuthAsync()
    {
        ApplyGoogleDrive(GoogleDriveConfigService.Instance.Settings);
        // A fresh empty temporary folder gives the sync nothing to upload; it is deleted
        // recursively in finally even when sign-in fails.
        var empty = Directory.CreateTempSubdirectory("bastion-drive-auth");
        try
        {
            await RunDriveSyncAsync(new GoogleDriveSyncService(empty.FullName));
        }
        finally
        {
            empty.Delete(true);
        }
    }

    [RelayCommand]
    private async Task SyncGoogleDriveNowAsync()
    {
        ApplyGoogleDrive(GoogleDriveConfigService.Instance.Settings);
        // Syncs the process's current working directory as the workspace.
        await RunDriveSyncAsync(new GoogleDriveSyncService(Directory.GetCurrentDirectory()));
    }

    private async Task RunDriveSyncAsync(GoogleDriveSyncService sync)
    {
        // Each run builds a new service, so this handler never piles up; it updates the fields as
        // the sync reports progress.
        sync.StatusChanged += (status, message) =>
        {
            GoogleDriveSyncStatus = status.ToString();
            GoogleDriveSyncMessage = message;
        };
        await sync.SyncWorkspaceAsync();
        // Read again after the await, so the fields hold the final state even if the last change
        // raised no event.
        GoogleDriveSyncStatus = sync.CurrentStatus.ToString();
        GoogleDriveSyncMessage = sync.StatusMessage;
    }

    private void ApplyGoogleDrive(GoogleDriveSettings s)
    {
        s.ClientId = GoogleDriveClientId;
        s.ClientSecret = GoogleDriveClientSecret;
        s.FolderName = GoogleDriveFolderName;
        s.AutoSyncOnSave = GoogleDriveAutoSync;
    }

    // ---- Curriculum ----

    [ObservableProperty] private string _curriculumRepoUrl = string.Empty;
    [ObservableProperty] private bool _curriculumAutoSync;
    [ObservableProperty] private string _curriculumSyncStatus = string.Empty;
    [ObservableProperty] private string _curriculumSyncMessage = string.Empty;

    [RelayCommand]
    private void ResetCurriculumUrl() => CurriculumRepoUrl = new CurriculumConfig().RepositoryUrl;

    [RelayCommand]
    private async Task SyncCurriculumNowAsync()
    {
        // The form's URL and auto-sync flag go into the shared config first, so the sync pulls
        // from the URL as typed.
        ApplyCurriculum(CurriculumSyncService.Instance.Config);
        CurriculumSyncStatus = "Syncing...";
        var (success, message, _) = await CurriculumSyncService.Instance.SyncFromRepositoryAsync();
        CurriculumSyncStatus = success ? "Synced" : "Failed";
        CurriculumSyncMessage = message;
    }

    private void ApplyCurriculum(CurriculumConfig c)
    {
        c.RepositoryUrl = CurriculumRepoUrl;
        c.AutoSyncOnStartup = CurriculumAutoSync;
    }

    // ---- General ----

    /// <summary>Writes every section into its configuration service and closes the window.</summary>
    [RelayCommand]
    private void Save()
    {
        var ai = AiConfigurationService.Instance.Settings;
        ai.Provider = SelectedProvider;
        ai.ApiKey = ApiKey;
        // With no model selected, the previously saved model is kept rather than cleared.
        ai.Model = SelectedModel?.Id ?? ai.Model;
        ai.CustomEndpointUrl = CustomEndpointUrl;
        ai.Temperature = Temperature;
        ai.SystemPrompt = CustomSystemPrompt;
        ApplySupplyChain(DistributorConfigService.Instance.Settings);
        ApplyGoogleDrive(GoogleDriveConfigService.Instance.Settings);
        ApplyCurriculum(CurriculumSyncService.Instance.Config);

        // The && chain stops at the first failed save: later sections are not written,
        // StatusMessage shows the error and the window stays open.
        if (TrySave(AiConfigurationService.Instance.Save) && TrySave(DistributorConfigService.Instance.Save) &&
            TrySave(GoogleDriveConfigService.Instance.Save) &&
            TrySave(new McpSettings { Port = McpPort, AutoStart = McpAutoStart, Transport = SelectedMcpTransportMode }.Save))
        {
            StatusMessage = "Settings saved.";
            RequestClose?.Invoke();
        }
    }

    /// <summary>Puts the defaults in the form; nothing changes until Save.</summary>
    [RelayCommand]
    private void ResetDefaults()
    {
        // Fresh default objects are only read by LoadFrom, so the shared services keep their
        // values until Save.
        LoadFrom(new AiSettings(), new SupplyChainSettings(), new GoogleDriveSettings(), new CurriculumConfig());
        // Same value as the _mcpPort initializer.
        McpPort = 8765;
        SelectedMcpTransportMode = McpTransportModes[0];
        McpAutoStart = true;
        StatusMessage = "Defaults restored; Save & Apply keeps them.";
    }

    private void LoadFrom(AiSettings ai, SupplyChainSettings sc, GoogleDriveSettings drive, CurriculumConfig curriculum)
    {
        // Setting a different provider refills AvailableModels with its fallback list through
        // OnSelectedProviderChanged; the same provider leaves the list as it was.
        SelectedProvider = ai.Provider;
        // Reuses whatever list the provider change produced, so a saved model the fallback list
        // lacks is inserted at the top and selected.
        SetModels(AvailableModels.ToList(), ai.Model);
        // A missing key becomes an empty string so the text box never binds to null.
        ApiKey = ai.ApiKey ?? string.Empty;
        CustomEndpointUrl = ai.CustomEndpointUrl;
        Temperature = ai.Temperature;
        CustomSystemPrompt = ai.SystemPrompt;

        OctopartApiKey = sc.NexarClientId;
        DigiKeyClientId = sc.DigiKeyClientId;
        DigiKeyClientSecret = sc.DigiKeyClientSecret;
        MouserApiKey = sc.MouserApiKey;
        LcscApiKey = sc.LcscApiKey;
        PreferredCurrency = sc.Currency;

        GoogleDriveClientId = drive.ClientId;
        GoogleDriveClientSecret = drive.ClientSecret;
        GoogleDriveFolderName = drive.FolderName;
        GoogleDriveAutoSync = drive.AutoSyncOnSave;
        // Drive counts as configured once a client id is present; the secret is not checked.
        GoogleDriveSyncStatus = string.IsNullOrWhiteSpace(drive.ClientId) ? "Not configured" : "Ready";

        CurriculumRepoUrl = curriculum.RepositoryUrl;
        CurriculumAutoSync = curriculum.AutoSyncOnStartup;
        // The last sync time is shown in local time with the short "g" date-and-time pattern of
        // the current culture.
        CurriculumSyncStatus = curriculum.LastSyncUtc is { } last ? $"Last sync {last.ToLocalTime():g}" : "Not synced yet";
    }

    private bool TrySave(Action save)
    {
        try
        {
            save();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "Could not save: " + ex.Message;
            return false;
        }
    }
}
