/*
 * Turns a provider name into a list of AiModelInfo entries, either by querying that provider's
 * model-listing HTTP endpoint or from built-in lists. DiscoverModelsAsync matches substrings of
 * the lowercased provider name to pick one fetcher. Each fetcher returns the built-in list from
 * GetFallbackModels when the key is blank or the response is unsuccessful; all but the OpenAI
 * fetcher also do so when nothing passes their filter. Any exception from a fetcher, such as a
 * timeout or malformed JSON, is caught and also ends in GetFallbackModels. All requests share one
 * static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bastion.Core.AI;

/// <summary>
/// Represents an AI model available from a provider.
/// </summary>
public record AiModelInfo(string Id, string DisplayName, string Provider, string Description);

/// <summary>
/// Discovers available AI models from various providers.
/// </summary>
public class AiModelDiscoveryService
{
    /// <summary>
    /// Shared by every instance and call so connections are reused; a request running past 8
    /// seconds throws, which DiscoverModelsAsync catches and answers with the fallback list.
    /// </summary>
    private static readonly HttpClient s_httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Fetches or discovers available models from the specified AI provider.
    /// </summary>
    public async Task<List<AiModelInfo>> DiscoverModelsAsync(string provider, string? apiKey = null, string? customEndpoint = null)
    {
        // A null provider is treated as Gemini, and lowercasing lets the Contains checks below
        // match any casing, so "Google Gemini" and "GEMINI" both pick the Gemini branch.
        var p = (provider ?? "Gemini").ToLowerInvariant();
        try
        {
            // Branches are tested in this order and the first match wins; a name matching none of
            // them, such as "Offline", skips the network and reaches GetFallbackModels, which
            // returns the single heuristic entry.
            if (p.Contains("gemini") || p.Contains("google"))
            {
                return await FetchGeminiModelsAsync(apiKey);
            }
            if (p.Contains("claude") || p.Contains("anthropic"))
            {
                return await FetchAnthropicModelsAsync(apiKey);
            }
            if (p.Contains("openai") || p.Contains("chatgpt"))
            {
                return await FetchOpenAiModelsAsync(apiKey);
            }
            if (p.Contains("ollama") || p.Contains("local"))
            {
                // Ollama needs no key; without a custom endpoint the default local address is
                // used.
                return await FetchOllamaModelsAsync(customEndpoint ?? "http://localhost:11434");
            }
        }
        catch
        {
            // Fallback if network access is disabled or API keys are missing
        }

        // Reached after a caught exception or when no branch matched; the original provider string
        // is passed because GetFallbackModels does its own null handling and lowercasing.
        return GetFallbackModels(provider);
    }

    /// <summary>
    /// A blank key returns the built-in Gemini list without sending any request.
    /// </summary>
    private async Task<List<AiModelInfo>> FetchGeminiModelsAsync(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return GetFallbackModels("Google Gemini");
        }

        // The key travels as a query parameter, and Trim drops whitespace pasted around it.
        var url = $"https://generativelanguage.googleapis.com/v1beta/models?key={apiKey.Trim()}";
        using var response = await s_httpClient.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            return GetFallbackModels("Google Gemini");
        }

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        var list = new List<AiModelInfo>();
        if (doc.RootElement.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in models.EnumerateArray())
            {
                // Missing or JSON-null fields become empty strings, so such an entry is filtered
                // out below instead of adding a null id.
                var name = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                // Without a displayName the full name is used with its prefix, e.g.
                // "models/gemini-1.5-pro" rather than the stripped id.
                var displayName = m.TryGetProperty("displayName", out var dn) ? dn.GetString() ?? name : name;
                var description = m.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";
                
                // Strips the resource prefix: "models/gemini-1.5-pro" becomes "gemini-1.5-pro",
                // while names without the prefix are kept as they are.
                var modelId = name.StartsWith("models/") ? name["models/".Length..] : name;
                // Only ids containing "gemini" in any case are kept, and other listed models are
                // dropped.
                if (modelId.Contains("gemini", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(new AiModelInfo(modelId, displayName, "Google Gemini", description));
                }
            }
        }

        // A successful response that yields no Gemini ids still returns the built-in list, so this
        // method never returns an empty list.
        return list.Any() ? list : GetFallbackModels("Google Gemini");
    }

    private async Task<List<AiModelInfo>> FetchOpenAiModelsAsync(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return GetFallbackModels("OpenAI");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models");
        // The trimmed key is sent as a bearer token in the Authorization header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        using var response = await s_httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return GetFallbackModels("OpenAI");
        }

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        var list = new List<AiModelInfo>();
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in data.EnumerateArray())
            {
                var id = m.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                // Case-sensitive prefix filter, so an empty id or "GPT-4o" is skipped.
                if (id.StartsWith("gpt-") || id.StartsWith("o1") || id.StartsWith("o3"))
                {
                    // The id doubles as the display name, and every entry gets the same
                    // description.
                    list.Add(new AiModelInfo(id, id, "OpenAI", "OpenAI reasoning and multimodal model"));
                }
            }
        }

        // Sorted by descending string order, e.g. "o3-mini", "o1", "gpt-4o"; an empty list is
        // returned as it is rather than replaced by the built-in list.
        return list.OrderByDescending(m => m.Id).ToList();
    }

    private async Task<List<AiModelInfo>> FetchAnthropicModelsAsync(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return GetFallbackModels("Anthropic Claude");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.anthropic.com/v1/models");
        // The trimmed key goes in the x-api-key header, together with a fixed API version header.
        request.Headers.Add("x-api-key", apiKey.Trim());
        request.Headers.Add("anthropic-version", "2023-06-01");
        using var response = await s_httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            return GetFallbackModels("Anthropic Claude");
        }

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        var list = new List<AiModelInfo>();
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in data.EnumerateArray())
            {
                var id = m.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                // display_name falls back to the id when it is absent or null.
                var displayName = m.TryGetProperty("display_name", out var dn) ? dn.GetString() ?? id : id;
                // Empty ids and ids without "claude" in any case are skipped.
                if (!string.IsNullOrEmpty(id) && id.Contains("claude", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(new AiModelInfo(id, displayName, "Anthropic Claude", "Anthropic Claude frontier reasoning model"));
                }
            }
        }

        // A response with no matching ids yields the built-in Claude list.
        return list.Any() ? list : GetFallbackModels("Anthropic Claude");
    }

    private async Task<List<AiModelInfo>> FetchOllamaModelsAsync(string endpoint)
    {
        // TrimEnd keeps an endpoint given with a trailing slash from producing a double slash
        // before api/tags.
        var url = endpoint.TrimEnd('/') + "/api/tags";
        using var response = await s_httpClient.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            return GetFallbackModels("Ollama");
        }

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        var list = new List<AiModelInfo>();
        if (doc.RootElement.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in models.EnumerateArray())
            {
                var name = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(name))
                {
                    // The name serves as both the id and the display name.
                    list.Add(new AiModelInfo(name, name, "Ollama (Local)", "Locally hosted weights via Ollama"));
                }
            }
        }

        // A server reporting no models yields the built-in local list.
        return list.Any() ? list : GetFallbackModels("Ollama");
    }

    /// <summary>
    /// Returns built-in, default fallback models for a given provider.
    /// </summary>
    public List<AiModelInfo> GetFallbackModels(string provider)
    {
        // Uses the same null default and substring matching as DiscoverModelsAsync, and every call
        // builds a new list, so a caller changing its copy does not affect later calls.
        var p = (provider ?? "Gemini").ToLowerInvariant();
        if (p.Contains("claude") || p.Contains("anthropic"))
        {
            return new List<AiModelInfo>
            {
                new("claude-3-7-sonnet-latest", "Claude 3.7 Sonnet (Hybrid Reasoning)", "Anthropic Claude", "Frontier hybrid reasoning and electronic engineering model"),
                new("claude-3-5-sonnet-latest", "Claude 3.5 Sonnet (Latest)", "Anthropic Claude", "State-of-the-art coding and schematic architecture engine"),
                new("claude-3-5-haiku-latest", "Claude 3.5 Haiku", "Anthropic Claude", "Ultra-fast low latency hardware co-pilot"),
                new("claude-3-opus-latest", "Claude 3 Opus", "Anthropic Claude", "Deep complex systems analytical reasoning"),
            };
        }
        // Only "openai" selects this list; names matching nothing below, including null, fall
        // through to the Gemini list at the end.
        if (p.Contains("openai"))
        {
            return new List<AiModelInfo>
            {
                new("gpt-4o", "GPT-4o (Omni Multimodal)", "OpenAI", "High-speed multimodal intelligence"),
                new("gpt-4o-mini", "GPT-4o Mini", "OpenAI", "Fast, lightweight model for routine circuit patches"),
                new("o3-mini", "o3-mini (Reasoning)", "OpenAI", "Deep chain-of-thought circuit reasoning"),
                new("o1", "o1 (High Reasoning)", "OpenAI", "Complex hardware architecture planner"),
            };
        }
        if (p.Contains("ollama") || p.Contains("local"))
        {
            return new List<AiModelInfo>
            {
                new("llama3.2:latest", "Llama 3.2 (Local)", "Ollama (Local)", "Meta 3B/8B local lightweight model"),
                new("deepseek-coder:latest", "DeepSeek Coder (Local)", "Ollama (Local)", "Specialized coding and HDL model"),
                new("codellama:latest", "CodeLlama (Local)", "Ollama (Local)", "Local programming model"),
            };
        }
        // Offline or heuristic names get one entry describing the rule-based engine.
        if (p.Contains("offline") || p.Contains("heuristic"))
        {
            return new List<AiModelInfo>
            {
                new("deterministic-cad-heuristic", "Deterministic CAD Engine", "Offline", "Instant rule-based electronic synthesizer"),
            };
        }

        // The default list, returned for Gemini names and for anything not matched above.
        return new List<AiModelInfo>
        {
            new("gemini-2.5-pro", "Gemini 2.5 Pro (Flagship)", "Google Gemini", "State-of-the-art multimodal engineering intelligence"),
            new("gemini-2.5-flash", "Gemini 2.5 Flash (Ultra Fast)", "Google Gemini", "Sub-second zero-latency response model"),
            new("gemini-1.5-pro", "Gemini 1.5 Pro", "Google Gemini", "1M+ token context window architecture analysis"),
            new("gemini-1.5-flash", "Gemini 1.5 Flash", "Google Gemini", "High frequency interactive assistant"),
        };
    }
}
