using System.IO;
using System.Text.Json;

namespace Bastion.App.Services;

/// <summary>
/// The MCP server's port, transport and whether the workbench starts it, kept in the user's Bastion folder
/// beside the AI settings, so a second copy of the program (or a test) can leave the default
/// port alone.
/// </summary>
public sealed class McpSettings
{
    public int Port { get; set; } = 8765;
    public bool AutoStart { get; set; } = true;
    public string Transport { get; set; } = "HTTP/SSE";

    public static string FilePath => Path.Combine(WorkspaceSessionService.GetStorageDirectory(), "mcp_settings.json");

    /// <summary>A missing or damaged file gives the defaults.</summary>
    public static McpSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<McpSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new();
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
}
