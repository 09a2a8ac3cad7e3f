using System.IO;
using System.Text.Json;

namespace Bastion.Core.Bom;

/// <summary>
/// Owns the one SupplyChainSettings that the Settings window, the distributor client and the MCP
/// server share, so keys saved in one place reach every distributor query without a restart.
/// </summary>
public class DistributorConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static DistributorConfigService Instance { get; } = new();

    /// <summary>
    /// Edited in place by the Settings window; clients keep this reference, so it is only replaced
    /// by Load.
    /// </summary>
    public SupplyChainSettings Settings { get; private set; } = new();

    /// <summary>Relative paths resolve against the working directory, like custom_modules.</summary>
    public string ActiveConfigPath { get; }

    public DistributorConfigService(string configPath = "distributor_config.json")
    {
        ActiveConfigPath = configPath;
        Load();
    }

    /// <summary>
    /// Reads the settings file; a missing or unreadable file leaves the defaults (no keys, offline
    /// fallback), so a damaged file never stops the program from starting.
    /// </summary>
    public void Load()
    {
        if (!File.Exists(ActiveConfigPath)) return;
        try
        {
            Settings = JsonSerializer.Deserialize<SupplyChainSettings>(File.ReadAllText(ActiveConfigPath), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(ActiveConfigPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ActiveConfigPath, JsonSerializer.Serialize(Settings, JsonOptions));
    }
}
