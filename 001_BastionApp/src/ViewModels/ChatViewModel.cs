/*
 * A chat view model keeps a message list, sends each user prompt with the current schematic to the
 * AI service, and adds the reply as an assistant message. Settings from the shared configuration
 * are copied into the service and pick the status badge colors, both at startup and around every
 * request. A reply may name a software action, which goes to an outside dispatcher whose message
 * and patch are folded into the reply. Patches reach the host through ApplyPatchRequested, either
 * at once when the result asks for auto-apply or later through ApplyPatch, and marking a message
 * applied stops it from being sent twice.
 */
namespace Bastion.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.App.Services;
using Bastion.Core.AI;
using Bastion.Core.Models;
using Bastion.Core.Patch;

public partial class ChatViewModel : ObservableObject
{
    private readonly AiCoPilotService _aiService = new();
    /// <summary>
    /// When this is unset, each request works against a new, empty SchematicDocument.
    /// </summary>
    private Func<SchematicDocument>? _getDocumentFunc;

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private bool _isGenerating;

    [ObservableProperty]
    private string _providerStatus = "Co-Pilot: Online (Embedded CAD + LLM)";

    [ObservableProperty]
    private string _statusBadge = "ONLINE";

    [ObservableProperty]
    private string _statusDotColor = "#34d399"; // Default to emerald green

    [ObservableProperty]
    private string _statusBackground = "#064e3b"; // Default dark emerald/slate background

    [ObservableProperty]
    private string _statusBorder = "#059669"; // Default emerald border

    public ObservableCollection<AiChatMessage> Messages { get; } = new();

    public event Action<SchematicPatchDocument>? ApplyPatchRequested;

    /// <summary>
    /// Receives the action name and its detail; the returned message is appended to the reply, and
    /// a non-null patch replaces the service's patch.
    /// </summary>
    public Func<string, string, Task<(bool success, string message, SchematicPatchDocument? patch)>>? SoftwareActionDispatcher { get; set; }

    public ChatViewModel()
    {
        Messages.Add(new AiChatMessage
        {
            Role = "assistant",
            Content = "Hello! I am your Bastion Multimodal AI Co-Pilot.\n\nI can interact conversationally, create or modify circuits, run simulations, verify SPICE physics, optimize BOM pricing, and control all software features for you.\n\nTry typing a request (e.g. *'Run simulation'*, *'Verify SPICE'*, *'Add 10k resistor'*, *'Wire ESP32 to MPU6050'*) or click a quick action above!",
            ActionBadge = "READY",
            Timestamp = DateTime.UtcNow
        });

        SyncSettings();
        AiConfigurationService.Instance.SettingsChanged += SyncSettings;
    }

    public void SyncSettings()
    {
        var settings = AiConfigurationService.Instance.Settings;
        _aiService.ApiKey = settings.ApiKey;
        _aiService.Provider = settings.Provider;
        _aiService.Model = settings.Model;
        _aiService.CustomEndpoint = settings.CustomEndpointUrl;
        _aiService.Temperature = settings.Temperature;
        _aiService.SystemPrompt = settings.SystemPrompt;

        // Any non-blank API key switches to the blue LLM look with provider and model shown; a
        // blank or whitespace key gives the green CAD look.
        if (!string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            StatusBadge = "ONLINE (LLM)";
            StatusDotColor = "#38bdf8"; // Sky blue
            StatusBackground = "#0c4a6e"; // Dark blue
            StatusBorder = "#0284c7"; // Blue border
            ProviderStatus = $"Co-Pilot: {settings.Provider} ({settings.Model})";
        }
        else
        {
            StatusBadge = "ONLINE (CAD)";
            StatusDotColor = "#34d399"; // Emerald green
            StatusBackground = "#064e3b"; // Dark emerald
            StatusBorder = "#059669"; // Emerald border
            ProviderStatus = "Co-Pilot: Embedded CAD Engine";
        }
    }

