using System.IO;
using System.Text.Json;

namespace Bastion.App.Services;

/// <summary>
/// Holds the one set of AI settings that the chat pane, the MCP server's co-pilot and the
/// Settings window share, kept as JSON in the user's Bastion folder so that an API key never
/// lands in a workspace that may be shared.
/// </summary>
public class AiConfigurationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AiConfigurationService Instance { get; } =
        new(Path.Combine(WorkspaceSessionService.GetStorageDirectory(), "ai_config.json"));

    public AiConfigurationService(string configPath)
    {
        ConfigPath = configPath;
        Load();
    }

    public string ConfigPath { get; }

    /// <summary>Edited in place by the Settings window and then saved.</summary>
    public AiSettings Settings { get; private set; } = new();

    /// <summary>Raised after a save, so that open chat panes pick up a new key or model at once.</summary>
    public event Action? SettingsChanged;

    /// <summary>A missing or damaged file leaves the defaults, so it never stops the program from starting.</summary>
    public void Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
                Settings = JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(ConfigPath), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(ConfigPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(Settings, JsonOptions));
        SettingsChanged?.Invoke();
    }
}
