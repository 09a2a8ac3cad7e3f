using System.Text.Json;

namespace Bastion.Core.Storage;

/// <summary>
/// Holds the one set of Google Drive settings the App, the save hook and the MCP server share,
/// persisted as JSON in the user's Bastion folder so the client secret never lands in a
/// workspace that may be shared.
/// </summary>
public class GoogleDriveConfigService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static GoogleDriveConfigService Instance { get; } = new();

    public GoogleDriveSettings Settings { get; private set; } = new();

    public string ConfigPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bastion", "google_drive_config.json");

    private GoogleDriveConfigService()
    {
        // Runs in a type initializer: an unreadable file leaves the defaults instead of throwing.
        try
        {
            if (File.Exists(ConfigPath))
                Settings = JsonSerializer.Deserialize<GoogleDriveSettings>(File.ReadAllText(ConfigPath), Options) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(Settings, Options));
    }
}