    public void SetDocumentProvider(Func<SchematicDocument> func)
    {
        _getDocumentFunc = func;
    }

    public async Task SendPromptAsync(string prompt)
    {
        // Routing through InputText lets the command path do the trimming, the busy check and the
        // clearing.
        if (string.IsNullOrWhiteSpace(prompt)) return;
        InputText = prompt;
        await SendMessageAsync();
    }

    [RelayCommand]
    public async Task SendMessageAsync()
    {
        // Empty input is dropped, and so is any prompt sent while a request is running, so only
        // one request runs at a time; the input is kept in that case.
        if (string.IsNullOrWhiteSpace(InputText) || IsGenerating) return;

        var prompt = InputText.Trim();
        InputText = string.Empty;

        Messages.Add(new AiChatMessage
        {
            Role = "user",
            Content = prompt,
            Timestamp = DateTime.UtcNow
        });

        IsGenerating = true;
        // This amber state is undone by the SyncSettings call in the finally block, whether the
        // request succeeded or threw.
        StatusBadge = "THINKING...";
        StatusDotColor = "#f59e0b"; // Amber
        StatusBackground = "#78350f"; // Dark amber
        StatusBorder = "#d97706"; // Amber border

        try
        {
            // Re-synced just before the call so the service uses the latest settings even if no
            // change event has fired.
            SyncSettings();
            var doc = _getDocumentFunc?.Invoke() ?? new SchematicDocument();
            var execResult = await _aiService.ProcessRequestAsync(prompt, doc);

            var replyContent = execResult.Reply;
            var actionBadge = execResult.ActionBadge;

            // An action is dispatched only when the name is non-empty and a dispatcher is wired;
            // otherwise the reply and patch pass through unchanged.
            if (!string.IsNullOrEmpty(execResult.SoftwareAction) && SoftwareActionDispatcher != null)
            {
                var actionOutcome = await SoftwareActionDispatcher(execResult.SoftwareAction, execResult.ActionDetail);
                if (!string.IsNullOrEmpty(actionOutcome.message))
                {
                    replyContent += $"\n\n**Action Status:** {actionOutcome.message}";
                }

                if (actionOutcome.patch != null)
                {
                    execResult.Patch = actionOutcome.patch;
                }
            }

            var modelMsg = new AiChatMessage
            {
                Role = "assistant",
                Content = replyContent,
                ProposedPatch = execResult.Patch,
                ActionBadge = actionBadge,
                Timestamp = DateTime.UtcNow
            };

            // The patch is applied before the message is added and is marked applied, so the
            // manual ApplyPatch command will not send it a second time.
            if (execResult.AutoApplyPatch && modelMsg.ProposedPatch != null)
            {
                ApplyPatchRequested?.Invoke(modelMsg.ProposedPatch);
                modelMsg.IsApplied = true;
            }

            Messages.Add(modelMsg);
        }
        catch (Exception ex)
        {
            // Any exception from the service or the dispatcher becomes an ERROR chat message
            // instead of escaping the command.
            Messages.Add(new AiChatMessage
            {
                Role = "assistant",
                Content = $"Error executing command: {ex.Message}",
                ActionBadge = "ERROR",
                Timestamp = DateTime.UtcNow
            });
        }
        finally
        {
            IsGenerating = false;
            SyncSettings();
        }
    }

    [RelayCommand]
    public void ApplyPatch(AiChatMessage msg)
    {
        if (msg.ProposedPatch != null && !msg.IsApplied)
        {
            ApplyPatchRequested?.Invoke(msg.ProposedPatch);
            msg.IsApplied = true;
            // This raises a change for Messages so bindings on the list can refresh after
            // IsApplied changes.
            OnPropertyChanged(nameof(Messages));
        }
    }

    [RelayCommand]
    public void UsePresetPrompt(string promptText)
    {
        InputText = promptText;
        // The task is not awaited; SendMessageAsync already turns failures into chat messages.
        _ = SendMessageAsync();
    }
}
