using Bastion.Core.AI;

namespace Bastion.App.Services;

/// <summary>
/// The user's AI Co-Pilot choices. The defaults are the co-pilot's own, so a fresh install
/// behaves exactly like an unconfigured AiCoPilotService.
/// </summary>
public class AiSettings
{
    private static readonly AiCoPilotService Defaults = new();

    public string Provider { get; set; } = Defaults.Provider;
    public string? ApiKey { get; set; }
    public string Model { get; set; } = Defaults.Model;
    public string CustomEndpointUrl { get; set; } = Defaults.CustomEndpoint;
    public double Temperature { get; set; } = Defaults.Temperature;
    public string SystemPrompt { get; set; } = Defaults.SystemPrompt;
}
